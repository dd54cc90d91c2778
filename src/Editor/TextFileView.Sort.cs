using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RALRAREX.Common;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>Chars of lines sorted in memory at a time; more are sorted in runs on disk and merged.</summary>
        internal static int SortRunSize = 1 << 25;

        /// <summary>The lines of a window starting in [fromChar, beforeChar): (start, end without the line break, next line start).</summary>
        private static IEnumerable<STuple<int, int, int>> LinesOf(TextWindow window, int fromChar, int beforeChar)
        {
            string text = window.Text;
            int end = Math.Min(beforeChar, text.Length);
            for (int start = fromChar; start < end; )
            {
                int brk = text.IndexOfAny(new[] { '\n', '\r' }, start, end - start);
                int next = brk < 0 ? end : (text[brk] == '\r' && brk + 1 < text.Length && text[brk + 1] == '\n') ? brk + 2 : brk + 1;
                yield return STuple.New(start, brk < 0 ? end : brk, next);
                start = next;
            }
        }

        /// <summary>The text, without its line break, of the line starting at a position.</summary>
        private string LineTextAt(TextFile textFile, long position)
        {
            for (int length = 256; ; length *= 2)
            {
                TextWindow window = ReadWindow(textFile, position, Math.Min(_textFileEndPosition, position + length), _textFileEndPosition);
                int brk = window.Text.IndexOfAny(new[] { '\n', '\r' });
                if (brk >= 0 || window.AtEnd)
                    return brk < 0 ? window.Text : window.Text.Substring(0, brk);
            }
        }

        /// <summary>
        /// Keys of the lines seen so far, by hash, each with the position of the first line that has
        /// it; a hash hit is checked against the key of that line, read back from the file once.
        /// </summary>
        private sealed class LineKeySet
        {
            private readonly Dictionary<long, long> _positions = new Dictionary<long, long>();
            private readonly Dictionary<long, string> _keysRead = new Dictionary<long, string>();
            private readonly TextFileView _view;
            private readonly TextFile _textFile;
            private readonly CompareKeysDefinition _keys;

            public LineKeySet(TextFileView view, TextFile textFile, CompareKeysDefinition keys)
            {
                _view = view;
                _textFile = textFile;
                _keys = keys;
            }

            public string KeyOf(string line) => _keys != null ? _keys.GetKey(line) : line;

            /// <summary>True when an earlier line has the key; else the key is added with the line's position.</summary>
            public bool IsDuplicate(string line, long position)
            {
                string key = KeyOf(line);
                long hash = -3750763034362895579L;
                foreach (char c in key)
                    hash = (hash ^ c) * 1099511628211L;
                long first;
                for (; _positions.TryGetValue(hash, out first); hash++)
                {
                    string firstKey;
                    if (!_keysRead.TryGetValue(hash, out firstKey))
                        _keysRead[hash] = firstKey = KeyOf(_view.LineTextAt(_textFile, first));
                    if (firstKey == key)
                        return true;
                }
                _positions[hash] = position;
                return false;
            }
        }

        /// <summary>The start of the caret's line, or where a search goes on after a selected duplicate line.</summary>
        private long DuplicateSearchStart(TextFile textFile, bool forward)
        {
            if (_caretAtSearchMatch && _selectionStartPos >= 0 && _selectionEndPos >= 0)
                return forward ? Math.Max(_selectionStartPos, _selectionEndPos) : Math.Min(_selectionStartPos, _selectionEndPos);
            return LineStartOf(textFile, _caretLineFilePosition + _caretLineBytePosition, _textFileStartPosition);
        }

        /// <summary>
        /// Goes through the lines of the view from its start and hands each duplicate line (one whose
        /// key an earlier line has) starting in [from, to), or each run of them when
        /// <paramref name="joinRuns"/>, to <paramref name="duplicate"/>(start, end, lines), which returns
        /// the bytes it removed, or -1 to stop.
        /// </summary>
        private bool ScanDuplicateLines(TextFile textFile, CompareKeysDefinition keyColumns, long from, long to, string title, bool joinRuns, Func<long, long, int, long> duplicate)
        {
            var keys = new LineKeySet(this, textFile, keyColumns);
            return ScanForward(textFile, _textFileStartPosition, title, (window, fromChar, before) =>
            {
                long removed = 0, runStart = -1, runEnd = -1;
                int lines = 0;
                Func<bool> flush = () =>
                {
                    long n = runStart < 0 ? 0 : duplicate(runStart, runEnd, lines);
                    runStart = -1;
                    lines = 0;
                    removed += Math.Max(0, n);
                    return n >= 0;
                };
                foreach (STuple<int, int, int> line in LinesOf(window, fromChar, before))
                {
                    long p = window.ByteOf(line.Item1) - removed;
                    if (p >= to)
                    {
                        flush();
                        return -1;
                    }
                    // a line that stays is kept at the position it has once the run before it is gone
                    if (keys.IsDuplicate(window.Text.Substring(line.Item1, line.Item2 - line.Item1), runStart >= 0 ? runStart : p) && p >= from)
                    {
                        if (runStart < 0)
                            runStart = p;
                        runEnd = window.ByteOf(line.Item3) - removed;
                        lines++;
                        if (!joinRuns && !flush())
                            return -1;
                    }
                    else if (!flush())
                        return -1;
                }
                return flush() ? window.ByteOf(Math.Min(before, window.Text.Length)) - removed : -1;
            });
        }

        /// <summary>Selects the first duplicate line after the caret's line start (after the selected one).</summary>
        public bool SearchDuplicateLineForward(CompareKeysDefinition keyColumns)
        {
            return SearchDuplicateLine(keyColumns, true);
        }

        /// <summary>Selects the last duplicate line before the caret's line (before the selected one).</summary>
        public bool SearchDuplicateLineBackward(CompareKeysDefinition keyColumns)
        {
            return SearchDuplicateLine(keyColumns, false);
        }

        private bool SearchDuplicateLine(CompareKeysDefinition keyColumns, bool forward)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    long from = DuplicateSearchStart(textFile, forward);
                    long start = -1, end = -1;
                    if (!ScanDuplicateLines(textFile, keyColumns, forward ? from : _textFileStartPosition, forward ? long.MaxValue : from, "Searching duplicate lines", false, (p0, p1, n) =>
                    {
                        start = p0;
                        end = p1;
                        return forward ? -1 : 0;
                    })) return false;
                    return Select(start, end);
                }
            }
        }

        /// <summary>Removes the caret's line (the selected duplicate line) when an earlier line has its key.</summary>
        public bool RemoveDuplicateLine(CompareKeysDefinition keyColumns)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    long line = _caretAtSearchMatch && _selectionStartPos >= 0 && _selectionEndPos >= 0
                        ? Math.Min(_selectionStartPos, _selectionEndPos) : DuplicateSearchStart(textFile, true);
                    bool found = false;
                    if (!ScanDuplicateLines(textFile, keyColumns, line, line + 1, "Removing duplicate line", false, (p0, p1, n) =>
                    {
                        textFile.Remove(p0, p1 - p0);
                        found = true;
                        return -1;
                    })) return false;
                    if (!found)
                    {
                        SetOperationErrorMessage("Not a duplicate line.");
                        return false;
                    }
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                }
            }
            return true;
        }

        /// <summary>Removes the duplicate lines from the caret's line to the end; the first line of each key stays.</summary>
        public bool RemoveAllDuplicateLinesForward(CompareKeysDefinition keyColumns)
        {
            return RemoveAllDuplicateLines(keyColumns, true);
        }

        /// <summary>Removes the duplicate lines above the caret's line; the first line of each key stays.</summary>
        public bool RemoveAllDuplicateLinesBackward(CompareKeysDefinition keyColumns)
        {
            return RemoveAllDuplicateLines(keyColumns, false);
        }

        private bool RemoveAllDuplicateLines(CompareKeysDefinition keyColumns, bool forward)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    long line = LineStartOf(textFile, _caretLineFilePosition + _caretLineBytePosition, _textFileStartPosition);
                    long count = 0;
                    bool done = ScanDuplicateLines(textFile, keyColumns, forward ? line : _textFileStartPosition, forward ? long.MaxValue : line, "Removing duplicate lines", true, (p0, p1, n) =>
                    {
                        // A last line without a line break takes the break of the line before it.
                        if (p1 == _textFileEndPosition && p0 > _textFileStartPosition && !IsLineBreakBefore(textFile, p1))
                            p0 = LineBreakStart(textFile, p0);
                        textFile.Remove(p0, p1 - p0);
                        count += n;
                        return p1 - p0;
                    });
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                    if (!done) return false;
                    SetOperationStatusMessage(count + " lines removed.");
                }
            }
            return true;
        }

        /// <summary>True when the text before a position ends with a line break.</summary>
        private bool IsLineBreakBefore(TextFile textFile, long position)
        {
            string text = ReadWindow(textFile, Math.Max(_textFileStartPosition, position - 8), position, position).Text;
            return text.Length > 0 && (text[text.Length - 1] == '\n' || text[text.Length - 1] == '\r');
        }

        /// <summary>The start of the line break that ends just before a line start.</summary>
        private long LineBreakStart(TextFile textFile, long position)
        {
            long start = Math.Max(_textFileStartPosition, AlignToCharacter(textFile, position - 8));
            TextWindow window = ReadWindow(textFile, start, position, position);
            string text = window.Text;
            int i = text.Length - 1;
            if (i > 0 && text[i] == '\n' && text[i - 1] == '\r')
                i--;
            return window.ByteOf(Math.Max(0, i));
        }

        #region Sort

        /// <summary>Sorts the lines from the caret's line to the end.</summary>
        public bool SortLinesForward(bool unique, CompareKeysDefinition keyColumns)
        {
            return SortLines(unique, keyColumns, ActionDirection.Forwards);
        }

        /// <summary>Sorts the lines above the caret's line.</summary>
        public bool SortLinesBackward(bool unique, CompareKeysDefinition keyColumns)
        {
            return SortLines(unique, keyColumns, ActionDirection.Backwards);
        }

        /// <summary>Sorts the lines the selection spans.</summary>
        public bool SortLinesSelection(bool unique, CompareKeysDefinition keyColumns)
        {
            return SortLines(unique, keyColumns, ActionDirection.Selection);
        }

        private bool SortLines(bool unique, CompareKeysDefinition keyColumns, ActionDirection direction)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    long p0, p1;
                    long caretLine = LineStartOf(textFile, _caretLineFilePosition + _caretLineBytePosition, _textFileStartPosition);
                    if (direction == ActionDirection.Selection)
                    {
                        if (_selectionStartPos < 0 || _selectionEndPos < 0 || _selectionStartPos == _selectionEndPos)
                        {
                            SetOperationErrorMessage("No selection.");
                            return false;
                        }
                        p0 = LineStartOf(textFile, Math.Min(_selectionStartPos, _selectionEndPos), _textFileStartPosition);
                        p1 = Math.Max(_selectionStartPos, _selectionEndPos);
                        if (LineStartOf(textFile, p1, _textFileStartPosition) != p1)
                            p1 = textFile.SearchLineEndPosition(new FileBuffer(), p1, _textFileEndPosition - p1, true);
                    }
                    else
                    {
                        p0 = direction == ActionDirection.Forwards ? caretLine : _textFileStartPosition;
                        p1 = direction == ActionDirection.Forwards ? _textFileEndPosition : caretLine;
                    }
                    var sorter = new LineSorter(keyColumns, unique);
                    try
                    {
                        string lineBreak = null;
                        bool lastBreak = true;
                        if (!ScanForward(textFile, p0, "Sorting lines", (window, fromChar, before) =>
                        {
                            foreach (STuple<int, int, int> line in LinesOf(window, fromChar, before))
                            {
                                if (window.ByteOf(line.Item1) >= p1)
                                    return -1;
                                string brk = window.Text.Substring(line.Item2, line.Item3 - line.Item2);
                                lineBreak = lineBreak ?? (brk.Length > 0 ? brk : null);
                                lastBreak = brk.Length > 0;
                                sorter.Add(window.Text.Substring(line.Item1, line.Item2 - line.Item1), brk);
                            }
                            return window.ByteOf(Math.Min(before, window.Text.Length));
                        })) return false;
                        if (sorter.Count == 0) return true;
                        using (Stream sorted = sorter.Sort(lineBreak ?? string.Empty, lastBreak, textFile.Encoding))
                        {
                            long length = sorted.Length;
                            textFile.Remove(p0, p1 - p0);
                            textFile.InsertStream(p0, sorted, new TaskProgressMonitor(this, "Sorting lines"));
                            // the caret stays at the start of the sorted lines, or below them
                            SetCaretPosition(direction == ActionDirection.Backwards ? p0 + length : p0);
                        }
                    }
                    finally
                    {
                        sorter.Dispose();
                    }
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                    SetOperationStatusMessage(sorter.Count + " lines sorted.");
                }
            }
            return true;
        }

        /// <summary>
        /// Sorts lines by their keys, equal keys in their order, in runs of <see cref="SortRunSize"/>
        /// chars written to temporary files and merged.
        /// </summary>
        private sealed class LineSorter : IDisposable
        {
            private readonly CompareKeysDefinition _keys;
            private readonly bool _unique;
            private readonly List<STuple<string, string>> _lines = new List<STuple<string, string>>();
            private readonly List<string> _runs = new List<string>();
            private long _size;

            public LineSorter(CompareKeysDefinition keys, bool unique)
            {
                _keys = keys;
                _unique = unique;
            }

            public long Count { get; private set; }

            /// <summary>Adds a line (without its break) and its line break.</summary>
            public void Add(string line, string lineBreak)
            {
                _lines.Add(STuple.New(_keys != null ? _keys.GetKey(line) : line, line + lineBreak));
                _size += line.Length * 2 + lineBreak.Length;
                Count++;
                if (_size > SortRunSize)
                    WriteRun();
            }

            private void SortRun()
            {
                var order = new int[_lines.Count];
                for (int i = 0; i < order.Length; i++)
                    order[i] = i;
                Array.Sort(order, (a, b) =>
                {
                    int c = string.CompareOrdinal(_lines[a].Item1, _lines[b].Item1);
                    return c != 0 ? c : a.CompareTo(b);
                });
                var sorted = new List<STuple<string, string>>(order.Length);
                foreach (int i in order)
                    sorted.Add(_lines[i]);
                _lines.Clear();
                _lines.AddRange(sorted);
            }

            private void WriteRun()
            {
                SortRun();
                string path = Path.GetTempFileName();
                _runs.Add(path);
                using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
                {
                    foreach (STuple<string, string> line in _lines)
                    {
                        writer.Write(line.Item1);
                        writer.Write(line.Item2);
                    }
                }
                _lines.Clear();
                _size = 0;
            }

            /// <summary>
            /// The sorted lines, encoded; a line that had no line break gets <paramref name="lineBreak"/>,
            /// and the last one loses it unless <paramref name="lastBreak"/>.
            /// </summary>
            public Stream Sort(string lineBreak, bool lastBreak, Encoding encoding)
            {
                SortRun();
                var sources = new List<IEnumerator<STuple<string, string>>>();
                foreach (string path in _runs)
                    sources.Add(ReadRun(path).GetEnumerator());
                sources.Add(_lines.GetEnumerator());
                var heads = sources.FindAll(s => s.MoveNext());
                Stream output = _runs.Count == 0 ? (Stream)new MemoryStream() : new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
                string lastKey = null, pending = null;
                while (heads.Count > 0)
                {
                    // runs were cut in line order, so the first of equal heads is the earlier line
                    int min = 0;
                    for (int i = 1; i < heads.Count; i++)
                    {
                        if (string.CompareOrdinal(heads[i].Current.Item1, heads[min].Current.Item1) < 0)
                            min = i;
                    }
                    STuple<string, string> line = heads[min].Current;
                    if (!heads[min].MoveNext())
                        heads.RemoveAt(min);
                    if (_unique && lastKey != null && lastKey == line.Item1)
                        continue;
                    lastKey = line.Item1;
                    if (pending != null)
                        Write(output, encoding, pending);
                    pending = line.Item2;
                    if (pending.Length == 0 || (pending[pending.Length - 1] != '\n' && pending[pending.Length - 1] != '\r'))
                        pending += lineBreak;
                }
                if (pending != null)
                    Write(output, encoding, lastBreak ? pending : pending.TrimEnd('\r', '\n'));
                output.Position = 0;
                return output;
            }

            /// <summary>Writes text without the encoding's preamble.</summary>
            private static void Write(Stream output, Encoding encoding, string text)
            {
                byte[] data = encoding.GetBytes(text);
                output.Write(data, 0, data.Length);
            }

            private static IEnumerable<STuple<string, string>> ReadRun(string path)
            {
                using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                        yield return STuple.New(reader.ReadString(), reader.ReadString());
                }
            }

            public void Dispose()
            {
                foreach (string path in _runs)
                    File.Delete(path);
            }
        }

        #endregion
    }
}
