/*
 * Stores string-to-long pairs as rows of a LINQ to SQL table and offers dictionary-like operations
 * over them. Every public operation locks one private object, and GetLock hands it out so callers
 * can hold it across several calls. Because C# locks are re-entrant, Set, Remove and ContainsKey
 * can call GetValueWithKey while already holding it. Lookups go through one precompiled query, and
 * each change is written with SubmitChanges before the lock is released.
 */
using System;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Datatypes
{

    public class DictionaryDataContext : DataContext
    {
        /// <summary>
        /// Compiled once and shared by all instances; it selects every row whose Key equals the
        /// argument.
        /// </summary>
        private static Func<DictionaryDataContext, string, IQueryable<StringLongKVP>>
            ValueWithKey =
                CompiledQuery.Compile(
                    (DictionaryDataContext db, string key) => (from p in db.Items where p.Key == key select p));

        private object _lock = new Object();

        public DictionaryDataContext(string connectionString)
            : base(connectionString)
        {

        }

        public object GetLock()
        {
            return _lock;
        }

        public Table<StringLongKVP> Items;

        public void Set(Dictionary<string, long> dictionary)
        {
            lock (_lock)
            {
                // Inserts each pair as a new row without looking up existing keys, then writes all
                // inserts with one SubmitChanges call.
                foreach (var pair in dictionary)
                {
                    Items.InsertOnSubmit(new StringLongKVP() {Key = pair.Key, Value = pair.Value});
                }
                base.SubmitChanges();
            }
        }
        public void Set(string key, long value)
        {
            lock (_lock)
            {
                // An existing key has its tracked row updated in place; a missing key gets a new
                // row.
                var existing = GetValueWithKey(key);

                if (existing == null)
                {
                    Items.InsertOnSubmit(new StringLongKVP() {Key = key, Value = value});
                    base.SubmitChanges();
                }
                else
                {
                    existing.Value = value;
                    base.SubmitChanges();
                }
            }
        }

        public bool Remove(string key)
        {
            lock (_lock)
            {
                var existing = GetValueWithKey(key);
                if (existing != null)
                {
                    Items.DeleteOnSubmit(existing);
                    base.SubmitChanges();
                    return true;
                }
                return false;
            }
        }

        public bool ContainsKey(string key)
        {
            lock (_lock)
            {
                var existing = GetValueWithKey(key);
                return !(existing == null);
            }
        }

        public Dictionary<object, object> AsDictionary()
        {
            lock (_lock)
            {
                var dictionary = new Dictionary<object, object>();

                foreach (var model in Items)
                {
                    // Dictionary.Add throws ArgumentException if two rows share a key.
                    dictionary.Add(model.Key, model.Value);
                }

                return dictionary;
            }
        }

        public StringLongKVP GetValueWithKey(string key)
        {
            lock (_lock)
            {
                // Returns the first matching row, or null when none exists; later matches are
                // ignored.
                List<StringLongKVP> matches = ValueWithKey(this, key).ToList();
                if (matches.Count > 0)
                {
                    return matches.ElementAt(0);
                }
                else
                {
                    return null;
                }
            }
           
        }
    }
}
