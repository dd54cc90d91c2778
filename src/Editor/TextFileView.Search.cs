/*
 * Finds, selects, replaces and counts regex matches, and removes lines that match, within the
 * view's byte range without decoding the whole file at once. ScanForward and ScanBackward read the
 * file in windows of up to SearchChunkSize bytes that begin at line starts, decode them with the
 * view's encoding, and pass each window and a char range to a callback. TextWindow turns char
 * indexes of a window back into file byte positions. A forward scan goes on from the byte position
 * its callback returns, so callbacks that edit the file must return where the unscanned text now
 * starts. Each search, replace, count and remove operation takes the text file's lock and then
 * _sentinel before it reads the caret, the selection or the view bounds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>
        /// Bytes decoded at a time by search, replace, count and the line-block jobs; a match or a
        /// line up to an eighth of it long is found across the border of two windows.
        /// </summary>
        internal static int SearchChunkSize = 1 << 22;

        /// <summary>
        /// Read by ReplaceMatchingSelection and ReplaceAll, which return false while it is null;
        /// setting it takes no lock and invalidates nothing.
        /// </summary>
        private string _replacePattern;

        /// <summary>The pattern searched for; null when none is set.</summary>
        public Regex SearchPattern
        {
            get => _searchPattern;
            set
            {
                // The pattern and its sequence number change under the same lock, so a reader
                // holding _sentinel sees them change together.
                lock (_sentinel)
                {
                    _searchPattern = value;
                    _searchSeqNo++;
                }
                InvalidateViewModel(STATUS_REBUILD_MODEL);
            }
        }

        /// <summary>The replacement ($n refers to a group); null when none is set.</summary>
        public string ReplacePattern
        {
            get => _replacePattern;
            set => _replacePattern = value;
        }

        #region Text windows

        /// <summary>Decoded text of the file from a byte position, mapping char indexes back to bytes.</summary>
        private sealed class TextWindow
        {
            /// <summary>
            /// Position is the file byte of Text[0]; AtEnd is true when the bytes read reached the
            /// end of the scanned region.
            /// </summary>
            public readonly long Position;
            public readonly string Text;
            public readonly bool AtEnd;
            private readonly Encoding _encoding;
            /// <summary>
            /// _index and _byte hold the last converted char index and its file byte, so ByteOf
            /// only counts the chars between that index and the new one.
            /// </summary>
            private int _index;
            private long _byte;

            /// <summary>
            /// _byte starts at Position to match _index 0.
            /// </summary>
            public TextWindow(long position, string text, bool atEnd, Encoding encoding)
            {
                Position = _byte = position;
                Text = text;
                AtEnd = atEnd;
                _encoding = encoding;
            }

            /// <summary>The file position of a char index; fastest for rising indexes.</summary>
            public unsafe long ByteOf(int index)
            {
                // A lower index restarts the count from char 0 of the window, so falling indexes
                // cost a fresh pass each time.
                if (index < _index)
                {
                    _index = 0;
                    _byte = Position;
                }
                if (index > _index)
                {
                    fixed (char* p = Text)
                    {
                        // Adds the encoded size of chars [_index, index). Example in UTF-8 with
                        // Position 100 and Text "aé": ByteOf(2) adds 1 + 2 and returns 103.
                        _byte += _encoding.GetByteCount(p + _index, index - _index);
                    }
                    _index = index;
                }
                return _byte;
            }
        }

        /// <summary>A position at or after the given one where a character starts.</summary>
        private long AlignToCharacter(TextFile textFile, long position)
        {
            // For UTF-8 (code page 65001), continuation bytes (10xxxxxx) are stepped over so the
            // result lands on a lead byte. Example: "é" is C3 A9 at bytes 10..11, so position 11
            // becomes 12. Other encodings are only adjusted by AdjustFilePosition.
            position = textFile.AdjustFilePosition(position);
            if (_textFileEncoding.CodePage == 65001)
            {
                byte[] b = new byte[4];
                int n = textFile.Read(position, 4, b, 0);
                for (int i = 0; i < n && (b[i] & 0xC0) == 0x80; i++)
                    position++;
            }
            return position;
        }

        private TextWindow ReadWindow(TextFile textFile, long start, long end, long regionEnd)
        {
            byte[] data = new byte[end - start];
            int length = 0, n;
            // Read may return fewer bytes than asked, so reading goes on until the range is full
            // or a read returns 0.
            while (length < data.Length && (n = textFile.Read(start + length, data.Length - length, data, length)) > 0)
                length += n;
            // AtEnd is true only when the bytes read reach regionEnd.
            return new TextWindow(start, _textFileEncoding.GetString(data, 0, length), start + length >= regionEnd, _textFileEncoding);
        }

        /// <summary>The start of the line that holds the position, looking back at most an eighth of a window.</summary>
        private long LineStartOf(TextFile textFile, long position, long regionStart)
        {
            // Looks back at most SearchChunkSize / 8 bytes (524,288 at the default 1 << 22), and
            // never before regionStart; the result is aligned to a character and clamped to
            // regionStart.
            long start = textFile.SearchLineStartPosition(position, Math.Min(SearchChunkSize / 8, position - regionStart), true);
            return Math.Max(regionStart, AlignToCharacter(textFile, start));
        }

        /// <summary>
        /// Hands the text from <paramref name="from"/> to the end of the view to <paramref name="scan"/>
        /// window by window: scan(window, fromChar, beforeChar) takes the matches or lines starting in
        /// [fromChar, beforeChar) and returns where to go on (the byte position, after its own edits,
        /// of the text following that range), or -1 to stop. Window starts are line starts; the view
        /// keeps its end position up to date through the edits. False when aborted.
        /// </summary>
        private bool ScanForward(TextFile textFile, long from, string title, Func<TextWindow, int, int, long> scan)
        {
            var monitor = new TaskProgressMonitor(this, title);
            // total is at least 1, so the progress fraction never divides by zero.
            long total = Math.Max(1, _textFileEndPosition - from), scanned = 0;
            while (true)
            {
                // Read again on each pass, because replace and remove callbacks change the file
                // and the view's end with it.
                long to = _textFileEndPosition;
                long start = LineStartOf(textFile, from, _textFileStartPosition);
                TextWindow window = ReadWindow(textFile, start, Math.Min(to, start + SearchChunkSize), to);
                string text = window.Text;
                // The char index of from inside the window, found by decoding the bytes from the
                // line start up to from.
                int fromChar = (int)Math.Min(text.Length, _textFileEncoding.GetCharCount(ReadBytes(textFile, start, from - start)));
                int before = text.Length;
                if (!window.AtEnd)
                {
                    int overlap = SearchChunkSize / 8;
                    // When more text follows, the range ends at a line start before the last
                    // eighth of the window, and that eighth is read again by the next window. A
                    // match or line starting in range can therefore run up to an eighth of a
                    // window past its end. The backward search covers chars fromChar to Length -
                    // overlap - 1.
                    int i = text.Length - overlap > fromChar ? text.LastIndexOfAny(new[] { '\n', '\r' }, text.Length - overlap - 1, text.Length - overlap - fromChar) : -1;
                    // Example: Length 4,000,000 with overlap 524,288; a '\n' found at 3,400,000
                    // gives before = 3,400,001.
                    if (i >= 0)
                        before = (text[i] == '\r' && text[i + 1] == '\n') ? i + 2 : i + 1;
                    else
                        before = Math.Max(fromChar + 1, text.Length - overlap);
                    // Moves past a low surrogate so a surrogate pair is never split between two
                    // ranges.
                    if (before < text.Length && char.IsLowSurrogate(text[before]))
                        before++;
                }
                // Used only for the progress fraction.
                scanned += window.ByteOf(Math.Min(before, text.Length)) - from;
                long next = scan(window, fromChar, before);
                // A -1 from the callback or the region's last window ends the scan; both count as
                // finished, not aborted.
                if (next < 0 || window.AtEnd)
                    return true;
                // The next pass moves this position back to its line start before reading.
                from = next;
                // A true result from Report is taken as an abort: the message is set and false is
                // returned.
                if (monitor.Report(() => title, () => (float)scanned / total))
                {
                    SetOperationErrorMessage(title + " aborted.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Hands the text of [to, from) to <paramref name="scan"/> window by window, from the end
        /// back: scan(window, 0, beforeChar) takes the matches or lines starting before beforeChar and
        /// returns false to stop. Window starts are line starts. False when aborted.
        /// </summary>
        private bool ScanBackward(TextFile textFile, long from, long to, string title, Func<TextWindow, int, bool> scan)
        {
            var monitor = new TaskProgressMonitor(this, title);
            long last = from, total = Math.Max(1, from - to);
            while (true)
            {
                // A window reaches at most SearchChunkSize bytes back from from, then goes back to
                // a line start unless it has reached to.
                long start = Math.Max(to, from - SearchChunkSize);
                if (start > to)
                    start = LineStartOf(textFile, start, to);
                // Reads up to an eighth of a window past from, so a match starting just before
                // from can be matched in full.
                TextWindow window = ReadWindow(textFile, start, Math.Min(_textFileEndPosition, from + SearchChunkSize / 8), _textFileEndPosition);
                // before is the char index of from, so only text that starts before it is handed
                // on.
                int before = (int)Math.Min(window.Text.Length, _textFileEncoding.GetCharCount(ReadBytes(textFile, start, from - start)));
                if (!scan(window, before) || start <= to)
                    return true;
                // The next window ends where this one started, so no match start is handed on
                // twice.
                from = start;
                if (monitor.Report(() => title, () => (float)(last - from) / total))
                {
                    SetOperationErrorMessage(title + " aborted.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Used to count the chars before a position; Read is repeated because one call may return
        /// fewer bytes.
        /// </summary>
        private static byte[] ReadBytes(TextFile textFile, long position, long count)
        {
            byte[] data = new byte[count];
            int length = 0, n;
            while (length < data.Length && (n = textFile.Read(position + length, data.Length - length, data, length)) > 0)
                length += n;
            return data;
        }

        /// <summary>The matches starting in [fromChar, beforeChar) of a window.</summary>
        private static IEnumerable<Match> Matches(Regex pattern, TextWindow window, int fromChar, int beforeChar)
        {
            // Stops at the first match that starts at or after beforeChar. A match that starts in
            // range may still end past it, in the window's overlap.
            for (Match m = pattern.Match(window.Text, Math.Min(fromChar, window.Text.Length)); m.Success && m.Index < beforeChar; m = m.NextMatch())
                yield return m;
        }

        /// <summary>Checks that a file and a search pattern are there; reports what is missing.</summary>
        private bool CanSearch(TextFile textFile, Regex pattern)
        {
            // A missing file fails without a message.
            if (textFile == null)
                return false;
            if (pattern == null)
            {
                SetOperationErrorMessage("No search pattern.");
                return false;
            }
            return true;
        }

        #endregion

        #region Search and replace

        /// <summary>Selects the next match after the caret (after the selected match); no wrap.</summary>
        public bool SearchForward()
        {
            // Copied before locking, so the whole search runs with one file and one pattern.
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            if (!CanSearch(textFile, pattern)) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    // The caret's file position: its line start plus its byte offset in the line.
                    long from = _caretLineFilePosition + _caretLineBytePosition;
                    bool skipEmpty = false;
                    // On a selected match, the search goes on from its end. An empty selected
                    // match sets skipEmpty. Example: "^" selected as the empty range at 500 would
                    // be found at 500 again; the empty match at byte 500 is skipped instead.
                    if (_caretAtSearchMatch && _selectionStartPos >= 0 && _selectionEndPos >= 0)
                    {
                        from = Math.Max(_selectionStartPos, _selectionEndPos);
                        skipEmpty = _selectionStartPos == _selectionEndPos;
                    }
                    long matchStart = -1, matchEnd = -1;
                    if (!ScanForward(textFile, from, "Searching", (window, fromChar, before) =>
                    {
                        foreach (Match m in Matches(pattern, window, fromChar, before))
                        {
                            if (skipEmpty && m.Length == 0 && window.ByteOf(m.Index) == from)
                                continue;
                            matchStart = window.ByteOf(m.Index);
                            matchEnd = window.ByteOf(m.Index + m.Length);
                            // -1 ends the scan at the first match found.
                            return -1;
                        }
                        // With no match in range, the scan goes on at the byte of before.
                        return window.ByteOf(Math.Min(before, window.Text.Length));
                    })) return false;
                    // matchStart is still -1 when nothing was found, and Select reports it.
                    return Select(matchStart, matchEnd);
                }
            }
        }

        /// <summary>Selects the last match starting before the caret (before the selected match); no wrap.</summary>
        public bool SearchBackward()
        {
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            if (!CanSearch(textFile, pattern)) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    long from = _caretLineFilePosition + _caretLineBytePosition;
                    if (_caretAtSearchMatch && _selectionStartPos >= 0 && _selectionEndPos >= 0)
                        from = Math.Min(_selectionStartPos, _selectionEndPos);
                    long matchStart = -1, matchEnd = -1;
                    if (!ScanBackward(textFile, from, _textFileStartPosition, "Searching", (window, before) =>
                    {
                        // The last match in the window wins. Windows move backward, so the first
                        // window with any match holds the last match before from.
                        foreach (Match m in Matches(pattern, window, 0, before))
                        {
                            matchStart = window.ByteOf(m.Index);
                            matchEnd = window.ByteOf(m.Index + m.Length);
                        }
                        // true keeps scanning, only while nothing has been found.
                        return matchStart < 0;
                    })) return false;
                    // Start and end are swapped so the caret lands at the start of the match.
                    return Select(matchEnd, matchStart);
                }
            }
        }

        /// <summary>Selects a found range, the caret at <paramref name="end"/>; reports nothing found (start &lt; 0).</summary>
        private bool Select(long start, long end)
        {
            if (start < 0)
            {
                SetOperationErrorMessage("Not found.");
                return false;
            }
            // Clears any earlier "Not found." message.
            SetOperationStatusMessage(null);
            return SelectRange(start, end);
        }

        /// <summary>
        /// Replaces the selection when it is the match that the last search selected; true also
        /// when there is none to replace.
        /// </summary>
        public bool ReplaceMatchingSelection()
        {
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            string replacement = _replacePattern;
            if (!CanSearch(textFile, pattern) || replacement == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    // Without a selected match there is nothing to replace; true with no change.
                    if (!_caretAtSearchMatch || _selectionStartPos < 0 || _selectionEndPos < 0) return true;
                    long p0 = Math.Min(_selectionStartPos, _selectionEndPos);
                    long p1 = Math.Max(_selectionStartPos, _selectionEndPos);
                    // The pattern runs again at the selection start, with the text from its line
                    // start as context and an eighth of a window past its end.
                    long start = LineStartOf(textFile, p0, _textFileStartPosition);
                    TextWindow window = ReadWindow(textFile, start, Math.Min(_textFileEndPosition, p1 + SearchChunkSize / 8), _textFileEndPosition);
                    int fromChar = _textFileEncoding.GetCharCount(ReadBytes(textFile, start, p0 - start));
                    Match m = pattern.Match(window.Text, Math.Min(fromChar, window.Text.Length));
                    // Replaces only when a match starts exactly at p0 and ends exactly at p1;
                    // otherwise the file is left as it is and true is returned.
                    if (!m.Success || m.Index != fromChar || window.ByteOf(m.Index + m.Length) != p1) return true;
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    // Result expands $n group references in the replacement.
                    byte[] data = textFile.Encoding.GetBytes(m.Result(replacement));
                    Replace(textFile, p0, p1, data);
                    // The selection covers the inserted bytes.
                    SelectRange(p0, p0 + data.Length);
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                }
            }
            return true;
        }

        private static void Replace(TextFile textFile, long start, long end, byte[] data)
        {
            // Remove and insert are each skipped when their range is empty, so an empty match
            // replaced by empty text leaves the file unchanged.
            if (end > start)
                textFile.Remove(start, end - start);
            if (data.Length > 0)
                textFile.Insert(start, data);
        }

        /// <summary>Replaces every match from the caret (or the selected match) to the end.</summary>
        public bool ReplaceAllForward()
        {
            return ReplaceAll(true);
        }

        /// <summary>Replaces every match starting before the caret (or within the selected match).</summary>
        public bool ReplaceAllBackward()
        {
            return ReplaceAll(false);
        }

        private bool ReplaceAll(bool forward)
        {
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            string replacement = _replacePattern;
            if (!CanSearch(textFile, pattern) || replacement == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    // Forward starts at the selected match's start so it is replaced too; backward
                    // starts at its end, so every match starting before that end is replaced.
                    bool atMatch = _caretAtSearchMatch && _selectionStartPos >= 0 && _selectionEndPos >= 0;
                    long from = _caretLineFilePosition + _caretLineBytePosition;
                    if (atMatch)
                        from = forward ? Math.Min(_selectionStartPos, _selectionEndPos) : Math.Max(_selectionStartPos, _selectionEndPos);
                    long count = 0;
                    // The matches of a window are replaced by one edit spanning them.
                    Func<TextWindow, int, int, long> replace = (window, fromChar, before) =>
                    {
                        // Builds the text from the first match start to the last match end, with
                        // the text between matches kept. Example: "a1b22c", pattern \d+,
                        // replacement "#": chars [1, 5) "1b22" become "#b#".
                        var text = new StringBuilder();
                        int first = -1, last = 0;
                        foreach (Match m in Matches(pattern, window, fromChar, before))
                        {
                            if (first < 0)
                                first = last = m.Index;
                            text.Append(window.Text, last, m.Index - last).Append(m.Result(replacement));
                            last = m.Index + m.Length;
                            count++;
                        }
                        long next = window.ByteOf(Math.Min(before, window.Text.Length));
                        if (first < 0)
                            return next;
                        long p0 = window.ByteOf(first), p1 = window.ByteOf(last);
                        byte[] data = textFile.Encoding.GetBytes(text.ToString());
                        Replace(textFile, p0, p1, data);
                        // Goes on past the last replaced text even when that match ran into the
                        // overlap, shifted by the change in size. Example: next 1000, bytes [10,
                        // 14) replaced by 1 byte: 1000 + 1 - 4 = 997.
                        return Math.Max(next, p1) + data.Length - (p1 - p0);
                    };
                    bool done = forward
                        ? ScanForward(textFile, from, "Replacing", replace)
                        : ScanBackward(textFile, from, _textFileStartPosition, "Replacing", (window, before) => replace(window, 0, before) >= 0);
                    // Called even when nothing was replaced or the scan was aborted.
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                    if (count == 0)
                    {
                        SetOperationErrorMessage("Not found.");
                        return false;
                    }
                    SetOperationStatusMessage(count + " replaced.");
                    // false when aborted, even though replacements already made stay in the file.
                    return done;
                }
            }
        }

        #endregion

        #region Count and remove lines

        /// <summary>
        /// Counts from the caret to the view's end.
        /// </summary>
        public bool CountMatchesForward(out long count)
        {
            return CountMatches(true, out count);
        }

        public bool CountMatchesBackward(out long count)
        {
            return CountMatches(false, out count);
        }

        /// <summary>Counts the matches starting after (before) the caret.</summary>
        private bool CountMatches(bool forward, out long count)
        {
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            // A local counter, because a lambda cannot capture an out parameter.
            long n = 0;
            // out requires a value before the early return below.
            count = 0;
            if (!CanSearch(textFile, pattern)) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    long from = _caretLineFilePosition + _caretLineBytePosition;
                    // A match starting at the caret counts forward but not backward, since
                    // backward takes only matches starting before from.
                    bool done = forward
                        ? ScanForward(textFile, from, "Counting", (window, fromChar, before) =>
                        {
                            foreach (Match m in Matches(pattern, window, fromChar, before))
                                n++;
                            return window.ByteOf(Math.Min(before, window.Text.Length));
                        })
                        : ScanBackward(textFile, from, _textFileStartPosition, "Counting", (window, before) =>
                        {
                            foreach (Match m in Matches(pattern, window, 0, before))
                                n++;
                            return true;
                        });
                    if (!done) return false;
                    SetOperationStatusMessage(n + " found.");
                }
            }
            count = n;
            return true;
        }

        /// <summary>Removes the lines from the caret's line to the end that match (do not match, if inverse).</summary>
        public bool RemoveAllMatchingLinesForward(bool inverse)
        {
            return RemoveAllMatchingLines(true, inverse);
        }

        /// <summary>Removes the lines above the caret's line that match (do not match, if inverse).</summary>
        public bool RemoveAllMatchingLinesBackward(bool inverse)
        {
            return RemoveAllMatchingLines(false, inverse);
        }

        private bool RemoveAllMatchingLines(bool forward, bool inverse)
        {
            TextFile textFile = _textFile;
            Regex pattern = _searchPattern;
            if (!CanSearch(textFile, pattern)) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    if (!EnsureTextFileCanBeModified(textFile)) return false;
                    // Starts at the caret's line start, so the caret's whole line is tested.
                    long caretLine = LineStartOf(textFile, _caretLineFilePosition + _caretLineBytePosition, _textFileStartPosition);
                    long count = 0;
                    Func<TextWindow, int, int, long> remove = (window, fromChar, before) =>
                    {
                        // Pairs of start and end bytes; each line removed right after the previous
                        // one extends the last pair.
                        var runs = new List<long>();
                        string text = window.Text;
                        int end = Math.Min(before, text.Length);
                        foreach (var line in LinesOf(window, fromChar, before))
                        {
                            int start = line.Item1, next = line.Item3;
                            // The line is tested without its line break; inverse flips which lines
                            // go.
                            if (pattern.IsMatch(text.Substring(start, line.Item2 - start)) != inverse)
                            {
                                count++;
                                long p0 = window.ByteOf(start);
                                if (runs.Count > 0 && runs[runs.Count - 1] == p0)
                                    runs[runs.Count - 1] = window.ByteOf(next);
                                else
                                {
                                    // A last line without a line break takes the break of the kept line before it.
                                    if (line.Item2 == next && window.AtEnd && start > fromChar)
                                        p0 = window.ByteOf(start - (start >= 2 && text[start - 2] == '\r' && text[start - 1] == '\n' ? 2 : 1));
                                    // Example: kept "a\r\n" at bytes 0..3, then a last line "b" at
                                    // byte 3 with no break: p0 becomes 1 and [1, 4) is removed,
                                    // leaving "a".
                                    runs.Add(p0);
                                    runs.Add(window.ByteOf(next));
                                }
                            }
                        }
                        long delta = 0;
                        // Runs are removed from the last back to the first, so the byte positions
                        // of earlier runs stay valid.
                        for (int i = runs.Count - 2; i >= 0; i -= 2)
                        {
                            textFile.Remove(runs[i], runs[i + 1] - runs[i]);
                            delta += runs[i + 1] - runs[i];
                        }
                        // The byte of end, moved back by every byte this window removed.
                        return window.ByteOf(end) - delta;
                    };
                    bool done = forward
                        ? ScanForward(textFile, caretLine, "Removing lines", remove)
                        : ScanBackward(textFile, caretLine, _textFileStartPosition, "Removing lines", (window, before) => remove(window, 0, before) >= 0);
                    // Called even after an abort, since lines may already be gone.
                    InvalidateViewModel(STATUS_SCROLL_VIEW_ON_CARET);
                    if (!done) return false;
                    SetOperationStatusMessage(count + " lines removed.");
                }
            }
            return true;
        }

        #endregion
    }
}
