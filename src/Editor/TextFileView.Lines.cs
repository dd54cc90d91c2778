using System;
using System.Collections.Generic;
using System.Text;

using RALRAREX.Common;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        #region Line building
        /// <summary>
        /// Decodes the file from startPosition into line models, one per line or wrapped segment,
        /// while predicate allows. A line ends after its line break, at the wrap bound of the
        /// wrap mode, at endPosition (where the caller's cached lines start) or at the end of the
        /// view.
        /// </summary>
        /// <param name="lineNumber">Number of the first line; 0 = unknown</param>
        /// <param name="startColumn">Column of the first line's start; ushort.MaxValue = unknown</param>
        private IEnumerable<STuple<long, LineModel>> BuildLines(FileBuffer fileBuffer, long startPosition, Func<bool> predicate, int lineNumber, ushort startColumn, long endPosition)
        {
            long limit = _textFileEndPosition;
            long forcedEnd = startPosition < endPosition && endPosition < limit ? endPosition : limit;
            Encoding encoding = _textFileEncoding;
            byte[] lf = encoding.GetBytes("\n");
            Decoder decoder = encoding.GetDecoder();
            var text = new StringBuilder();
            char[] chars = new char[4];
            byte[] one = new byte[1];
            long number = lineNumber;
            bool soft = _lineWrapMode == LineWrapMode.SoftColumnBound || _lineWrapMode == LineWrapMode.SoftViewportBound;
            int bound = WrapBound;

            if (startPosition <= _textFile.PreambleLength)
            {
                number = 1;
                startColumn = 0;
            }
            else if (startColumn == ushort.MaxValue && _textFile.IsLineBoundary(fileBuffer, startPosition))
                startColumn = 0;

            long position = startPosition;
            while (position < limit && predicate())
            {
                text.Clear();
                decoder.Reset();
                int baseColumn = startColumn == ushort.MaxValue ? 0 : startColumn;
                int column = baseColumn;
                long p = position;
                bool closed = false;
                int breakChars = -1, breakColumn = 0;
                long breakPosition = 0;
                while (p < forcedEnd && !closed)
                {
                    // decode one character (or surrogate pair) and the bytes it takes
                    long q = p;
                    int n = 0;
                    while (n == 0 && q < forcedEnd && q - p < 8)
                    {
                        one[0] = ReadByte(fileBuffer, q++);
                        n = decoder.GetChars(one, 0, 1, chars, 0, q >= forcedEnd);
                    }
                    if (n == 0)
                    {
                        chars[0] = '\uFFFD';
                        n = 1;
                    }
                    char c = chars[0];
                    bool lineBreak = c == '\n' || c == '\r';
                    int next = column;
                    for (int i = 0; i < n; i++)
                        next = TextUtils.NextColumn(chars[i], next, _tabWidth);
                    if (!lineBreak && next - baseColumn > bound && text.Length > 0)
                    {
                        if (soft && breakChars > 0)
                        {
                            text.Length = breakChars;
                            p = breakPosition;
                            column = breakColumn;
                        }
                        break;
                    }
                    text.Append(chars, 0, n);
                    p = q;
                    column = next;
                    if (c == ' ' || c == '\t')
                    {
                        breakChars = text.Length;
                        breakPosition = p;
                        breakColumn = column;
                    }
                    if (c == '\n')
                        closed = true;
                    else if (c == '\r')
                    {
                        closed = true;
                        if (p + lf.Length <= forcedEnd && _textFile.IsUnit(fileBuffer, p, lf))
                        {
                            text.Append('\n');
                            p += lf.Length;
                        }
                    }
                }
                if (p == position)
                    yield break;
                yield return STuple.New(position, new LineModel(text.ToString(), (int)(p - position), number, startColumn));

                if (closed)
                {
                    number = number == 0 ? 0 : number + 1;
                    startColumn = 0;
                }
                else if (startColumn != ushort.MaxValue)
                    startColumn = (ushort)Math.Min(column, ushort.MaxValue - 1);
                position = p;
            }
        }

        /// <summary>Columns a line model may take before it wraps.</summary>
        private int WrapBound
        {
            get
            {
                int bound = _maxLineLength;
                if (_lineWrapMode == LineWrapMode.HardViewportBound || _lineWrapMode == LineWrapMode.SoftViewportBound)
                    bound = Math.Min(bound, Math.Max(8, _viewColumns));
                return Math.Max(1, bound);
            }
        }

        private byte ReadByte(FileBuffer fileBuffer, long position)
        {
            if (position < fileBuffer.Position || position >= fileBuffer.Position + fileBuffer.Bound)
            {
                fileBuffer.Position = position;
                fileBuffer.Bound = _textFile.Read(position, (int)Math.Min(fileBuffer.Data.Length, _textFile.Size - position), fileBuffer.Data, 0);
                if (fileBuffer.Bound <= 0)
                    return 0;
            }
            return fileBuffer.Data[position - fileBuffer.Position];
        }

        /// <summary>
        /// Brings a cached line in step with the line before it: line number and start column
        /// follow from the prior line. The model is updated in place.
        /// </summary>
        /// <returns>True when recent was replaced by another model.</returns>
        private bool ResyncLines(LineModel prior, ref LineModel recent, long position)
        {
            bool closed = TextUtils.IsClosedLine(prior.Text);
            if (prior.LineNumber != 0)
                recent.LineNumber = closed ? prior.LineNumber + 1 : prior.LineNumber;
            if (closed)
                recent.StartColumn = 0;
            else if (prior.StartColumn != ushort.MaxValue && recent.StartColumn == ushort.MaxValue)
            {
                int column = prior.StartColumn;
                TextUtils.AdvanceToColumnPosition(ushort.MaxValue, prior.Text, _tabWidth, ref column);
                recent.StartColumn = (ushort)Math.Min(column, ushort.MaxValue - 1);
            }
            return false;
        }

        /// <summary>
        /// Lists count lines from position (a line start) forwards, from the cache where it holds
        /// them, else built from the file and cached. After a closed last line (or in an empty
        /// view) an empty line at the end of the view is listed, where the caret can stand.
        /// Callers hold the file lock and _sentinel.
        /// </summary>
        private List<STuple<long, LineModel>> LoadLinesForwards(long position, int count)
        {
            var list = new List<STuple<long, LineModel>>();
            var fileBuffer = new FileBuffer();
            LineModel prior = position > _textFileStartPosition ? CachedLineEndingAt(position) : null;
            if (prior != null)
                CompleteLine(STuple.New(position - prior.TextLength, prior));
            while (list.Count < count && position < _textFileEndPosition)
            {
                foreach (var r in ListCachedLinesForwards(position))
                {
                    if (r.Item1 != position)
                        break;
                    LineModel lm = r.Item2;
                    if (prior != null)
                        ResyncLines(prior, ref lm, position);
                    list.Add(r);
                    prior = lm;
                    position += lm.TextLength;
                    if (list.Count >= count)
                        break;
                }
                if (list.Count >= count || position >= _textFileEndPosition)
                    break;

                int lineNumber = 0;
                ushort startColumn = ushort.MaxValue;
                if (position <= _textFile.PreambleLength)
                {
                    lineNumber = 1;
                    startColumn = 0;
                }
                else if (prior != null)
                {
                    bool closed = TextUtils.IsClosedLine(prior.Text);
                    lineNumber = prior.LineNumber == 0 ? 0 : (int)Math.Min(int.MaxValue, closed ? prior.LineNumber + 1 : prior.LineNumber);
                    if (closed)
                        startColumn = 0;
                    else if (prior.StartColumn != ushort.MaxValue)
                    {
                        int column = prior.StartColumn;
                        TextUtils.AdvanceToColumnPosition(ushort.MaxValue, prior.Text, _tabWidth, ref column);
                        startColumn = (ushort)Math.Min(column, ushort.MaxValue - 1);
                    }
                }
                else if (_textFile.IsLineBoundary(fileBuffer, position))
                    startColumn = 0;

                int built = 0, needed = count - list.Count;
                foreach (var r in BuildLines(fileBuffer, position, () => built < needed, lineNumber, startColumn, _textFileEndPosition))
                {
                    built++;
                    _lineCache.Store(r.Item1, r.Item2);
                    list.Add(r);
                    prior = r.Item2;
                    position = r.Item1 + r.Item2.TextLength;
                }
                if (built == 0)
                    break;
            }
            if (list.Count < count && position >= _textFileEndPosition)
            {
                if (prior == null && position > _textFileStartPosition)
                {
                    var before = LinesBefore(position, 1);
                    if (before.Count > 0)
                        prior = before[0].Item2;
                }
                if (prior == null || TextUtils.IsClosedLine(prior.Text))
                {
                    long number = prior == null ? (position <= _textFile.PreambleLength ? 1 : 0) : (prior.LineNumber == 0 ? 0 : prior.LineNumber + 1);
                    list.Add(STuple.New(position, new LineModel(string.Empty, 0, number, 0)));
                }
            }
            return list;
        }

        /// <summary>
        /// Fills in an unknown line number or start column of a cached line from the cached lines
        /// in front of it.
        /// </summary>
        private STuple<long, LineModel> CompleteLine(STuple<long, LineModel> line)
        {
            if (line.Item2.LineNumber != 0 && line.Item2.StartColumn != ushort.MaxValue)
                return line;
            var list = new List<STuple<long, LineModel>>();
            foreach (var r in ListCachedLinesBackwards(line.Item1))
            {
                list.Add(r);
                if ((r.Item2.LineNumber != 0 && r.Item2.StartColumn != ushort.MaxValue) || list.Count > 4096)
                    break;
            }
            RecalculateLineStartOffset(RecalculateLineNumber(list));
            return line;
        }

        /// <summary>The cached line that ends at position, or null.</summary>
        private LineModel CachedLineEndingAt(long position)
        {
            foreach (var r in ListCachedLinesBackwards(position - 1))
            {
                if (r.Item1 + r.Item2.TextLength == position)
                    return r.Item2;
                break;
            }
            return null;
        }

        /// <summary>
        /// Up to count lines ending at or before position, nearest first. Callers hold the file
        /// lock and _sentinel.
        /// </summary>
        private List<STuple<long, LineModel>> LinesBefore(long position, int count)
        {
            var result = new List<STuple<long, LineModel>>();
            if (position <= _textFileStartPosition)
                return result;
            var lines = LoadLinesBackwards(count + 1, position, true);
            if (lines != null)
            {
                foreach (var r in lines)
                {
                    if (r.Item1 + r.Item2.TextLength <= position && r.Item1 >= _textFileStartPosition && result.Count < count)
                        result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// The line holding position: the one with start &lt;= position &lt; end, or at the end of
        /// the view the last line (an empty one after a closed last line). Callers hold the file
        /// lock and _sentinel.
        /// </summary>
        private STuple<long, LineModel> LineAt(long position)
        {
            position = Math.Max(_textFileStartPosition, Math.Min(position, _textFileEndPosition));
            if (position < _textFileEndPosition)
            {
                foreach (var r in ListCachedLinesForwards(position))
                {
                    if (r.Item1 <= position && position < r.Item1 + r.Item2.TextLength)
                        return CompleteLine(r);
                    break;
                }
                // not cached: build forwards from the line start at or before position
                long start = Math.Max(_textFileStartPosition, _textFile.SearchLineStartPosition(new FileBuffer(), position, _maxLineLength, true));
                for (int guard = 0; guard < 1024 && start <= position; guard++)
                {
                    var built = LoadLinesForwards(start, 16);
                    foreach (var r in built)
                    {
                        if (r.Item1 <= position && position < r.Item1 + r.Item2.TextLength)
                            return CompleteLine(r);
                        start = r.Item1 + r.Item2.TextLength;
                    }
                    if (built.Count == 0)
                        break;
                }
            }
            var before = LinesBefore(_textFileEndPosition, 1);
            if (before.Count > 0 && !TextUtils.IsClosedLine(before[0].Item2.Text))
                return before[0];
            var last = LoadLinesForwards(_textFileEndPosition, 1);
            return last.Count > 0 ? last[0] : STuple.New(_textFileEndPosition, new LineModel(string.Empty, 0, 0, 0));
        }
        #endregion

        #region Caret line
        /// <summary>Forgets the caret's line model; the next LoadCaretLineModel finds it again.</summary>
        private void ResetCaretLineModel()
        {
            _caretLineModel = null;
        }

        /// <summary>
        /// Loads the line model holding _caretLineFilePosition (which may point anywhere) and
        /// makes _caretLineFilePosition its start, keeping the absolute caret; recomputes the
        /// character and column offsets. Callers hold the file lock and _sentinel.
        /// </summary>
        private bool LoadCaretLineModel()
        {
            if (_caretLineModel != null)
                return true;
            TextFile textFile = _textFile;
            if (textFile == null)
                return false;
            long caret = Math.Max(_textFileStartPosition, Math.Min(_caretLineFilePosition + _caretLineBytePosition, _textFileEndPosition));
            long anchor = Math.Max(_textFileStartPosition, Math.Min(_caretLineFilePosition, caret));
            var line = LineAt(anchor);
            if (caret > line.Item1 + line.Item2.TextLength)
                line = LineAt(caret);
            _caretLineModel = line.Item2;
            _caretLineFilePosition = line.Item1;
            SetCaretByteOffset((int)Math.Max(0, caret - line.Item1));
            return true;
        }

        /// <summary>Puts the caret at a byte offset of its line model (snapped to a character start).</summary>
        private void SetCaretByteOffset(int byteOffset)
        {
            string text = _caretLineModel.Text;
            int bytes = 0, i = 0;
            while (i < text.Length)
            {
                int n = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
                int b = _textFileEncoding.GetByteCount(text.ToCharArray(i, n));
                if (bytes + b > byteOffset)
                    break;
                bytes += b;
                i += n;
            }
            _caretLineBytePosition = bytes;
            _caretLineCharPosition = i;
            _caretLineColumnPosition = ColumnOfChar(_caretLineModel, i);
        }

        /// <summary>Display column (from the model's start) of a character index of a line model.</summary>
        private int ColumnOfChar(LineModel lm, int charIndex)
        {
            int baseColumn = lm.StartColumn == ushort.MaxValue ? 0 : lm.StartColumn;
            int column = baseColumn;
            for (int i = 0; i < charIndex && i < lm.Text.Length; i++)
                column = TextUtils.NextColumn(lm.Text[i], column, _tabWidth);
            return column - baseColumn;
        }

        /// <summary>
        /// The character index at a display column of a line model (never inside or after its
        /// line break); forward rounds a column inside a tab up, else down.
        /// </summary>
        private int CharOfColumn(LineModel lm, int displayColumn, bool forward)
        {
            string text = lm.Text;
            int baseColumn = lm.StartColumn == ushort.MaxValue ? 0 : lm.StartColumn;
            int column = baseColumn;
            int i = 0;
            while (i < text.Length && text[i] != '\r' && text[i] != '\n')
            {
                int next = TextUtils.NextColumn(text[i], column, _tabWidth);
                if (next - baseColumn > displayColumn)
                {
                    if (forward && column - baseColumn < displayColumn)
                        i++;
                    break;
                }
                column = next;
                i++;
            }
            if (i < text.Length && char.IsLowSurrogate(text[i]) && i > 0)
                i--;
            return i;
        }

        /// <summary>Bytes of the first charIndex characters of a line model.</summary>
        private int ByteOfChar(LineModel lm, int charIndex)
        {
            return charIndex <= 0 ? 0 : _textFileEncoding.GetByteCount(lm.Text.ToCharArray(0, Math.Min(charIndex, lm.Text.Length)));
        }

        /// <summary>
        /// The byte position of a logical column on the line holding position (following its
        /// wrapped segments). Callers hold the file lock and _sentinel.
        /// </summary>
        private long SeekColumnPosition(long position, ushort column, bool forward)
        {
            var line = LineAt(position);
            for (int guard = 0; guard < 1024; guard++)
            {
                LineModel lm = line.Item2;
                int start = lm.StartColumn == ushort.MaxValue ? 0 : lm.StartColumn;
                if (column < start && lm.StartColumn != ushort.MaxValue && start > 0)
                {
                    var before = LinesBefore(line.Item1, 1);
                    if (before.Count == 0)
                        break;
                    line = before[0];
                    continue;
                }
                int end = start + ColumnOfChar(lm, lm.Text.Length);
                if (column > end && !TextUtils.IsClosedLine(lm.Text) && line.Item1 + lm.TextLength < _textFileEndPosition)
                {
                    var after = LoadLinesForwards(line.Item1 + lm.TextLength, 1);
                    if (after.Count == 0)
                        break;
                    line = after[0];
                    continue;
                }
                break;
            }
            int c = Math.Max(0, column - (line.Item2.StartColumn == ushort.MaxValue ? 0 : line.Item2.StartColumn));
            return line.Item1 + ByteOfChar(line.Item2, CharOfColumn(line.Item2, c, forward));
        }
        #endregion
    }
}
