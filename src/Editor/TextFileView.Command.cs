/*
 * Defines the editor commands as nested classes of TextFileView, each run by Execute against a
 * view and each mostly a thin call into one view method. Plain movement commands first call
 * FinishCaretSelectionMode, and selection commands start caret selection mode, move, then set the
 * selection end marker, so both kinds share one caret and marker state. Every command can also be
 * rebuilt from a parsed macro line, whose fields arrive as `it.Current`, and written back by Write
 * as a tab-separated line ending in a newline. Record keeps one pending command in the
 * MacroRecorder's RecentCommand and merges or drops consecutive commands of the same kind before
 * anything is written.
 */
using RALRAREX.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        private partial class CommandToggleColumnSelection : NonRepeatableCommand
        {
            /// <summary>
            /// The direction of the toggle is decided on the first run only and then kept in
            /// _state, so every later Execute of the same instance, such as a replay, does the same
            /// thing rather than flipping again.
            /// </summary>
            public override bool Execute(TextFileView view)
            {
                // Zero means the direction is not decided yet; a command rebuilt from a macro line
                // already carries a nonzero state.
                if (_state == 0)
                {
                    // For example, with column mode on the state becomes 1, so this run and every
                    // later one finishes column mode; with it off the state becomes -1 and each
                    // run starts it.
                    _state = view.ColumnSelectionMode ? (sbyte)1 : (sbyte)(-1);
                }
                // A state of 1 finishes column mode and -1 starts it; the view method's result is
                // returned unchanged.
                return _state >= 0 ? view.FinishColumnSelectionMode() : view.StartColumnSelectionMode();
            }

            /// <summary>
            /// The decided state is stored, so a replayed macro repeats the same direction instead
            /// of toggling from whatever mode the view is in then.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                // Written as a signed integer, such as 1 or -1; writing before the first Execute
                // would store 0 and leave the direction undecided.
                writer.Write((int)_state);
                writer.Write('\n');
            }
        }

        private class CommandToggleSelectionMarker : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view) => view.ToggleSelectionMarker();
        }

        private class CommandSetSelectionStartMarker : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view) => view.SetSelectionStartMarker();
        }

        private class CommandSetSelectionEndMarker : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view) => view.SetSelectionEndMarker();
        }

        private class CommandResetSelectionMarker : NonRepeatableCommand
        {
            /// <summary>
            /// Ends caret selection mode before clearing the markers so that no selection in
            /// progress keeps extending after the reset.
            /// </summary>
            public override bool Execute(TextFileView view)
            {
                // Its result is ignored; only the marker reset decides the outcome.
                view.FinishCaretSelectionMode();
                return view.ResetSelectionMarker();
            }
        }

        private class CommandNarrowViewToSelection : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view) => view.NarrowViewToSelection();
        }

        private class CommandWidenView : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view) => view.WidenView();
        }

        /// <summary>
        /// Base for single-shot caret moves: subclasses supply only MoveCaret, and Execute ends
        /// caret selection mode first so the move does not extend a selection.
        /// </summary>
        private abstract class NonRepeatableCaretMovement : NonRepeatableCommand
        {
            protected abstract bool MoveCaret(TextFileView view);

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return MoveCaret(view);
            }
        }

        /// <summary>
        /// Base for single-shot moves that extend the selection: the caret moves inside caret
        /// selection mode and the selection end marker follows it.
        /// </summary>
        private abstract class NonRepeatableCaretSelection : NonRepeatableCommand
        {
            protected abstract bool MoveCaret(TextFileView view);

            public override bool Execute(TextFileView view)
            {
                // If selection mode cannot be started, the caret is not moved and the end marker
                // is not touched.
                bool result = view.StartCaretSelectionMode();
                if (result)
                {
                    // The finally block runs even if MoveCaret throws, so the end marker is set to
                    // wherever the caret stopped before the exception propagates.
                    try
                    {
                        result = MoveCaret(view);
                    }
                    finally
                    {
                        // The result is true only when both the move and setting the end marker
                        // succeed; a failed move still updates the marker.
                        result &= view.SetSelectionEndMarker();
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Same as NonRepeatableCaretMovement but derived from Command, so the command is recorded
        /// and repeated through Command's rules.
        /// </summary>
        private abstract class RepeatableCaretMovement : Command
        {
            protected abstract bool MoveCaret(TextFileView view);

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return MoveCaret(view);
            }
        }

        /// <summary>
        /// Same sequence as NonRepeatableCaretSelection, but derived from Command rather than
        /// NonRepeatableCommand.
        /// </summary>
        private abstract class RepeatableCaretSelection : Command
        {
            protected abstract bool MoveCaret(TextFileView view);

            public override bool Execute(TextFileView view)
            {
                bool result = view.StartCaretSelectionMode();
                if (result)
                {
                    try
                    {
                        result = MoveCaret(view);
                    }
                    finally
                    {
                        result &= view.SetSelectionEndMarker();
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Caret movement that carries a repeat count in _repeat, set either directly or parsed
        /// from a macro line by the base constructor, and passes it to MoveCaret in one call.
        /// </summary>
        private abstract class FastRepeatableCaretMovement : FastRepeatableCommand
        {
            protected abstract bool MoveCaret(TextFileView view, int repeat);

            protected FastRepeatableCaretMovement(int repeat) : base(repeat) {}

            protected FastRepeatableCaretMovement(IEnumerator<string[]> it) : base(it) {}

            /// <summary>
            /// The whole count goes to the view in a single call rather than running the move
            /// _repeat times.
            /// </summary>
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return MoveCaret(view, _repeat);
            }
        }

        /// <summary>
        /// Selection counterpart of FastRepeatableCaretMovement: start selection mode, move by the
        /// repeat count, then set the end marker.
        /// </summary>
        private abstract class FastRepeatableCaretSelection : FastRepeatableCommand
        {
            protected abstract bool MoveCaret(TextFileView view, int repeat);

            protected FastRepeatableCaretSelection(int repeat) : base(repeat) {}

            protected FastRepeatableCaretSelection(IEnumerator<string[]> it) : base(it) {}

            /// <summary>
            /// Keeps the same try/finally rule as the other selection bases, so the end marker is
            /// set even when the counted move throws.
            /// </summary>
            public override bool Execute(TextFileView view)
            {
                bool result = view.StartCaretSelectionMode();
                if (result)
                {
                    try
                    {
                        result = MoveCaret(view, _repeat);
                    }
                    finally
                    {
                        // A move that fails still updates the end marker, but the command then
                        // reports false.
                        result &= view.SetSelectionEndMarker();
                    }
                }
                return result;
            }
        }

        private class CommandMoveToPreviousMarker : RepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToPreviousMarker();
        }

        private class CommandMoveToNextMarker : RepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToNextMarker();
        }

        private class CommandMoveToStartOfLine : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToStartOfLine();
        }

        private class CommandSelectToStartOfLine : NonRepeatableCaretSelection
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToStartOfLine();
        }

        private class CommandMoveToEndOfLine : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToEndOfLine();
        }

        private class CommandSelectToEndOfLine : NonRepeatableCaretSelection
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToEndOfLine();
        }

        private class CommandMoveToStartOfFile : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToStartOfFile();
        }

        private class CommandSelectToStartOfFile : NonRepeatableCaretSelection
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToStartOfFile();
        }

        private class CommandMoveToEndOfFile : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToEndOfFile();
        }

        private class CommandSelectToEndOfFile : NonRepeatableCaretSelection
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToEndOfFile();
        }

        private class CommandMoveByLetter : FastRepeatableCaretMovement
        {
            public CommandMoveByLetter(int repeat) : base(repeat) {}

            public CommandMoveByLetter(IEnumerator<string[]> it) : base(it) {}

            /// <summary>
            /// The view's ShowControlCharacters flag is read at execution time, not when the
            /// command was built, so a replay follows the current display setting.
            /// </summary>
            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByLetter(repeat, view.ShowControlCharacters);
            }
        }

        private class CommandSelectByLetter : FastRepeatableCaretSelection
        {
            public CommandSelectByLetter(int repeat) : base(repeat) {}

            public CommandSelectByLetter(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByLetter(repeat, view.ShowControlCharacters);
            }
        }

        private class CommandMoveByWord : FastRepeatableCaretMovement
        {
            public CommandMoveByWord(int repeat) : base(repeat) {}

            public CommandMoveByWord(IEnumerator<string[]> it) : base(it) {}

            /// <summary>
            /// Word moves and record moves below differ only in which boundary regex of the view is
            /// passed.
            /// </summary>
            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByToken(repeat, view._wordBoundPattern, true);
            }
        }

        private class CommandSelectByWord : FastRepeatableCaretSelection
        {
            public CommandSelectByWord(int repeat) : base(repeat) {}

            public CommandSelectByWord(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByToken(repeat, view._wordBoundPattern, true);
            }
        }

        private class CommandMoveByRecord : FastRepeatableCaretMovement
        {
            public CommandMoveByRecord(int repeat) : base(repeat) {}

            public CommandMoveByRecord(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByToken(repeat, view._recordBoundPattern, true);
            }
        }

        private class CommandSelectByRecord : FastRepeatableCaretSelection
        {
            public CommandSelectByRecord(int repeat) : base(repeat) {}

            public CommandSelectByRecord(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                return view.MoveCaretByToken(repeat, view._recordBoundPattern, true);
            }
        }

        private class CommandMoveToSelectionStart : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToSelectionStart();
        }

        private class CommandMoveToSelectionEnd : NonRepeatableCaretMovement
        {
            protected override bool MoveCaret(TextFileView view) => view.MoveCaretToSelectionEnd();
        }

        private class CommandMoveByVLine : FastRepeatableCaretMovement
        {
            public CommandMoveByVLine(int repeat) : base(repeat) {}

            public CommandMoveByVLine(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat) => view.MoveCaretByVLine(repeat);
        }

        private class CommandSelectByVLine : FastRepeatableCaretSelection
        {
            public CommandSelectByVLine(int repeat) : base(repeat) {}

            public CommandSelectByVLine(IEnumerator<string[]> it) : base(it) {}

            protected override bool MoveCaret(TextFileView view, int repeat) => view.MoveCaretByVLine(repeat);
        }

        /// <summary>
        /// Page moves know their line count only after moving, so they start with a count of 0 and
        /// take the real count from the view.
        /// </summary>
        private sealed class CommandMovePageUp : CommandMoveByVLine
        {
            public CommandMovePageUp() : base(0) {}

            /// <summary>
            /// Reporting the name of CommandMoveByVLine makes this command match vertical line
            /// moves wherever Name is compared, such as in Record code.
            /// </summary>
            public override string Name => nameof(CommandMoveByVLine);

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                // The number of lines actually moved is kept in _repeat, so the command afterwards
                // carries the concrete count rather than the page size.
                _repeat = view.MoveCaretPageUp();
                return _repeat != 0;
            }
        }

        private sealed class CommandMovePageDown : CommandMoveByVLine
        {
            public CommandMovePageDown() : base(0) {}

            public override string Name => nameof(CommandMoveByVLine);

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                _repeat = view.MoveCaretPageDown();
                return _repeat != 0;
            }
        }

        /// <summary>
        /// Selection form of a page move; it shares the name of CommandSelectByVLine and stores the
        /// moved line count in _repeat in the same way.
        /// </summary>
        private sealed class CommandSelectPageUp : CommandSelectByVLine
        {
            public CommandSelectPageUp() : base(0) {}

            public override string Name => nameof(CommandSelectByVLine);

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                _repeat = view.MoveCaretPageUp();
                return _repeat != 0;
            }
        }

        private sealed class CommandSelectPageDown : CommandSelectByVLine
        {
            public CommandSelectPageDown() : base(0) {}

            public override string Name => nameof(CommandSelectByVLine);

            protected override bool MoveCaret(TextFileView view, int repeat)
            {
                _repeat = view.MoveCaretPageDown();
                return _repeat != 0;
            }
        }

        /// <summary>
        /// Moves to a file position that is either absolute or relative to the caret; _position is
        /// left writable so the bookmark subclass can set it just before moving.
        /// </summary>
        private class CommandMoveToPosition : NonRepeatableCaretMovement
        {
            protected readonly bool _relative;
            protected long _position;

            public CommandMoveToPosition(long position, bool relative)
            {
                _position = position;
                _relative = relative;
            }

            /// <summary>
            /// Parses the second field of a macro line: a leading '=' marks an absolute position,
            /// and anything else is read as an offset.
            /// </summary>
            public CommandMoveToPosition(IEnumerator<string[]> it)
            {
                string s = it.Current[1];
                // For example, "=120" gives absolute position 120, while "120" or "-4" give
                // relative moves of 120 or -4.
                if (s.StartsWith("="))
                {
                    s = s.Substring(1);
                }
                else
                {
                    _relative = true;
                }
                // long.Parse throws FormatException or OverflowException when the field is not a
                // whole number in range.
                _position = long.Parse(s);
            }

            /// <summary>
            /// A pending command is written first unless both it and this one are absolute moves of
            /// the same name; in that case the earlier one is dropped.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    // For example, absolute moves to =10 and then =20 leave only =20 pending,
                    // because the second target makes the first irrelevant; relative moves add up,
                    // so each one is kept.
                    if (recorder.RecentCommand.Name != Name
                        || _relative
                        || ((CommandMoveToPosition)recorder.RecentCommand)._relative)
                    {
                        recorder.RecentCommand.Write(recorder.Writer);
                    }
                }
                // This command becomes the pending one; it is written only when a later command
                // does not replace it.
                recorder.RecentCommand = this;
            }

            /// <summary>
            /// The format mirrors the parsing constructor, so the written line reads back as the
            /// same command.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                // Relative values are written bare and absolute ones with a leading '='.
                writer.Write(_relative ? "{0}" : "={0}", _position);
                writer.Write('\n');
            }

            protected override bool MoveCaret(TextFileView view)
            {
                return view.MoveCaretToPosition(_position, _relative);
            }
        }

        /// <summary>
        /// Selection counterpart of CommandMoveToPosition with the same macro syntax, written form
        /// and merge rule.
        /// </summary>
        private sealed class CommandSelectToPosition : NonRepeatableCaretSelection
        {
            private readonly long _position;
            private readonly bool _relative;

            public CommandSelectToPosition(long position, bool relative)
            {
                _position = position;
                _relative = relative;
            }

            public CommandSelectToPosition(IEnumerator<string[]> it)
            {
                string s = it.Current[1];
                if (s.StartsWith("="))
                {
                    s = s.Substring(1);
                }
                else
                {
                    _relative = true;
                }
                _position = long.Parse(s);
            }

            /// <summary>
            /// Consecutive absolute selection moves collapse to the last one; relative ones are
            /// each written.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    if (recorder.RecentCommand.Name != Name
                        || _relative
                        || ((CommandSelectToPosition)recorder.RecentCommand)._relative)
                    {
                        recorder.RecentCommand.Write(recorder.Writer);
                    }
                }
                recorder.RecentCommand = this;
            }

            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                writer.Write(_relative ? "{0}" : "={0}", _position);
                writer.Write('\n');
            }

            protected override bool MoveCaret(TextFileView view)
            {
                return view.MoveCaretToPosition(_position, _relative);
            }
        }

        /// <summary>
        /// Moves the caret to a line number, absolute or relative, using the same '=' syntax as
        /// position moves.
        /// </summary>
        private sealed class CommandMoveCaretToLine : NonRepeatableCaretMovement
        {
            private readonly long _linenr;
            private readonly bool _relative;

            public CommandMoveCaretToLine(long linenr, bool relative)
            {
                _linenr = linenr;
                _relative = relative;
            }

            /// <summary>
            /// A leading '=' marks an absolute line number; otherwise the value is a relative line
            /// offset.
            /// </summary>
            public CommandMoveCaretToLine(IEnumerator<string[]> it)
            {
                string s = it.Current[1];
                if (s.StartsWith("="))
                {
                    s = s.Substring(1);
                }
                else
                {
                    _relative = true;
                }
                _linenr = long.Parse(s);
            }

            /// <summary>
            /// As with positions, only a run of absolute line moves collapses to its last target.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    if (recorder.RecentCommand.Name != Name
                        || _relative
                        || ((CommandMoveCaretToLine)recorder.RecentCommand)._relative)
                    {
                        recorder.RecentCommand.Write(recorder.Writer);
                    }
                }
                recorder.RecentCommand = this;
            }

            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                writer.Write(_relative ? "{0}" : "={0}", _linenr);
                writer.Write('\n');
            }

            protected override bool MoveCaret(TextFileView view)
            {
                return view.MoveCaretToLine(_linenr, _relative);
            }
        }

        /// <summary>
        /// Jumps to a bookmark but is recorded as an absolute position move, so replaying a macro
        /// does not need the bookmark.
        /// </summary>
        private sealed class CommandMoveToBookmark : CommandMoveToPosition
        {
            private readonly Bookmark _bookmark;

            public CommandMoveToBookmark(Bookmark bookmark) : base(0, false)
            {
                _bookmark = bookmark;
            }

            /// <summary>
            /// Using the position command's name lets a bookmark jump merge with absolute position
            /// moves in the inherited Record.
            /// </summary>
            public override string Name => nameof(CommandMoveToPosition);

            /// <summary>
            /// The position is copied from the bookmark before moving, so a later Write stores the
            /// absolute offset, such as "=532", that was actually used.
            /// </summary>
            protected override bool MoveCaret(TextFileView view)
            {
                _position = _bookmark.Position;
                // The jump fails when no file is open or when the bookmark belongs to a different
                // file path; PathUtil.AreEqual decides path equality.
                return view.TextFile != null
                    && PathUtil.AreEqual(_bookmark.FilePath, view.TextFile.FilePath)
                    && view.MoveCaretToPosition(_position, false);
            }
        }

        /// <summary>
        /// Holds the search text and its three flags and, when executed, builds the view's search
        /// regex; the fields are readable by the macro recorder for duplicate checks.
        /// </summary>
        internal sealed class CommandSetSearchPattern : Command
        {
            internal readonly string Pattern;
            internal readonly bool IsRegexp;
            internal readonly bool IsWholeWords;
            internal readonly bool IsCaseSensitive;

            public CommandSetSearchPattern(string pattern, bool regexp, bool wholeWords, bool caseSensitive)
            {
                Pattern = pattern;
                IsRegexp = regexp;
                IsWholeWords = wholeWords;
                IsCaseSensitive = caseSensitive;
            }

            /// <summary>
            /// Fields 1 to 4 of the macro line are the pattern and the regexp, whole-words and case
            /// flags; a line with fewer fields makes the indexing throw.
            /// </summary>
            public CommandSetSearchPattern(IEnumerator<string[]> it)
            {
                Pattern = it.Current[1];
                // Convert.ToBoolean accepts "True" and "False" in any letter case, which matches
                // what Write emits.
                IsRegexp = Convert.ToBoolean(it.Current[2]);
                IsWholeWords = Convert.ToBoolean(it.Current[3]);
                IsCaseSensitive = Convert.ToBoolean(it.Current[4]);
            }

            public override bool Execute(TextFileView view)
            {
                // Register values are substituted at execution time, so the same recorded pattern
                // can search for different text on each replay.
                string pattern = view.SubstituteRegisterValues(Pattern);
                if (!IsRegexp)
                {
                    // Plain text is escaped after substitution, so characters coming from register
                    // values are matched literally as well.
                    pattern = Regex.Escape(pattern);
                }
                if (IsWholeWords)
                {
                    // Word boundaries wrap the escaped or raw pattern as one group, so every
                    // alternative of a regexp gets them.
                    pattern = @"\b(?:" + pattern + @")\b";
                }
                // Multiline is always set so ^ and $ match at line starts and ends; the Regex
                // constructor throws ArgumentException for an invalid regexp.
                view.SearchPattern = new Regex(pattern,
                                        IsCaseSensitive ? RegexOptions.Multiline
                                                : RegexOptions.Multiline | RegexOptions.IgnoreCase);
                return true;
            }

            /// <summary>
            /// Skips recording a pattern identical to the last one recorded, and replaces a pending
            /// pattern command instead of writing both.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                // Two pattern settings in a row: only the newer one can matter, so it replaces the
                // pending one and is remembered as the last pattern.
                if (recorder.RecentCommand != null && recorder.RecentCommand.Name == Name)
                {
                    recorder.LastSearchPattern = this;
                    recorder.RecentCommand = this;
                }
                else
                {
                    // Compared field by field, so the same text with a different flag still counts
                    // as a new pattern.
                    CommandSetSearchPattern previous = recorder.LastSearchPattern;
                    // When everything matches the last recorded pattern, nothing is recorded at
                    // all, because replaying it would change nothing.
                    if (previous == null
                        || !string.Equals(previous.Pattern, Pattern)
                        || previous.IsRegexp != IsRegexp
                        || previous.IsWholeWords != IsWholeWords
                        || previous.IsCaseSensitive != IsCaseSensitive)
                    {
                        recorder.LastSearchPattern = this;
                        base.Record(recorder);
                    }
                }
            }

            /// <summary>
            /// The pattern is written through CSVFormat with tab, double quote and newline as the
            /// special characters, so patterns containing them stay one field on one line.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                CSVFormat.WriteValue(writer, '\t', '\"', '\n', Pattern);
                writer.Write('\t');
                // TextWriter writes a bool as "True" or "False", which the parsing constructor
                // reads back.
                writer.Write(IsRegexp);
                writer.Write('\t');
                writer.Write(IsWholeWords);
                writer.Write('\t');
                writer.Write(IsCaseSensitive);
                writer.Write('\n');
            }
        }

        private sealed class CommandSetReplacePattern : Command
        {
            private readonly string _pattern;

            public CommandSetReplacePattern(string pattern)
            {
                _pattern = pattern;
            }

            /// <summary>
            /// Write emits only the name for a null pattern; such a line restores null, which
            /// clears the replace pattern on replay.
            /// </summary>
            public CommandSetReplacePattern()
            {
            }

            /// <summary>
            /// A line with only the command name leaves _pattern null, which Execute turns into a
            /// null ReplacePattern.
            /// </summary>
            public CommandSetReplacePattern(IEnumerator<string[]> it)
            {
                if (1 < it.Current.Length)
                {
                    _pattern = it.Current[1];
                }
            }

            public sealed override bool Execute(TextFileView view)
            {
                // Non-null patterns get register values substituted at execution time, as search
                // patterns do.
                view.ReplacePattern = _pattern == null ? null : view.SubstituteRegisterValues(_pattern);
                return true;
            }

            /// <summary>
            /// Follows the same rule as search patterns: a pending replace-pattern command is
            /// replaced, and a pattern equal to the last recorded one is dropped; string.Equals
            /// treats two nulls as equal.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null && recorder.RecentCommand.Name == Name)
                {
                    recorder.LastReplacePattern = _pattern;
                    recorder.RecentCommand = this;
                }
                else if (!string.Equals(recorder.LastReplacePattern, _pattern))
                {
                    recorder.LastReplacePattern = _pattern;
                    base.Record(recorder);
                }
            }

            /// <summary>
            /// The null and non-null forms differ only in whether a tab and the quoted pattern
            /// follow the name.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                // An empty string is still written as a field, so it reads back as an empty
                // pattern rather than null.
                if (_pattern != null)
                {
                    writer.Write('\t');
                    CSVFormat.WriteValue(writer, '\t', '\"', '\n', _pattern);
                }
                writer.Write('\n');
            }
        }

        private class CommandSearchBackward : Command
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.SearchBackward();
            }
        }

        private class CommandSearchForward : Command
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.SearchForward();
            }
        }

        private class CommandReplaceMatchingSelection : Command
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.ReplaceMatchingSelection();
            }
        }

        private class CommandReplaceAllBackward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.ReplaceAllBackward();
            }
        }

        private class CommandReplaceAllForward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.ReplaceAllForward();
            }
        }

        private class CommandRemoveAllMatchingLinesBackward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.RemoveAllMatchingLinesBackward(false);
            }
        }

        private class CommandRemoveAllMatchingLinesForward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.RemoveAllMatchingLinesForward(false);
            }
        }

        private class CommandRemoveAllNonMatchingLinesBackward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.RemoveAllMatchingLinesBackward(true);
            }
        }

        private class CommandRemoveAllNonMatchingLinesForward : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.RemoveAllMatchingLinesForward(true);
            }
        }

        /// <summary>
        /// Shared base for commands on a numbered register: parses and writes the register number
        /// and keeps the recorder's pattern memory consistent with register changes.
        /// </summary>
        private abstract class RegisterCommand : Command
        {
            protected readonly int _register;

            protected RegisterCommand(int register)
            {
                _register = register;
            }
            protected RegisterCommand(IEnumerator<string[]> it)
            {
                // int.Parse throws FormatException when the second field is not an integer.
                _register = int.Parse(it.Current[1]);
            }

            /// <summary>
            /// Recording a register command clears any remembered search or replace pattern that
            /// reads this register, so a later identical pattern setting is recorded again.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                base.Record(recorder);
                // Such a pattern may expand to different text after the register changes, so the
                // duplicate check in the pattern commands must not skip it.
                if (recorder.LastReplacePattern != null
                            && DependsOnRegister(recorder.LastReplacePattern, _register))
                {
                    recorder.LastReplacePattern = null;
                }
                if (recorder.LastSearchPattern != null
                            && DependsOnRegister(recorder.LastSearchPattern.Pattern, _register))
                {
                    recorder.LastSearchPattern = null;
                }
            }

            /// <summary>
            /// Subclasses with extra arguments, such as the increment, override this to write them.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                writer.Write(_register);
                writer.Write('\n');
            }
        }

        private sealed class CommandClearRegister : RegisterCommand
        {
            public CommandClearRegister(int register) : base(register) {}

            public CommandClearRegister(IEnumerator<string[]> it) : base(it) {}
            public override bool Execute(TextFileView view) => view.ClearRegister(_register);
        }

        private sealed class CommandStoreInRegister : RegisterCommand
        {
            public CommandStoreInRegister(int register) : base(register) {}

            public CommandStoreInRegister(IEnumerator<string[]> it) : base(it) {}
            public override bool Execute(TextFileView view) => view.StoreInRegister(_register);
        }

        private sealed class CommandInsertRegister : RegisterCommand
        {
            public CommandInsertRegister(int register) : base(register) {}

            public CommandInsertRegister(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.InsertRegister(_register);
            }
        }

        private sealed class CommandStorePositionInRegister : RegisterCommand
        {
            public CommandStorePositionInRegister(int register) : base(register) {}

            public CommandStorePositionInRegister(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view) => view.StorePositionInRegister(_register);
        }

        private sealed class CommandRestorePositionFromRegister : RegisterCommand
        {
            public CommandRestorePositionFromRegister(int register) : base(register) {}

            public CommandRestorePositionFromRegister(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.RestorePositionFromRegister(_register);
            }
        }

        /// <summary>
        /// Adds a signed amount to a register; consecutive increments of the same register are
        /// merged into one.
        /// </summary>
        private sealed class CommandIncrementRegister : RegisterCommand
        {
            private readonly long _value;

            public CommandIncrementRegister(int register, long value) : base(register)
            {
                _value = value;
            }

            public CommandIncrementRegister(IEnumerator<string[]> it) : base(it)
            {
                // The amount is the third field of the macro line.
                _value = long.Parse(it.Current[2]);
            }

            public override bool Execute(TextFileView view) => view.IncrementRegister(_register, _value);

            /// <summary>
            /// Instead of recording a second increment, the pending one is replaced by a new
            /// command whose amount is the sum of both.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    // Only increments of the same register merge; an increment of another register
                    // takes the usual Record path.
                    if (recorder.RecentCommand.Name == Name
                            && ((CommandIncrementRegister)recorder.RecentCommand)._register == _register)
                    {
                        // For example, +1 and then +2 on register 3 become one pending increment
                        // of 3 on register 3.
                        recorder.RecentCommand = new CommandIncrementRegister(_register, _value +
                                ((CommandIncrementRegister)recorder.RecentCommand)._value);
                        return;
                    }
                }
                base.Record(recorder);
            }

            /// <summary>
            /// An increment whose merged amount is zero writes nothing; for example, +5 followed by
            /// -5 leaves no line in the macro.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                if (_value != 0)
                {
                    WriteName(writer);
                    writer.Write('\t');
                    writer.Write(_register);
                    writer.Write('\t');
                    writer.Write(_value);
                    writer.Write('\n');
                }
            }
        }

        private class CommandBeginNewLine : Command
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.BeginNewLine();
            }
        }

        private class CommandInsertIndent : FastRepeatableCommand
        {
            public CommandInsertIndent(int repeat) : base(repeat) {}

            public CommandInsertIndent(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.InsertIndent(_repeat);
            }
        }

        private class CommandConvertSelectedTextLowerCase : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.ConvertSelectedTextLowerCase();
            }
        }

        private class CommandConvertSelectedTextUpperCase : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.ConvertSelectedTextUpperCase();
            }
        }

        private class CommandTruncateWhitespace : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.TruncateWhitespace();
            }
        }

        private class CommandDeleteLiteralForwards : FastRepeatableCommand
        {
            public CommandDeleteLiteralForwards(int repeat) : base(repeat) {}

            public CommandDeleteLiteralForwards(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.DeleteText(_repeat, view.ShowControlCharacters);
            }
        }

        private class CommandDeleteLiteralBackwards : FastRepeatableCommand
        {
            public CommandDeleteLiteralBackwards(int repeat) : base(repeat) {}

            public CommandDeleteLiteralBackwards(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                // The count is negated, so DeleteText deletes that many characters before the
                // caret instead of after it.
                return view.DeleteText(-_repeat, view.ShowControlCharacters);
            }
        }

        private class CommandDeleteSelectedText : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.DeleteSelectedText();
            }
        }

        private class CommandTruncateLine : NonRepeatableCommand
        {
            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.TruncateLine();
            }
        }

        private class CommandDeleteLine : FastRepeatableCommand
        {
            public CommandDeleteLine(int repeat) : base(repeat) {}

            public CommandDeleteLine(IEnumerator<string[]> it) : base(it) {}

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.DeleteLines(_repeat);
            }
        }

        /// <summary>
        /// Inserts text exactly as given; consecutive raw inserts are merged into one command while
        /// recording.
        /// </summary>
        private class CommandInsertRawText : Command
        {
            protected readonly string _text;

            public CommandInsertRawText(string text)
            {
                _text = text;
            }

            public CommandInsertRawText(IEnumerator<string[]> it)
            {
                _text = it.Current[1];
            }

            public override bool Execute(TextFileView view)
            {
                view.FinishCaretSelectionMode();
                return view.InsertRawText(_text);
            }

            /// <summary>
            /// Typed text arriving piece by piece is joined into one pending command until the
            /// combined length would exceed 65535 characters.
            /// </summary>
            internal override void Record(MacroRecorder recorder)
            {
                if (recorder.RecentCommand != null)
                {
                    // The limit is checked on the combined length; for example, "ab" pending and
                    // "c" arriving make "abc", but a piece that would push the total past
                    // ushort.MaxValue starts a new command.
                    if (recorder.RecentCommand.Name == Name
                            && (_text.Length + ((CommandInsertRawText)recorder.RecentCommand)._text.Length <= ushort.MaxValue))
                    {
                        // A new command is built because _text is read-only; the earlier text goes
                        // first so the order of typing is kept.
                        recorder.RecentCommand = new CommandInsertRawText(
                                    ((CommandInsertRawText)recorder.RecentCommand)._text + _text);
                        return;
                    }
                    // When the texts cannot be merged, the pending command is written before this
                    // one replaces it.
                    recorder.RecentCommand.Write(recorder.Writer);
                }
                // The pending command is only written once a command that cannot merge with it
                // arrives.
                recorder.RecentCommand = this;
            }

            /// <summary>
            /// The text goes through CSVFormat so tabs, quotes and newlines inside it survive as a
            /// single field.
            /// </summary>
            internal override void Write(TextWriter writer)
            {
                WriteName(writer);
                writer.Write('\t');
                CSVFormat.WriteValue(writer, '\t', '\"', '\n', _text);
                writer.Write('\n');
            }
        }

        private partial class CommandInsertText : Command
        {
            /// <summary>
            /// Text to insert; set only by the constructors.
            /// </summary>
            protected readonly string _text;

            public CommandInsertText(string text)
            {
                _text = text;
            }

            /// <summary>
            /// The second field of the macro line is taken as the whole text, so the line must have
            /// at least two fields.
            /// </summary>
            public CommandInsertText(IEnumerator<string[]> it)
            {
                _text = it.Current[1];
            }
        }
    }
}
