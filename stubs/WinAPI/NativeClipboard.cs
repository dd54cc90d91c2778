// Stand-in for the Windows API (the OLE clipboard: OleSetClipboard, OleGetClipboard, SHCreateStdEnumFmtEtc),
// through System.Windows.Forms.Clipboard. The object set by this process is kept for it and its text is put
// on the system clipboard once produced; other programs' text and file lists are offered as CF_UNICODETEXT
// and CF_HDROP in global memory (KERNEL32 stand-in). Under Mono a file list is only seen when this
// process put it on the clipboard.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RALRAREX.WinAPI
{
    public static class NativeClipboard
    {
        private const short CF_HDROP = 15;
        private const int DROPFILES_LENGTH = 20;

        private static IDataObject _data;
        private static string _text;

        /// <summary>
        /// Puts the object on the clipboard; a delayed object's text reaches the system clipboard
        /// when its producer has ended.
        /// </summary>
        public static void SetData(IDataObject data)
        {
            _data = data;
            _text = null;
            Task producer = (data as DelayedClipboardData)?.GetProducer();
            if (producer == null || producer.IsCompleted)
            {
                Publish(data);
                return;
            }
            SynchronizationContext context = SynchronizationContext.Current;
            producer.ContinueWith(task =>
            {
                if (context != null)
                    context.Post(state => Publish(data), null);
                else
                    Publish(data);
            });
        }

        /// <summary>
        /// The object this process set while the system clipboard still holds its text, else an
        /// object over the system clipboard's content; null when the clipboard is empty.
        /// </summary>
        public static IDataObject GetData()
        {
            string text;
            StringCollection files;
            try
            {
                text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                files = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null;
            }
            catch (SerializationException)
            {
                // Under Mono, once this process has set a string with Clipboard.SetText, reading
                // another program's clipboard fails; only this process's object is left.
                return _data;
            }
            IDataObject data = _data;
            if (data != null && (_text == null || text == _text))
                return data;
            _data = null;
            if (text == null && (files == null || files.Count == 0))
                return null;
            string[] paths = null;
            if (files != null)
            {
                paths = new string[files.Count];
                files.CopyTo(paths, 0);
            }
            return new SystemClipboardData(text, paths);
        }

        /// <summary>
        /// An enumerator over the given formats.
        /// </summary>
        public static IEnumFORMATETC CreateFormatEnumerator(FORMATETC[] formats)
        {
            return new FormatEnumerator(formats, 0);
        }

        private static void Publish(IDataObject data)
        {
            if (_data != data)
                return;
            IDataObject content = data is DelayedClipboardData ? ((DelayedClipboardData)data).AwaitClipboardData() : data;
            string text = null;
            if (content is System.Windows.Forms.IDataObject)
                text = ((System.Windows.Forms.IDataObject)content).GetData(DataFormats.UnicodeText) as string;
            else if (content != null)
            {
                FORMATETC format = DelayedClipboardData.DEFAULT_TEXT_FORMATS[0];
                STGMEDIUM medium;
                if (content.QueryGetData(ref format) == DelayedClipboardData.S_OK)
                {
                    content.GetData(ref format, out medium);
                    using (var stream = new Common.GlobalMemoryStream(medium.unionmember, true))
                    using (var reader = new StreamReader(stream, Encoding.Unicode))
                        text = reader.ReadToEnd().TrimEnd('\0');
                }
            }
            // Nothing produced leaves the system clipboard as it was; text from a managed data
            // object is then only served from the system clipboard.
            if (string.IsNullOrEmpty(text) || content is System.Windows.Forms.IDataObject)
                _data = null;
            if (!string.IsNullOrEmpty(text))
            {
                // Only the Text format: under Mono, SetText adds a serialized string format that
                // breaks later reads of other programs' clipboard.
                var dataObject = new DataObject();
                dataObject.SetData(DataFormats.Text, false, text);
                Clipboard.SetDataObject(dataObject, true);
                _text = text;
            }
        }

        private static IntPtr ToGlobalMemory(byte[] data)
        {
            IntPtr hGlobal = KERNEL32.GlobalAlloc(0, new UIntPtr((uint)data.Length));
            Marshal.Copy(data, 0, KERNEL32.GlobalLock(hGlobal), data.Length);
            KERNEL32.GlobalUnlock(hGlobal);
            return hGlobal;
        }

        /// <summary>
        /// The text and the file list another program put on the system clipboard.
        /// </summary>
        private class SystemClipboardData : IDataObject
        {
            private readonly string _text;
            private readonly string[] _paths;
            private readonly FORMATETC[] _formats;

            public SystemClipboardData(string text, string[] paths)
            {
                _text = text;
                _paths = paths;
                FORMATETC textFormat = DelayedClipboardData.DEFAULT_TEXT_FORMATS[0];
                FORMATETC dropFormat = textFormat;
                dropFormat.cfFormat = CF_HDROP;
                // The file list comes first, so a paste of copied files takes it.
                if (paths == null)
                    _formats = new[] { textFormat };
                else
                    _formats = text == null ? new[] { dropFormat } : new[] { dropFormat, textFormat };
            }

            public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
            {
                if (direction != DATADIR.DATADIR_GET)
                    throw new COMException(null, DelayedClipboardData.E_NOTIMPL);
                return CreateFormatEnumerator(_formats);
            }

            public int QueryGetData(ref FORMATETC format)
            {
                if ((format.tymed & TYMED.TYMED_HGLOBAL) != 0 && (format.cfFormat == DelayedClipboardData.CF_UNICODETEXT && _text != null || format.cfFormat == CF_HDROP && _paths != null))
                    return DelayedClipboardData.S_OK;
                return DelayedClipboardData.DV_E_FORMATETC;
            }

            public void GetData(ref FORMATETC format, out STGMEDIUM medium)
            {
                if (QueryGetData(ref format) != DelayedClipboardData.S_OK)
                    throw new COMException(null, DelayedClipboardData.DV_E_FORMATETC);
                byte[] data;
                if (format.cfFormat == CF_HDROP)
                {
                    // DROPFILES: offset of the names, drop point, non-client flag, wide-names flag;
                    // then the NUL-terminated names and a final NUL.
                    byte[] names = Encoding.Unicode.GetBytes(string.Join("\0", _paths) + "\0\0");
                    data = new byte[DROPFILES_LENGTH + names.Length];
                    BitConverter.GetBytes(DROPFILES_LENGTH).CopyTo(data, 0);
                    BitConverter.GetBytes(1).CopyTo(data, 16);
                    names.CopyTo(data, DROPFILES_LENGTH);
                }
                else
                    data = Encoding.Unicode.GetBytes(_text + "\0");
                medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = ToGlobalMemory(data) };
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
        }

        private class FormatEnumerator : IEnumFORMATETC
        {
            private readonly FORMATETC[] _formats;
            private int _index;

            public FormatEnumerator(FORMATETC[] formats, int index)
            {
                _formats = formats;
                _index = index;
            }

            public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
            {
                int n = 0;
                for (; n < celt && _index < _formats.Length; n++)
                    rgelt[n] = _formats[_index++];
                if (pceltFetched != null && pceltFetched.Length > 0)
                    pceltFetched[0] = n;
                return n == celt ? DelayedClipboardData.S_OK : 1 /*S_FALSE*/;
            }

            public int Skip(int celt)
            {
                int skipped = Math.Min(celt, _formats.Length - _index);
                _index += skipped;
                return skipped == celt ? DelayedClipboardData.S_OK : 1 /*S_FALSE*/;
            }

            public int Reset()
            {
                _index = 0;
                return DelayedClipboardData.S_OK;
            }

            public void Clone(out IEnumFORMATETC newEnum)
            {
                newEnum = new FormatEnumerator(_formats, _index);
            }
        }
    }
}
