// Stand-in for the phone's LINQ to SQL change-conflict types (System.Data.Linq): ConflictMode,
// RefreshMode, ChangeConflictException, ChangeConflictCollection and ObjectChangeConflict, used by
// the core's SubmitChanges retry. The stand-in DataContext is its file's only writer and detects
// no conflicts (see DataContext.cs): its ChangeConflicts stays empty and it never raises
// ChangeConflictException, so no ObjectChangeConflict is ever made.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Data.Linq
{
    public enum ConflictMode
    {
        FailOnFirstConflict = 0,
        ContinueOnConflict = 1
    }

    public enum RefreshMode
    {
        KeepCurrentValues = 0,
        KeepChanges = 1,
        OverwriteCurrentValues = 2
    }

    public class ChangeConflictException : Exception
    {
        public ChangeConflictException(string message)
            : base(message)
        {
        }
    }

    public sealed class ObjectChangeConflict
    {
        private ObjectChangeConflict()
        {
        }

        /// <summary>Never reached: no conflict is reported by the stand-in.</summary>
        public void Resolve(RefreshMode refreshMode)
        {
        }
    }

    public sealed class ChangeConflictCollection : IEnumerable<ObjectChangeConflict>
    {
        private readonly List<ObjectChangeConflict> m_Conflicts = new List<ObjectChangeConflict>();

        internal ChangeConflictCollection()
        {
        }

        public IEnumerator<ObjectChangeConflict> GetEnumerator()
        {
            return m_Conflicts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
