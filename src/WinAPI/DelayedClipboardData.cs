/*
 * Announces a fixed list of clipboard formats at once and gets the data only when a consumer asks
 * for it. QueryGetData and EnumFormatEtc answer from the announced list, while GetData blocks in
 * AwaitClipboardData until SetClipboardData is called or the producer task ends, then passes the
 * request to the produced data object. The producer must be set before GetData is called, or
 * GetData does not wait and uses whatever data has been set so far. Writing, in-place rendering
 * and advise sinks are refused with COM error codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace RALRAREX.WinAPI
{
    /// <summary>
    /// Clipboard object that announces its formats at once and gets its data later, from a
    /// producer task (delayed rendering).
    /// </summary>
    public class DelayedClipboardData : IDataObject
    {
        internal const short CF_UNICODETEXT = 13;
        /// <summary>
        /// DATA_S_SAMEFORMATETC tells the caller that the given format is already canonical.
        /// </summary>
        internal const int S_OK = 0, DATA_S_SAMEFORMATETC = 0x00040130;
        internal const int E_NOTIMPL = unchecked((int)0x80004001), DV_E_FORMATETC = unchecked((int)0x80040064), OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

        /// <summary>
        /// Unicode text in global memory.
        /// </summary>
        public static readonly FORMATETC[] DEFAULT_TEXT_FORMATS = { new FORMATETC { cfFormat = CF_UNICODETEXT, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL } };

        private readonly FORMATETC[] _formats;
        /// <summary>
        /// A manual-reset event stays set, so every GetData after the first returns without
        /// waiting.
        /// </summary>
        private readonly ManualResetEvent _dataSet = new ManualResetEvent(false);
        private IDataObject _data;
        private Task _producer;

        public DelayedClipboardData(FORMATETC[] formats)
        {
            _formats = formats;
        }

        public void SetProducer(Task producer)
        {
            _producer = producer;
        }

        public Task GetProducer()
        {
            return _producer;
        }

        /// <summary>
        /// Sets the produced data (null: nothing to offer) and releases those waiting for it.
        /// </summary>
        public void SetClipboardData(IDataObject data)
        {
            _data = data;
            _dataSet.Set();
        }

        /// <summary>
        /// Waits until the data is set or the producer has ended, whichever comes first, and
        /// returns the data; null when none was set.
        /// </summary>
        public IDataObject AwaitClipboardData()
        {
            // The field is read once, so the null check and the wait use the same task.
            Task producer = _producer;
            // A producer that ends without calling SetClipboardData leaves _data null, so GetData
            // then fails with DV_E_FORMATETC instead of blocking forever.
            if (producer != null)
                WaitHandle.WaitAny(new[] { _dataSet, ((IAsyncResult)producer).AsyncWaitHandle });
            return _data;
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            // Only formats for getting data are enumerated, since this object cannot receive data.
            if (direction != DATADIR.DATADIR_GET)
                throw new COMException(null, E_NOTIMPL);
            return NativeClipboard.CreateFormatEnumerator(_formats);
        }

        public int QueryGetData(ref FORMATETC format)
        {
            foreach (FORMATETC f in _formats)
            {
                // Only the format id and the medium are compared, and tymed is a bit set:
                // announced HGLOBAL matches a query for HGLOBAL|ISTREAM.
                if (f.cfFormat == format.cfFormat && (f.tymed & format.tymed) != 0)
                    return S_OK;
            }
            return DV_E_FORMATETC;
        }

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            IDataObject data = AwaitClipboardData();
            if (data == null)
                throw new COMException(null, DV_E_FORMATETC);
            // The produced object fills the medium, and the requested format is not checked again
            // against the announced list.
            data.GetData(ref format, out medium);
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            return DATA_S_SAMEFORMATETC;
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new COMException(null, E_NOTIMPL);
        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new COMException(null, E_NOTIMPL);

        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) => throw new COMException(null, OLE_E_ADVISENOTSUPPORTED);

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }
    }
}
