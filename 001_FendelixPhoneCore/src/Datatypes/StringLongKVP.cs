/*
 * LINQ to SQL table row mapping a unique, non-null string key of up to 4000 characters to a long
 * value.
 */
using System.Data.Linq.Mapping;

namespace Fendelix.Phone.Core.Datatypes
{
    //this is a table in the model
    [Table]
    public class StringLongKVP
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = false, DbType = "NVarChar(4000) NOT NULL", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public string Key { get; set; }

        [Column()]
        public long Value { get; set; }
    }
}
