/*
 * A titled group of items that enumerates over its own copy of them; two groups are equal and hash
 * alike whenever their titles match, whatever items they hold.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using System.Windows.Controls;

namespace Fendelix.Phone.ViewComponents
{
    public class ListGroup<T> : IEnumerable<T>
    {
        public ListGroup(string name, IEnumerable<T> items)
        {
            Title = name;
            // Copied into a new list, so later changes to the source sequence do not affect the
            // group.
            Items = new List<T>(items);
        }

        public override bool Equals(object obj)
        {
            ListGroup<T> lg = obj as ListGroup<T>;
            return (lg != null && Title.Equals(lg.Title));
        }

        public override int GetHashCode()
        {
            return Title.GetHashCode();
        }

        public string Title { get; set; }

        public IList<T> Items { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
