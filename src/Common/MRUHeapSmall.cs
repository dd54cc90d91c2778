/*
 * Keeps up to Capacity values in a fixed array ordered from most to least recently used, addressed
 * by stable slot indexes, without allocating per item. Allocated slots form a circular doubly
 * linked ring: lru points to the next older node, mru to the next newer one, _top is the newest,
 * and the newest node's mru is the oldest. Free slots form a singly linked stack through mru,
 * headed by _unused, and are marked by lru == USHORT_INVALID. Allocate, Free, PickUp and the
 * by-value methods relink nodes in place, so an index stays valid until that slot is freed.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 0660, 0661

namespace RALRAREX.Common
{
    /// <summary>
    /// Small MRU Heap with limited capacity size
    /// </summary>
    public struct MRUHeapSmall<T> : IEnumerable<T>
    {
        /// <summary>
        /// A slot is either linked into the ring or sitting on the free stack, where only mru is
        /// meaningful.
        /// </summary>
        private struct Node
        {
            public UInt16 mru;
            public UInt16 lru;
            public T data;
        }

        /// <summary>
        /// Means "no node". Extend keeps capacity below this value, so a real slot index never
        /// equals it.
        /// </summary>
        private const UInt16 USHORT_INVALID = 0xFFFF;

        /// <summary>
        /// Arrays are reference types, so copies of this struct share node storage but each copy
        /// keeps its own _top and _unused.
        /// </summary>
        private Node[] _nodes;
        private UInt16 _top;
        private UInt16 _unused;

        public MRUHeapSmall(UInt16 capacity)
        {
            _nodes = (capacity > 0) ? new Node[capacity] : null;
            _unused = _top = 0;
            Clear();
        }

        public void Clear()
        {
            // Builds the free stack Capacity-1 → … → 0. For node 0, n - 1 wraps to 0xFFFF, which
            // ends the stack. With capacity 3 that gives _unused=2, 2→1→0→end. With capacity 0,
            // _unused also becomes 0xFFFF.
            _unused = (UInt16)(Capacity - 1);
            for (int n = Capacity - 1; n >= 0; n--)
            {
                _nodes[n].lru = USHORT_INVALID;
                _nodes[n].mru = (UInt16)(n - 1);
            }
            _top = USHORT_INVALID;
        }

        public int Capacity
        {
            get
            {
                return _nodes != null ? _nodes.Length : 0;
            }
        }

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
            int oldNodesCount = (_nodes != null ? _nodes.Length : 0);
            // The largest allowed capacity is 65534, so slot indexes stay clear of USHORT_INVALID.
            if (oldNodesCount + extent >= USHORT_INVALID)
            {
                throw new ArgumentException("capacity exceed max value.");
            }

            Array.Resize(ref _nodes, oldNodesCount + extent);
            // Each new slot is pushed onto the free stack, so the highest new index is handed out
            // first.
            for (; oldNodesCount < _nodes.Length; oldNodesCount++)
            {
                _nodes[oldNodesCount].lru = USHORT_INVALID;
                _nodes[oldNodesCount].mru = _unused;
                _unused = (UInt16)oldNodesCount;
            }
        }

        public bool HasFreeSpace { get { return _unused != USHORT_INVALID; } }

        public int Top { get { return (_top != USHORT_INVALID) ? _top : -1; } }

        /// <summary>
        /// Because the ring is circular, the node newer than the top is the oldest one.
        /// </summary>
        public int Bottom { get { return (_top != USHORT_INVALID) ? _nodes[_top].mru : -1; } }

        public int Above(int index)
        {
            // Returns -1 at the top instead of wrapping around to the bottom.
            return (index != _top) ? _nodes[index].mru : -1;
        }

        public int Below(int index)
        {
            int below = _nodes[index].lru;
            // Returns -1 at the bottom, where the next older link would wrap back to the top.
            return (below != _top) ? below : -1;
        }

        public ref T this[int index]
        {
            get { return ref _nodes[index].data; }
        }

        /// <summary>
        /// When no slot is free, this returns 65535 (USHORT_INVALID), not -1.
        /// </summary>
        public int Allocate()
        {
            UInt16 n = _unused;
            if (n != USHORT_INVALID)
            {
                _unused = _nodes[n].mru;
                if (_top == USHORT_INVALID)
                {
                    // A lone node links to itself in both directions.
                    _nodes[n].lru = _nodes[n].mru = n;
                }
                else
                {
                    // Splices the new node between the old top and the bottom. With capacity 3,
                    // the first call gives 2 (self-linked) and the second gives 1: 1.lru=2,
                    // 1.mru=2, 2.mru=1, 2.lru=1, and the top becomes 1.
                    _nodes[n].lru = _top;
                    _nodes[n].mru = _nodes[_top].mru;
                    _nodes[_top].mru = _nodes[_nodes[n].mru].lru = n;
                }
                _top = n;
            }
            return n;
        }

        public T Free(int index)
        {
            if (_nodes[index].lru == USHORT_INVALID)
            {
                throw new ArgumentException("Element is not allocated");
            }
            // Freeing the top hands the top to the next older node. If that node is the freed one
            // itself, it was the only node and the ring becomes empty.
            if (_top == index)
            {
                _top = _nodes[index].lru;
                if (_top == index)
                {
                    _top = USHORT_INVALID;
                }
            }
            _nodes[_nodes[index].lru].mru = _nodes[index].mru;
            _nodes[_nodes[index].mru].lru = _nodes[index].lru;

            T data = _nodes[index].data;
            _nodes[index].data = default(T);
            _nodes[index].lru = USHORT_INVALID;
            // Pushes the slot back onto the free stack so the next Allocate reuses it.
            _nodes[index].mru = _unused;
            _unused = (UInt16)index;
            return data;
        }

        public void PickUp(int index)
        {
            if (_nodes[index].lru == USHORT_INVALID)
            {
                throw new ArgumentException("Element is not allocated");
            }
            if (_top != index)
            {
                UInt16 lru = _nodes[index].lru;
                // If the node's older neighbour is the top, the node is the bottom. Moving _top
                // onto it rotates the ring with no relinking.
                if (_top != lru)
                {
                    _nodes[lru].mru = _nodes[index].mru;
                    _nodes[_nodes[index].mru].lru = lru;

                    _nodes[index].lru = _top;
                    _nodes[index].mru = _nodes[_top].mru;
                    _nodes[_top].mru = _nodes[_nodes[index].mru].lru = (UInt16)index;
                }
                _top = (UInt16)index;
            }
        }

        /// <summary>
        /// Walks from newest to oldest and returns the first match under
        /// EqualityComparer&lt;T&gt;.Default without changing the order.
        /// </summary>
        public int FindItem(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            UInt16 n = _top;
            if (n != USHORT_INVALID)
            {
                do
                {
                    if (comparer.Equals(item, _nodes[n].data))
                    {
                        return n;
                    }
                    n = _nodes[n].lru;
                }
                while (n != _top);
            }
            return -1;
        }

        /// <summary>
        /// Finds an item like FindItem, then moves it to the top using the same relinking as
        /// PickUp.
        /// </summary>
        public int PopUpItem(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            UInt16 n = _top;
            if (n != USHORT_INVALID)
            {
                do
                {
                    if (comparer.Equals(item, _nodes[n].data))
                    {
                        if (_top != n)
                        {
                            UInt16 lru = _nodes[n].lru;
                            if (_top != lru)
                            {
                                _nodes[lru].mru = _nodes[n].mru;
                                _nodes[_nodes[n].mru].lru = lru;

                                _nodes[n].lru = _top;
                                _nodes[n].mru = _nodes[_top].mru;
                                _nodes[_top].mru = _nodes[_nodes[n].mru].lru = n;
                            }
                            _top = n;
                        }
                        return n;
                    }
                    n = _nodes[n].lru;
                }
                while (n != _top);
            }
            return -1;
        }

        /// <summary>
        /// Frees the newest slot whose data matches, with the same unlinking as Free, and returns
        /// the slot index instead of the data.
        /// </summary>
        public int FreeItem(T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            UInt16 n = _top;
            if (n != USHORT_INVALID)
            {
                do
                {
                    if (comparer.Equals(item, _nodes[n].data))
                    {
                        if (_top == n)
                        {
                            _top = _nodes[n].lru;
                            if (_top == n)
                            {
                                _top = USHORT_INVALID;
                            }
                        }
                        _nodes[_nodes[n].lru].mru = _nodes[n].mru;
                        _nodes[_nodes[n].mru].lru = _nodes[n].lru;
                        _nodes[n].data = default(T);
                        _nodes[n].lru = USHORT_INVALID;
                        _nodes[n].mru = _unused;
                        _unused = n;
                        return n;
                    }
                    n = _nodes[n].lru;
                }
                while (n != _top);
            }
            return -1;
        }

        /// <summary>
        /// The walk is lazy, runs from newest to oldest and stops when it reaches _top again.
        /// </summary>
        public IEnumerable<int> ItemIndexes
        {
            get
            {
                UInt16 n = _top;
                if (n != USHORT_INVALID)
                {
                    do { yield return n; n = _nodes[n].lru; } while (n != _top);
                }
            }
        }


        /// <summary>
        /// Yields data in the same newest-to-oldest order as ItemIndexes.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            UInt16 n = _top;
            if (n != USHORT_INVALID)
            {
                do { yield return _nodes[n].data; n = _nodes[n].lru; } while (n != _top);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
