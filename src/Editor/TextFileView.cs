/*
 * Keeps an in-memory cache of line models keyed by file offset, fills it from the file when
 * walking backwards, and fills in line numbers and wrap start columns across each loaded run. It
 * also turns commands into task chains for PostChain, recording them into a macro while a capture
 * is running or replaying a macro read from a text file. ClearTextFileCaches resets the cached
 * state under _sentinel. On a cache miss the backward loader drops that lock and retakes it after
 * the text file's lock before it reads the file. Posting methods use up the one-shot repeat count
 * set by RepeatNextCommand and wrap commands in CommandPlaybackMacro when repetition is asked for.
 * Commands that produce clipboard data get a DelayedClipboardData whose producer is the posted
 * task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using RALRAREX.Common;
using RALRAREX.WinAPI;

namespace RALRAREX.Editor
{
    public partial class TextFileView : TextView
    {
        /// <summary>
        /// Lock guarding the cached view state. The backward loader expects its caller to hold it
        /// and briefly releases it so the text file's lock can be taken first.
        /// </summary>
        readonly object _sentinel = new object();

        public TextFileView()
            : base()
        {
            // _maxLineLength is the limit handed to the line start and end searches in
            // LoadLinesBackwards, capping how far one boundary search scans.
            _tabWidth = 8;
            _maxLineLength = 1000;
            _lineWrapMode = LineWrapMode.HardColumnBound;

            _lineCache = new LineCache();

            // Ten slots each for stored positions and for stored data objects.
            _positionRegister = new long[10];
            _dataRegister = new object[10];

            AllowDrop = true;

            // Both patterns are compiled once here: \b matches word boundaries and \n matches
            // record boundaries.
            WordBoundPattern = new Regex(@"\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            RecordBoundPattern = new Regex(@"\n", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            CaretPosition = new TextFilePosition();
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first. The file's event handlers are detached only on explicit
            // disposal, and the file reference is dropped in either case.
            base.Dispose(disposing);
            if (disposing && _textFile != null)
            {
                _textFile.OnRawDataFileModified -= OnRawDataFileEdit;
                _textFile.PropertyChanged -= OnRawDataFilePropertyChanged;
            }
            _textFile = null;
        }

        public void ClearTextFileCaches()
        {
            lock (_sentinel)
            {
                // Zero means no file offset is yet known to carry valid line numbers;
                // RecalculateLineNumber advances this bound as numbered runs extend past it.
                _textFileLineNumberBound = 0;
                // Folds the caret's offset within its line into an absolute file position before
                // the caret line model is reset. For example, a line at 500 with the caret 12
                // bytes in becomes position 512 with byte offset 0.
                _caretLineFilePosition += _caretLineBytePosition;
                _caretLineBytePosition = 0;
                ResetCaretLineModel();
                // Drops the active search pattern and restarts search sequence numbering at 1.
                _searchPattern = null;
                _searchSeqNo = 1;
                _lineCache.Clear();
                if (_textFile != null)
                {
                    // Text starts after the encoding preamble and ends at the file size. The caret
                    // position is snapped by AdjustFilePosition against the file, and the view
                    // keeps the result of CloneEncoding rather than the file's own instance.
                    _textFileStartPosition = _textFile.PreambleLength;
                    _textFileEndPosition = _textFile.Size;
                    _caretLineFilePosition = _textFile.AdjustFilePosition(_caretLineFilePosition);
                    _textFileEncoding = CloneEncoding(_textFile.Encoding);
                }
            }
            // Runs after the lock is released and asks for a full model rebuild.
            InvalidateViewModel(STATUS_REBUILD_MODEL);
        }

        /// <summary>
        /// Returns up to numberOfLines (start offset, model) pairs ending at position, nearest
        /// first, and stores what it reads into _lineCache. With loadFromFile false it uses only
        /// cached lines and returns null as soon as file access would be needed, so the wrapper
        /// below can retry under the file lock. A position before the text start yields an empty
        /// list, and one past the end is clamped to the end.
        /// </summary>
        private List<STuple<long, LineModel>> LoadLinesBackwards(int numberOfLines, long position, bool loadFromFile)
        {
            if (position < _textFileStartPosition)
                return new List<STuple<long, LineModel>>();
            if (position > _textFileEndPosition)
                position = _textFileEndPosition;

            FileBuffer fileBuffer = new FileBuffer();

            long p;
            bool located = false;
            // The cache is a chain of segments. Each segment holds one line model whose text fills
            // its tail, with any uncached gap in front. p is position's offset inside the located
            // segment.
            var iter = _lineCache.Locate(position, false, out p);
            if (!(iter.IsVoid || p >= iter.Length))
            {
                LineModel lm = iter.Current;
                // Position lies inside the cached line's text, so it is moved forward to the line
                // end. Example: a 120-long segment with a 50-long line and p = 90; position moves
                // ahead by 30 and p becomes 120.
                if (lm.TextLength >= iter.Length - p)
                {
                    position -= p;
                    position += iter.Length;
                    p = iter.Length;
                    located = true;
                }
            }

            if (!located)
            {
                if (!loadFromFile)
                    return null;

                // Cache miss: find where the line containing position ends in the file, then
                // locate again. Landing on a segment start is treated as the end of the previous
                // segment.
                position = _textFile.SearchLineEndPosition(fileBuffer, position, _maxLineLength, true);
                iter = _lineCache.Locate(position, false, out p);
                if (p == 0 && iter.MovePrior())
                    p = iter.Length;
            }

            var lines = new List<STuple<long, LineModel>>();
            while (_textFileStartPosition < position && 0 < numberOfLines)
            {
                // Position sits exactly at the end of a cached line, so that line is taken and
                // position steps back by its length.
                if (!iter.IsVoid && p == iter.Length)
                {
                    LineModel lm = iter.Current;
                    position -= lm.TextLength;
                    lines.Add(STuple.New(position, lm));
                    numberOfLines--;

                    iter.PickUp();
                    p -= lm.TextLength;
                    if (p == 0 && iter.MovePrior())
                        p = iter.Length;
                }
                else
                {
                    if (!loadFromFile)
                        return null;

                    // Walks backwards over line starts until the scanned span covers the uncached
                    // gap p. Once numberOfLines starts have been passed, it keeps going only while
                    // fst is more than _maxLineLength past fileBuffer.Position.
                    long fst = position;

                    for (int n = numberOfLines; (position - fst < p && (0 < n || fileBuffer.Position + _maxLineLength < fst)); n--)
                    {
                        fst = _textFile.SearchLineStartPosition(fileBuffer, fst, _maxLineLength, false);
                    }

                    int sl = lines.Count;
                    int l = sl;
                    // BuildLines goes on while no line has been produced yet, or while the last
                    // produced line still ends before position.
                    Func<bool> predicate = () =>
                    {
                        if (lines.Count == sl)
                            return true;
                        STuple<long, LineModel> r = lines[lines.Count - 1];
                        return (r.Item1 + r.Item2.TextLength < position);
                    };

                    foreach (var r in BuildLines(fileBuffer, fst, predicate, 0, ushort.MaxValue, position))
                    {
                        if (r.Item1 < position && r.Item1 + r.Item2.TextLength > position)
                            Debugger.Break();
                        lines.Add(STuple.New(r.Item1, r.Item2));
                        // l ends one past the last built line that ends at or before position.
                        // Those lines are reversed into nearest-first order to match the cached
                        // lines already collected.
                        if (r.Item1 + r.Item2.TextLength <= position)
                            l = lines.Count;
                    }

                    lines.Reverse(sl, l - sl);

                    // Inserts the new lines into the cache, moving backwards. The loop can go past
                    // numberOfLines while sl is below the cache capacity, which drives
                    // numberOfLines negative; that surplus is trimmed further down.
                    while (sl < l && (0 < numberOfLines || sl < _lineCache.Capacity))
                    {
                        numberOfLines--;

                        LineModel lm = lines[sl++].Item2;
                        position -= lm.TextLength;

                        while (true)
                        {
                            // At the last segment, or on an empty cache, with room for the line: p
                            // minus the segment length becomes the length of a new appended
                            // segment holding lm at its tail.
                            if (lm.TextLength <= p - iter.Length
                                    && (iter.IsLast || iter.IsVoid))
                            {
                                p -= iter.Length;
                                iter = iter.InsertAfter(p, lm);
                                p -= lm.TextLength;
                                break;
                            }

                            // The line fits before position. If it lies wholly in the gap, the
                            // segment is split at p with lm in front. Otherwise lm replaces the
                            // overlapping cached line, and the segment grows to reach p if it is
                            // shorter.
                            if (lm.TextLength <= p)
                            {
                                if (p <= iter.Length - iter.Current.TextLength)
                                {
                                    iter.Split(p, lm, iter.Current, false);
                                    p -= lm.TextLength;
                                    break;
                                }

                                iter.PickUp();
                                _lineCache.DecrementUsedMemory(iter.Current);
                                iter.Current = lm;
                                if (iter.Length < p)
                                    iter.Resize(p);
                                p -= lm.TextLength;
                                break;
                            }

                            // The line is longer than p: p is enlarged by this segment's length,
                            // the segment is joined with the next one (keeping the later model),
                            // and the insertion is tried again.
                            p += iter.Length;
                            _lineCache.DecrementUsedMemory(iter.Current);
                            iter.JoinNext((a, b) => b);
                            iter.PickUp();
                        }

                        if (p == 0 && iter.MovePrior())
                            p = iter.Length;

                        // Adds the new model to the cache's memory count, then lets the cache
                        // adjust its capacity.
                        _lineCache.IncrementUsedMemory(lm);
                        _lineCache.AdjustCapacity();
                    }

                    // Lines built past index l are cached too, going forward from the first one's
                    // start, while the index stays below the cache capacity.
                    if (l < lines.Count && l < _lineCache.Capacity)
                    {
                        long o;
                        var i = _lineCache.Locate(lines[l].Item1, false, out o);
                        while (l < lines.Count && l < _lineCache.Capacity)
                        {
                            LineModel lm = lines[l++].Item2;

                            // The offset lies beyond this segment, so a new segment sized to the
                            // remaining gap plus the line is appended.
                            if (i.Length <= o)
                            {
                                o -= i.Length;
                                o += lm.TextLength;
                                i = i.InsertAfter(o, lm);
                            }
                            else
                            {
                                o += lm.TextLength;
                                while (true)
                                {
                                    // The line ends within the gap before the current cached line,
                                    // so the segment is split and lm gets its own part.
                                    if (o <= i.Length - i.Current.TextLength)
                                    {
                                        i.Split(o, lm, i.Current, true);
                                        o = 0;
                                        break;
                                    }

                                    _lineCache.DecrementUsedMemory(i.Current);
                                    // On the last segment, or when the line ends exactly at the
                                    // segment end, lm replaces the cached model and the segment is
                                    // resized to o. Otherwise the segment is joined with the next
                                    // one and the loop retries.
                                    if (i.IsLast || i.Length == o)
                                    {
                                        i.Current = lm;
                                        i.Resize(o);
                                        if (!i.MoveNext())
                                            break;
                                        o = 0;
                                        break;
                                    }

                                    i.JoinNext((a, b) => b);
                                }
                            }
                            _lineCache.IncrementUsedMemory(lm);
                            _lineCache.AdjustCapacity();
                        }
                    }
                }

                // Removes from the far end of the list the lines added beyond the requested count.
                if (numberOfLines < 0)
                    lines.RemoveRange(lines.Count + numberOfLines, -numberOfLines);
            }

            // Line numbers are filled in from whichever end of the list already knows its number.
            return RecalculateLineNumber(lines);
        }

        /// <summary>
        /// Tries the cache-only pass first. On a miss it releases _sentinel, locks the text file
        /// and then re-enters _sentinel, so here the file lock is always taken first. The caller
        /// must hold _sentinel, or Monitor.Exit throws. The start position is re-read through the
        /// delegate because state may change while the lock is released. If a different file was
        /// attached in the meantime, the result stays null.
        /// </summary>
        private List<STuple<long, LineModel>> LoadLinesBackwards(int numberOfLines, Func<long> getStartPosition)
        {
            var list = LoadLinesBackwards(numberOfLines, getStartPosition(), false);
            if (list == null)
            {
                var tf = _textFile;
                if (tf == null)
                    return null;

                // Deadlock prevention mode
                Monitor.Exit(_sentinel);
                lock (tf)
                {
                    Monitor.Enter(_sentinel);
                    if (_textFile == tf)
                        list = LoadLinesBackwards(numberOfLines, getStartPosition(), true);
                }
            }
            return list;
        }

        // キャッシュされた行モデルを読む(最小値は行頭マージン)
        private IEnumerable<STuple<long, LineModel>> ListCachedLinesForwards(long position)
        {
            // Yields cached lines in file order, starting with the one containing position, and
            // never reads the file. It stops at the first segment with a gap before its line or at
            // the end of the cache. ResyncLines may replace each following model using its
            // predecessor, and any replacement is written back into the cache.
            if (position < _textFileStartPosition)
                position = _textFileStartPosition;

            long p;
            var iter = _lineCache.Locate(position, false, out p);
            if (!(iter.IsVoid || p >= iter.Length))
            {
                LineModel priorLineModel = iter.Current;
                // p becomes the offset from the line's start. A negative value means position is
                // in the uncached gap, so nothing is yielded.
                p -= (iter.Length - priorLineModel.TextLength);
                if (0 <= p)
                {
                    iter.PickUp();
                    position -= p;
                    yield return STuple.New(position, priorLineModel);

                    position += priorLineModel.TextLength;
                    while (iter.MoveNext())
                    {
                        LineModel recentLineModel = iter.Current;
                        p = iter.Length - recentLineModel.TextLength;
                        // A nonzero gap means the next cached line does not directly follow this
                        // one, so the run ends.
                        if (p != 0)
                            break;

                        iter.PickUp();
                        if (ResyncLines(priorLineModel, ref recentLineModel, position))
                            iter.Current = recentLineModel;
                        yield return STuple.New(position, recentLineModel);

                        priorLineModel = recentLineModel;
                        position += recentLineModel.TextLength;
                    }
                }
            }
        }

        // キャッシュされた行モデルを読む
        private IEnumerable<STuple<long, LineModel>> ListCachedLinesBackwards(long position)
        {
            // Yields cached lines nearest first, moving towards the file start. It continues only
            // while the current line has no gap before it and a prior segment exists.
            if (position < _textFileStartPosition)
                position = _textFileStartPosition;

            long p;
            var iter = _lineCache.Locate(position, false, out p);
            if (!(iter.IsVoid || p >= iter.Length))
            {
                LineModel m = iter.Current;
                p -= (iter.Length - m.TextLength);
                if (0 <= p)
                {
                    position -= p;
                    p = iter.Length - m.TextLength;
                    iter.PickUp();
                    yield return STuple.New(position, m);

                    while (p == 0 && iter.MovePrior())
                    {
                        iter.PickUp();
                        m = iter.Current;
                        p = iter.Length - m.TextLength;
                        position -= m.TextLength;
                        yield return STuple.New(position, m);

                    }
                }
            }
        }

        /// <summary>
        /// Propagates line numbers when exactly one end of the list has 0 and the other has a known
        /// number. A line for which TextUtils.IsClosedLine holds moves the count by one, and lines
        /// that are not closed share the number of the line they continue into. Lists with fewer
        /// than two entries, or with both ends known or both unknown, come back unchanged.
        /// </summary>
        private List<STuple<long, LineModel>> RecalculateLineNumber(List<STuple<long, LineModel>> list)
        {
            if (list == null)
                return list;
            if (list.Count <= 1)
                return list;

            if (list[0].Item2.LineNumber == 0 != (list[list.Count - 1].Item2.LineNumber == 0))
            {
                // Ascending file order.
                if (list[0].Item1 < list[1].Item1)
                {
                    // Example: the last line is known as 10 and the line before it is closed, so
                    // that line gets 9. An unclosed line before that one also gets 9.
                    if (list[0].Item2.LineNumber == 0)
                    {
                        int i = list.Count - 1;
                        long c = list[i].Item2.LineNumber;
                        while (0 <= (--i))
                        {
                            LineModel lm = list[i].Item2;
                            if (TextUtils.IsClosedLine(lm.Text))
                                c--;
                            lm.LineNumber = c;
                        }
                    }
                    else
                    {
                        int listCount = list.Count;
                        long c = list[0].Item2.LineNumber;
                        for (int i = 0; i < listCount; i++)
                        {
                            LineModel lm = list[i].Item2;
                            lm.LineNumber = c;
                            if (TextUtils.IsClosedLine(lm.Text))
                                c++;
                        }
                        // When the numbered run starts at or before the known bound and reaches
                        // past it, the bound advances to the last line's start.
                        if (list[0].Item1 <= _textFileLineNumberBound
                                && _textFileLineNumberBound < list[listCount - 1].Item1)
                            _textFileLineNumberBound = list[listCount - 1].Item1;
                    }
                }
                else
                {
                    // Descending order, as LoadLinesBackwards returns: numbering walks from the
                    // earliest line towards later ones, adding one after each closed line.
                    if (list[0].Item2.LineNumber == 0)
                    {
                        int i = list.Count;
                        long c = list[i - 1].Item2.LineNumber;
                        while (0 <= (--i))
                        {
                            LineModel lm = list[i].Item2;
                            lm.LineNumber = c;
                            if (TextUtils.IsClosedLine(lm.Text))
                                c++;
                        }
                        // Same bound advance as in the ascending case, measured from the earliest
                        // to the latest start.
                        if (list[list.Count - 1].Item1 <= _textFileLineNumberBound
                                && _textFileLineNumberBound < list[0].Item1)
                            _textFileLineNumberBound = list[0].Item1;
                    }
                    else
                    {
                        // The latest line is known, so walking towards earlier lines subtracts one
                        // at each closed line.
                        int listCount = list.Count;
                        long c = list[0].Item2.LineNumber;
                        for (int i = 1; i < listCount; i++)
                        {
                            LineModel lm = list[i].Item2;
                            if (TextUtils.IsClosedLine(lm.Text))
                                c--;
                            lm.LineNumber = c;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Fills in unknown start columns (ushort.MaxValue) in file order, for lists in either
        /// order. A line after a closed line starts at column 0. A line after an unclosed line with
        /// a known start continues at the column reached by advancing over that line's text with
        /// _tabWidth. If the predecessor's column is unknown, the line stays unknown until a closed
        /// line resets the count.
        /// </summary>
        private List<STuple<long, LineModel>> RecalculateLineStartOffset(List<STuple<long, LineModel>> list)
        {
            if (list == null)
                return list;
            if (list.Count <= 1)
                return list;

            int last = list.Count - 1;

            if (list[0].Item1 < list[last].Item1)
            {
                LineModel prev = list[0].Item2;

                for (int i = 1; i <= last; i++)
                {
                    LineModel lm = list[i].Item2;
                    if (lm.StartColumn == ushort.MaxValue && prev != null)
                    {
                        if (TextUtils.IsClosedLine(prev.Text))
                            lm.StartColumn = 0;
                        else if (prev.StartColumn < ushort.MaxValue)
                        {
                            int col = prev.StartColumn;
                            TextUtils.AdvanceToColumnPosition(ushort.MaxValue, prev.Text, _tabWidth, ref col);
                            lm.StartColumn = (ushort)col;
                        }
                    }
                    prev = lm;
                }
            }
            else
            {
                LineModel prev = list[last].Item2;
                int i = last;

                while (0 <= (--i))
                {
                    LineModel lm = list[i].Item2;
                    if (lm.StartColumn == ushort.MaxValue && prev != null)
                    {
                        if (TextUtils.IsClosedLine(prev.Text))
                            lm.StartColumn = 0;
                        else if (prev.StartColumn < ushort.MaxValue)
                        {
                            int col = prev.StartColumn;
                            TextUtils.AdvanceToColumnPosition(ushort.MaxValue, prev.Text, _tabWidth, ref col);
                            lm.StartColumn = (ushort)col;
                        }
                    }
                    prev = lm;
                }
            }

            return list;
        }

        public bool IsMacroCapture { get { return _macroRecorder != null; } }

        /// <summary>
        /// Writes a header line of PREFIX_MACRO_GUID followed by a new GUID, which LoadMacro reads
        /// back as the macro id. Commands posted afterwards are recorded through the MacroRecorder
        /// on writer. Throws if a capture is already running.
        /// </summary>
        public void StartMacroCapture(TextWriter writer)
        {
            if (_macroRecorder != null)
                throw new InvalidOperationException("Already in macro captrure.");

            writer.Write(PREFIX_MACRO_GUID);
            writer.Write(Guid.NewGuid());
            writer.Write('\n');

            _macroRecorder = new MacroRecorder(writer);
        }

        /// <summary>
        /// Closes the recorder and leaves capture mode. Unlike AbortMacroCapture, it throws when no
        /// capture is active.
        /// </summary>
        public void FinishMacroCapture()
        {
            if (_macroRecorder == null)
                throw new InvalidOperationException("Not in macro captrure.");

            _macroRecorder.Close();
            _macroRecorder = null;
        }

        public void AbortMacroCapture()
        {
            if (_macroRecorder == null)
                return;

            _macroRecorder.Close();
            _macroRecorder = null;
        }

        /// <summary>
        /// Sets a one-shot count used up by the next posting call. Values 0 and 1 leave a command
        /// unrepeated, while PostPlaybackMacro still runs its macro at least once.
        /// </summary>
        public void RepeatNextCommand(uint repeatTimes)
        {
            _repeatCommand = repeatTimes;
        }

        public void Post(Command command)
        {
            // A NonRepeatableCommand is posted only once, but the pending count is cleared either
            // way.
            if (_repeatCommand > 1)
            {
                command = (command is NonRepeatableCommand)
                        ? command
                        : new CommandPlaybackMacro(Guid.Empty, _repeatCommand, command);
                _repeatCommand = 0;
            }

            // While a capture is running, the task item also records the command into the macro.
            TaskItem item = !IsMacroCapture
                    ? (TaskItem)new CommandTaskItem(command)
                    : (TaskItem)new RecordCommandTaskItem(command, _macroRecorder);

            PostChain(item, item);
        }

        public void Post(Command command1, Command command2)
        {
            TaskItem head, tail;

            // With a repeat count, both commands go into one playback macro so the pair repeats
            // together. Otherwise they become a two-item chain.
            if (_repeatCommand > 1)
            {
                var command = new CommandPlaybackMacro(Guid.Empty, _repeatCommand, command1, command2);
                _repeatCommand = 0;

                TaskItem item = !IsMacroCapture
                        ? (TaskItem)new CommandTaskItem(command)
                        : (TaskItem)new RecordCommandTaskItem(command, _macroRecorder);

                tail = head = item;
            }
            else if (IsMacroCapture)
            {
                head = new RecordCommandTaskItem(command1, _macroRecorder);
                head.Next = tail = new RecordCommandTaskItem(command2, _macroRecorder);
            }
            else
            {
                head = new CommandTaskItem(command1);
                head.Next = tail = new CommandTaskItem(command2);
            }

            PostChain(head, tail);
        }

        public void Post(params Command[] commands)
        {
            // Nothing to post: the method returns early and the pending repeat count stays set.
            if (commands == null || commands.Length == 0)
                return;

            TaskItem head, tail;

            if (_repeatCommand > 1)
            {
                var command = new CommandPlaybackMacro(Guid.Empty, _repeatCommand, commands);
                _repeatCommand = 0;

                TaskItem item = !IsMacroCapture
                        ? (TaskItem)new CommandTaskItem(command)
                        : (TaskItem)new RecordCommandTaskItem(command, _macroRecorder);

                tail = head = item;
            }
            else if (IsMacroCapture)
            {
                // Each command gets its own task item linked through Next, with tail tracking the
                // last one for PostChain.
                tail = head = new RecordCommandTaskItem(commands[0], _macroRecorder);
                for (int i = 1; i < commands.Length; i++)
                    tail = tail.Next = new RecordCommandTaskItem(commands[i], _macroRecorder);
            }
            else
            {
                tail = head = new CommandTaskItem(commands[0]);
                for (int i = 1; i < commands.Length; i++)
                    tail = tail.Next = new CommandTaskItem(commands[i]);
            }

            PostChain(head, tail);
        }

        /// <summary>
        /// Loads a tab-separated macro from reader, which is closed in every case, and reports any
        /// load failure on the status line. The macro is posted as one playback command run the
        /// pending count of times, at least once. RestoreClipboardContext may swap in another data
        /// object. In that case the command is posted with no tail and the swapped object is placed
        /// on the system clipboard, with the playback task as its producer when it is delayed data.
        /// </summary>
        public void PostPlaybackMacro(TextReader reader)
        {
            if (reader == null)
                return;

            Guid id;
            Command[] commands;
            try
            {
                commands = LoadMacro(reader, out id);
            }
            catch (Exception)
            {
                PostStatus("Unable load macro. Macro file is probably corrupted.");
                return;
            }
            finally
            {
                reader.Close();
            }

            // An empty macro posts nothing and leaves the repeat count pending.
            if (commands == null || commands.Length == 0)
                return;

            var command = new CommandPlaybackMacro(id, Math.Max(1, _repeatCommand), commands);
            _repeatCommand = 0;

            IDataObject sourceClipboard = NativeClipboard.GetData();

            IDataObject destClipboard = sourceClipboard;
            command.RestoreClipboardContext(ref destClipboard); // 可能性として、別の IDataObject に置き換えられる

            TaskItem item = !IsMacroCapture
                    ? (TaskItem)new CommandTaskItem(command)
                    : (TaskItem)new RecordCommandTaskItem(command, _macroRecorder);

            if (sourceClipboard == destClipboard)
            {
                PostChain(item, item);
            }
            else
            {
                // Posted with no tail; the returned task is used as the producer of the
                // replacement clipboard data.
                Task task = PostChain(item, null);

                if (destClipboard is DelayedClipboardData)
                    ((DelayedClipboardData)destClipboard).SetProducer(task);

                NativeClipboard.SetData(destClipboard);
            }
        }

        /// <summary>
        /// Parses rows of tab-separated fields and skips empty rows. Rows whose first field starts
        /// with '#' are comments. The first such comment before any command that starts with
        /// PREFIX_MACRO_GUID supplies the id, which stays empty if it does not parse. Every other
        /// row becomes one command through LoadCommand, whose exceptions propagate.
        /// </summary>
        private static Command[] LoadMacro(TextReader reader, out Guid id)
        {
            var commands = new List<Command>();

            id = Guid.Empty;
            using (IEnumerator<string[]> it = CSVFormat.Parse(reader, '\t').GetEnumerator())
            {
                while (it.MoveNext())
                {
                    var tokens = it.Current;
                    if (tokens.Length == 0 || string.IsNullOrEmpty(tokens[0]))
                        continue;
                    if (tokens[0][0] == '#')
                    {
                        if (id == Guid.Empty && commands.Count == 0 && tokens[0].StartsWith(PREFIX_MACRO_GUID))
                            Guid.TryParse(tokens[0].Substring(PREFIX_MACRO_GUID.Length), out id);
                        continue;
                    }
                    commands.Add(LoadCommand(it));
                }
            }

            return commands.ToArray();
        }

        /// <summary>
        /// Appends the first field to Command's full type name, so a field X names the type called
        /// that full name plus X, and requires the result to be a Command subclass. Type.GetType
        /// without an assembly name searches only the calling assembly and the core library. A
        /// one-field row uses the parameterless constructor; otherwise the constructor receives the
        /// enumerator positioned on this row. Unknown types and constructor failures become
        /// TextFileException.
        /// </summary>
        private static Command LoadCommand(IEnumerator<string[]> it)
        {
            Type cType = Type.GetType(typeof(Command).FullName + it.Current[0], false);
            if (cType == null || !cType.IsSubclassOf(typeof(Command)))
                throw new TextFileException("Unknown macro command:" + it.Current[0]);

            try
            {
                return (it.Current.Length == 1)
                    ? (Command)Activator.CreateInstance(cType)
                    : (Command)Activator.CreateInstance(cType, it);
            }
            catch (Exception)
            {
                throw new TextFileException("Unable load macro command:" + it.Current[0]);
            }
        }

        #region [Cancelable Commands]

        /// <summary>
        /// Factory methods that build commands for the Post methods, each constructing its command
        /// from the given arguments.
        /// </summary>
        public static Command CmdToggleColumnSelection()
        {
            return new CommandToggleColumnSelection();
        }

        public static Command CmdMovePageUp()
        {
            return new CommandMovePageUp();
        }

        public static Command CmdMovePageDown()
        {
            return new CommandMovePageDown();
        }

        public static Command CmdSelectPageUp()
        {
            return new CommandSelectPageUp();
        }

        public static Command CmdSelectPageDown()
        {
            return new CommandSelectPageDown();
        }

        public static Command CmdMoveToPosition(long position, bool relative)
        {
            return new CommandMoveToPosition(position, relative);
        }

        public static Command CmdSelectToPosition(long position, bool relative)
        {
            return new CommandSelectToPosition(position, relative);
        }

        public static Command CmdMoveCaretToLine(long position, bool relative)
        {
            return new CommandMoveCaretToLine(position, relative);
        }

        public static Command CmdMoveCaretToBookmark(Bookmark bookmark)
        {
            return new CommandMoveToBookmark(bookmark);
        }

        public static Command CmdSetSearchPattern(string pattern, bool regexp, bool wholeWords, bool caseSensitive)
        {
            return new CommandSetSearchPattern(pattern, regexp, wholeWords, caseSensitive);
        }

        public static Command CmdSetReplacePattern(string pattern)
        {
            return new CommandSetReplacePattern(pattern);
        }
        public static Command CmdClearRegister(int r)
        {
            return new CommandClearRegister(r);
        }

        public static Command CmdStoreInRegister(int r)
        {
            return new CommandStoreInRegister(r);
        }

        public static Command CmdInsertRegister(int r)
        {
            return new CommandInsertRegister(r);
        }

        public static Command CmdStorePositionInRegister(int r)
        {
            return new CommandStorePositionInRegister(r);
        }

        public static Command CmdRestorePositionFromRegister(int r)
        {
            return new CommandRestorePositionFromRegister(r);
        }

        public static Command CmdIncrementRegister(int r, long value)
        {
            return new CommandIncrementRegister(r, value);
        }

        public static Command CmdInsertRawText(string text)
        {
            return new CommandInsertRawText(text);
        }

        public static Command CmdInsertText(string text)
        {
            return new CommandInsertText(text);
        }

        public static Command CmdInsertFiles(params string[] paths)
        {
            return new CommandInsertFiles(paths);
        }

        public static Command CmdApplyExternalFilter(string fileName, string arguments, string workingDirectory)
        {
            return new CommandApplyExternalFilter(fileName, arguments, workingDirectory);
        }

        public static Command CmdConvertEncoding(string srcEncoding, string tgtEncoding, string fallbackChar)
        {
            return new CommandConvertEncoding(srcEncoding, tgtEncoding, fallbackChar);
        }

        public static Command CmdSearchDuplicateLineBackward(CompareKeysDefinition keyColumns = null)
        {
            return new CommandSearchDuplicateLineBackward(keyColumns);
        }

        public static Command CmdSearchDuplicateLineForward(CompareKeysDefinition keyColumns = null)
        {
            return new CommandSearchDuplicateLineForward(keyColumns);
        }

        public static Command CmdRemoveDuplicateLine(CompareKeysDefinition keyColumns = null)
        {
            return new CommandRemoveDuplicateLine(keyColumns);
        }

        public static Command CmdRemoveAllDuplicateLinesForward(CompareKeysDefinition keyColumns = null)
        {
            return new CommandRemoveAllDuplicateLinesForward(keyColumns);
        }

        public static Command CmdRemoveAllDuplicateLinesBackward(CompareKeysDefinition keyColumns = null)
        {
            return new CommandRemoveAllDuplicateLinesBackward(keyColumns);
        }

        public static Command CmdSortLines(ActionDirection direction, bool unique = false, CompareKeysDefinition keyColumns = null)
        {
            return new CommandSortLines(direction, unique, keyColumns);
        }

        #endregion

        #region [Posting Commands]

        /// <summary>
        /// Clears the pending repeat count, so clipboard providers are never repeated. It creates a
        /// DelayedClipboardData advertising the command's formats, attaches it to the command,
        /// posts the command with no tail, and makes the returned task the data's producer. The
        /// data object is returned straight away, before the command has run, so the caller can
        /// place it on the clipboard.
        /// </summary>
        private DelayedClipboardData PostClipboardProviderCommand(ClipboardProviderCommand cmd)
        {
            _repeatCommand = 0;

            var dataObject = new DelayedClipboardData(cmd.EnumProvidedFormats());
            cmd._dataObject = dataObject;

            TaskItem item = !IsMacroCapture
                    ? (TaskItem)new CommandTaskItem(cmd)
                    : (TaskItem)new RecordCommandTaskItem(cmd, _macroRecorder);

            dataObject.SetProducer(PostChain(item, null));

            return dataObject;
        }

        /// <summary>
        /// This method and the two match counters below hand back clipboard data that the posted
        /// command fills in.
        /// </summary>
        public DelayedClipboardData PostCopySelectionToClipboard()
        {
            return PostClipboardProviderCommand(new CommandCopySelectionToClipboard());
        }

        public DelayedClipboardData PostCountMatchesBackwardToClipboard()
        {
            return PostClipboardProviderCommand(new CommandCountMatchesBackward());
        }

        public DelayedClipboardData PostCountMatchesForwardToClipboard()
        {
            return PostClipboardProviderCommand(new CommandCountMatchesForward());
        }

        /// <summary>
        /// Inserts clipboard contents, wrapped for repetition when a count is pending; null data is
        /// ignored and leaves the count pending. When the data is a DelayedClipboardData with a
        /// producer task, that task is passed to PostChain alongside the item.
        /// </summary>
        public void PostInsertClipboard(IDataObject clipboardData, bool allowFileDrop = false)
        {
            if (clipboardData == null)
                return;

            Command command = new CommandInsertClipboard(clipboardData, allowFileDrop);
            if (_repeatCommand > 1)
            {
                command = new CommandPlaybackMacro(Guid.Empty, _repeatCommand, command);
                _repeatCommand = 0;
            }

            TaskItem item = !IsMacroCapture
                    ? (TaskItem)new CommandTaskItem(command)
                    : (TaskItem)new RecordCommandTaskItem(command, _macroRecorder);

            Task producerTask = (clipboardData is DelayedClipboardData)
                    ? ((DelayedClipboardData)clipboardData).GetProducer()
                    : null;

            if (producerTask != null)
                PostChain(producerTask, item, item);
            else
                PostChain(item, item);
        }

        #endregion
    }
}
