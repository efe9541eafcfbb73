// Stand-in for Microsoft.BizTalk.ExplorerOM.BtsCollection (BizTalk Server's catalog object model, not served by any registry).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// The catalog collections (ApplicationCollection, SendPortCollection, ...): enumerable, counted
    /// and indexed by name; a name that is not there gives null, as the callers expect.
    /// </summary>
    public class BtsCollection<T> : IEnumerable where T : class
    {
        private readonly List<T> _items;
        private readonly System.Func<T, string> _name;

        internal BtsCollection(IEnumerable<T> items, System.Func<T, string> name)
        {
            _items = items.ToList();
            _name = name;
        }

        public int Count => _items.Count;

        public T this[string name] => _items.FirstOrDefault(i => _name(i) == name);

        public T this[int index] => _items[index];

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
