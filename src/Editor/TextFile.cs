using System;
using System.Text;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    /// <summary>
    /// A byte store read as text: encoding, byte order mark, code units and line breaks.
    /// </summary>
    public partial class TextFile : RawDataFile
    {
        private const int GUESS_SAMPLE_LENGTH = 0x10000;

        private Encoding _encoding;
        // line break code units in the file encoding
        private byte[] _cr;
        private byte[] _lf;
        // cached PreambleLength, -1 when unknown
        private long _preambleLength = -1;

        /// <summary>
        /// Opens a text file.
        /// </summary>
        /// <param name="encoding">Encoding of the file, or null to guess it</param>
        public TextFile(string filePath, Encoding encoding, OpenMode openMode)
            : base(filePath, openMode)
        {
            Encoding = encoding ?? GuessEncoding();
            OnRawDataFileModified += (file, position, stripLength, editLength) => _preambleLength = -1;
        }

        #region Encoding

        /// <summary>
        /// How the bytes are read; setting it reinterprets the bytes (no conversion).
        /// </summary>
        public Encoding Encoding
        {
            get => _encoding;
            set
            {
                _encoding = value;
                _cr = value.GetBytes("\r");
                _lf = value.GetBytes("\n");
                _preambleLength = -1;
                OnPropertyChanged(nameof(Encoding));
            }
        }

        /// <summary>Bytes per code unit (1, 2 or 4).</summary>
        public int CharBlockLength => _lf.Length;

        /// <summary>Length of the byte order mark of the encoding found at the file start, else 0.</summary>
        public long PreambleLength
        {
            get
            {
                if (_preambleLength < 0)
                {
                    _preambleLength = ReadPreambleLength();
                }
                return _preambleLength;
            }
        }

        private long ReadPreambleLength()
        {
            byte[] preamble = _encoding.GetPreamble();
            if (preamble.Length == 0 || Size < preamble.Length)
            {
                return 0;
            }
            byte[] head = new byte[preamble.Length];
            Read(0, head.Length, head, 0);
            for (int i = 0; i < head.Length; i++)
            {
                if (head[i] != preamble[i])
                {
                    return 0;
                }
            }
            return preamble.Length;
        }

        /// <summary>
        /// The encoding found from the byte order mark, else UTF-8 if the start of the file is valid
        /// UTF-8, else the system default.
        /// </summary>
        public Encoding GuessEncoding()
        {
            byte[] head = new byte[(int)Math.Min(GUESS_SAMPLE_LENGTH, Size)];
            int n = Read(0, head.Length, head, 0);
            foreach (Encoding encoding in new Encoding[] { new UTF32Encoding(false, true), new UTF32Encoding(true, true), Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] preamble = encoding.GetPreamble();
                int i = 0;
                while (i < preamble.Length && i < n && head[i] == preamble[i])
                {
                    i++;
                }
                if (i == preamble.Length)
                {
                    return encoding;
                }
            }
            return IsUtf8(head, n) ? Encoding.UTF8 : Encoding.Default;
        }

        /// <summary>
        /// True if the bytes are valid UTF-8; a sequence cut by the end of the sample counts as valid.
        /// </summary>
        private static bool IsUtf8(byte[] data, int length)
        {
            for (int i = 0; i < length;)
            {
                int b = data[i++];
                int follow = b < 0x80 ? 0 : b >= 0xC2 && b < 0xE0 ? 1 : b >= 0xE0 && b < 0xF0 ? 2 : b >= 0xF0 && b < 0xF5 ? 3 : -1;
                if (follow < 0)
                {
                    return false;
                }
                for (; follow > 0 && i < length; follow--)
                {
                    if ((data[i++] & 0xC0) != 0x80)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Aligns a position to a code unit and clamps it to the text range [PreambleLength, Size].
        /// </summary>
        public long AdjustFilePosition(long position)
        {
            long start = PreambleLength;
            position = Math.Max(start, Math.Min(position, Size));
            return position - (position - start) % CharBlockLength;
        }

        #endregion

        #region Line breaks

        /// <summary>
        /// A scanner for the line breaks (\r\n, \n, \r) of the encoding.
        /// </summary>
        public BitmapScanner GetLineBreakScanner()
        {
            byte[] crlf = new byte[_cr.Length + _lf.Length];
            _cr.CopyTo(crlf, 0);
            _lf.CopyTo(crlf, _cr.Length);
            return new BitmapScanner(CharBlockLength, crlf, _lf, _cr);
        }

        /// <summary>
        /// True at the text start, at the end and just past a line break.
        /// </summary>
        internal bool IsLineBoundary(FileBuffer buffer, long position)
        {
            if (position <= PreambleLength || position >= Size)
            {
                return true;
            }
            long unit = position - CharBlockLength;
            return IsUnit(buffer, unit, _lf) || (IsUnit(buffer, unit, _cr) && !IsUnit(buffer, position, _lf));
        }

        internal bool IsUnit(FileBuffer buffer, long position, byte[] unit)
        {
            if (position + unit.Length > Size)
            {
                return false;
            }
            if (position < buffer.Position || position + unit.Length > buffer.Position + buffer.Bound)
            {
                // re-read a window that holds the position, with room on both sides
                long start = Math.Max(0, Math.Min(position - buffer.Data.Length / 2, Size - buffer.Data.Length));
                buffer.Position = start;
                buffer.Bound = Read(start, (int)Math.Min(buffer.Data.Length, Size - start), buffer.Data, 0);
            }
            int index = (int)(position - buffer.Position);
            for (int i = 0; i < unit.Length; i++)
            {
                if (buffer.Data[index + i] != unit[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The start of the line at or before position.
        /// </summary>
        /// <param name="maxDistance">Looks back at most that many bytes; the bound is then taken as a line start</param>
        /// <param name="inclusive">Accept position itself when it is a line start; else the start strictly before it</param>
        public long SearchLineStartPosition(FileBuffer buffer, long position, long maxDistance, bool inclusive)
        {
            int unit = CharBlockLength;
            long limit = AdjustFilePosition(position - maxDistance);
            if (limit < position - maxDistance)
            {
                limit += unit;
            }
            long p = AdjustFilePosition(position);
            for (p = inclusive ? p : p - unit; p > limit; p -= unit)
            {
                if (IsLineBoundary(buffer, p))
                {
                    return p;
                }
            }
            return Math.Min(limit, position);
        }

        public long SearchLineStartPosition(long position, long maxDistance, bool inclusive)
        {
            return SearchLineStartPosition(new FileBuffer(), position, maxDistance, inclusive);
        }

        /// <summary>
        /// The end (past the line break) of the line at or after position.
        /// </summary>
        /// <param name="maxDistance">Looks ahead at most that many bytes; the bound is then taken as a line end</param>
        /// <param name="inclusive">Accept position itself when it is a line end; else the end strictly after it</param>
        public long SearchLineEndPosition(FileBuffer buffer, long position, long maxDistance, bool inclusive)
        {
            int unit = CharBlockLength;
            long limit = AdjustFilePosition(Math.Min(Size, position + maxDistance));
            long p = AdjustFilePosition(position);
            for (p = inclusive ? p : p + unit; p < limit; p += unit)
            {
                if (IsLineBoundary(buffer, p))
                {
                    return p;
                }
            }
            return Math.Max(limit, position);
        }

        #endregion
    }
}
