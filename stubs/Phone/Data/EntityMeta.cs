// Part of the stand-in for the phone's LINQ to SQL (System.Data.Linq): what DataContext reads off
// an entity class's mapping attributes (see Mapping.cs). Internal to the stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;

namespace System.Data.Linq
{
    internal sealed class ColumnMeta
    {
        public string Name;
        public Type Type;
        public MemberInfo Member;
        public bool IsPrimaryKey;
        public bool IsDbGenerated;

        public object GetValue(object entity)
        {
            return EntityMeta.GetMemberValue(Member, entity);
        }

        public void SetValue(object entity, object value)
        {
            EntityMeta.SetMemberValue(Member, entity, value);
        }
    }

    internal sealed class AssociationMeta
    {
        public MemberInfo Holder;
        public Type ElementType;
        public string ThisKey;
        public string OtherKey;
    }

    internal sealed class EntityMeta
    {
        private const BindingFlags MEMBERS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly ConcurrentDictionary<Type, EntityMeta> s_Cache = new ConcurrentDictionary<Type, EntityMeta>();

        public Type Type;
        public string TableName;
        public List<ColumnMeta> Columns = new List<ColumnMeta>();
        public List<ColumnMeta> Keys = new List<ColumnMeta>();
        /// <summary>The int or long primary key that the database numbers, if any.</summary>
        public ColumnMeta Generated;
        public List<AssociationMeta> Associations = new List<AssociationMeta>();

        public static EntityMeta Get(Type type)
        {
            return s_Cache.GetOrAdd(type, Build);
        }

        private static EntityMeta Build(Type type)
        {
            var meta = new EntityMeta { Type = type };
            var table = type.GetCustomAttribute<TableAttribute>();
            meta.TableName = table != null && table.Name != null ? table.Name : type.Name;

            foreach (MemberInfo member in type.GetFields(MEMBERS).Cast<MemberInfo>().Concat(type.GetProperties(MEMBERS)))
            {
                var column = member.GetCustomAttribute<ColumnAttribute>();
                if (column != null)
                {
                    MemberInfo holder = column.Storage != null ? FindMember(type, column.Storage) : member;
                    var c = new ColumnMeta
                    {
                        Name = column.Name ?? member.Name,
                        Type = MemberType(holder),
                        Member = holder,
                        IsPrimaryKey = column.IsPrimaryKey,
                        IsDbGenerated = column.IsDbGenerated,
                    };
                    meta.Columns.Add(c);
                    if (c.IsPrimaryKey)
                    {
                        meta.Keys.Add(c);
                        // Only an int or long primary key gets a number here, and IsDbGenerated on
                        // any other column is recorded but not acted on, whereas LINQ to SQL reads
                        // database-generated values back after an insert.
                        if (c.IsDbGenerated && (c.Type == typeof(int) || c.Type == typeof(long)))
                        {
                            meta.Generated = c;
                        }
                    }
                }

                var association = member.GetCustomAttribute<AssociationAttribute>();
                Type memberType = MemberType(member);
                if (association != null && memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(EntitySet<>))
                {
                    // ThisKey and OtherKey are each kept as one member name, exactly as given,
                    // with no default, whereas LINQ to SQL reads them as comma-separated lists and
                    // uses the primary key when ThisKey is not set.
                    meta.Associations.Add(new AssociationMeta
                    {
                        Holder = association.Storage != null ? FindMember(type, association.Storage) : member,
                        ElementType = memberType.GetGenericArguments()[0],
                        ThisKey = association.ThisKey,
                        OtherKey = association.OtherKey,
                    });
                }
            }
            return meta;
        }

        /// <summary>Rows are the same row when their primary keys are equal (all members when there is none).</summary>
        public bool SameKey(object a, object b)
        {
            if (Keys.Count == 0)
            {
                return Equals(a, b);
            }
            return Keys.All(k => Equals(k.GetValue(a), k.GetValue(b)));
        }

        public static MemberInfo FindMember(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MemberInfo member = (MemberInfo)t.GetField(name, MEMBERS | BindingFlags.DeclaredOnly) ?? t.GetProperty(name, MEMBERS | BindingFlags.DeclaredOnly);
                if (member != null)
                {
                    return member;
                }
            }
            throw new InvalidOperationException("No member " + name + " on " + type.FullName);
        }

        public static Type MemberType(MemberInfo member)
        {
            return member is FieldInfo ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
        }

        public static object GetMemberValue(MemberInfo member, object entity)
        {
            return member is FieldInfo ? ((FieldInfo)member).GetValue(entity) : ((PropertyInfo)member).GetValue(entity);
        }

        public static void SetMemberValue(MemberInfo member, object entity, object value)
        {
            if (member is FieldInfo)
            {
                ((FieldInfo)member).SetValue(entity, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(entity, value);
            }
        }
    }
}
