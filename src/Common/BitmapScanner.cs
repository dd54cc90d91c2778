using System.Linq;

namespace RALRAREX.Common
{
    /// <summary>
    /// Streaming scanner for a few byte patterns made of code units of a fixed length (e.g. the line breaks
    /// of an encoding). Matches start at code unit bounds counted from Reset; of two patterns where one
    /// starts the other (\r and \r\n) the longer one wins, so a shorter match is decided by the next unit
    /// or by Finish.
    /// </summary>
    public sealed class BitmapScanner : IScanner<byte>
    {
        private readonly byte[][] _patterns;
        private readonly int _unitLength;
        // bytes of the open candidate, followed by the unit being filled
        private readonly byte[] _pending;
        private int _pendingLength;
        private int _unitFill;
        // length of the longest pattern the candidate already equals
        private int _complete;
        // the unit after a decided shorter match is a match of its own
        private bool _queued;

        public BitmapScanner(int unitLength, params byte[][] patterns)
        {
            _unitLength = unitLength;
            _patterns = patterns;
            MaxMatchLength = patterns.Max(p => p.Length);
            _pending = new byte[MaxMatchLength + unitLength];
        }

        public int MaxMatchLength { get; }

        public bool HasMatch { get; private set; }

        /// <summary>Index of the match start in the data of the last Scan (may be negative).</summary>
        public int MatchIndex { get; private set; }

        /// <summary>Distance from the index returned by Scan back to the match start.</summary>
        public int MatchOffset { get; private set; }

        public int MatchLength { get; private set; }

        public int SurmisedMatchOffset => _pendingLength + _unitFill;

        public void Reset()
        {
            _pendingLength = _unitFill = _complete = 0;
            _queued = HasMatch = false;
        }

        public bool NextMatch()
        {
            HasMatch = false;
            if (_queued)
            {
                _queued = false;
                MatchIndex += MatchOffset - _unitLength;
                Report(_unitLength, _unitLength);
            }
            return HasMatch;
        }

        public bool Probe(byte letter)
        {
            HasMatch = false;
            _pending[_pendingLength + _unitFill++] = letter;
            if (_unitFill < _unitLength)
            {
                return false;
            }
            _unitFill = 0;
            _pendingLength += _unitLength;
            if (Check(out bool equal, out bool longer))
            {
                if (equal)
                {
                    _complete = _pendingLength;
                }
                return !longer && Report(_complete, _complete);
            }
            int complete = _complete;
            int total = _pendingLength;
            // start over with the last unit
            System.Array.Copy(_pending, total - _unitLength, _pending, 0, _unitLength);
            _pendingLength = _unitLength;
            _complete = 0;
            bool prefix = total > _unitLength && Check(out equal, out longer);
            if (!prefix)
            {
                _pendingLength = 0;
            }
            else if (equal)
            {
                _complete = _unitLength;
            }
            if (complete > 0)
            {
                _queued = prefix && equal && !longer;
                HasMatch = true;
                MatchLength = complete;
                MatchOffset = total;
                if (_queued)
                {
                    _pendingLength = _complete = 0;
                }
                return true;
            }
            return prefix && equal && !longer && Report(_unitLength, _unitLength);
        }

        public int Scan(byte[] data, int start, int length)
        {
            HasMatch = false;
            for (int i = start; i < start + length;)
            {
                if (Probe(data[i++]))
                {
                    MatchIndex = i - MatchOffset;
                    return i;
                }
            }
            return start + length;
        }

        public void Finish()
        {
            HasMatch = false;
            if (_complete > 0)
            {
                MatchIndex -= _pendingLength;
                Report(_complete, _pendingLength + _unitFill);
            }
            _pendingLength = _unitFill = 0;
        }

        private bool Report(int length, int offset)
        {
            HasMatch = true;
            MatchLength = length;
            MatchOffset = offset;
            _pendingLength = _complete = 0;
            return true;
        }

        /// <summary>
        /// Whether the candidate starts a pattern, equals one, or starts a longer one.
        /// </summary>
        private bool Check(out bool equal, out bool longer)
        {
            equal = longer = false;
            foreach (byte[] pattern in _patterns)
            {
                int i = 0;
                while (i < _pendingLength && i < pattern.Length && pattern[i] == _pending[i])
                {
                    i++;
                }
                if (i == _pendingLength)
                {
                    equal |= pattern.Length == i;
                    longer |= pattern.Length > i;
                }
            }
            return equal || longer;
        }
    }
}
