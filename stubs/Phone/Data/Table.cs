// Stand-in for the phone's System.Data.Linq.Table<TEntity>: one table of a DataContext (see
// DataContext.cs for how rows are kept). It is queried as LINQ to Objects over the table's rows.
// Contains(entity) is an instance method here: LINQ to SQL turns Contains on an entity into a
// comparison of primary keys in SQL, and this does the same over the rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Linq
{
    public sealed class Table<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        private readonly TableData m_Data;
        private readonly IQueryable<TEntity> m_Query;

        internal Table(TableData data)
        {
            m_Data = data;
            // LINQ to Objects runs a query from an EnumerableQuery over a plain enumerable (one that
            // is not itself IQueryable): here the table's rows.
            m_Query = new EnumerableQuery<TEntity>(Rows());
        }

        public void InsertOnSubmit(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            lock (m_Data.Context.Lock)
            {
                if (m_Data.Inserts.Any(e => ReferenceEquals(e, entity)))
                {
                    return;
                }
                if (m_Data.Rows.Any(e => ReferenceEquals(e, entity)))
                {
                    throw new InvalidOperationException("Cannot add an entity that already exists.");
                }
                m_Data.Inserts.Add(entity);
            }
        }

        /// <summary>A pending insert is simply dropped; a row is deleted by the next SubmitChanges.</summary>
        public void DeleteOnSubmit(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            lock (m_Data.Context.Lock)
            {
                int insert = m_Data.Inserts.FindIndex(e => ReferenceEquals(e, entity));
                if (insert >= 0)
                {
                    m_Data.Inserts.RemoveAt(insert);
                }
                else if (!m_Data.Rows.Any(e => ReferenceEquals(e, entity)))
                {
                    throw new InvalidOperationException("Cannot remove an entity that has not been attached.");
                }
                else if (!m_Data.Deletes.Any(e => ReferenceEquals(e, entity)))
                {
                    m_Data.Deletes.Add(entity);
                }
            }
        }

        public void DeleteAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities) where TSubEntity : TEntity
        {
            // Listed first: the entities may be a query over this very table.
            foreach (TSubEntity entity in entities.ToList())
            {
                DeleteOnSubmit(entity);
            }
        }

        /// <summary>True when a row (as stored, so no pending insert) has the entity's primary key.</summary>
        public bool Contains(TEntity entity)
        {
            lock (m_Data.Context.Lock)
            {
                return m_Data.Rows.Any(r => m_Data.Meta.SameKey(r, entity));
            }
        }

        /// <summary>The rows as they are when an enumeration starts.</summary>
        private IEnumerable<TEntity> Rows()
        {
            List<object> rows;
            lock (m_Data.Context.Lock)
            {
                rows = m_Data.Rows.ToList();
            }
            foreach (object row in rows)
            {
                yield return (TEntity)row;
            }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return Rows().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Type ElementType
        {
            get { return typeof(TEntity); }
        }

        public Expression Expression
        {
            get { return m_Query.Expression; }
        }

        public IQueryProvider Provider
        {
            get { return m_Query.Provider; }
        }
    }
}
