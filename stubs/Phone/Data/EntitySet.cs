// Stand-in for the phone's System.Data.Linq.EntitySet<TEntity>: the "many" side of an
// [Association], a plain list here. DataContext fills it when it loads rows, and inserts the new
// entities in it with its owner (see DataContext.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Data.Linq
{
    internal interface IEntitySet
    {
        void Load(IEnumerable entities);
    }

    public sealed class EntitySet<TEntity> : IList<TEntity>, IEntitySet where TEntity : class
    {
        private readonly List<TEntity> m_Entities = new List<TEntity>();

        public EntitySet()
        {
        }

        void IEntitySet.Load(IEnumerable entities)
        {
            foreach (TEntity entity in entities)
            {
                m_Entities.Add(entity);
            }
        }

        public void AddRange(IEnumerable<TEntity> collection)
        {
            m_Entities.AddRange(collection);
        }

        /// <summary>Replaces the contents with the given entities.</summary>
        public void Assign(IEnumerable<TEntity> entitySource)
        {
            var entities = new List<TEntity>(entitySource);
            m_Entities.Clear();
            m_Entities.AddRange(entities);
        }

        public int Count
        {
            get { return m_Entities.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public TEntity this[int index]
        {
            get { return m_Entities[index]; }
            set { m_Entities[index] = value; }
        }

        /// <summary>
        /// Null and duplicates are added as to any list, unlike LINQ to SQL's EntitySet, whose Add
        /// throws on null and skips an entity already in the set; AddRange adds everything given,
        /// duplicates included.
        /// </summary>
        public void Add(TEntity entity)
        {
            m_Entities.Add(entity);
        }

        public void Insert(int index, TEntity entity)
        {
            m_Entities.Insert(index, entity);
        }

        public void RemoveAt(int index)
        {
            m_Entities.RemoveAt(index);
        }

        public bool Remove(TEntity entity)
        {
            return m_Entities.Remove(entity);
        }

        public void Clear()
        {
            m_Entities.Clear();
        }

        public bool Contains(TEntity entity)
        {
            return m_Entities.Contains(entity);
        }

        public int IndexOf(TEntity entity)
        {
            return m_Entities.IndexOf(entity);
        }

        public void CopyTo(TEntity[] array, int arrayIndex)
        {
            m_Entities.CopyTo(array, arrayIndex);
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return m_Entities.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
