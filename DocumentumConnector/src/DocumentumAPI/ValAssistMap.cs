using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DocumentumAPI
{
    /// <summary>
    /// Implements a dictionary of (name, value) pairs for a value assisted attribute.
    /// </summary>
    [Serializable]
    [ComVisible(true), Guid("1C55F29C-69D0-40d7-BD71-A41530A4C025")]
    public class ValAssistMap
    {
        /// <summary>
        /// The map of attribute names to attribute values
        /// </summary>
        private Dictionary<string, string> _map = new Dictionary<string, string>();

        /// <summary>
        /// Returns number of pairs in the map.
        /// </summary>
        /// <returns>Number of pairs in the map.</returns>
        public int Count
        {
            // Keys in a Dictionary are unique, so this equals the number of distinct keys.
            get { return _map.Keys.Count; }
        }

        /// <summary>
        /// Clear all pairs in the map.
        /// </summary>
        public void Clear()
        {
            _map.Clear();
        }

        /// <summary>
        /// Add a new pair to the map.
        /// </summary>
        /// <param name="key">The key of the pair.</param>
        /// <param name="value">The value of the key/value pair.</param>
        public void Add(string key, string value)
        {
            // Throws if the key is already present or is null; use the indexer to replace an
            // existing value.
            _map.Add(key, value);
        }

        /// <summary>
        /// Returns an enumerator over the pairs in the map.
        /// </summary>
        /// <returns>Enumerator over the pairs in the map.</returns>
        public Dictionary<string, string>.Enumerator GetEnumerator()
        {
            // Returns the struct enumerator so foreach works without boxing; changing the map
            // while enumerating throws.
            return _map.GetEnumerator();
        }

        /// <summary>
        /// Returns true if key found in the map.
        /// </summary>
        /// <param name="key">The key to search.</param>
        /// <returns>True if the key is found in map.</returns>
        public bool ContainsKey(string key)
        {
            return _map.ContainsKey(key);
        }

        /// <summary>
        /// Try to find the value of a key.
        /// </summary>
        /// <param name="key">The key to search.</param>
        /// <param name="value">The value to return if key is found.</param>
        /// <returns>True if the key exists and the value is initialized.</returns>
        public bool TryGetValue(string key, out string value)
        {
            return _map.TryGetValue(key, out value);
        }

        /// <summary>
        /// Get/set the value of the key.
        /// </summary>
        /// <param name="key">The key to get/set.</param>
        public string this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for an absent key; use TryGetValue when the key may
                // be missing.
                return _map[key];
            }
            set
            {
                // Adds the key if absent, otherwise replaces its value, so unlike Add it never
                // throws on a duplicate.
                _map[key] = value;
            }
        }

        /// <summary>
        /// Copy the map to the destination.
        /// </summary>
        /// <param name="destination">The place to copy the ValAssistMap.</param>
        public void CopyTo(ValAssistMap destination)
        {
            // The destination is emptied first, so it ends up with exactly this map's pairs and no
            // leftovers. Copying a map onto itself would clear it before the loop reads it,
            // leaving it empty.
            destination.Clear();
            foreach (KeyValuePair<string, string> kvp in _map)
            {
                destination.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
