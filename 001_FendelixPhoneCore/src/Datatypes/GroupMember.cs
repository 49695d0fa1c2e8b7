using System.Data.Linq.Mapping;

namespace Fendelix.Phone.Core.Datatypes
{
    /// <summary>
    /// LINQ to SQL entity for one member of a group in the contacts database: GroupId is the
    /// group's identifier and MemberId the member's.
    /// </summary>
    [Table]
    public class GroupMember
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }

        [Column(DbType = "NVarChar(100)", CanBeNull = false)]
        public string GroupId { get; set; }

        [Column(DbType = "NVarChar(100)", CanBeNull = false)]
        public string MemberId { get; set; }
    }
}
