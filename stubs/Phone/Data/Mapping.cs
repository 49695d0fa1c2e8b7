// Stand-in for the phone's System.Data.Linq.Mapping (LINQ to SQL on Windows Phone 7.1): the
// attributes and enum that the entity classes use. DataContext (beside this file) reads [Table],
// [Column] (its name, IsPrimaryKey, IsDbGenerated, Storage) and [Association] (Storage, ThisKey,
// OtherKey). DbType, CanBeNull and AutoSync describe the SQL column and are not used here: the
// stand-in keeps rows as JSON, and it assigns generated keys on the entity itself.
using System;

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class TableAttribute : Attribute
    {
        /// <summary>The table's name; the entity class's name when not set.</summary>
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ColumnAttribute : Attribute
    {
        /// <summary>The column's name; the member's name when not set.</summary>
        public string Name { get; set; }
        /// <summary>A field that holds the value, read and written instead of the member.</summary>
        public string Storage { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public string DbType { get; set; }
        public bool CanBeNull { get; set; }
        public AutoSync AutoSync { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class AssociationAttribute : Attribute
    {
        /// <summary>The member that holds the EntitySet; the attributed member when not set.</summary>
        public string Storage { get; set; }
        /// <summary>This entity's member that OtherKey is matched against.</summary>
        public string ThisKey { get; set; }
        /// <summary>The related entity's member holding this entity's ThisKey value.</summary>
        public string OtherKey { get; set; }
    }

    public enum AutoSync
    {
        Default = 0,
        Always = 1,
        Never = 2,
        OnInsert = 3,
        OnUpdate = 4
    }
}
