// Stand-in for Rhino's API (RhinoCommon): the user dictionary that documents keep their data in.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public int Count => items.Count;

        public bool ContainsKey(string key) => items.ContainsKey(key);

        public bool TryGetValue(string key, out object value) => items.TryGetValue(key, out value);

        public ArchivableDictionary GetDictionary(string key) => items.TryGetValue(key, out var value) ? value as ArchivableDictionary : null;

        public bool Set(string key, string val) => Store(key, val);
        public bool Set(string key, double val) => Store(key, val);
        public bool Set(string key, bool val) => Store(key, val);
        public bool Set(string key, int val) => Store(key, val);
        public bool Set(string key, ArchivableDictionary val) => Store(key, val);

        private bool Store(string key, object value)
        {
            items[key] = value;
            return true;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
