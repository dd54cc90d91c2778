using System;
using System.Collections.Generic;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Cache of decoded lines keyed by file position. The cache is a chain of contiguous
    /// segments covering the file from offset 0 to the end of the last segment; a segment of
    /// Length L holds one line of TextLength T at its tail, after L - T bytes of uncached gap.
    /// Lengths are relative, so an edit only resizes the segment it falls in. The least recently
    /// picked-up lines are evicted when the cache grows past its capacity.
    /// </summary>
    public class LineCache
    {
        private const int DEFAULT_CAPACITY = 4096;
        private const long MEMORY_BUDGET = 64L << 20;
        // lines picked up within that many last uses count as in use by live iterators
        private const long RECENT = 1024;

        internal sealed class Node
        {
            public long Length;
            public LineModel Model;
            public Node Prev, Next;
            public long Stamp;
        }

        private Node _head, _tail;
        private int _count;
        private long _clock;
        private long _usedMemory;

        public LineCache()
        {
            Capacity = DEFAULT_CAPACITY;
        }

        /// <summary>Maximum number of lines kept.</summary>
        public int Capacity { get; private set; }

        public void Clear()
        {
            _head = _tail = null;
            _count = 0;
            _usedMemory = 0;
        }

        public void IncrementUsedMemory(LineModel item)
        {
            _usedMemory += item.MemorySize;
        }

        public void DecrementUsedMemory(LineModel item)
        {
            _usedMemory -= item.MemorySize;
        }

        /// <summary>
        /// Evicts the least recently used lines when the cache holds a quarter more lines than its
        /// capacity or uses more memory than its budget. Recently used lines (those live
        /// iterators point at) are kept.
        /// </summary>
        public void AdjustCapacity()
        {
            if (_count <= Capacity + Capacity / 4 && _usedMemory <= MEMORY_BUDGET)
                return;
            var nodes = new List<Node>(_count);
            for (Node n = _head; n != null; n = n.Next)
                nodes.Add(n);
            nodes.Sort((a, b) => a.Stamp.CompareTo(b.Stamp));
            int evict = Math.Max(_count - Capacity, _count / 4);
            for (int i = 0; i < evict; i++)
            {
                // the gap of an evicted line joins the next segment: keep it when that one is in use
                Node next = nodes[i].Next;
                if (next == null || next.Stamp < _clock - RECENT)
                    Evict(nodes[i]);
            }
        }

        private void Evict(Node n)
        {
            _usedMemory -= n.Model.MemorySize;
            if (n.Next != null)
                n.Next.Length += n.Length;
            Unlink(n);
        }

        private void Unlink(Node n)
        {
            if (n.Prev != null) n.Prev.Next = n.Next; else _head = n.Next;
            if (n.Next != null) n.Next.Prev = n.Prev; else _tail = n.Prev;
            n.Prev = n.Next = null;
            _count--;
        }

        private Node InsertBefore(Node next, long length, LineModel lm)
        {
            var n = new Node { Length = length, Model = lm, Stamp = ++_clock, Next = next };
            if (next == null)
            {
                n.Prev = _tail;
                if (_tail != null) _tail.Next = n; else _head = n;
                _tail = n;
            }
            else
            {
                n.Prev = next.Prev;
                if (next.Prev != null) next.Prev.Next = n; else _head = n;
                next.Prev = n;
            }
            _count++;
            return n;
        }

        /// <summary>
        /// The segment holding position and the offset of position in it. A position on a
        /// boundary belongs to the segment starting there. Past the last segment the last one is
        /// returned with an offset not below its Length; an empty cache gives a void iterator.
        /// </summary>
        public Iterator Locate(long position, bool pickUp, out long offset)
        {
            long start = 0;
            Node n = _head;
            while (n != null && n.Next != null && start + n.Length <= position)
            {
                start += n.Length;
                n = n.Next;
            }
            offset = position - start;
            if (n != null && pickUp)
                n.Stamp = ++_clock;
            return new Iterator(this, n);
        }

        /// <summary>
        /// Stores a line built at position, dropping the cached lines it overlaps.
        /// </summary>
        public void Store(long position, LineModel lm)
        {
            long end = position + lm.TextLength;
            while (true)
            {
                long start = 0;
                Node n = _head;
                while (n != null && start + n.Length <= position)
                {
                    start += n.Length;
                    n = n.Next;
                }
                if (n == null)
                {
                    InsertBefore(null, end - start, lm);
                    break;
                }
                // n is the first segment ending after position; its line overlaps unless the
                // new line fits in its gap.
                if (end <= start + n.Length - n.Model.TextLength)
                {
                    InsertBefore(n, end - start, lm);
                    n.Length -= end - start;
                    break;
                }
                Drop(n);
            }
            _usedMemory += lm.MemorySize;
            AdjustCapacity();
        }

        /// <summary>Turns the line of a segment into gap of the following segment.</summary>
        private void Drop(Node n)
        {
            _usedMemory -= n.Model.MemorySize;
            if (n.Next != null)
                n.Next.Length += n.Length;
            Unlink(n);
        }

        /// <summary>
        /// Follows an edit of the file: drops the lines touching [position - 1, position +
        /// stripLength] up to the first closed line after it, resizes the gap holding the edit,
        /// and forgets the line numbers after the edit.
        /// </summary>
        public void Edit(long position, long stripLength, long editLength)
        {
            long start = 0;
            Node n = _head;
            while (n != null && start + n.Length < position)
            {
                start += n.Length;
                n = n.Next;
            }
            // n is the first segment ending at or after position
            while (n != null)
            {
                long lineStart = start + n.Length - n.Model.TextLength;
                if (lineStart > position + stripLength)
                    break;
                Node next = n.Next;
                bool closed = TextUtils.IsClosedLine(n.Model.Text);
                long end = start + n.Length;
                Drop(n);
                n = next;
                if (closed && end > position + stripLength)
                    break;
            }
            // the edit now lies in the gap of n (or past the cache)
            if (n != null)
                n.Length += editLength - stripLength;
            for (; n != null; n = n.Next)
                n.Model.LineNumber = 0;
        }

        /// <summary>Forgets all line numbers.</summary>
        public void ClearLineNumbers()
        {
            for (Node n = _head; n != null; n = n.Next)
                n.Model.LineNumber = 0;
        }

        /// <summary>A position on a segment of the cache.</summary>
        public sealed class Iterator
        {
            private readonly LineCache _cache;
            private Node _node;

            internal Iterator(LineCache cache, Node node)
            {
                _cache = cache;
                _node = node;
            }

            public bool IsVoid => _node == null;

            public bool IsLast => _node != null && _node.Next == null;

            public long Length => _node == null ? 0 : _node.Length;

            public LineModel Current
            {
                get { return _node.Model; }
                set { _node.Model = value; }
            }

            public bool MoveNext()
            {
                if (_node == null || _node.Next == null)
                    return false;
                _node = _node.Next;
                return true;
            }

            public bool MovePrior()
            {
                if (_node == null || _node.Prev == null)
                    return false;
                _node = _node.Prev;
                return true;
            }

            public void PickUp()
            {
                if (_node != null)
                    _node.Stamp = ++_cache._clock;
            }

            /// <summary>Appends a segment of length after this one; its line ends at its end.</summary>
            public Iterator InsertAfter(long length, LineModel item)
            {
                return new Iterator(_cache, _cache.InsertBefore(_node == null ? _cache._head : _node.Next, length, item));
            }

            /// <summary>
            /// Splits the segment at length: [0, length) holds first, the rest holds second. The
            /// iterator stays on the first part, or moves to the second when moveToSecond is set.
            /// </summary>
            public void Split(long length, LineModel first, LineModel second, bool moveToSecond)
            {
                Node left = _cache.InsertBefore(_node, length, first);
                _node.Length -= length;
                _node.Model = second;
                _node.Stamp = ++_cache._clock;
                if (!moveToSecond)
                    _node = left;
            }

            public void Resize(long length)
            {
                _node.Length = length;
                _node.Stamp = ++_cache._clock;
            }

            /// <summary>Merges the following segment into this one; join picks the line kept.</summary>
            public void JoinNext(Func<LineModel, LineModel, LineModel> join)
            {
                Node next = _node.Next;
                if (next == null)
                    return;
                _node.Length += next.Length;
                _node.Model = join(_node.Model, next.Model);
                _cache.Unlink(next);
            }
        }
    }
}
