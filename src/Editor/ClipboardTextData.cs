using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using RALRAREX.Common;
using RALRAREX.WinAPI;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Clipboard content copied from a text file: a snapshot of the selected bytes with their
    /// encoding, and for a column selection its columns. Offered as Unicode text.
    /// </summary>
    public class ClipboardTextData : IDataObject
    {
        /// <summary>
        /// The registered format of the raw file bytes.
        /// </summary>
        public static readonly short CLIPBOARD_FORMAT_BYTE_ARRAY = (short)DataFormats.GetFormat("RALRAREX.Editor.ByteArray").Id;

        public static readonly FORMATETC[] PROVIDED_FORMATS = DelayedClipboardData.DEFAULT_TEXT_FORMATS;

        private readonly ushort _endColumn;
        private readonly ushort _tabWidth;

        public ClipboardTextData(RawDataFile.Segment segment, Encoding encoding)
        {
            Segment = segment;
            Encoding = encoding;
            StartColumn = -1;
        }

        /// <summary>
        /// Column selection: the segment holds whole lines, of which columns [startColumn, endColumn) are copied.
        /// </summary>
        public ClipboardTextData(RawDataFile.Segment segment, Encoding encoding, ushort startColumn, ushort endColumn, ushort tabWidth)
            : this(segment, encoding)
        {
            StartColumn = startColumn;
            _endColumn = endColumn;
            _tabWidth = tabWidth;
        }

        public RawDataFile.Segment Segment { get; }

        public Encoding Encoding { get; }

        /// <summary>
        /// First column of a column selection; negative for a stream selection.
        /// </summary>
        public int StartColumn { get; }

        /// <summary>
        /// The copied text in the target encoding.
        /// </summary>
        public Stream GetStream(Encoding targetEncoding)
        {
            Stream stream = Segment.OpenStream();
            if (StartColumn < 0)
                return new EncodingConverterStream(stream, Encoding, targetEncoding, true);
            return new ColumnStream(stream, Encoding, targetEncoding, StartColumn, _endColumn, _tabWidth);
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            if (direction != DATADIR.DATADIR_GET)
                throw new COMException(null, DelayedClipboardData.E_NOTIMPL);
            return NativeClipboard.CreateFormatEnumerator(PROVIDED_FORMATS);
        }

        public int QueryGetData(ref FORMATETC format)
        {
            if (format.cfFormat == DelayedClipboardData.CF_UNICODETEXT && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
                return DelayedClipboardData.S_OK;
            return DelayedClipboardData.DV_E_FORMATETC;
        }

        /// <summary>
        /// The text as NUL-terminated UTF-16 in global memory.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            if (QueryGetData(ref format) != DelayedClipboardData.S_OK)
                throw new COMException(null, DelayedClipboardData.DV_E_FORMATETC);
            var text = new MemoryStream();
            using (Stream stream = GetStream(Encoding.Unicode))
                stream.CopyTo(text);
            text.Write(new byte[2], 0, 2);
            System.IntPtr hGlobal = KERNEL32.GlobalAlloc(0, new System.UIntPtr((ulong)text.Length));
            Marshal.Copy(text.GetBuffer(), 0, KERNEL32.GlobalLock(hGlobal), (int)text.Length);
            KERNEL32.GlobalUnlock(hGlobal);
            medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = hGlobal };
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            return DelayedClipboardData.DATA_S_SAMEFORMATETC;
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new COMException(null, DelayedClipboardData.E_NOTIMPL);
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new COMException(null, DelayedClipboardData.E_NOTIMPL);

        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return DelayedClipboardData.OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) => throw new COMException(null, DelayedClipboardData.OLE_E_ADVISENOTSUPPORTED);

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return DelayedClipboardData.OLE_E_ADVISENOTSUPPORTED;
        }

        /// <summary>
        /// Keeps the characters of each line that start in columns [startColumn, endColumn), and
        /// the line breaks; a tab advances to the next multiple of the tab width.
        /// </summary>
        private class ColumnStream : EncodingConverterStream
        {
            private readonly int _startColumn;
            private readonly int _endColumn;
            private readonly ushort _tabWidth;
            private int _column;

            public ColumnStream(Stream stream, Encoding sourceEncoding, Encoding targetEncoding, int startColumn, int endColumn, ushort tabWidth)
                : base(stream, sourceEncoding, targetEncoding, true)
            {
                _startColumn = startColumn;
                _endColumn = endColumn;
                _tabWidth = tabWidth;
            }

            protected override int ConvertChars(char[] chars, int count)
            {
                int kept = 0;
                for (int i = 0; i < count; i++)
                {
                    char ch = chars[i];
                    int column = _column;
                    if (ch == '\r' || ch == '\n')
                        _column = 0;
                    else
                        _column += ch == '\t' ? _tabWidth - _column % _tabWidth : 1;
                    if (ch == '\r' || ch == '\n' || _startColumn <= column && column < _endColumn)
                        chars[kept++] = ch;
                }
                return kept;
            }
        }
    }
}
