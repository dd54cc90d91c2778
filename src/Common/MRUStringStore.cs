/*
 * Keeps a bounded most-recently-used list of strings and persists it as registry string values
 * named "MRU<n>", each holding "<updateNo>:<text>". Entries are stored oldest first in _mru, while
 * the public list order (indexer, IndexOf, enumeration, CopyTo, RemoveAt) is newest first. Every
 * entry keeps a registry slot number across moves, so Save rewrites only the entries that changed
 * (the _updateEntries newest) and deletes the values of entries that were removed or trimmed.
 * Reload replaces the contents from a key. Add, Remove and Clear change the memory copy, and Save
 * later brings the key in line.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Win32;
using System.Globalization;

namespace RALRAREX.Common
{
    public class MRUStringStore : IReadOnlyList<string>, ICollection<string>, IList<string>, IList, ICollection
    {
        private const string MRU_KEY_PREFIX = "MRU";

        /// <summary>
        /// Item1 is the update number, Item2 the registry slot number (0 means never assigned), and
        /// Item3 the text. Slots past _usedEntries may still hold the slot numbers of removed
        /// entries.
        /// </summary>
        private STuple<int, int, string>[] _mru;
        private int _usedEntries;
        private int _maxEntries;
        /// <summary>
        /// Counts the newest entries at the end of the used range that have not yet been written to
        /// the registry.
        /// </summary>
        private int _updateEntries = 0;

        /// <summary>
        /// Highest update number handed out so far. Add gives each touched entry the next value, so
        /// newer entries sort higher.
        /// </summary>
        private int _lastUpdateNo = 0;

        public MRUStringStore(int maxEntries)
        {
            _maxEntries = maxEntries;
            _mru = new STuple<int, int, string>[_maxEntries];
        }


        public void Reload(RegistryKey mruRootKey)
        {
            List<STuple<int, int, string>> mru = new List<STuple<int, int, string>>();
            if (mruRootKey != null)
            {
                int keyNo;
                foreach (string valueName in mruRootKey.GetValueNames())
                {
                    // Accepts only names made of the prefix followed by digits, and only string
                    // values. NumberStyles.None rejects signs and spaces.
                    if (valueName.StartsWith(MRU_KEY_PREFIX) &&
                        int.TryParse(valueName.Substring(MRU_KEY_PREFIX.Length), NumberStyles.None, CultureInfo.InvariantCulture, out keyNo) &&
                        mruRootKey.GetValueKind(valueName) == RegistryValueKind.String)
                    {
                        string itemData = mruRootKey.GetValue(valueName) as string;
                        if (itemData != null)
                        {
                            int pos = itemData.IndexOf(':');
                            int updateNo;
                            // Splits at the first colon only, and pos > 0 requires at least one
                            // digit before it. For example, "7:a:b" gives update 7 and text "a:b".
                            if (pos > 0 && int.TryParse(itemData.Substring(0, pos), NumberStyles.None, CultureInfo.InvariantCulture, out updateNo))
                            {
                                mru.Add(STuple.New(updateNo, keyNo, itemData.Substring(pos + 1)));
                                _lastUpdateNo = Math.Max(_lastUpdateNo, updateNo);
                            }
                        }
                    }
                }
            }
            _usedEntries = mru.Count;
            if (_maxEntries <= 0)
            {
                // A limit of zero or less takes the number of loaded entries as the limit.
                _maxEntries = _usedEntries;
            }
            // The array is sized to hold every loaded entry even above the limit. Save trims the
            // oldest ones later.
            _mru = new STuple<int, int, string>[Math.Max(_maxEntries, _usedEntries)];
            // List.Sort uses STuple's default comparison. The rest of the class treats the array
            // as oldest first and newest last.
            mru.Sort();
            mru.CopyTo(_mru);

            // Everything just loaded matches the key, so nothing is marked for writing.
            _updateEntries = 0;
        }

        public void Save(RegistryKey mruRootKey)
        {
            if (_usedEntries < _mru.Length)
            {
                // Slots past the used count that still keep a nonzero slot number belonged to
                // removed entries, and their registry values are deleted; an entry removed before
                // it was ever saved has no value. A zero slot number marks the first never-used slot.
                for (int i = _usedEntries; i < _mru.Length; i++)
                {
                    if (_mru[i].Item2 == 0)
                    {
                        break;
                    }
                    mruRootKey?.DeleteValue(MRU_KEY_PREFIX + _mru[i].Item2.ToString(CultureInfo.InvariantCulture), false);
                    _mru[i] = STuple.New(0, 0, (string)null);
                }
            }
            if (_maxEntries < _usedEntries)
            {
                // Deletes the values of the oldest surplus entries and shifts the rest down. With
                // 12 used and a limit of 10, indexes 1 and 0 are deleted and indexes 2..11 move to
                // 0..9.
                int i = _usedEntries - _maxEntries;
                while (--i >= 0)
                {
                    mruRootKey?.DeleteValue(MRU_KEY_PREFIX + _mru[i].Item2.ToString(CultureInfo.InvariantCulture));
                }
                Array.Copy(_mru, _usedEntries - _maxEntries, _mru, 0, _maxEntries);
                _usedEntries = _maxEntries;
                _updateEntries = Math.Min(_updateEntries, _maxEntries);
            }
            if (_maxEntries < _mru.Length)
            {
                Array.Resize(ref _mru, _maxEntries);
            }

            if (mruRootKey != null)
            {
                // Writes only the dirty tail. With a null key, the dirty count is kept so a later
                // Save can still write those entries.
                for (int i = _usedEntries - _updateEntries; i < _usedEntries; i++)
                {
                    var item = _mru[i];
                    mruRootKey.SetValue(MRU_KEY_PREFIX + item.Item2.ToString(CultureInfo.InvariantCulture),
                                item.Item1.ToString(CultureInfo.InvariantCulture) + ":" + item.Item3,
                                RegistryValueKind.String);
                }
                _updateEntries = 0;
            }
        }

        public void ReloadFromFile(string path)
        {
            throw new NotSupportedException();
        }

        public void SaveInFile(string path)
        {
            throw new NotSupportedException();
        }

        public int Count { get { return _usedEntries; } }

        /// <summary>
        /// Public index 0 is the newest entry, which sits at array position _usedEntries-1.
        /// </summary>
        public string this[int index] { get { return _mru[_usedEntries - index - 1].Item3; } }

        public IEnumerator<string> GetEnumerator()
        {
            for (int i = _usedEntries - 1; i >= 0; i--)
            {
                yield return _mru[i].Item3;
            }
        }

        public bool IsReadOnly { get { return false; } }

        object IList.this[int index] { get { return this[index]; } set { throw new NotSupportedException(); } }

        public bool IsFixedSize { get { return true; } }

        public object SyncRoot { get { return this; } }

        public bool IsSynchronized { get { return false; } }


        /// <summary>
        /// Returns the raw array position, searching from newest to oldest with ordinal string
        /// equality.
        /// </summary>
        private int PositionOf(string value)
        {
            int i = _usedEntries;
            while (--i >= 0)
            {
                if (value == _mru[i].Item3)
                {
                    return i;
                }
            }
            return -1;
        }

        string IList<string>.this[int index] { get { return this[index]; } set { throw new NotSupportedException(); } }

        public int IndexOf(string item)
        {
            int i = _usedEntries;
            while (--i >= 0)
            {
                if (item == _mru[i].Item3)
                {
                    // Converts the raw position to the newest-first public index.
                    return _usedEntries - i - 1;
                }
            }
            return -1;
        }

        public bool Contains(string item)
        {
            return PositionOf(item) >= 0;
        }

        void IList<string>.Insert(int index, string item)
        {
            throw new NotSupportedException();
        }

        public void Add(string item)
        {
            // After update numbers pass 99999, they are renumbered 0..used-1 in array order and
            // every entry is marked dirty so the new numbers are saved.
            if (_lastUpdateNo > 99999)
            {
                int j = _usedEntries;
                while (--j >= 0)
                    _mru[j].Item1 = j;
                _lastUpdateNo = _usedEntries;
                _updateEntries = _usedEntries;
            }
            int itemPos = PositionOf(item);
            if (itemPos < 0 && _usedEntries < _maxEntries)
            {
                // Reuses the slot number a removed entry left in this slot. Otherwise it takes the
                // smallest positive number not in use; with used slots 1 and 3, it picks 2.
                int itemNo = _mru[_usedEntries].Item2;
                if (itemNo == 0)
                {
                    do
                    {
                        itemNo++;
                    }
                    while (Array.FindIndex(_mru, 0, _usedEntries, (t) => t.Item2 == itemNo) >= 0);
                }
                _mru[_usedEntries++] = STuple.New(++_lastUpdateNo, itemNo, item);
                _updateEntries++;
                return;
            }
            if (itemPos < 0)
            {
                // The store is full and the item is new, so the oldest entry at position 0 is
                // replaced and its slot number is reused.
                itemPos = 0;
            }
            // An entry outside the dirty tail becomes dirty by moving to the end. One inside the
            // tail leaves the tail size unchanged.
            if (itemPos < _usedEntries - _updateEntries)
            {
                _updateEntries++;
            }
            var keyNo = _mru[itemPos].Item2;
            if (itemPos < _usedEntries - 1)
            {
                Array.Copy(_mru, itemPos + 1, _mru, itemPos, _usedEntries - 1 - itemPos);
            }
            // The entry keeps its slot number, so Save overwrites the same registry value.
            _mru[_usedEntries - 1] = STuple.New(++_lastUpdateNo, keyNo, item);
        }

        int IList.Add(object value)
        {
            Add((string)value);
            // The added or refreshed string is always the newest, which is public index 0.
            return 0;
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(string item)
        {
            int pos = PositionOf(item);
            if (pos < 0)
            {
                return false;
            }
            // Shrinks the dirty count when the removed entry lay in the dirty tail, that is, when
            // pos >= old used - _updateEntries.
            if (pos + _updateEntries > --_usedEntries)
            {
                _updateEntries--;
            }
            if (pos == _usedEntries)
            {
                // Removing the newest entry only clears its text. Its slot number stays so Save
                // deletes that value and Add can reuse the slot.
                _mru[_usedEntries].Item3 = null;
                return true;
            }
            var removed = _mru[pos];
            Array.Copy(_mru, pos + 1, _mru, pos, _usedEntries - pos);
            // The removed entry's slot number moves to the first unused slot, where Save and Add
            // look for it.
            _mru[_usedEntries] = STuple.New(removed.Item1, removed.Item2, (string)null);
            return true;
        }

        bool IList.Contains(object value)
        {
            return value is string ? Contains((string)value) : false;
        }

        int IList.IndexOf(object value)
        {
            return value is string ? IndexOf((string)value) : -1;
        }

        void IList.Remove(object value)
        {
            if (value is string)
            {
                Remove((string)value);
            }
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _usedEntries)
            {
                throw new IndexOutOfRangeException();
            }
            _usedEntries--;
            // Public indexes count from the newest entry, so any index below _updateEntries lies
            // in the dirty tail.
            if (index < _updateEntries)
            {
                _updateEntries--;
            }
            if (index == 0)
            {
                _mru[_usedEntries].Item3 = null;
                return;
            }
            // Maps the public index to an array position with the new count. With 5 entries,
            // public index 2 is position 4-2=2, and the 2 newer entries shift down.
            var pos = _usedEntries - index;
            var item = _mru[pos];
            Array.Copy(_mru, pos + 1, _mru, pos, index);
            _mru[_usedEntries] = STuple.New(item.Item1, item.Item2, (string)null);
        }


        public void Clear()
        {
            // Clears only the texts. Slot numbers remain so the next Save deletes every stored
            // value.
            int i = _usedEntries;
            while (--i >= 0)
                _mru[i].Item3 = null;
            _usedEntries = _updateEntries = 0;
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            // Copies newest first, in the same order as the indexer.
            int i = _usedEntries;
            while (--i >= 0)
                array[arrayIndex++] = _mru[i].Item3;
        }

        public void CopyTo(Array array, int index)
        {
            int i = _usedEntries;
            while (--i >= 0)
                array.SetValue(_mru[i].Item3, index++);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
