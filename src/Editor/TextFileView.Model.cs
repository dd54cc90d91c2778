/*
 * Builds the rows the view draws, and turns scroll bar, mouse and drag-and-drop input into changes
 * of view state or posted commands. BuildViewModel takes the text file's lock without waiting and
 * then _sentinel, in the same order as StepChangeLog and StoreInRegister. It reloads the caret
 * line, may move the top line and left column to the caret, then turns each loaded line into a row
 * through BuildRow. BuildRow maps characters to display columns so that selection, search frames
 * and lexer styles all line up with expanded tabs. Scroll handlers either set _viewTopFilePosition
 * or _viewLeftColumn under _sentinel and invalidate, or post a command to run later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        #region View model
        /// <summary>
        /// Builds the rows shown from the top line, moving the top (and the left column) to the
        /// caret when asked; null when the file is busy (the build is retried).
        /// </summary>
        protected override ViewModel BuildViewModel(int status, int rows, int columns)
        {
            var model = new ViewModel();
            TextFile textFile = _textFile;
            if (textFile == null)
                return model;
            // Monitor.TryEnter is used instead of lock, so a file held by another operation makes
            // this return null at once rather than blocking the caller.
            if (!Monitor.TryEnter(textFile))
                return null;
            try
            {
                lock (_sentinel)
                {
                    // _textFile may have been replaced between the read above and taking the
                    // locks; an empty model is then returned instead of rows from a file no longer
                    // shown.
                    if (!ReferenceEquals(textFile, _textFile))
                        return model;
                    _viewRows = rows;
                    if (_viewColumns != columns)
                    {
                        _viewColumns = columns;
                        // In viewport-bound wrap modes the line breaks depend on the column count,
                        // so a width change drops the cached lines and the caret line model.
                        if (_lineWrapMode == LineWrapMode.HardViewportBound || _lineWrapMode == LineWrapMode.SoftViewportBound)
                        {
                            _lineCache.Clear();
                            ResetCaretLineModel();
                        }
                    }
                    LoadCaretLineModel();
                    // After the caret moves, the desired column becomes the caret's actual column,
                    // so later vertical moves aim for it.
                    if ((status & STATUS_CARET_MOVED) != 0)
                        _caretLineColumnDesiredPosition = _caretLineColumnPosition;
                    long top = LineAt(_viewTopFilePosition).Item1;
                    if ((status & STATUS_SCROLL_VIEW_ON_CARET) != 0)
                        top = ScrollTopToCaret(top, rows, columns);
                    _viewTopFilePosition = top;

                    model.Flags = (_columnSelectionMode ? ViewModelFlags.ColumnSelection : 0)
                        | (_showLineNumber ? ViewModelFlags.LineNumbers : 0)
                        | (_showControlCharacters ? ViewModelFlags.ControlCharacters : 0)
                        | (_lineMarkerProvider != null ? ViewModelFlags.Markers : 0);
                    model.SelectionStartColumn = Math.Min(_selectionStartColumn, _selectionEndColumn);
                    model.SelectionEndColumn = Math.Max(_selectionStartColumn, _selectionEndColumn);
                    model.LeftColumn = _viewLeftColumn;
                    model.MaxColumn = WrapBound;
                    long range = _textFileEndPosition - _textFileStartPosition;
                    // Top position as a share of the file, e.g. start 0, end 1000, top 250 gives
                    // 0.25; an empty range gives 0 instead of dividing by zero.
                    model.TopFraction = range <= 0 ? 0 : (double)(top - _textFileStartPosition) / range;

                    // Starts at null for the top row and is passed by ref through every BuildRow
                    // call, so lexer state carries from one row into the next.
                    object lexerState = null;
                    var lines = LoadLinesForwards(top, rows);
                    var markers = new Dictionary<long, char>();
                    if (_lineMarkerProvider != null && lines.Count > 0)
                    {
                        var last = lines[lines.Count - 1];
                        foreach (var marker in _lineMarkerProvider.ListMarkersForwards(top, last.Item1 + last.Item2.TextLength))
                        {
                            // Each marker goes to the last loaded line starting at or before its
                            // position; when several land on one line, the later one wins.
                            var line = lines.FindLast(l => l.Item1 <= marker.Item1);
                            markers[line.Item1] = marker.Item2 == null ? '\0' : marker.Item2.Shortcut;
                        }
                    }
                    foreach (var line in lines)
                    {
                        ViewRow row = BuildRow(line.Item1, line.Item2, ref lexerState);
                        if (markers.TryGetValue(line.Item1, out char shortcut))
                            row.Marker = shortcut;
                        // The caret row is found by matching the line's start position against the
                        // caret line position.
                        if (line.Item1 == _caretLineFilePosition)
                        {
                            // a rebuilt model of the caret line carries the fresher line number
                            if (_caretLineModel != null && line.Item2.TextLength == _caretLineModel.TextLength)
                                _caretLineModel = line.Item2;
                            model.CaretRow = model.Rows.Count;
                            model.CaretColumn = _caretLineColumnPosition;
                        }
                        // MaxColumn starts at WrapBound and grows to the longest displayed row.
                        model.MaxColumn = Math.Max(model.MaxColumn, row.Text.Length);
                        model.Rows.Add(row);
                    }
                    // Runs inside the locks, after _caretLineModel may have been swapped for the
                    // fresher model above.
                    UpdateCaretPosition();
                }
            }
            finally
            {
                Monitor.Exit(textFile);
            }
            return model;
        }

        /// <summary>The top line that shows the caret line, and the left column that shows the caret.</summary>
        private long ScrollTopToCaret(long top, int rows, int columns)
        {
            long caretLine = _caretLineFilePosition;
            // A caret above the top makes the caret line the new top.
            if (caretLine < top)
                top = caretLine;
            else
            {
                bool shown = false;
                foreach (var line in LoadLinesForwards(top, rows))
                    shown |= line.Item1 == caretLine;
                // If the caret line is not among the rows loaded from the current top, the last
                // entry of LinesBefore(caretLine, rows - 1) becomes the top, or the caret line
                // itself when that list is empty.
                if (!shown)
                {
                    var before = LinesBefore(caretLine, rows - 1);
                    top = before.Count > 0 ? before[before.Count - 1].Item1 : caretLine;
                }
            }
            int caretColumn = _caretLineColumnPosition;
            // Keeps a quarter-width margin: with 80 columns, left 0 and caret at 100, left becomes
            // 100 - 80 + 1 + 20 = 41; a caret at 10 with left 41 gives max(0, 10 - 20) = 0.
            if (caretColumn < _viewLeftColumn)
                _viewLeftColumn = Math.Max(0, caretColumn - columns / 4);
            else if (caretColumn >= _viewLeftColumn + columns)
                _viewLeftColumn = caretColumn - columns + 1 + columns / 4;
            return top;
        }

        /// <summary>The display row of a line model: text with tabs expanded, selection, frames and styles.</summary>
        private ViewRow BuildRow(long position, LineModel lm, ref object lexerState)
        {
            string text = lm.Text;
            // A StartColumn of ushort.MaxValue is taken as base column 0.
            int baseColumn = lm.StartColumn == ushort.MaxValue ? 0 : lm.StartColumn;
            // columnOf holds the display column of each character relative to the row start, plus
            // one extra entry for the end of the text.
            int[] columnOf = new int[text.Length + 1];
            var display = new StringBuilder(text.Length + 8);
            int column = baseColumn;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                columnOf[i] = column - baseColumn;
                // Column counting starts from baseColumn, so tab stops on a continuation row stay
                // aligned with the whole line; a tab fills next - column cells.
                int next = TextUtils.NextColumn(c, column, _tabWidth);
                if (c == '\t')
                {
                    display.Append(_showControlCharacters ? '\u2192' : ' ');
                    display.Append(' ', next - column - 1);
                }
                else if (c == '\n' || c == '\r')
                    display.Append(_showControlCharacters ? (c == '\n' ? '\u21B5' : '\u2190') : ' ');
                else if (char.IsControl(c))
                    display.Append(_showControlCharacters ? '\u00B7' : ' ');
                else
                    display.Append(c);
                column = next;
            }
            columnOf[text.Length] = column - baseColumn;

            var row = new ViewRow
            {
                Text = display.ToString(),
                LineNumber = lm.StartColumn == 0 ? lm.LineNumber : 0,
                Position = position,
                Tag = lm,
            };

            if (_selectionStartPos >= 0 && _selectionEndPos >= 0 && _selectionStartPos != _selectionEndPos)
            {
                long s = Math.Min(_selectionStartPos, _selectionEndPos);
                long e = Math.Max(_selectionStartPos, _selectionEndPos);
                long end = position + lm.TextLength;
                if (!_columnSelectionMode)
                {
                    // Stream selection: the row is selected only where [s, e) overlaps it, clipped
                    // to its start and end, with byte offsets turned into character indexes by
                    // CharOfByte.
                    if (s < end && e > position)
                    {
                        row.SelectionStart = columnOf[s <= position ? 0 : CharOfByte(lm, (int)(s - position))];
                        row.SelectionEnd = e >= end ? columnOf[text.Length] : columnOf[CharOfByte(lm, (int)(e - position))];
                    }
                }
                else if (e >= position && s < Math.Max(end, position + 1))
                {
                    // Selection columns are made relative to the row's base column and clamped to
                    // at least 0.
                    int c0 = Math.Min(_selectionStartColumn, _selectionEndColumn) - baseColumn;
                    int c1 = Math.Max(_selectionStartColumn, _selectionEndColumn) - baseColumn;
                    row.SelectionStart = Math.Max(0, c0);
                    row.SelectionEnd = Math.Max(row.SelectionStart, c1);
                }
            }

            // The pattern is read once into a local so the whole row uses one pattern.
            Regex pattern = _searchPattern;
            if (pattern != null && text.Length > 0)
            {
                try
                {
                    int count = 0;
                    // At most 64 matches are framed per row, zero-length matches are skipped, and
                    // a match timeout keeps the frames found so far.
                    for (Match m = pattern.Match(text); m.Success && count < 64; m = m.NextMatch(), count++)
                    {
                        if (m.Length == 0)
                            continue;
                        if (row.Frames == null)
                            row.Frames = new List<STuple<int, int>>();
                        // Each frame is a start column and a width, both in display columns.
                        row.Frames.Add(STuple.New(columnOf[m.Index], columnOf[m.Index + m.Length] - columnOf[m.Index]));
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                }
            }

            if (_lexer != null && _viewMode != null)
            {
                try
                {
                    row.Styles = new List<STuple<int, int, DecorationStyle>>();
                    foreach (var run in _viewMode.StyleLine(_lexer, text, ref lexerState))
                    {
                        // Style runs are clamped to the text length before mapping to columns.
                        int a = columnOf[Math.Min(run.Item1, text.Length)];
                        int b = columnOf[Math.Min(run.Item1 + run.Item2, text.Length)];
                        row.Styles.Add(STuple.New(a, b - a, run.Item3));
                    }
                }
                catch (Exception)
                {
                    // Any exception from the lexer drops the styles of this row only.
                    row.Styles = null;
                }
            }
            return row;
        }

        /// <summary>Publishes the caret's line, column, character and position when they changed.</summary>
        private void UpdateCaretPosition()
        {
            LineModel lm = _caretLineModel;
            if (lm == null)
                return;
            ushort start = lm.StartColumn == ushort.MaxValue ? (ushort)0 : lm.StartColumn;
            // A line with unknown start column reports column ushort.MaxValue; otherwise the
            // column is capped at ushort.MaxValue - 1 so it never equals that value.
            ushort column = lm.StartColumn == ushort.MaxValue ? ushort.MaxValue : (ushort)Math.Min(start + _caretLineColumnPosition, ushort.MaxValue - 1);
            // The character is -1 past the end of the text, and a surrogate pair is combined into
            // one code point.
            int character = _caretLineCharPosition < lm.Text.Length ? lm.Text[_caretLineCharPosition] : -1;
            if (_caretLineCharPosition + 1 < lm.Text.Length && char.IsSurrogatePair(lm.Text, _caretLineCharPosition))
                character = char.ConvertToUtf32(lm.Text, _caretLineCharPosition);
            var p = new TextFilePosition(lm.LineNumber, column, start, character, CaretFilePosition);
            TextFilePosition old = CaretPosition;
            // CaretPosition is assigned only when some field differs, so an unchanged caret leaves
            // it as it was.
            if (old == null || old.Line != p.Line || old.Column != p.Column || old.StartColumn != p.StartColumn
                    || old.Character != p.Character || old.Position != p.Position)
                CaretPosition = p;
        }
        #endregion

        #region Scroll bars and mouse
        protected override void OnScrollRequest(bool vertical, ScrollEventType type, int value, int maximum)
        {
            if (!vertical)
            {
                lock (_sentinel)
                    _viewLeftColumn = Math.Max(0, value);
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return;
            }
            switch (type)
            {
                case ScrollEventType.SmallDecrement: Post(ScrollLineUp); break;
                case ScrollEventType.SmallIncrement: Post(ScrollLineDown); break;
                case ScrollEventType.LargeDecrement: Post(ScrollPageUp); break;
                case ScrollEventType.LargeIncrement: Post(ScrollPageDown); break;
                case ScrollEventType.ThumbTrack:
                case ScrollEventType.ThumbPosition:
                case ScrollEventType.First:
                case ScrollEventType.Last:
                    if (value >= maximum)
                    {
                        // the thumb at the end shows the last page, as Ctrl+End does
                        Post(() => WithLocks(() => { _viewTopFilePosition = _textFileEndPosition; return ScrollPageUp(); }));
                        break;
                    }
                    lock (_sentinel)
                    {
                        // Proportional jump: start 0, end 10000, value 30 of maximum 100 gives top
                        // 3000, which BuildViewModel then resolves to a line start through LineAt.
                        double f = maximum <= 0 ? 0 : Math.Max(0, Math.Min(1, (double)value / maximum));
                        _viewTopFilePosition = _textFileStartPosition + (long)(f * (_textFileEndPosition - _textFileStartPosition));
                    }
                    InvalidateViewModel(STATUS_REBUILD_MODEL);
                    break;
            }
        }

        protected override void OnCaretHit(int row, int column, bool select)
        {
            // Uses the model currently shown, so the hit matches what the user sees; rows past it
            // or rows without a LineModel tag are ignored.
            ViewModel model = ShownModel;
            if (model == null || row >= model.Rows.Count || !(model.Rows[row].Tag is LineModel))
                return;
            ViewRow r = model.Rows[row];
            var lm = (LineModel)r.Tag;
            // Display column goes to a character index, then to a byte offset added to the row's
            // file position.
            long position = r.Position + ByteOfChar(lm, CharOfColumn(lm, column, false));
            Post(select ? CmdSelectToPosition(position, false) : CmdMoveToPosition(position, false));
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            if (e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text) || e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // Bit 4 of KeyState is the Shift key; with it, dropped files are inserted by content,
            // without it their paths are joined by NewLine.
            bool shift = (e.KeyState & 4) != 0;
            var data = e.Data as System.Runtime.InteropServices.ComTypes.IDataObject;
            if (data != null)
                PostInsertClipboard(data, shift);
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // a data object without the COM interface (e.g. under Mono): files by content or by name
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                Post(shift ? CmdInsertFiles(paths) : CmdInsertText(string.Join(NewLine, paths)));
            }
            else if (e.Data.GetDataPresent(DataFormats.UnicodeText))
                Post(CmdInsertText((string)e.Data.GetData(DataFormats.UnicodeText)));
        }
        #endregion
    }
}
