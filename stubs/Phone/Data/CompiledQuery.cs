// Stand-in for the phone's System.Data.Linq.CompiledQuery: LINQ to SQL compiles a query once for
// reuse; here the query is LINQ to Objects, so compiling the expression into a delegate is all
// there is to do.
using System;
using System.Linq.Expressions;

namespace System.Data.Linq
{
    public sealed class CompiledQuery
    {
        private CompiledQuery()
        {
        }

        public static Func<TArg0, TArg1, TResult> Compile<TArg0, TArg1, TResult>(Expression<Func<TArg0, TArg1, TResult>> query)
            where TArg0 : DataContext
        {
            return query.Compile();
        }

        public static Func<TArg0, TArg1, TArg2, TResult> Compile<TArg0, TArg1, TArg2, TResult>(Expression<Func<TArg0, TArg1, TArg2, TResult>> query)
            where TArg0 : DataContext
        {
            return query.Compile();
        }
    }
}
