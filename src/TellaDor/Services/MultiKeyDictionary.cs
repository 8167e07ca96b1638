/*
 * Three dictionaries are kept in step: values by primary key, plus a map each way between primary
 * and sub key, so each primary key pairs with one sub key.
 */
using System.Collections.Generic;

namespace TellaDor.Services
{
    // A dictionary whose values are reached by a primary key or by a sub key.
    public class MultiKeyDictionary<K, SubK, V>
    {
        private readonly Dictionary<K, V> _values = new();
        private readonly Dictionary<K, SubK> _subKeys = new();
        private readonly Dictionary<SubK, K> _primaryKeys = new();

        public V this[K primaryKey] => _values[primaryKey];
        /// <summary>
        /// A sub key is first turned into its primary key; a missing key throws
        /// KeyNotFoundException from either indexer.
        /// </summary>
        public V this[SubK subKey] => _values[_primaryKeys[subKey]];

        public void Add(K primaryKey, SubK subKey, V value)
        {
            _values.Add(primaryKey, value);
            _subKeys.Add(primaryKey, subKey);
            _primaryKeys.Add(subKey, primaryKey);
        }

        public K GetPrimaryKey(SubK subKey)
        {
            return _primaryKeys[subKey];
        }

        public SubK GetSubKey(K primaryKey)
        {
            return _subKeys[primaryKey];
        }

        public void Clear()
        {
            _values.Clear();
            _subKeys.Clear();
            _primaryKeys.Clear();
        }
    }
}
