// Stand-in for the phone's Microsoft.Phone.Data.Linq.Mapping.IndexAttribute (Windows Phone 7.1
// local database): declares a secondary index on an entity's table. An index only speeds up SQL
// lookups; the stand-in DataContext keeps rows in memory, so it records the attribute and no more.
using System;

namespace Microsoft.Phone.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IndexAttribute : Attribute
    {
        public string Columns { get; set; }
        public bool IsUnique { get; set; }
        public string Name { get; set; }
    }
}
