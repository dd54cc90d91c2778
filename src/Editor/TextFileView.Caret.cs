/*
 * Caret movement, selection, narrowing, scrolling, line numbering and view copying for a text file
 * view, all on byte positions inside the shown range [_textFileStartPosition,
 * _textFileEndPosition]. Most public entry points go through WithLocks, which takes the file lock
 * and then _sentinel and checks that the file was not replaced in the meantime. The caret is held
 * as the start of its line model plus a byte offset, with a character index, a display column and
 * a remembered desired column kept beside them. After changing these fields, a method calls
 * CaretMoved or InvalidateViewModel with status flags so the view model is rebuilt and, where
 * asked, scrolled to the caret. Line counts and line searches read the file in chunks through the
 * file's line break scanner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        #region Helpers
        /// <summary>Runs f under the file lock and _sentinel; false without a file.</summary>
        private bool WithLocks(Func<bool> f)
        {
            // The field is read once, so the null check, the lock and the later identity check all
            // refer to the same object even if _textFile is replaced meanwhile.
            TextFile textFile = _textFile;
            if (textFile == null)
                return false;
            // The file lock is taken before _sentinel; code that takes both must keep this order,
            // or two threads can deadlock.
            lock (textFile)
            {
                lock (_sentinel)
                {
                    // A different file may have been attached while this thread waited for the
                    // locks; then f is not run, and the result is false.
                    if (!ReferenceEquals(textFile, _textFile))
                        return false;
                    return f();
                }
            }
        }

        /// <summary>
        /// Example: a line model starting at byte 1200 with the caret 7 bytes into it gives 1207.
        /// </summary>
        private long CaretFilePosition => _caretLineFilePosition + _caretLineBytePosition;

        /// <summary>Logical column of the caret (ushort.MaxValue - 1 at most).</summary>
        private ushort CaretLogicalColumn
        {
            get
            {
                // A wrapped segment's StartColumn shifts its columns into the logical line, and
                // ushort.MaxValue (unknown) counts as 0; example: start 80 and segment column 5
                // give logical column 85.
                int start = _caretLineModel == null || _caretLineModel.StartColumn == ushort.MaxValue ? 0 : _caretLineModel.StartColumn;
                // The cap keeps ushort.MaxValue free, since TextFilePosition uses that value for
                // an unknown column.
                return (ushort)Math.Min(start + _caretLineColumnPosition, ushort.MaxValue - 1);
            }
        }

        /// <summary>Puts the caret on a character of a line model.</summary>
        private void PlaceCaret(long lineStart, LineModel lm, int charIndex, bool keepDesiredColumn)
        {
            // the caret never stands after a line break: that is the next line's start
            if (charIndex >= lm.Text.Length && TextUtils.IsClosedLine(lm.Text) && lineStart + lm.TextLength <= _textFileEndPosition)
            {
                // The caret moves to the start of the next line model, which LoadCaretLineModel
                // loads again from that position.
                _caretLineFilePosition = lineStart + lm.TextLength;
                _caretLineBytePosition = 0;
                ResetCaretLineModel();
                LoadCaretLineModel();
            }
            else
            {
                _caretLineFilePosition = lineStart;
                _caretLineModel = lm;
                // An index past the text is clamped to its length, and the byte offset and display
                // column are then derived from the clamped index.
                _caretLineCharPosition = Math.Min(charIndex, lm.Text.Length);
                _caretLineBytePosition = ByteOfChar(lm, _caretLineCharPosition);
                _caretLineColumnPosition = ColumnOfChar(lm, _caretLineCharPosition);
            }
            // Vertical moves pass true, so a pass through a short line does not lose the column
            // the caret returns to on a longer one.
            if (!keepDesiredColumn)
                _caretLineColumnDesiredPosition = _caretLineColumnPosition;
        }

        /// <summary>Moves the caret to an absolute position (clamped to the view, aligned to a character).</summary>
        private bool SetCaretAbsolute(long position)
        {
            // Clamps to the narrowed range; LoadCaretLineModel then finds the model and character
            // for p, and the result tells whether clamping changed the request.
            long p = Math.Max(_textFileStartPosition, Math.Min(position, _textFileEndPosition));
            _caretLineFilePosition = p;
            _caretLineBytePosition = 0;
            ResetCaretLineModel();
            LoadCaretLineModel();
            _caretLineColumnDesiredPosition = _caretLineColumnPosition;
            return p == position;
        }

        /// <summary>After a caret move: the selection follows the caret or is dropped, and the view follows the caret.</summary>
        private void CaretMoved()
        {
            // Any caret move ends the state of standing on a search match.
            _caretAtSearchMatch = false;
            // In SelectionMode.Caret neither branch runs, so the selection fields are left as they
            // are here.
            if (_selectionMode == SelectionMode.Marker)
                SetSelectionEnd();
            else if (_selectionMode == SelectionMode.None)
                _selectionStartPos = _selectionEndPos = -1;
            InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
        }

        private void SetSelectionEnd()
        {
            // The model is loaded first, so CaretLogicalColumn is computed from the caret's
            // current line model.
            LoadCaretLineModel();
            _selectionEndPos = CaretFilePosition;
            _selectionEndColumn = CaretLogicalColumn;
            // Without a start, the selection begins empty at the caret.
            if (_selectionStartPos < 0)
            {
                _selectionStartPos = _selectionEndPos;
                _selectionStartColumn = _selectionEndColumn;
            }
        }

        /// <summary>Moves the caret by n line models keeping the desired column; returns the signed lines moved.</summary>
        private int MoveCaretLines(int n)
        {
            // Without a caret line model, or with nothing to move, the result is 0 and the caret
            // stays.
            if (!LoadCaretLineModel() || n == 0)
                return 0;
            STuple<long, LineModel> target;
            int moved;
            if (n > 0)
            {
                // n + 1 models are asked for because the first is the caret's own line; near the
                // range end fewer come back and the move is shortened, e.g. n = 3 with only 2
                // models gives moved = 1 and lines[1] as target.
                var lines = LoadLinesForwards(_caretLineFilePosition, n + 1);
                moved = lines.Count - 1;
                if (moved <= 0)
                    return 0;
                target = lines[moved];
            }
            else
            {
                // The models come nearest first, so the last one is the farthest up and the move
                // count is the negated list length.
                var lines = LinesBefore(_caretLineFilePosition, -n);
                if (lines.Count == 0)
                    return 0;
                moved = -lines.Count;
                target = lines[lines.Count - 1];
            }
            // The target character is the one at the desired column, and true keeps that column
            // for later vertical moves.
            PlaceCaret(target.Item1, target.Item2, CharOfColumn(target.Item2, _caretLineColumnDesiredPosition, false), true);
            return moved;
        }

        /// <summary>The start of the line models n lines from position (a line start); moved gets the signed count.</summary>
        private long MoveLineStart(long position, int n, out int moved)
        {
            moved = 0;
            if (n > 0)
            {
                // Same counting as MoveCaretLines, but from any line start and without touching
                // the caret; with nothing to move, position itself is returned.
                var lines = LoadLinesForwards(position, n + 1);
                moved = lines.Count - 1;
                return moved > 0 ? lines[moved].Item1 : position;
            }
            var before = LinesBefore(position, -n);
            moved = -before.Count;
            return before.Count > 0 ? before[before.Count - 1].Item1 : position;
        }
        #endregion

        #region Caret moves
        public bool MoveCaretByLetter(int repeat, bool considerControl)
        {
            return WithLocks(() =>
            {
                // The returned count must be 0 for success, that is, every one of the repeat steps
                // was made.
                int remaining = SeekCaretByLetters(repeat, considerControl);
                LoadCaretLineModel();
                // Horizontal moves reset the desired column to where the caret now stands.
                _caretLineColumnDesiredPosition = _caretLineColumnPosition;
                CaretMoved();
                return remaining == 0;
            });
        }

        /// <summary>
        /// Moves the caret to the repeat-th next (or previous) end of a match of boundPattern.
        /// With skipEmpty a stop that would pass only blanks is skipped.
        /// </summary>
        public bool MoveCaretByToken(int repeat, Regex boundPattern, bool skipEmpty)
        {
            return WithLocks(() =>
            {
                bool found = true;
                // The loop stops at the first step that leaves the caret in place, and that
                // failure is returned.
                for (int r = 0; r < Math.Abs(repeat) && found; r++)
                    found = MoveCaretToNextBound(repeat > 0, boundPattern, skipEmpty);
                _caretLineColumnDesiredPosition = _caretLineColumnPosition;
                CaretMoved();
                return found;
            });
        }

        private bool MoveCaretToNextBound(bool forward, Regex pattern, bool skipEmpty)
        {
            // Each step sees at most 256 line models in the chosen direction, so a bound farther
            // away than that is not reached in one step.
            const int WINDOW = 256;
            if (!LoadCaretLineModel())
                return false;
            long caret = CaretFilePosition;
            List<STuple<long, LineModel>> lines;
            if (forward)
                lines = LoadLinesForwards(_caretLineFilePosition, WINDOW);
            else
            {
                lines = LinesBefore(_caretLineFilePosition, WINDOW);
                lines.Reverse();
                // The models before the caret are reversed into file order and the caret's own
                // line is appended, so the text runs up to and through the caret line.
                lines.Add(STuple.New(_caretLineFilePosition, _caretLineModel));
            }
            var window = new StringBuilder();
            var offsets = new List<int>();
            int caretIndex = 0;
            foreach (var line in lines)
            {
                // caretIndex is the caret's offset in the joined text: the caret line's offset
                // plus the caret's character index in it.
                if (line.Item1 == _caretLineFilePosition)
                    caretIndex = window.Length + _caretLineCharPosition;
                offsets.Add(window.Length);
                window.Append(line.Item2.Text);
            }
            string text = window.ToString();
            int stop = -1;
            if (forward)
            {
                // Searching starts at the caret; the first match ending after it wins, and with
                // skipEmpty a match that would pass only blanks is skipped, e.g. a pattern \w+
                // with the caret just after "foo" in "foo  bar" stops after "bar".
                for (Match m = pattern.Match(text, caretIndex); m.Success; m = m.NextMatch())
                {
                    int end = m.Index + m.Length;
                    if (end > caretIndex && !(skipEmpty && string.IsNullOrWhiteSpace(text.Substring(caretIndex, end - caretIndex))))
                    {
                        stop = end;
                        break;
                    }
                }
                // Without a match, the caret goes to the end of the window.
                if (stop < 0)
                    stop = text.Length;
            }
            else
            {
                int last = -1;
                // Only matches in the text before the caret are seen; the last end strictly before
                // the caret wins, so a match ending at the caret does not hold it in place.
                foreach (Match m in pattern.Matches(text.Substring(0, caretIndex)))
                {
                    int end = m.Index + m.Length;
                    if (end < caretIndex && !(skipEmpty && string.IsNullOrWhiteSpace(text.Substring(end, caretIndex - end))))
                        last = end;
                }
                // Without a match, the caret goes to the start of the window.
                stop = Math.Max(0, last);
            }
            // The line model holding stop is the last one whose offset is not past it; a stop
            // exactly at a line boundary falls on the later line at index 0.
            int i = offsets.Count - 1;
            while (i > 0 && offsets[i] > stop)
                i--;
            PlaceCaret(lines[i].Item1, lines[i].Item2, stop - offsets[i], false);
            // The result is false when the caret did not change position, such as at the range
            // end.
            return CaretFilePosition != caret;
        }

        public bool MoveCaretByVLine(int repeat)
        {
            return WithLocks(() =>
            {
                int moved = MoveCaretLines(repeat);
                CaretMoved();
                // True only when the full count of lines was moved.
                return moved == repeat;
            });
        }

        /// <summary>Moves the caret and the view a page up; returns the (negative) number of lines moved.</summary>
        public int MoveCaretPageUp()
        {
            int moved = 0;
            WithLocks(() =>
            {
                // A page is one row less than the view, at least 1, so one line of the old page
                // stays visible.
                moved = MoveCaretLines(-Math.Max(1, _viewRows - 1));
                // The top moves by the same signed count the caret moved, so the caret keeps its
                // row; LineAt first aligns the top to the start of its line model.
                _viewTopFilePosition = MoveLineStart(LineAt(_viewTopFilePosition).Item1, moved, out int topMoved);
                CaretMoved();
                return true;
            });
            return moved;
        }

        /// <summary>Moves the caret and the view a page down; returns the number of lines moved.</summary>
        public int MoveCaretPageDown()
        {
            int moved = 0;
            WithLocks(() =>
            {
                moved = MoveCaretLines(Math.Max(1, _viewRows - 1));
                _viewTopFilePosition = MoveLineStart(LineAt(_viewTopFilePosition).Item1, moved, out int topMoved);
                CaretMoved();
                return true;
            });
            return moved;
        }

        /// <summary>To the start of the logical line (from its start: nothing moves).</summary>
        public bool MoveCaretToStartOfLine()
        {
            return WithLocks(() =>
            {
                if (!LoadCaretLineModel())
                    return false;
                long start = _caretLineFilePosition;
                LineModel lm = _caretLineModel;
                // StartColumn other than 0 marks a continuation segment, so models are walked back
                // until the logical line's first one; a closed model before it belongs to another
                // line, and the guard bounds the walk at 4096 steps.
                for (int guard = 0; guard < 4096 && lm.StartColumn != 0; guard++)
                {
                    var before = LinesBefore(start, 1);
                    if (before.Count == 0 || TextUtils.IsClosedLine(before[0].Item2.Text))
                        break;
                    start = before[0].Item1;
                    lm = before[0].Item2;
                }
                PlaceCaret(start, lm, 0, false);
                CaretMoved();
                return true;
            });
        }

        /// <summary>To the end of the logical line, before its line break.</summary>
        public bool MoveCaretToEndOfLine()
        {
            return WithLocks(() =>
            {
                if (!LoadCaretLineModel())
                    return false;
                long start = _caretLineFilePosition;
                LineModel lm = _caretLineModel;
                // The walk forward stops at the first closed segment, the range end or 4096 steps.
                for (int guard = 0; guard < 4096 && !TextUtils.IsClosedLine(lm.Text) && start + lm.TextLength < _textFileEndPosition; guard++)
                {
                    var next = LoadLinesForwards(start + lm.TextLength, 1);
                    if (next.Count == 0)
                        break;
                    start = next[0].Item1;
                    lm = next[0].Item2;
                }
                int end = lm.Text.Length;
                // Trailing CR and LF are skipped so the caret stands before the line break, e.g.
                // "abc\r\n" gives index 3.
                while (end > 0 && (lm.Text[end - 1] == '\n' || lm.Text[end - 1] == '\r'))
                    end--;
                PlaceCaret(start, lm, end, false);
                CaretMoved();
                return true;
            });
        }

        public bool MoveCaretToStartOfFile()
        {
            return WithLocks(() =>
            {
                SetCaretAbsolute(_textFileStartPosition);
                CaretMoved();
                return true;
            });
        }

        public bool MoveCaretToEndOfFile()
        {
            return WithLocks(() =>
            {
                SetCaretAbsolute(_textFileEndPosition);
                CaretMoved();
                return true;
            });
        }

        public bool MoveCaretToSelectionStart()
        {
            return WithLocks(() =>
            {
                // Both selection ends must be set; either being negative means no selection.
                if (_selectionStartPos < 0 || _selectionEndPos < 0)
                    return false;
                // CaretMoved is not called, so the selection is kept whatever the selection mode;
                // the flags still scroll to the caret and report the move.
                SetCaretAbsolute(Math.Min(_selectionStartPos, _selectionEndPos));
                InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                return true;
            });
        }

        public bool MoveCaretToSelectionEnd()
        {
            return WithLocks(() =>
            {
                if (_selectionStartPos < 0 || _selectionEndPos < 0)
                    return false;
                SetCaretAbsolute(Math.Max(_selectionStartPos, _selectionEndPos));
                InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                return true;
            });
        }

        public bool MoveCaretToPreviousMarker()
        {
            return WithLocks(() =>
            {
                ILineMarkerProvider provider = LineMarkerProvider;
                if (provider == null || !LoadCaretLineModel())
                    return false;
                // The search runs from the view start to the byte before the caret line, and only
                // the first marker the provider yields is used.
                foreach (var marker in provider.ListMarkersBackwards(_textFileStartPosition, _caretLineFilePosition - 1))
                {
                    SetCaretAbsolute(marker.Item1);
                    CaretMoved();
                    return true;
                }
                return false;
            });
        }

        public bool MoveCaretToNextMarker()
        {
            return WithLocks(() =>
            {
                ILineMarkerProvider provider = LineMarkerProvider;
                if (provider == null || !LoadCaretLineModel())
                    return false;
                // Searching starts past the caret's line model, at least one byte on, so a marker
                // on the current line is not found again.
                foreach (var marker in provider.ListMarkersForwards(_caretLineFilePosition + Math.Max(1, _caretLineModel.TextLength), _textFileEndPosition))
                {
                    SetCaretAbsolute(marker.Item1);
                    CaretMoved();
                    return true;
                }
                return false;
            });
        }

        /// <summary>To a byte position (relative: from the caret). Thread-safe; false when clamped.</summary>
        public bool MoveCaretToPosition(long position, bool relative)
        {
            return WithLocks(() =>
            {
                // A relative position is an offset from the caret; the result is false when the
                // target had to be clamped into the range.
                bool exact = SetCaretAbsolute(relative ? CaretFilePosition + position : position);
                CaretMoved();
                return exact;
            });
        }

        /// <summary>To the start of a line number (relative: from the caret's line, when known).</summary>
        public bool MoveCaretToLine(long line, bool relative)
        {
            return WithLocks(() =>
            {
                if (!LoadCaretLineModel())
                    return false;
                long target = line;
                if (relative)
                {
                    // A line number of 0 means it is not known, so a relative target cannot be
                    // computed.
                    if (_caretLineModel.LineNumber == 0)
                    {
                        SetOperationErrorMessage("The current line number is unknown.");
                        return false;
                    }
                    target += _caretLineModel.LineNumber;
                }
                // Targets below 1 are taken as the first line.
                if (target < 1)
                    target = 1;
                long found;
                // The search counts from the file's text start, not from the narrowed range;
                // SetCaretAbsolute then clamps the found start into the range.
                long start = FindLineStart(target, new TaskProgressMonitor(this, "Search line"), out found);
                SetCaretAbsolute(start);
                // The number is stored only when the caret landed exactly on the start of a model
                // that begins a logical line.
                if (_caretLineFilePosition == start && _caretLineModel.StartColumn == 0)
                    _caretLineModel.LineNumber = found;
                CaretMoved();
                // False when the file has fewer lines than the target; the caret is then at the
                // last line start found.
                return found == target;
            });
        }

        internal bool SetCaretPosition(long position)
        {
            return WithLocks(() =>
            {
                SetCaretAbsolute(position);
                InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                return true;
            });
        }
        #endregion

        #region Selection
        public bool StartCaretSelectionMode()
        {
            return WithLocks(() =>
            {
                // Entering caret mode starts a new selection at the caret, unless a marker
                // selection exists, which is then extended.
                if (_selectionMode != SelectionMode.Caret)
                {
                    if (_selectionMode == SelectionMode.None || _selectionStartPos < 0)
                    {
                        _selectionStartPos = _selectionEndPos = -1;
                        SetSelectionEnd();
                    }
                    _selectionMode = SelectionMode.Caret;
                }
                return true;
            });
        }

        public void FinishCaretSelectionMode()
        {
            lock (_sentinel)
            {
                if (_selectionMode == SelectionMode.Caret)
                    _selectionMode = SelectionMode.None;
            }
        }

        public bool StartColumnSelectionMode()
        {
            return WithLocks(() =>
            {
                // The columns are recomputed from the stored byte positions with the current line
                // models.
                _columnSelectionMode = true;
                if (_selectionStartPos >= 0 && _selectionEndPos >= 0)
                {
                    _selectionStartColumn = LogicalColumnAt(_selectionStartPos);
                    _selectionEndColumn = LogicalColumnAt(_selectionEndPos);
                }
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return true;
            });
        }

        public bool FinishColumnSelectionMode()
        {
            // Only _sentinel is taken, since no file read is needed.
            lock (_sentinel)
                _columnSelectionMode = false;
            InvalidateViewModel(STATUS_REBUILD_MODEL);
            return true;
        }

        private ushort LogicalColumnAt(long position)
        {
            var line = LineAt(position);
            int start = line.Item2.StartColumn == ushort.MaxValue ? 0 : line.Item2.StartColumn;
            // The byte offset is turned into a character index and then into a display column.
            int charIndex = CharOfByte(line.Item2, (int)(position - line.Item1));
            return (ushort)Math.Min(start + ColumnOfChar(line.Item2, charIndex), ushort.MaxValue - 1);
        }

        /// <summary>The index of the character holding a byte offset of a line model.</summary>
        private int CharOfByte(LineModel lm, int byteOffset)
        {
            string text = lm.Text;
            int bytes = 0, i = 0;
            while (i < text.Length)
            {
                // A surrogate pair is counted as one character so GetByteCount sees a whole code
                // point; in UTF-8 "aé" with byteOffset 2, the count is 1 after 'a' and 3 after
                // 'é', so index 1 is returned.
                int n = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
                bytes += _textFileEncoding.GetByteCount(text.ToCharArray(i, n));
                if (bytes > byteOffset)
                    break;
                i += n;
            }
            return i;
        }

        public bool SetSelectionStartMarker()
        {
            return WithLocks(() =>
            {
                LoadCaretLineModel();
                // The start is the caret, and a missing end is set to it too, giving an empty
                // selection that then follows the caret.
                _selectionStartPos = CaretFilePosition;
                _selectionStartColumn = CaretLogicalColumn;
                if (_selectionEndPos < 0)
                {
                    _selectionEndPos = _selectionStartPos;
                    _selectionEndColumn = _selectionStartColumn;
                }
                _selectionMode = SelectionMode.Marker;
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return true;
            });
        }

        public bool SetSelectionEndMarker()
        {
            return WithLocks(() =>
            {
                SetSelectionEnd();
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return true;
            });
        }

        /// <summary>Starts a selection following the caret from here, or ends following (the selection stays).</summary>
        public bool ToggleSelectionMarker()
        {
            lock (_sentinel)
            {
                // A second toggle only stops the following; the selection stays.
                if (_selectionMode == SelectionMode.Marker)
                {
                    _selectionMode = SelectionMode.None;
                    return true;
                }
                // _sentinel is released before SetSelectionStartMarker, which takes the file lock
                // first and so keeps the lock order.
                _selectionStartPos = _selectionEndPos = -1;
            }
            return SetSelectionStartMarker();
        }

        public bool ResetSelectionMarker()
        {
            lock (_sentinel)
            {
                _selectionStartPos = _selectionEndPos = -1;
                _selectionMode = SelectionMode.None;
            }
            InvalidateViewModel(STATUS_REBUILD_MODEL);
            return true;
        }

        /// <summary>Selects the whole view range with the caret at its end.</summary>
        public bool SelectAll()
        {
            return SelectRange(_textFileStartPosition, _textFileEndPosition, false);
        }

        internal bool SelectRange(long start, long end)
        {
            return SelectRange(start, end, true);
        }

        private bool SelectRange(long start, long end, bool searchMatch)
        {
            return WithLocks(() =>
            {
                // Mode None stops the selection from following the caret; each end is read after
                // SetCaretAbsolute, so both are clamped, and the caret is left at end.
                _selectionMode = SelectionMode.None;
                SetCaretAbsolute(start);
                _selectionStartPos = CaretFilePosition;
                _selectionStartColumn = CaretLogicalColumn;
                SetCaretAbsolute(end);
                _selectionEndPos = CaretFilePosition;
                _selectionEndColumn = CaretLogicalColumn;
                // Only search results set this flag; SelectAll passes false.
                _caretAtSearchMatch = searchMatch;
                InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                return true;
            });
        }
        #endregion

        #region Narrowing
        /// <summary>Shows only [lowBound, highBound) of the file. Thread-safe.</summary>
        public void NarrowView(long lowBound, long highBound)
        {
            WithLocks(() =>
            {
                // AdjustFilePosition clamps to [PreambleLength, Size] and aligns to a code unit;
                // the end is kept at or after the start.
                long start = _textFile.AdjustFilePosition(lowBound);
                long end = _textFile.AdjustFilePosition(Math.Max(start, highBound));
                _textFileStartPosition = start;
                _textFileEndPosition = end;
                // Cached line models and the known line number bound belong to the old range, so
                // both are dropped.
                _lineCache.Clear();
                _textFileLineNumberBound = 0;
                _viewTopFilePosition = Math.Max(start, Math.Min(_viewTopFilePosition, end));
                // The caret is placed again so it is clamped into the new range.
                SetCaretAbsolute(CaretFilePosition);
                InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET | STATUS_CARET_MOVED);
                return true;
            });
        }

        public void GetViewNarrowing(out long lowBound, out long highBound)
        {
            lock (_sentinel)
            {
                lowBound = _textFileStartPosition;
                highBound = _textFileEndPosition;
            }
        }

        public bool NarrowViewToSelection()
        {
            long p0, p1;
            lock (_sentinel)
            {
                // An empty or missing selection cannot be narrowed to.
                if (_selectionStartPos < 0 || _selectionEndPos < 0 || _selectionStartPos == _selectionEndPos)
                    return false;
                p0 = Math.Min(_selectionStartPos, _selectionEndPos);
                p1 = Math.Max(_selectionStartPos, _selectionEndPos);
                _selectionStartPos = _selectionEndPos = -1;
                _selectionMode = SelectionMode.None;
            }
            // NarrowView takes its own locks, so it runs after _sentinel is released.
            NarrowView(p0, p1);
            return true;
        }

        public bool WidenView()
        {
            TextFile textFile = _textFile;
            if (textFile == null || !IsNarrowed)
                return false;
            // Widening shows all text after the byte order mark.
            NarrowView(textFile.PreambleLength, textFile.Size);
            return true;
        }
        #endregion

        #region Scrolling
        private bool ScrollLines(int n)
        {
            return WithLocks(() =>
            {
                // moved is the count actually made, so the result is false at either end of the
                // range.
                _viewTopFilePosition = MoveLineStart(LineAt(_viewTopFilePosition).Item1, n, out int moved);
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return moved != 0;
            });
        }

        private bool ScrollColumns(int n)
        {
            lock (_sentinel)
            {
                // The left column never goes below 0; no upper limit is applied here.
                int left = Math.Max(0, _viewLeftColumn + n);
                bool moved = left != _viewLeftColumn;
                _viewLeftColumn = left;
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return moved;
            }
        }

        public bool ScrollLineUp() => ScrollLines(-1);

        public bool ScrollLineDown() => ScrollLines(1);

        public bool ScrollPageUp() => ScrollLines(-Math.Max(1, _viewRows - 1));

        public bool ScrollPageDown() => ScrollLines(Math.Max(1, _viewRows - 1));

        public bool ScrollHorizontalColumnLeft() => ScrollColumns(-1);

        public bool ScrollHorizontalColumnRight() => ScrollColumns(1);

        public bool ScrollHorizontalViewLeft() => ScrollColumns(-Math.Max(1, _viewColumns / 2));

        public bool ScrollHorizontalViewRight() => ScrollColumns(Math.Max(1, _viewColumns / 2));
        #endregion

        #region Line numbers
        /// <summary>
        /// Counts the line breaks from the file start to the first shown line, so every shown line
        /// gets its number again.
        /// </summary>
        public bool RecountLineNumber()
        {
            return WithLocks(() =>
            {
                var top = LineAt(_viewTopFilePosition);
                // Breaks are counted from the text start after the byte order mark to the start of
                // the top line.
                long breaks = CountLineBreaks(_textFile.PreambleLength, top.Item1, new TaskProgressMonitor(this, "Count lines"));
                if (breaks < 0)
                    return false;
                _lineCache.ClearLineNumbers();
                top = LineAt(top.Item1);
                top.Item2.LineNumber = breaks + 1;
                _textFileLineNumberBound = top.Item1;
                // The caret model is reset so it is reloaded with numbering from the new count.
                ResetCaretLineModel();
                InvalidateViewModel(STATUS_REBUILD_MODEL);
                return true;
            });
        }

        /// <summary>Line breaks (CR LF, LF, CR) in [from, to); -1 when cancelled.</summary>
        private long CountLineBreaks(long from, long to, IProgressMonitor monitor)
        {
            long count = 0;
            ScanLineBreaks(from, to, monitor, p => { count++; return true; });
            // A cancelled count returns -1 rather than a partial count.
            return monitor != null && monitor.IsCancelationRequested ? -1 : count;
        }

        /// <summary>
        /// The start of a line number, counting line breaks from the file start; found gets the
        /// number of the line returned (less than line when the file has fewer lines).
        /// </summary>
        private long FindLineStart(long line, IProgressMonitor monitor, out long found)
        {
            long number = 1, start = _textFile.PreambleLength;
            if (line > 1)
            {
                ScanLineBreaks(start, _textFile.Size, monitor, p =>
                {
                    number++;
                    start = p;
                    return number < line;
                });
            }
            found = number;
            return start;
        }

        /// <summary>Calls onBreak with the position after each line break in [from, to) until it returns false.</summary>
        private void ScanLineBreaks(long from, long to, IProgressMonitor monitor, Func<long, bool> onBreak)
        {
            BitmapScanner scanner = _textFile.GetLineBreakScanner();
            // The file is read in 64 KiB chunks.
            byte[] data = new byte[1 << 16];
            long p = from;
            while (p < to)
            {
                // A true result from Report ends the scan early; progress is the fraction of
                // [from, to) passed.
                if (monitor != null && monitor.Report(null, () => (float)(p - from) / Math.Max(1, to - from)))
                    return;
                int n = _textFile.Read(p, (int)Math.Min(data.Length, to - p), data, 0);
                if (n <= 0)
                    return;
                for (int i = 0; i < n; )
                {
                    // The scanner keeps state between chunks; each match's end position is
                    // computed from the chunk start p, the scan index, the match offset back from
                    // it and the match length.
                    i = scanner.Scan(data, i, n - i);
                    for (bool match = scanner.HasMatch; match; match = scanner.NextMatch())
                    {
                        if (!onBreak(p + i - scanner.MatchOffset + scanner.MatchLength))
                            return;
                    }
                }
                p += n;
            }
            // Finish yields a match still held when the input ends; its onBreak result is not
            // needed, since nothing follows.
            scanner.Finish();
            if (scanner.HasMatch)
                onBreak(p - scanner.MatchOffset + scanner.MatchLength);
        }
        #endregion

        #region Other views
        /// <summary>Shows the file like another view of it: settings, mode, narrowing, caret and top.</summary>
        public void SynchronizeView(TextFileView other)
        {
            if (other == null || other == this)
                return;
            long low, high, top, caret;
            // Only the other view's positions are read under its _sentinel; the settings below are
            // copied without locks.
            lock (other._sentinel)
            {
                low = other._textFileStartPosition;
                high = other._textFileEndPosition;
                top = other._viewTopFilePosition;
                caret = other.CaretFilePosition;
            }
            _tabWidth = other._tabWidth;
            _maxLineLength = other._maxLineLength;
            _lineWrapMode = other._lineWrapMode;
            _showLineNumber = other._showLineNumber;
            _showControlCharacters = other._showControlCharacters;
            _autoIndentMode = other._autoIndentMode;
            _isReadOnly = other._isReadOnly;
            ApplyViewMode(other._viewMode);
            // Narrowing, the caret move and the top setting each take this view's own locks, so
            // none of them runs under the other view's lock.
            NarrowView(low, high);
            MoveCaretToPosition(caret, false);
            ViewTopFilePosition = top;
        }

        /// <summary>The caret's byte position in the file now and the same place in the saved file.</summary>
        public STuple<long, long> SafeGetCaretFilePosition()
        {
            long position = -1, saved = -1;
            WithLocks(() =>
            {
                position = CaretFilePosition;
                // Both values stay -1 when no file is attached.
                saved = _textFile.GetSavedFilePosition(position);
                return true;
            });
            return STuple.New(position, saved);
        }
        #endregion
    }
}
