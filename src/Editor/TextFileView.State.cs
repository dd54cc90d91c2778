using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using RALRAREX.Common;
using RALRAREX.Common.RE;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>File property holding the line break inserted by new lines.</summary>
        private const string PROP_NEW_LINE = "NewLine";

        #region State
        private ushort _tabWidth;
        private ushort _maxLineLength;
        private LineWrapMode _lineWrapMode;
        private LineCache _lineCache;
        private TextFile _textFile;
        private Encoding _textFileEncoding = Encoding.UTF8;
        // narrowing window [start, end) of the file shown by the view
        private long _textFileStartPosition;
        private long _textFileEndPosition;
        // offset up to which the cached line numbers are known
        private long _textFileLineNumberBound;

        private long[] _positionRegister;
        private object[] _dataRegister;

        // caret: start of its line model and offsets in it
        private long _caretLineFilePosition;
        private int _caretLineBytePosition;
        private int _caretLineCharPosition;
        private int _caretLineColumnPosition;
        private int _caretLineColumnDesiredPosition;
        private LineModel _caretLineModel;
        private bool _caretAtSearchMatch;

        private Regex _searchPattern;
        private int _searchSeqNo;

        // selection: byte positions (-1 = none) and, in column mode, logical columns
        private long _selectionStartPos = -1;
        private long _selectionEndPos = -1;
        private ushort _selectionStartColumn;
        private ushort _selectionEndColumn;
        private SelectionMode _selectionMode;
        private bool _columnSelectionMode;

        private MacroRecorder _macroRecorder;
        private uint _repeatCommand;

        private Regex _wordBoundPattern;
        private Regex _recordBoundPattern;

        // view: start of the top row's line model and first shown column
        private long _viewTopFilePosition;
        private int _viewLeftColumn;
        private int _viewRows = 1;
        private int _viewColumns = 80;

        private bool _showLineNumber;
        private bool _showControlCharacters;
        private bool _isReadOnly;
        private bool _autoIndentMode = true;
        private ViewMode _viewMode;
        private Matcher _lexer;

        private KeyEventHandler _nextKeyHandler;
        private bool _captureNextCharacter;

        private enum SelectionMode
        {
            None,
            Caret,
            Marker,
        }
        #endregion

        #region Properties
        /// <summary>The file shown; setting it shows the new file from its start.</summary>
        public TextFile TextFile
        {
            get { return _textFile; }
            set
            {
                lock (_sentinel)
                {
                    if (_textFile != null)
                    {
                        _textFile.OnRawDataFileModified -= OnRawDataFileEdit;
                        _textFile.PropertyChanged -= OnRawDataFilePropertyChanged;
                    }
                    _textFile = value;
                    _caretLineFilePosition = 0;
                    _caretLineBytePosition = 0;
                    _viewTopFilePosition = 0;
                    _selectionStartPos = _selectionEndPos = -1;
                    if (_textFile != null)
                    {
                        _textFile.OnRawDataFileModified += OnRawDataFileEdit;
                        _textFile.PropertyChanged += OnRawDataFilePropertyChanged;
                    }
                }
                ClearTextFileCaches();
            }
        }

        public ushort TabWidth
        {
            get { return _tabWidth; }
            set { ChangeLayout(() => _tabWidth = Math.Max((ushort)1, value)); }
        }

        public ushort MaxLineLength
        {
            get { return _maxLineLength; }
            set { ChangeLayout(() => _maxLineLength = Math.Max((ushort)16, value)); }
        }

        public LineWrapMode LineWrapMode
        {
            get { return _lineWrapMode; }
            set
            {
                if (value != LineWrapMode.Undefined)
                    ChangeLayout(() => _lineWrapMode = value);
            }
        }

        /// <summary>Changes a setting the line layout depends on and rebuilds the lines.</summary>
        private void ChangeLayout(Action change)
        {
            lock (_sentinel)
            {
                change();
                _lineCache.Clear();
                _textFileLineNumberBound = 0;
                ResetCaretLineModel();
            }
            InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
        }

        public bool AutoIndentMode
        {
            get { return _autoIndentMode; }
            set { _autoIndentMode = value; }
        }

        public bool ColumnSelectionMode => _columnSelectionMode;

        public bool ShowLineNumber
        {
            get { return _showLineNumber; }
            set { _showLineNumber = value; InvalidateViewModel(STATUS_REBUILD_MODEL); }
        }

        public bool ShowControlCharacters
        {
            get { return _showControlCharacters; }
            set { _showControlCharacters = value; InvalidateViewModel(STATUS_REBUILD_MODEL); }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }

        /// <summary>The line break inserted by a new line (the file's PROP_NEW_LINE).</summary>
        public string NewLine
        {
            get { return _textFile == null ? Environment.NewLine : _textFile.GetProperty(PROP_NEW_LINE, Environment.NewLine); }
            set { _textFile?.SetProperty(PROP_NEW_LINE, value); }
        }

        public string ViewModeName => _viewMode?.Name;

        /// <summary>The file position of the first shown line.</summary>
        public long ViewTopFilePosition
        {
            get { return _viewTopFilePosition; }
            set
            {
                lock (_sentinel)
                    _viewTopFilePosition = value;
                InvalidateViewModel(STATUS_REBUILD_MODEL);
            }
        }

        /// <summary>True when the view shows only a part of the file.</summary>
        public bool IsNarrowed
        {
            get
            {
                TextFile textFile = _textFile;
                return textFile != null && (_textFileStartPosition > textFile.PreambleLength || _textFileEndPosition < textFile.Size);
            }
        }

        public Regex WordBoundPattern
        {
            get { return _wordBoundPattern; }
            set { _wordBoundPattern = value; }
        }

        public Regex RecordBoundPattern
        {
            get { return _recordBoundPattern; }
            set { _recordBoundPattern = value; }
        }

        /// <summary>Source of the markers shown in the gutter and visited by the marker moves.</summary>
        public ILineMarkerProvider LineMarkerProvider
        {
            get { return _lineMarkerProvider; }
            set
            {
                _lineMarkerProvider = value;
                InvalidateViewModel(STATUS_REBUILD_MODEL);
            }
        }

        private volatile ILineMarkerProvider _lineMarkerProvider;
        #endregion

        #region File events
        /// <summary>
        /// Follows an edit of the file: moves the caret, selection, registers and narrowing
        /// bounds that lie behind the edit, and updates the line cache.
        /// </summary>
        private void OnRawDataFileEdit(RawDataFile file, long position, long stripLength, long editLength)
        {
            lock (_sentinel)
            {
                _caretLineFilePosition = ShiftPosition(_caretLineFilePosition + _caretLineBytePosition, position, stripLength, editLength, true);
                _caretLineBytePosition = 0;
                ResetCaretLineModel();
                _caretAtSearchMatch = false;
                if (_selectionStartPos >= 0)
                    _selectionStartPos = ShiftPosition(_selectionStartPos, position, stripLength, editLength, false);
                if (_selectionEndPos >= 0)
                    _selectionEndPos = ShiftPosition(_selectionEndPos, position, stripLength, editLength, true);
                for (int r = 0; r < _positionRegister.Length; r++)
                    _positionRegister[r] = ShiftPosition(_positionRegister[r], position, stripLength, editLength, false);
                if (position < _textFileStartPosition)
                    _textFileStartPosition = Math.Max(position, ShiftPosition(_textFileStartPosition, position, stripLength, editLength, false));
                if (position <= _textFileEndPosition)
                    _textFileEndPosition = ShiftPosition(_textFileEndPosition, position, stripLength, editLength, true);
                if (_viewTopFilePosition > position)
                    _viewTopFilePosition = ShiftPosition(_viewTopFilePosition, position, stripLength, editLength, false);
                if (_textFileLineNumberBound > position)
                    _textFileLineNumberBound = position;
                _lineCache.Edit(position, stripLength, editLength);
            }
            InvalidateViewModel(STATUS_REBUILD_MODEL | STATUS_CARET_MOVED);
        }

        /// <summary>
        /// A position after an edit: one behind the removed range moves with the text; one inside
        /// it goes to the edit position. One at the edit position moves behind inserted text when
        /// stick is set.
        /// </summary>
        internal static long ShiftPosition(long p, long position, long stripLength, long editLength, bool stick)
        {
            if (p < position || (p == position && !stick && stripLength == 0))
                return p;
            if (p >= position + stripLength)
                return p + editLength - stripLength;
            return position;
        }

        private void OnRawDataFilePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TextFile.Encoding))
                ClearTextFileCaches();
        }

        private static Encoding CloneEncoding(Encoding encoding)
        {
            return (Encoding)encoding.Clone();
        }

        private bool EnsureTextFileCanBeModified(TextFile textFile)
        {
            if (!_isReadOnly)
                return true;
            SetOperationErrorMessage("The view is read-only.");
            return false;
        }
        #endregion

        #region View mode
        /// <summary>
        /// Applies the colours, styles, lexer and the settings a mode sets; a null mode restores
        /// the defaults (the settings keep their values).
        /// </summary>
        public void ApplyViewMode(ViewMode mode)
        {
            lock (_sentinel)
            {
                _viewMode = mode;
                _lexer = mode?.MatcherFactory?.New();
                BackColor = mode == null || mode.BackgroundColor.IsEmpty ? SystemColors.Window : mode.BackgroundColor;
                ForeColor = mode?.DefaultTextStyle == null || mode.DefaultTextStyle.FontColor.IsEmpty ? SystemColors.WindowText : mode.DefaultTextStyle.FontColor;
                CaretColor = mode == null || mode.CaretColor.IsEmpty ? ForeColor : mode.CaretColor;
                SelectionColor = mode == null || mode.SelectionColor.IsEmpty ? SystemColors.Highlight : mode.SelectionColor;
                HighlightColor = mode == null || mode.HighlightColor.IsEmpty ? SystemColors.Info : mode.HighlightColor;
                InfoColor = mode == null || mode.InfoColor.IsEmpty ? SystemColors.GrayText : mode.InfoColor;
                if (mode?.SearchFrameColors != null && mode.SearchFrameColors.Length > 0)
                    SearchFrameColors = mode.SearchFrameColors;
                if (mode != null)
                {
                    if (mode.AutoIndent != 0)
                        _autoIndentMode = mode.AutoIndent > 0;
                    if (mode.TabWidth > 0)
                        _tabWidth = mode.TabWidth;
                    if (mode.MaxLineLength > 0)
                        _maxLineLength = Math.Max((ushort)16, mode.MaxLineLength);
                    if (mode.LineWrapMode != LineWrapMode.Undefined)
                        _lineWrapMode = mode.LineWrapMode;
                }
                _lineCache.Clear();
                ResetCaretLineModel();
            }
            InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
        }
        #endregion

        #region Keyboard
        /// <summary>
        /// Bound keys of the view: values are <see cref="KeyEventHandler"/> or, for the first key
        /// of a chord, a nested dictionary of the same kind.
        /// </summary>
        public Dictionary<Keys, object> KeyPressedHandlers { get; set; }

        public void SetNextKeyHandler(KeyEventHandler handler)
        {
            SetNextKeyHandler(null, handler);
        }

        /// <summary>The next key goes to handler alone; capturedKeys is the chord typed so far, shown in the status. No handler ends a character capture too.</summary>
        public void SetNextKeyHandler(string capturedKeys, KeyEventHandler handler)
        {
            _nextKeyHandler = handler;
            if (handler == null)
                _captureNextCharacter = false;
            if (capturedKeys != null)
                PostStatus(capturedKeys);
        }

        /// <summary>The next typed key is inserted literally (e.g. a tab or a control character).</summary>
        public void CaptureNextCharacter()
        {
            _captureNextCharacter = true;
            PostStatus("Type the character to insert");
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            if (_captureNextCharacter)
            {
                string text = LiteralOfKey(e.KeyData);
                if (text != null)
                {
                    _captureNextCharacter = false;
                    PostStatus(null);
                    Post(CmdInsertText(text));
                    e.Handled = e.SuppressKeyPress = true;
                }
                return;
            }
            KeyEventHandler handler = _nextKeyHandler;
            if (handler != null)
            {
                if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu)
                    return;
                _nextKeyHandler = null;
                PostStatus(null);
                handler(this, e);
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            var handlers = KeyPressedHandlers;
            object bound;
            if (handlers != null && handlers.TryGetValue(e.KeyData, out bound))
            {
                e.Handled = e.SuppressKeyPress = true;
                if (bound is KeyEventHandler)
                    ((KeyEventHandler)bound)(this, e);
                else if (bound is Dictionary<Keys, object>)
                    SetChordHandler(new KeysConverter().ConvertToString(e.KeyData), (Dictionary<Keys, object>)bound);
            }
        }

        /// <summary>Waits for the next key of a chord in the given table.</summary>
        private void SetChordHandler(string captured, Dictionary<Keys, object> table)
        {
            SetNextKeyHandler(captured, (view, e) =>
            {
                object bound;
                if (!table.TryGetValue(e.KeyData, out bound))
                    PostStatus(captured + " is not a command");
                else if (bound is KeyEventHandler)
                    ((KeyEventHandler)bound)(view, e);
                else if (bound is Dictionary<Keys, object>)
                    SetChordHandler(captured + ", " + new KeysConverter().ConvertToString(e.KeyData), (Dictionary<Keys, object>)bound);
            });
        }

        /// <summary>The literal text of a key for CaptureNextCharacter, e.g. a tab or Ctrl+letter as a control character.</summary>
        private static string LiteralOfKey(Keys keyData)
        {
            Keys code = keyData & Keys.KeyCode;
            if (code == Keys.ShiftKey || code == Keys.ControlKey || code == Keys.Menu)
                return null;
            if (code == Keys.Tab) return "\t";
            if (code == Keys.Enter) return "\r";
            if (code == Keys.Escape) return "\x1b";
            if ((keyData & Keys.Control) != 0 && code >= Keys.A && code <= Keys.Z)
                return ((char)(code - Keys.A + 1)).ToString();
            return null;
        }

        /// <summary>Typed characters are text for the view; only Alt+letter stays a menu mnemonic.</summary>
        protected override bool IsInputChar(char charCode)
        {
            return (ModifierKeys & Keys.Alt) == 0;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled)
                return;
            char c = e.KeyChar;
            if (_captureNextCharacter)
            {
                _captureNextCharacter = false;
                PostStatus(null);
                Post(CmdInsertText(c.ToString()));
            }
            else if (c >= ' ' && c != '\x7f')
            {
                Post(CmdInsertText(c.ToString()));
            }
            e.Handled = true;
        }
        #endregion
    }
}
