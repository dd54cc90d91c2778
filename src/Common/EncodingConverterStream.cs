using System;
using System.IO;
using System.Text;

namespace RALRAREX.Common
{
    /// <summary>
    /// Read-only stream that re-encodes the text of another stream from a source encoding into a
    /// target encoding.
    /// </summary>
    public class EncodingConverterStream : TextConverterStream
    {
        private readonly Encoding _targetEncoding;
        private byte[] _strip;
        private char[] _chars;

        public EncodingConverterStream(Stream stream, Encoding sourceEncoding, Encoding targetEncoding, bool disposeStream)
            : base(stream, sourceEncoding, disposeStream)
        {
            _targetEncoding = targetEncoding;
        }

        /// <summary>
        /// Ends the text at the first NUL character (clipboard text carries a terminating NUL).
        /// </summary>
        public bool TruncateOnZero { get; set; }

        /// <summary>
        /// Lets a derived stream change the decoded characters of a strip in place; returns the
        /// number of characters kept.
        /// </summary>
        protected virtual int ConvertChars(char[] chars, int count)
        {
            return count;
        }

        protected override bool LoadBuffer()
        {
            if (_finish || _stream == null)
                return false;
            if (_decoder == null)
            {
                _decoder = _encoding.GetDecoder();
                _encoder = _targetEncoding.GetEncoder();
                _strip = new byte[READ_STRIP_LENGTH];
                _chars = new char[_encoding.GetMaxCharCount(READ_STRIP_LENGTH + 4)];
                _buffer = new byte[_targetEncoding.GetMaxByteCount(_chars.Length)];
            }
            int cbread = _stream.Read(_strip, 0, READ_STRIP_LENGTH);
            // Only the real end of the source flushes the decoder, so a character split between
            // two reads is kept whole.
            bool flush = cbread == 0;
            int cch = _decoder.GetChars(_strip, 0, cbread, _chars, 0, flush);
            int zero = TruncateOnZero ? Array.IndexOf(_chars, '\0', 0, cch) : -1;
            if (zero >= 0)
            {
                cch = zero;
                flush = true;
            }
            cch = ConvertChars(_chars, cch);
            _bufferPos = 0;
            _bufferBound = _encoder.GetBytes(_chars, 0, cch, _buffer, 0, flush);
            _finish = flush;
            return _bufferBound > 0 || !flush;
        }
    }
}
