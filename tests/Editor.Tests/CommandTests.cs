/*
 * Exercises the editor's search, replace, line-removal, sort, duplicate-line, macro and register
 * commands on small ASCII files in a temporary directory that each test instance creates for
 * itself. Each test builds views with View, then drives them either directly or through Run, which
 * wraps the commands in a playback macro that repeats once. It checks the outcome by reading the
 * file back with Text or the caret with Caret. Some tests shrink the static SearchChunkSize and
 * SortRunSize so that matches and sorted runs cross internal windows, and Dispose restores both
 * values afterwards. Record and Reload check the macro text format by writing commands out and
 * parsing them back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using RALRAREX.Common;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "CommandTests." + Guid.NewGuid().ToString("N"));
        private readonly List<TextFileView> _views = new List<TextFileView>();
        /// <summary>
        /// Both statics are captured when the instance is built, before the test body can change
        /// them.
        /// </summary>
        private readonly int _chunk = TextFileView.SearchChunkSize;
        private readonly int _run = TextFileView.SortRunSize;

        public CommandTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The statics are shared by every test, so they are restored first, whatever the test
            // set them to.
            TextFileView.SearchChunkSize = _chunk;
            TextFileView.SortRunSize = _run;
            foreach (TextFileView view in _views)
            {
                // The file is taken before the view is disposed, so it can still be closed and
                // disposed afterwards.
                TextFile file = view.TextFile;
                view.Dispose();
                file.Close(true);
                file.Dispose();
            }
            // The recursive delete runs only after every file is closed, because open files can
            // block it.
            Directory.Delete(_dir, true);
        }

        private TextFileView View(string text, long caret = 0)
        {
            // Naming each file after the current view count gives 0.txt, 1.txt and so on, so one
            // test can open several views without clashes.
            string path = Path.Combine(_dir, _views.Count + ".txt");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(text));
            // The text is written as ASCII, so each byte offset equals a string index, and carets
            // can be given as plain indexes into the test strings.
            var view = new TextFileView { TextFile = new TextFile(path, Encoding.ASCII, RawDataFile.OpenMode.ExistingFile) };
            _views.Add(view);
            view.MoveCaretToPosition(caret, false);
            return view;
        }

        private static string Text(TextFileView view)
        {
            byte[] data = new byte[view.TextFile.Size];
            view.TextFile.Read(0, data.Length, data, 0);
            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Item1 of the returned tuple is the caret's position in the file.
        /// </summary>
        private static long Caret(TextFileView view) => view.SafeGetCaretFilePosition().Item1;

        private static bool Run(TextFileView view, params TextFileView.Command[] commands)
        {
            // Repeat count 1 runs the commands once, and the macro's Execute result is returned so
            // tests can check success.
            return new TextFileView.CommandPlaybackMacro(Guid.Empty, 1, commands).Execute(view);
        }

        private static TextFileView.Command Pattern(string pattern, bool regexp = false, bool wholeWords = false, bool caseSensitive = true)
        {
            return TextFileView.CmdSetSearchPattern(pattern, regexp, wholeWords, caseSensitive);
        }

        /// <summary>Records the commands as a capture does (each after it ran) and gives the macro text.</summary>
        private static string Record(params TextFileView.Command[] commands)
        {
            var writer = new StringWriter();
            var recorder = new MacroRecorder(writer);
            foreach (TextFileView.Command command in commands)
                command.Record(recorder);
            // The writer is read only after the recorder is closed, so anything the recorder
            // writes on closing is included.
            recorder.Close();
            return writer.ToString();
        }

        /// <summary>Loads macro lines through the macro loader and writes them back.</summary>
        private static string Reload(string macro)
        {
            // TrimEnd keeps a trailing break from adding an empty element, so "A\nB\n" gives a
            // count of 2.
            string[] lines = macro.TrimEnd('\n').Split('\n');
            // Builds a tab-separated header row that carries the macro name, the empty id, a
            // repeat count of 1 and the number of command lines, followed by the lines themselves.
            string block = "PlaybackMacro\t" + Guid.Empty + "\t1\t" + lines.Length + "\n" + macro;
            IEnumerator<string[]> it = CSVFormat.Parse(new StringReader(block), '\t').GetEnumerator();
            // The enumerator is left on the header row, from which the macro constructor reads its
            // header and then the command rows.
            it.MoveNext();
            var writer = new StringWriter();
            new TextFileView.CommandPlaybackMacro(it).Write(writer);
            string text = writer.ToString();
            // Write emits a header line first, so everything up to the first break is cut off to
            // compare only the command lines.
            return text.Substring(text.IndexOf('\n') + 1);
        }

        [Fact]
        public void SearchSelectsMatchesForwardAndBackwardWithoutWrapping()
        {
            // "ab" occurs at 0 and 10, and "AB" at 5. A forward search leaves the caret at the end
            // of the match (2, 7, 12). Going backward from 12 lands on 5, not on the match at 10
            // that is already selected.
            TextFileView view = View("ab x AB x ab");
            Assert.False(view.SearchForward());                 // no pattern yet: refused, nothing moves
            Assert.Equal(0, Caret(view));
            Run(view, Pattern("ab", caseSensitive: false));
            Assert.True(view.SearchForward());
            Assert.Equal(2, Caret(view));
            Assert.True(view.SearchForward());
            Assert.Equal(7, Caret(view));
            Assert.True(view.SearchForward());
            Assert.False(view.SearchForward());                 // at the last match: no wrap
            Assert.True(view.SearchBackward());
            Assert.Equal(5, Caret(view));                       // the caret goes to the match start
            Run(view, Pattern("ab"));                           // with case
            Assert.True(view.SearchBackward());
            Assert.Equal(0, Caret(view));
        }

        [Fact]
        public void WholeWordsBoundEveryAlternative()
        {
            // "cat" at 15 and "dog" at 19 are whole words, while the "cat" inside "catalog" and
            // the "dog" inside "hotdog" are not. So the hits end at 18 and 22.
            TextFileView view = View("catalog hotdog cat dog");
            Run(view, Pattern("cat|dog", regexp: true, wholeWords: true));
            Assert.True(view.SearchForward());
            Assert.Equal(18, Caret(view));
            Assert.True(view.SearchForward());
            Assert.Equal(22, Caret(view));
        }

        [Fact]
        public void SearchBackwardFromTheMiddleOfALineFindsTheMatchStartingBeforeTheCaret()
        {
            // The caret at 10 lies inside the second line, which starts at 8. Its "foo" at 8
            // starts before the caret and is found first, then the one at 0.
            TextFileView view = View("foo bar\nfoo bar foo", 10);
            Run(view, Pattern("foo"));
            Assert.True(view.SearchBackward());
            Assert.Equal(8, Caret(view));
            Assert.True(view.SearchBackward());
            Assert.Equal(0, Caret(view));
        }

        [Fact]
        public void ReplaceOnceThenAllInBothDirectionsWithGroups()
        {
            // The caret at 8 sits on "c=3", so the single search and replace changes only that
            // pair. $2:$1 swaps the two groups, turning "c=3" into "3:c".
            TextFileView view = View("a=1 b=2 c=3 d=4", 8);
            view.ReplacePattern = "$2:$1";
            Run(view, Pattern(@"(\w)=(\d)", regexp: true), TextFileView.CmdSearchForward, TextFileView.CmdReplaceMatchingSelection);
            Assert.Equal("a=1 b=2 3:c d=4", Text(view));
            Assert.True(view.ReplaceAllForward());
            Assert.Equal("a=1 b=2 3:c 4:d", Text(view));
            view.MoveCaretToPosition(5, false);
            Assert.True(view.ReplaceAllBackward());             // b=2 starts before the caret
            Assert.Equal("1:a 2:b 3:c 4:d", Text(view));
            Assert.False(view.ReplaceAllForward());             // nothing left to replace
        }

        [Fact]
        public void ReplaceAllWithAGrowingReplacementAcrossWindows()
        {
            // With 64-byte windows, the 123-byte text spans several windows, and every replacement
            // doubles the length, so later matches shift as the file grows.
            TextFileView.SearchChunkSize = 64;
            string text = string.Join("\n", new string('a', 30), new string('a', 30), new string('a', 30), new string('a', 30));
            TextFileView view = View(text);
            view.ReplacePattern = "bb";
            Run(view, Pattern("a"));
            Assert.True(view.ReplaceAllForward());
            Assert.Equal(text.Replace("a", "bb"), Text(view));
        }

        [Fact]
        public void MatchesAcrossTheWindowBorderAreFoundAndCounted()
        {
            // Each pass appends "xx line N two\nwords xx\n". The sought match spans a line break,
            // and with 64-byte windows some occurrences straddle a window border.
            TextFileView.SearchChunkSize = 64;
            var text = new StringBuilder();
            for (int i = 0; i < 20; i++)
                text.Append("xx line ").Append(i).Append(" two\nwords xx\n");
            TextFileView view = View(text.ToString());
            Run(view, Pattern(@"two\nwords", regexp: true));
            long count;
            Assert.True(view.CountMatchesForward(out count));
            Assert.Equal(20, count);
            // The last match is followed by " xx\n", so length minus 3 lies after it and a
            // backward count still sees all 20.
            view.MoveCaretToPosition(text.Length - 3, false);
            Assert.True(view.CountMatchesBackward(out count));
            Assert.Equal(20, count);
            view.MoveCaretToPosition(50, false);
            Assert.True(view.SearchForward());
            // The pattern is 9 characters long, and the caret ends up at the match end.
            int expected = text.ToString().IndexOf("two\nwords", 50) + 9;
            Assert.Equal(expected, Caret(view));
        }

        [Fact]
        public void RemoveMatchingAndNonMatchingLines()
        {
            // The lines a1, a3 and a5 contain "a", so b2 and b4 are what remains.
            TextFileView view = View("a1\nb2\na3\nb4\na5");
            Run(view, Pattern("a"));
            Assert.True(view.RemoveAllMatchingLinesForward(false));
            Assert.Equal("b2\nb4", Text(view));                 // the last line takes the break before it

            // The caret at 10 is in the "b4" line. With true, "b2" is removed as a line without
            // the pattern, while "a1" and "a3" stay.
            view = View("a1\nb2\na3\nb4\na5", 10);
            Run(view, Pattern("a"));
            Assert.True(view.RemoveAllMatchingLinesBackward(true));
            Assert.Equal("a1\na3\nb4\na5", Text(view));         // only the lines above the caret's line
        }

        [Fact]
        public void KeyDefinitionComparesFieldsAndColumnsByLetterCase()
        {
            // For "ab;b;c;d", fields 2-3 split on ";" give "B;C", upper-cased, and columns 1-2
            // give "ab" unchanged. The test expects the two parts joined by "\0".
            var fields = new CompareKeysDefinition("P2-3, c1-2", ";");
            Assert.Equal("B;C\0ab", fields.GetKey("ab;b;c;d"));
            Assert.Equal("\0x", fields.GetKey("x"));            // parts past the line end are empty
            var roundTrip = new CompareKeysDefinition(fields.ToString());
            Assert.Equal(fields.ToString(), roundTrip.ToString());
            Assert.Equal(fields.GetKey("ab;b;c;d"), roundTrip.GetKey("ab;b;c;d"));
            // An empty separator with "3-*" takes columns 3 to the line end: "abcd" gives "cd".
            Assert.Equal("cd", new CompareKeysDefinition("3-*", "").GetKey("abcd"));
            // An unknown part letter and a range whose end comes before its start are both
            // rejected.
            Assert.Throws<FormatException>(() => new CompareKeysDefinition("X1-2", ","));
            Assert.Throws<FormatException>(() => new CompareKeysDefinition("P3-1", ","));
        }

        [Fact]
        public void SortKeepsEqualKeysInOrderAndUniqueKeepsTheFirst()
        {
            // The 17-byte text is larger than a 16-byte run, so the sort has to merge more than
            // one run.
            TextFileView.SortRunSize = 16;                      // several runs merged from disk
            TextFileView view = View("b 2\na 1\nB 1\na 2\nc");
            var key = new CompareKeysDefinition("P1", " ");
            Assert.True(view.SortLinesForward(false, key));
            // Key P1 makes "b" and "B" equal, and they keep their input order (b 2 before B 1), as
            // do "a 1" and "a 2".
            Assert.Equal("a 1\na 2\nb 2\nB 1\nc", Text(view));
            Assert.True(view.SortLinesForward(true, key));
            // For each key only its first line survives: "a 1", "b 2" and "c".
            Assert.Equal("a 1\nb 2\nc", Text(view));

            // Offset 4 is the start of the "x" line. Sorting backward reorders only "z" and "y"
            // above it, and sorting forward reorders "x", "w" and "v". A null key compares whole
            // lines.
            view = View("z\ny\nx\nw\nv", 4);
            Assert.True(view.SortLinesBackward(false, null));
            Assert.Equal("y\nz\nx\nw\nv", Text(view));
            Assert.True(view.SortLinesForward(false, null));
            Assert.Equal("y\nz\nv\nw\nx", Text(view));
        }

        [Fact]
        public void DuplicateLinesAreFoundAndRemovedByKey()
        {
            // Key P1 upper-cases the first field, so "X 3" duplicates "x 1" and "y 5" duplicates
            // "y 2".
            TextFileView view = View("x 1\ny 2\nX 3\nz 4\ny 5");
            var key = new CompareKeysDefinition("P1", " ");
            Assert.True(view.SearchDuplicateLineForward(key));
            Assert.Equal(12, Caret(view));                      // "X 3" ends at 12
            Assert.True(view.SearchDuplicateLineForward(key));
            Assert.False(view.SearchDuplicateLineForward(key));
            // Going backward from "y 5" returns to "X 3", which RemoveDuplicateLine then deletes.
            Assert.True(view.SearchDuplicateLineBackward(key));
            Assert.True(view.RemoveDuplicateLine(key));
            Assert.Equal("x 1\ny 2\nz 4\ny 5", Text(view));
            view.MoveCaretToPosition(0, false);
            // A lower-case "p1" is accepted as well, and the remaining duplicate "y 5" is removed.
            Assert.True(view.RemoveAllDuplicateLinesForward(new CompareKeysDefinition("p1", " ")));
            Assert.Equal("x 1\ny 2\nz 4", Text(view));
            Assert.False(view.RemoveDuplicateLine(null));       // not a duplicate: nothing removed
        }

        [Fact]
        public void RecordedMacroMergesAndLoadsBackToTheSameCommands()
        {
            // The expected text shows consecutive inserts merged into "abcd", moves summed to 2
            // and kept separate from the -1, and a repeated identical search pattern written once.
            // CmdResetReplacePattern comes out as a bare SetReplacePattern.
            string macro = Record(
                TextFileView.CmdInsertText("ab"), TextFileView.CmdInsertText("cd"),
                TextFileView.CmdMoveToNextLetter, TextFileView.CmdMoveToNextLetter, TextFileView.CmdMoveToPrevLetter,
                Pattern("#0", true), Pattern("#0", true),
                TextFileView.CmdSetReplacePattern("x"), TextFileView.CmdSearchForward, TextFileView.CmdResetReplacePattern,
                TextFileView.CmdSortLines(ActionDirection.Forwards, true, new CompareKeysDefinition("P1-2", ",")),
                TextFileView.CmdRemoveDuplicateLine(), TextFileView.CmdSearchDuplicateLineForward(new CompareKeysDefinition("c1-*", "")),
                TextFileView.CmdToggleColumnSelection(), TextFileView.CmdDeleteLiteralBackwards);
            Assert.Equal("InsertText\tabcd\nMoveByLetter\t2\nMoveByLetter\t-1\nSetSearchPattern\t#0\tTrue\tFalse\tTrue\n"
                + "SetReplacePattern\tx\nSearchForward\nSetReplacePattern\nSortLines\tForwards\tP1-2, D,\tT\nRemoveDuplicateLine\nSearchDuplicateLineForward\tc1-*\n"
                + "ToggleColumnSelection\t0\nDeleteLiteralBackwards\t1\n", macro);
            // The recorded text must reload through Reload to exactly the same lines.
            Assert.Equal(macro, Reload(macro));
            Assert.Equal("MoveByLetter\t1\n", Record(TextFileView.CmdMoveToNextLetter));  // the shared instance is unchanged
            // An unknown command name makes loading throw.
            Assert.Throws<TextFileException>(() => Reload("NoSuchCommand\n"));
        }

        [Fact]
        public void PlaybackRepeatsUntilACommandFails()
        {
            TextFileView view = View("abcdef");
            // Three repeats delete "abc". With five repeats on "def", the fourth delete finds the
            // file empty and fails, so Execute returns false, but the earlier deletions stay.
            Assert.True(new TextFileView.CommandPlaybackMacro(Guid.Empty, 3, TextFileView.CmdDeleteLiteralForwards).Execute(view));
            Assert.Equal("def", Text(view));
            Assert.False(new TextFileView.CommandPlaybackMacro(Guid.Empty, 5, TextFileView.CmdDeleteLiteralForwards).Execute(view));
            Assert.Equal("", Text(view));
        }

        [Fact]
        public void RegistersStoreIncrementAndSubstituteInPatterns()
        {
            TextFileView view = View("n=40 m=45 k=47");
            // The search selects "40", which is stored in register 0. Incrementing it by 7 gives
            // 47, so the literal pattern "=#0" finds "=47", which ends at 14.
            Run(view, Pattern(@"\d+", regexp: true), TextFileView.CmdSearchForward, TextFileView.CmdStoreInRegister(0));
            Assert.True(view.IncrementRegister(0, 7));
            Run(view, TextFileView.CmdMoveToStartOfFile, Pattern("=#0"));
            Assert.True(view.SearchForward());
            Assert.Equal(14, Caret(view));
            Assert.True(view.ClearRegister(0));
            Assert.True(view.IncrementRegister(0, -2));         // an empty register counts as 0
            // After the clear and the -2 increment, the register holds -2, which is inserted at
            // the caret (14, the file end).
            Run(view, TextFileView.CmdInsertRegister(0));
            Assert.Equal("n=40 m=45 k=47-2", Text(view));
        }
    }
}
