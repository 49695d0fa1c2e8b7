using System.Collections.Generic;

namespace Fendelix.Phone.Util
{
    /// <summary>
    /// Prefix index: each word added points at an item, and Search returns every item with a word
    /// that starts with the prefix, each item once. With ignoreCase, "ann" finds "Anna".
    /// </summary>
    public class FruitTrie<T>
    {
        private class Node
        {
            public Dictionary<char, Node> Children = new Dictionary<char, Node>();
            public List<T> Items = new List<T>();
        }

        private Node m_Root = new Node();
        private bool m_IgnoreCase;

        public FruitTrie(bool ignoreCase)
        {
            m_IgnoreCase = ignoreCase;
        }

        /// <summary>
        /// A null or empty word adds nothing, so an unset name part can be passed as it is.
        /// </summary>
        public void AddWord(string word, T item)
        {
            if (string.IsNullOrEmpty(word))
                return;
            Node node = m_Root;
            foreach (char c in Normalize(word))
            {
                Node child;
                if (!node.Children.TryGetValue(c, out child))
                {
                    child = new Node();
                    node.Children[c] = child;
                }
                node = child;
            }
            node.Items.Add(item);
        }

        public IEnumerable<T> Search(string prefix)
        {
            List<T> results = new List<T>();
            Node node = m_Root;
            foreach (char c in Normalize(prefix))
            {
                if (!node.Children.TryGetValue(c, out node))
                    return results;
            }

            Dictionary<T, bool> seen = new Dictionary<T, bool>();
            Stack<Node> pending = new Stack<Node>();
            pending.Push(node);
            while (pending.Count > 0)
            {
                Node current = pending.Pop();
                foreach (T item in current.Items)
                {
                    if (!seen.ContainsKey(item))
                    {
                        seen[item] = true;
                        results.Add(item);
                    }
                }
                foreach (Node child in current.Children.Values)
                    pending.Push(child);
            }
            return results;
        }

        private string Normalize(string word)
        {
            return m_IgnoreCase ? word.ToLowerInvariant() : word;
        }
    }
}
