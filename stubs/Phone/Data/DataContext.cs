// Stand-in for the phone's System.Data.Linq.DataContext (LINQ to SQL over a local database,
// Windows Phone 7.1), with only what the core calls.
//
// A database is a file at its isostore: path inside the app's store (IsolatedStorageFile.RootFolder),
// so "Data Source=isostore:/Contacts.sdf" is the store file "Contacts.sdf" and
// IsolatedStorageFile.FileExists("Contacts.sdf") agrees with DatabaseExists(). The file is JSON:
// an object with one array per table (named by [Table(Name)] or the entity class), each row an
// object of the entity's [Column] members (column name -> value, enums as numbers).
//
// The constructor fills the derived class's public Table<T> fields and, when the file exists,
// loads every row and fills the rows' [Association] EntitySets from the related table. Queries run
// as LINQ to Objects over the rows last loaded or submitted; as with SQL, pending inserts are not
// seen until SubmitChanges and pending deletes are seen until then. SubmitChanges adds the new
// entities (and new ones reachable through their EntitySets), gives IsDbGenerated int/long keys
// the next free number, refuses a duplicate primary key (nothing is written then), removes the
// deleted ones and writes the whole file. Changes to the members of loaded entities are written
// by the next SubmitChanges. A context is the file's only writer while it lives: it detects no
// change conflicts, so ChangeConflicts stays empty and ChangeConflictException is never raised.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        private readonly object m_Lock = new object();
        private readonly string m_File;
        private readonly Dictionary<Type, TableData> m_Tables = new Dictionary<Type, TableData>();
        private readonly ChangeConflictCollection m_ChangeConflicts = new ChangeConflictCollection();

        public DataContext(string fileOrConnection)
        {
            m_File = IsolatedStorageFile.MapPath(IsolatedStorageFile.RootFolder, DataSource(fileOrConnection));

            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    var data = new TableData(this, EntityMeta.Get(field.FieldType.GetGenericArguments()[0]));
                    m_Tables[data.Meta.Type] = data;
                    field.SetValue(this, Activator.CreateInstance(field.FieldType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { data }, null));
                }
            }

            if (File.Exists(m_File))
            {
                Load();
            }
        }

        /// <summary>"Data Source=isostore:/X.sdf[;...]" (or just "isostore:/X.sdf") gives "/X.sdf".</summary>
        private static string DataSource(string connection)
        {
            string source = connection;
            foreach (string part in connection.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    source = part.Substring(eq + 1).Trim();
                }
            }
            if (source.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Substring("isostore:".Length);
            }
            return source;
        }

        internal object Lock
        {
            get { return m_Lock; }
        }

        public ChangeConflictCollection ChangeConflicts
        {
            get { return m_ChangeConflicts; }
        }

        public bool DatabaseExists()
        {
            return File.Exists(m_File);
        }

        /// <summary>Writes the file with every table empty; an existing database is an error.</summary>
        public void CreateDatabase()
        {
            lock (m_Lock)
            {
                if (File.Exists(m_File))
                {
                    throw new InvalidOperationException("Database already exists: " + m_File);
                }
                Write(m_Tables.Values.ToDictionary(t => t, t => new List<object>()));
            }
        }

        public void DeleteDatabase()
        {
            lock (m_Lock)
            {
                File.Delete(m_File);
            }
        }

        public void SubmitChanges()
        {
            SubmitChanges(ConflictMode.FailOnFirstConflict);
        }

        /// <summary>No conflicts are detected (see the file header), so failureMode changes nothing.</summary>
        public virtual void SubmitChanges(ConflictMode failureMode)
        {
            lock (m_Lock)
            {
                if (!File.Exists(m_File))
                {
                    throw new InvalidOperationException("The database file cannot be found: " + m_File);
                }

                AddReachableEntities();

                var newRows = new Dictionary<TableData, List<object>>();
                foreach (TableData table in m_Tables.Values)
                {
                    var deletes = new HashSet<object>(table.Deletes, ReferenceEqualityComparer.Instance);
                    List<object> rows = table.Rows.Where(r => !deletes.Contains(r)).ToList();
                    foreach (object entity in table.Inserts)
                    {
                        if (table.Meta.Keys.Count > 0 && table.Meta.Generated == null && rows.Any(r => table.Meta.SameKey(r, entity)))
                        {
                            throw new InvalidOperationException("Cannot insert a duplicate key in table " + table.Meta.TableName);
                        }
                        rows.Add(entity);
                    }
                    newRows[table] = rows;
                }

                foreach (TableData table in m_Tables.Values)
                {
                    ColumnMeta generated = table.Meta.Generated;
                    if (generated != null && table.Inserts.Count > 0)
                    {
                        long next = table.Rows.Select(r => Convert.ToInt64(generated.GetValue(r))).DefaultIfEmpty(0).Max() + 1;
                        foreach (object entity in table.Inserts)
                        {
                            generated.SetValue(entity, Convert.ChangeType(next++, generated.Type));
                        }
                    }
                }

                Write(newRows);

                foreach (TableData table in m_Tables.Values)
                {
                    table.Rows = newRows[table];
                    table.Inserts.Clear();
                    table.Deletes.Clear();
                }
            }
        }

        /// <summary>
        /// New entities in the EntitySets of the rows and of the new entities are inserted with them,
        /// as LINQ to SQL does.
        /// </summary>
        private void AddReachableEntities()
        {
            foreach (TableData table in m_Tables.Values.ToList())
            {
                foreach (AssociationMeta association in table.Meta.Associations)
                {
                    TableData other;
                    if (!m_Tables.TryGetValue(association.ElementType, out other))
                    {
                        continue;
                    }
                    foreach (object entity in table.Rows.Concat(table.Inserts).ToList())
                    {
                        var set = EntityMeta.GetMemberValue(association.Holder, entity) as IEnumerable;
                        if (set == null)
                        {
                            continue;
                        }
                        foreach (object item in set)
                        {
                            if (!other.IsTracked(item))
                            {
                                other.Inserts.Add(item);
                            }
                        }
                    }
                }
            }
        }

        private void Load()
        {
            JsonObject file = JsonNode.Parse(File.ReadAllText(m_File)).AsObject();
            foreach (TableData table in m_Tables.Values)
            {
                JsonNode rows;
                if (!file.TryGetPropertyValue(table.Meta.TableName, out rows) || rows == null)
                {
                    continue;
                }
                foreach (JsonNode node in rows.AsArray())
                {
                    object entity = Activator.CreateInstance(table.Meta.Type, true);
                    JsonObject row = node.AsObject();
                    foreach (ColumnMeta column in table.Meta.Columns)
                    {
                        JsonNode value;
                        if (row.TryGetPropertyValue(column.Name, out value))
                        {
                            column.SetValue(entity, value == null ? null : value.Deserialize(column.Type));
                        }
                    }
                    table.Rows.Add(entity);
                }
            }

            foreach (TableData table in m_Tables.Values)
            {
                foreach (AssociationMeta association in table.Meta.Associations)
                {
                    TableData other;
                    if (!m_Tables.TryGetValue(association.ElementType, out other))
                    {
                        continue;
                    }
                    MemberInfo otherKey = EntityMeta.FindMember(association.ElementType, association.OtherKey);
                    foreach (object entity in table.Rows)
                    {
                        object key = EntityMeta.GetMemberValue(EntityMeta.FindMember(table.Meta.Type, association.ThisKey), entity);
                        var set = (IEntitySet)Activator.CreateInstance(typeof(EntitySet<>).MakeGenericType(association.ElementType));
                        set.Load(other.Rows.Where(r => Equals(EntityMeta.GetMemberValue(otherKey, r), key)));
                        EntityMeta.SetMemberValue(association.Holder, entity, set);
                    }
                }
            }
        }

        private void Write(Dictionary<TableData, List<object>> tables)
        {
            var file = new JsonObject();
            foreach (var pair in tables)
            {
                var rows = new JsonArray();
                foreach (object entity in pair.Value)
                {
                    var row = new JsonObject();
                    foreach (ColumnMeta column in pair.Key.Meta.Columns)
                    {
                        row[column.Name] = JsonSerializer.SerializeToNode(column.GetValue(entity), column.Type);
                    }
                    rows.Add(row);
                }
                file[pair.Key.Meta.TableName] = rows;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_File));
            File.WriteAllText(m_File + ".tmp", file.ToJsonString());
            File.Move(m_File + ".tmp", m_File, true);
        }

        /// <summary>No file stays open between calls, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>One table's rows and pending changes; Table&lt;T&gt; is its typed face.</summary>
    internal sealed class TableData
    {
        public readonly DataContext Context;
        public readonly EntityMeta Meta;
        public List<object> Rows = new List<object>();
        public readonly List<object> Inserts = new List<object>();
        public readonly List<object> Deletes = new List<object>();

        public TableData(DataContext context, EntityMeta meta)
        {
            Context = context;
            Meta = meta;
        }

        public bool IsTracked(object entity)
        {
            return Rows.Any(r => ReferenceEquals(r, entity)) || Inserts.Any(r => ReferenceEquals(r, entity));
        }
    }
}
