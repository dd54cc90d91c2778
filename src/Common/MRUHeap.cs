using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RALRAREX.Common
{
    /// <summary>
    /// Provides a heap that picks up used items for more efficient LRU access.
    /// Note 1: Similar containers are provided by BCL, but they have a onesided LRU (least recently used) direction only
    ///         which means that you either can't remove LRU items or cannot pick up used items.
    /// Note 2: Used item pick up does not mean to get back a reference to these items as used in many MRU caches, but instead 
    ///         means that the item is selected for being removed next from fixed capacity heaps.
    /// Note 3: Allocation is O(1), free is O(1), pick up is O(1),
    ///         Clear() is O(n), Extend() is O(n), Capacity is O(1).
    /// </summary>
    public struct MRUHeap<T> : IEnumerable<T>
    {
        /// <summary>
        /// Used slots form a circular doubly linked ring. mru points toward more recent slots and
        /// lru toward less recent ones, and the two ends wrap, so _nodes[_top].mru is the least
        /// recently used slot. Free slots form a separate singly linked list through mru, ended by
        /// -1.
        /// </summary>
        private Node[] _nodes;
        /// <summary>
        /// Most recently used slot, or -1 when no slot is allocated.
        /// </summary>
        private int _top;
        /// <summary>
        /// Head of the free list, or -1 when every slot is allocated.
        /// </summary>
        private int _unused;
        public MRUHeap(int capacity)
        {
            // A zero or negative capacity leaves no array. Capacity then reports 0, and Clear
            // leaves both lists empty.
            _nodes = capacity > 0 ? new Node[capacity] : null;
            _top = _unused = 0;
            Clear();
        }

        /// <summary>
        /// Frees all indices.
        /// O(n).
        /// </summary>
        public void Clear()
        {

            // Chains the free slots downward. For capacity 3 this gives _unused = 2, then 2 -> 1
            // -> 0 -> -1, so the highest index is handed out first.
            _unused = Capacity - 1;
            for (int i = _unused; i >= 0; --i)
            {
                _nodes[i].mru = i - 1;
            }
            // Every index goes back on the free list, so earlier allocations are dropped without
            // being unlinked.
            _top = -1;
        }

        /// <summary>
        /// Returns the total capacity of the indexer.
        /// O(1).
        /// </summary>
        public int Capacity
        {
            get { return _nodes != null ? _nodes.Length : 0; }
        }

        /// <summary>
        /// Extends this indexer by the specified extent.
        /// O(n).
        /// </summary>
        public void Extend(int extent)
        {
            if (extent < 0)
            {
                throw new ArgumentException("extent must be non negative");
            }
            if (extent == 0)
            {
                return;
            }
            int capacity = Capacity;
            // Array.Resize copies the existing nodes, so used links and free links keep their
            // indices.
            Array.Resize(ref _nodes, capacity + extent);
            // Each new slot is pushed onto the front of the free list. Extending capacity 2 by 3
            // gives 4 -> 3 -> 2 -> old head.
            for (; capacity < _nodes.Length; ++capacity)
            {
                _nodes[capacity].mru = _unused;
                _unused = capacity;
            }
        }


        /// <summary>
        /// Returns true if this contains un-allocated indices.
        /// O(1).
        /// </summary>
        public bool HasFreeSpace
        {
            get { return _unused >= 0; }
        }

        /// <summary>
        /// Gets the index of the most recently used item.
        /// O(1).
        /// </summary>
        public int Top
        {
            get { return _top; }
        }

        /// <summary>
        /// Gets the least recently used item, or -1 if this is empty.
        /// O(1).
        /// </summary>
        public int Bottom
        {
            // Because the ring wraps, the slot above the top is the oldest one.
            get { return _top >= 0 ? _nodes[_top].mru : -1; }
        }

        /// <summary>
        /// Gets the item above (more recently used) the specified index, or -1, if index is the most recently used index.
        /// Note: This function is a null function if the specified index is not an allocated index. Returned value represents an
        ///       allocated index only.
        /// O(1).
        /// </summary>
        public int Above(int index)
        {
            // The top's mru wraps around to the bottom, so the top is checked first to return -1.
            return index != _top ? _nodes[index].mru : -1;
        }

        /// <summary>
        /// Gets the item below (less recently used) the specified index, or -1, if index is the least recently used index.
        /// Note: This function is a null function if the specified index is not an allocated index. Returned value represents an
        ///       allocated index only.
        /// O(1).
        /// </summary>
        public int Below(int index)
        {
            index = _nodes[index].lru;
            // The bottom's lru wraps around to the top, and that wrap is reported as -1.
            return index != _top ? index : -1;
        }

        /// <summary>
        /// Gets the element stored at the specified index.
        /// O(1).
        /// </summary>
        public ref T this[int index]
        {
            get { return ref _nodes[index].data; }
        }

        /// <summary>
        /// Returns a not-yet allocated index if available, or -1.
        /// O(1).
        /// </summary>
        public int Allocate()
        {
            var index = _unused;
            if (index >= 0)
            {
                _unused = _nodes[index].mru;
                if (_top < 0)
                {
                    // The first used slot forms a ring of one that points to itself.
                    _nodes[index].lru = _nodes[index].mru = index;
                }
                else
                {
                    // The new slot goes between the old top and the wrapped-around bottom, and
                    // then becomes the top.
                    _nodes[index].lru = _top;
                    _nodes[index].mru = _nodes[_top].mru;
                    _nodes[_top].mru = _nodes[_nodes[index].mru].lru = index;
                }
                _top = index;
            }
            return index;
        }

        /// <summary>
        /// Removes the item at the specified index from the heap and free the index.
        /// O(1).
        /// </summary>
        public void Free(int index)
        {
            if (_top == index)
            {
                // If the freed top was the only used slot, its lru points to itself and the ring
                // becomes empty.
                if ((_top = _nodes[index].lru) == index)
                {
                    _top = -1;
                }
            }
            // Unlinking a ring of one only rewrites the slot's own links, which the free-list link below then
            // overwrites.
            _nodes[_nodes[index].lru].mru = _nodes[index].mru;
            _nodes[_nodes[index].mru].lru = _nodes[index].lru;
            _nodes[index].data = default(T);	// just to make it simple to catch reuse bugs.
            // Freed slots go to the front of the free list, so the most recently freed index is
            // reused first.
            _nodes[index].mru = _unused;
            _unused = index;
        }

        /// <summary>
        /// Picks up the specified allocated index from the heap.
        /// Note: This function is a null function if the specified index is not an allocated index.
        /// O(1).
        /// </summary>
        public void PickUp(int index)
        {
            if (_top != index)
            {
                int i = _nodes[index].lru;
                // If index sits directly below the top, it is the bottom. The ring is already in
                // the right cyclic order, so moving _top alone makes it the newest.
                if (_top != i)
                {
                    _nodes[i].mru = _nodes[index].mru;
                    _nodes[_nodes[index].mru].lru = i;
                    _nodes[index].lru = _top;
                    _nodes[index].mru = _nodes[_top].mru;
                    _nodes[_top].mru = _nodes[_nodes[index].mru].lru = index;
                }
                _top = index;
            }
        }

        /// <summary>
        /// Provides an enumerator of all allocated indices ordered in MRU order (descending).
        /// </summary>
        public IEnumerable<int> ItemIndexes
        {
            get
            {
                int t = _top;
                if (t >= 0)
                {
                    do
                    {
                        yield return t;
                    } while ((t = _nodes[t].lru) != _top);
                }
            }
        }

        /// <summary>
        /// Gets an enumerator of the allocated content.
        /// The sequence of the elements represents their MRU order (descending).
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            int t = _top;
            if (t >= 0)
            {
                do
                {
                    yield return _nodes[t].data;
                } while ((t = _nodes[t].lru) != _top);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private struct Node
        {
            public int mru;
            public int lru;
            public T data;
        }
    }
}
