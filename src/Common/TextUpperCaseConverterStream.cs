/*
 * Reads raw bytes from the underlying stream in strips, decodes them, upper-cases characters, and
 * encodes the result back into the same byte buffer for the base stream to hand out. Case is
 * changed either for every character or only within a column range that is tracked across strips
 * and restarts after each line break.
 */
using System.IO;
using System.Text;

namespace RALRAREX.Common
{
	public class TextUpperCaseConverterStream: TextConverterStream
	{
		int _cchsize;
		int _startColumn;
		int _endColumn;
		ushort _tabWidth;
		int _column;

		public TextUpperCaseConverterStream(Stream stream, Encoding encoding, bool disposeStream = true)
			: base(stream, encoding, disposeStream)
		{
			_startColumn = _endColumn = _column = -1;
		}

		public TextUpperCaseConverterStream(Stream stream, Encoding encoding, int startColumn, int endColumn, ushort tabWidth, bool disposeStream = true)
			: base(stream, encoding, disposeStream)
		{
			_startColumn = startColumn;
			_endColumn = endColumn;
			_tabWidth = tabWidth;
			// Any negative bound switches column tracking off, so the whole text is upper-cased.
			_column = startColumn < 0 || endColumn < 0 ? -1 : 0;
		}

		protected override unsafe bool LoadBuffer()
		{
			if (_finish || _stream == null || _encoding == null)
				return false;

			if (_buffer == null)
			{
				// The buffer is sized for the worst-case re-encoding of a full strip, since the
				// encoded output is written over the raw input.
				_cchsize = _encoding.GetMaxCharCount(READ_STRIP_LENGTH);
				_buffer = new byte[_encoding.GetMaxByteCount(_cchsize)];
			}

			int cch;
			int cbread;
			_bufferPos = _bufferBound = 0;

			cbread = _stream.Read(_buffer, 0, READ_STRIP_LENGTH);
			// An empty first read means the stream had no data, so nothing is decoded and the
			// buffers are released.
			if (cbread == 0 && _decoder == null)
			{
				_buffer = null;
				_decoder = null;
				_encoder = null;
				return false;
			}

			if(_decoder == null)
			{
				_decoder = _encoding.GetDecoder();
				_encoder = _encoding.GetEncoder();
			}

			char* source = stackalloc char[_cchsize];
			fixed (byte* buffer = _buffer)
			{
				// Flush is requested only at the end of the stream, so a multi-byte sequence split
				// across reads stays in the decoder until the next call.
				cch = _decoder.GetChars(buffer, cbread, source, _cchsize, cbread == 0);

				if (_column < 0)
				{
					for (int i = 0; i < cch; i++)
						source[i] = char.ToUpperInvariant(source[i]);
				}
				else
				{
					for (int i = 0; i < cch; i++)
					{
						char ch = source[i];
						if (ch == '\r' || ch == '\n')
							_column = 0;
						else if (_column < _endColumn)
						{
							// A tab moves to the next multiple of the tab width, so column 5 with
							// width 4 becomes 8.
							if (ch == '\t')
								_column += _tabWidth - _column % _tabWidth;
							else
							{
								// After the increment the column is 1-based; with startColumn 2
								// and endColumn 5, the third to fifth characters change.
								if (++_column > _startColumn)
									source[i] = char.ToUpperInvariant(ch);
							}
						}
					}
				}

				// Flushing only at the end keeps encoder state for surrogate pairs that straddle
				// two strips.
				_bufferBound = _encoder.GetBytes(source, cch, buffer, _buffer.Length, cbread == 0);
			}
			_finish = cbread == 0;

			return true;
		}
	}
}
