/*
 * Exposes converted text as a forward-only, read-only byte stream. Read hands out bytes from the
 * window _buffer[_bufferPos.._bufferBound) and calls the derived LoadBuffer whenever that window
 * is empty, until LoadBuffer reports the end. Seeking, Length, Position and Write all throw
 * NotSupportedException. Dispose closes the wrapped stream only when the constructor was asked to,
 * and in every case drops the reference and sets _finish.
 */
using System;
using System.IO;
using System.Text;

namespace RALRAREX.Common
{
    /// <summary>
    /// Read-only stream that converts the text of another stream strip by strip; a derived class
    /// fills <c>_buffer[_bufferPos.._bufferBound)</c> in <see cref="LoadBuffer"/>.
    /// </summary>
    public abstract class TextConverterStream : Stream
    {
        protected const int READ_STRIP_LENGTH = 4096;

        protected Stream _stream;
        protected Encoding _encoding;
        protected Decoder _decoder;
        protected Encoder _encoder;
        protected byte[] _buffer;
        protected int _bufferPos;
        protected int _bufferBound;
        protected bool _finish;
        private readonly bool _disposeStream;

        protected TextConverterStream(Stream stream, Encoding encoding, bool disposeStream)
        {
            _stream = stream;
            _encoding = encoding;
            _disposeStream = disposeStream;
        }

        /// <summary>
        /// Fills the buffer with the next converted strip; false at the end of the text.
        /// </summary>
        protected abstract bool LoadBuffer();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                // _buffer is null before the first strip is loaded; a used-up window also triggers
                // a load.
                if (_buffer == null || _bufferPos >= _bufferBound)
                {
                    if (!LoadBuffer())
                        break;
                    // Loops back to recheck the new window, since a loaded strip may be empty. A
                    // false return ends the read with a short count, which is 0 at the end of the
                    // text.
                    continue;
                }
                // Copies no more than what is left in the window or still requested: a request for
                // 10000 bytes against a 4096-byte strip takes 4096, then loads the next strip.
                int n = Math.Min(count - total, _bufferBound - _bufferPos);
                Buffer.BlockCopy(_buffer, _bufferPos, buffer, offset + total, n);
                _bufferPos += n;
                total += n;
            }
            return total;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && _disposeStream && _stream != null)
                _stream.Dispose();
            _stream = null;
            _finish = true;
            base.Dispose(disposing);
        }
    }
}
