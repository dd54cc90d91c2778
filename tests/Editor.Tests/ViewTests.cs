/*
 * Drives TextFileView over a real temporary file, posting commands and then checking the shown
 * model, the caret position and the file content; it also checks the column, letter and line-cache
 * helpers underneath. xUnit builds a new instance for each test, so every test gets a fresh form
 * and temp path, and Dispose removes them. Open writes the text and attaches a view. Pump posts
 * commands and runs the message loop until the view has no posted task and no pending model
 * rebuild, and it fails on any error status. Positions in the asserts count bytes of the file, and
 * lines count from 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class ViewTests : IDisposable
    {
        private readonly Form _form = new Form { Width = 800, Height = 400 };
        private readonly string _path = Path.GetTempFileName();
        /// <summary>
        /// Only Open sets _file, so it stays null in tests that go through Program.Start; that is
        /// why Dispose uses a null-conditional call.
        /// </summary>
        private TextFile _file;

        public void Dispose()
        {
            _form.Dispose();
            _file?.Dispose();
            // GetTempFileName created the file when the instance was built, so it is deleted even
            // if no test wrote to it.
            File.Delete(_path);
        }

        /// <summary>A view on a file holding text, shown in a form.</summary>
        private TextFileView Open(string text, Action<TextFileView> setUp = null)
        {
            // The text is written without a byte order mark, so byte positions in the asserts
            // start at the first letter.
            File.WriteAllText(_path, text, new UTF8Encoding(false));
            _file = new TextFile(_path, Encoding.UTF8, RawDataFile.OpenMode.ExistingFile);
            var view = new TextFileView { Dock = DockStyle.Fill };
            view.TextFile = _file;
            // setUp runs before the view is added and shown, so settings such as MaxLineLength or
            // TabWidth are already in place for the first model.
            setUp?.Invoke(view);
            _form.Controls.Add(view);
            _form.Show();
            // Pumping once here means ShownModel is ready when a test first reads it.
            Pump(view);
            return view;
        }

        /// <summary>
        /// IsSettled needs TextView's private _pendingStatus field, so the field is found once by
        /// reflection and read as an int, with zero meaning nothing is pending.
        /// </summary>
        private static readonly FieldInfo PendingStatus = typeof(TextView).GetField("_pendingStatus", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>No posted task and no pending model rebuild.</summary>
        internal static bool IsSettled(TextFileView view) => !view.HasPostedTasks && (int)PendingStatus.GetValue(view) == 0;

        /// <summary>Runs the posted commands and the model rebuilds they ask for, until the view is settled (at most 10 s).</summary>
        private static void Pump(TextFileView view, params TextFileView.Command[] commands)
        {
            // All commands are posted before any pumping, so they run in order within one settle
            // pass.
            foreach (var command in commands)
                view.Post(command);
            var stopwatch = Stopwatch.StartNew();
            do
            {
                // DoEvents runs the posted work on this thread, and the short sleep keeps the loop
                // from spinning. The loop ends when the view is settled or after 10 000 ms, so a
                // view that never settles makes the later asserts fail instead of hanging the
                // test.
                Application.DoEvents();
                Thread.Sleep(2);
            }
            while (!IsSettled(view) && stopwatch.ElapsedMilliseconds < 10000);
            // The message carries the status text and the exception, so a failed command shows why
            // it failed.
            Assert.False(view.OperationStatus != null && view.OperationStatus.IsError, view.OperationStatus?.Status + " " + view.OperationStatus?.Exception);
        }

        private string Content()
        {
            // Reads the bytes the TextFile holds, edits included, and decodes them as UTF-8.
            var bytes = new byte[_file.Size];
            _file.Read(0, bytes.Length, bytes, 0);
            return Encoding.UTF8.GetString(bytes);
        }

        [Fact]
        public void ShowsTheFileAndMovesTheCaretByLettersLinesAndEnds()
        {
            // This test opens the file through Program.Start, so _file stays null; the text mixes
            // CR LF and LF line ends.
            File.WriteAllText(_path, "abc\r\ndef\nxyz");
            FormEditor form = Program.Start(new[] { _path });
            try
            {
                ShowsAndMoves(form.ActiveView);
            }
            finally
            {
                form.Close();
            }
        }

        private static void ShowsAndMoves(TextFileView view)
        {
            Pump(view);
            // Byte layout: abc at 0 to 2, CR at 3, LF at 4, def at 5 to 7, LF at 8, xyz at 9 to
            // 11, and the end of the file at 12.
            Assert.StartsWith("abc", view.ShownModel.Rows[0].Text);
            Assert.Equal(3, view.ShownModel.Rows.Count);
            Assert.Equal(1, view.CaretPosition.Line);

            Pump(view, TextFileView.CmdMoveLineDown, TextFileView.CmdMoveToEndOfLine);
            Assert.Equal(8, view.CaretPosition.Position);
            Assert.Equal(2, view.CaretPosition.Line);
            Assert.Equal(3, view.CaretPosition.Column);

            Pump(view, TextFileView.CmdMoveToStartOfLine, TextFileView.CmdMoveToPrevLetter);
            Assert.Equal(3, view.CaretPosition.Position); // CR LF is one letter

            Pump(view, TextFileView.CmdMoveToEndOfFile);
            Assert.Equal(12, view.CaretPosition.Position);
            Assert.Equal(3, view.CaretPosition.Line);
            // At the end of the file no character lies under the caret, which is reported as -1.
            Assert.Equal(-1, view.CaretPosition.Character);

            // From 0, the next-word move stops at 3, the end of "abc".
            Pump(view, TextFileView.CmdMoveToStartOfFile, TextFileView.CmdMoveToNextWord);
            Assert.Equal(3, view.CaretPosition.Position);
        }

        [Fact]
        public void TypedTextGoesInAtTheCaretWhichFollowsIt()
        {
            TextFileView view = Open("abc\n");
            // Next letter puts the caret at 1; each insert goes in at the caret and moves it past
            // the text, to 2 after X and to 3 after Y.
            Pump(view, TextFileView.CmdMoveToNextLetter, TextFileView.CmdInsertText("X"), TextFileView.CmdInsertText("Y"));
            Assert.Equal("aXYbc\n", Content());
            Assert.Equal(3, view.CaretPosition.Position);
            Assert.StartsWith("aXYbc", view.ShownModel.Rows[0].Text);
        }

        [Fact]
        public void DownAfterTypingKeepsTheColumnTheTypingLeft()
        {
            TextFileView view = Open("abc\ndefgh\n");
            Pump(view, TextFileView.CmdMoveToNextLetter, TextFileView.CmdInsertText("XY"));
            Pump(view, TextFileView.CmdMoveLineDown);
            Assert.Equal(6 + 3, view.CaretPosition.Position);
        }

        [Fact]
        public void ShiftMovesSelectAndAPlainMoveDropsTheSelection()
        {
            TextFileView view = Open("abcdef\n");
            // Two shift moves from 0 select bytes 0 to 2 in row 0.
            Pump(view, TextFileView.CmdSelectToNextLetter, TextFileView.CmdSelectToNextLetter);
            Assert.Equal(0, view.ShownModel.Rows[0].SelectionStart);
            Assert.Equal(2, view.ShownModel.Rows[0].SelectionEnd);

            Pump(view, TextFileView.CmdDeleteSelectedText);
            Assert.Equal("cdef\n", Content());

            // A plain move after a shift move drops the selection, so the row reports -1.
            Pump(view, TextFileView.CmdSelectToNextLetter, TextFileView.CmdMoveToNextLetter);
            Assert.Equal(-1, view.ShownModel.Rows[0].SelectionStart);
        }

        [Fact]
        public void ColumnModeSelectsABlockOfColumns()
        {
            TextFileView view = Open("abcd\nefgh\nijkl\n");
            // The caret starts at column 1 and column mode is switched on. Two shift moves right
            // reach column 3, and a shift move down widens the block to row 1 only.
            Pump(view, TextFileView.CmdMoveToNextLetter, TextFileView.CmdToggleColumnSelection(),
                TextFileView.CmdSelectToNextLetter, TextFileView.CmdSelectToNextLetter, TextFileView.CmdSelectLineDown);
            TextView.ViewModel model = view.ShownModel;
            Assert.True(model.Flags.HasFlag(TextView.ViewModelFlags.ColumnSelection));
            Assert.Equal(1, model.SelectionStartColumn);
            Assert.Equal(3, model.SelectionEndColumn);
            Assert.Equal(1, model.Rows[1].SelectionStart);
            Assert.Equal(3, model.Rows[1].SelectionEnd);
            // Row 2 lies outside the block, so it has no selection.
            Assert.Equal(-1, model.Rows[2].SelectionStart);
        }

        [Fact]
        public void ALongLineWrapsAtTheMaximumLengthAndKeepsItsColumns()
        {
            // A single 5000-letter line with MaxLineLength 100 splits into rows of 100 letters.
            TextFileView view = Open(new string('a', 5000) + "\nb", v => v.MaxLineLength = 100);
            Assert.Equal(100, view.ShownModel.Rows[0].Text.Length);
            Assert.Equal(1, view.ShownModel.Rows[1].LineNumber == 0 ? 1 : 0);

            // Moving down from 0 lands on row 1 at byte 100, and one letter on gives 101. Column
            // counts from the start of the line, so it is also 101; StartColumn 100 is where row 1
            // begins, and Line stays 1.
            Pump(view, TextFileView.CmdMoveLineDown, TextFileView.CmdMoveToNextLetter);
            Assert.Equal(101, view.CaretPosition.Position);
            Assert.Equal(101, view.CaretPosition.Column);
            Assert.Equal(100, view.CaretPosition.StartColumn);
            Assert.Equal(1, view.CaretPosition.Line);

            // End of line goes to the end of the whole line, 5000, not to the end of the row.
            Pump(view, TextFileView.CmdMoveToEndOfLine);
            Assert.Equal(5000, view.CaretPosition.Position);
        }

        [Fact]
        public void TabsExpandToTheTabWidth()
        {
            // With TabWidth 4, the first tab fills columns 0 to 3 and x sits at 4; the second tab
            // fills 5 to 7, so y lands at 8.
            TextFileView view = Open("\tx\ty\n", v => v.TabWidth = 4);
            Assert.StartsWith("    x   y", view.ShownModel.Rows[0].Text);
            // Moving past the first tab puts the caret at column 4; moving past x and the second
            // tab brings it to 8.
            Pump(view, TextFileView.CmdMoveToNextLetter);
            Assert.Equal(4, view.CaretPosition.Column);
            Pump(view, TextFileView.CmdMoveToNextLetter, TextFileView.CmdMoveToNextLetter);
            Assert.Equal(8, view.CaretPosition.Column);
        }

        [Fact]
        public void TheCaretCanStandOnTheEmptyLineAfterAClosedLastLine()
        {
            TextFileView view = Open("a\n");
            Pump(view, TextFileView.CmdMoveToEndOfFile);
            Assert.Equal(2, view.CaretPosition.Position);
            Assert.Equal(2, view.CaretPosition.Line);
            Assert.Equal(2, view.ShownModel.Rows.Count);
            Assert.Equal(1, view.ShownModel.CaretRow);
            Pump(view, TextFileView.CmdMoveLineUp);
            Assert.Equal(0, view.CaretPosition.Position);
        }

        [Fact]
        public void NarrowingShowsOnlyThePartAndWideningShowsAll()
        {
            TextFileView view = Open("abc\ndef\nghi\n");
            // NarrowView(4, 8) keeps bytes 4 to 8, "def\n", so start of file then means byte 4.
            view.NarrowView(4, 8);
            Pump(view, TextFileView.CmdMoveToStartOfFile);
            Assert.True(view.IsNarrowed);
            Assert.StartsWith("def", view.ShownModel.Rows[0].Text);
            Assert.Equal(4, view.CaretPosition.Position);

            // After widening, start of file is 0 again.
            Pump(view, TextFileView.CmdWidenView, TextFileView.CmdMoveToStartOfFile);
            Assert.False(view.IsNarrowed);
            Assert.Equal(0, view.CaretPosition.Position);
        }

        [Fact]
        public void JumpToALineAndScrollByLines()
        {
            TextFileView view = Open("one\ntwo\nthree\nfour\n");
            Pump(view, TextFileView.CmdMoveCaretToLine(3, false));
            Assert.Equal(8, view.CaretPosition.Position);
            Assert.Equal(3, view.CaretPosition.Line);

            // ScrollLineDown is posted as a command; scrolling one line moves the top of the view
            // from 0 to 4, where "two" starts.
            view.Post(view.ScrollLineDown);
            Pump(view);
            Assert.Equal(4, view.ViewTopFilePosition);
            Assert.StartsWith("two", view.ShownModel.Rows[0].Text);
        }

        [Fact]
        public void TheThumbAtTheEndShowsTheLastPageAsCtrlEndDoes()
        {
            var text = new StringBuilder();
            for (int i = 0; i < 200; i++)
                text.Append("line ").Append(i).Append('\n');
            TextFileView view = Open(text.ToString());
            // far from the shown lines the caret's line number is unknown (0), not counted on from them
            Pump(view, TextFileView.CmdMoveToPosition(text.ToString().IndexOf("line 100\n"), false));
            Assert.Contains(view.CaretPosition.Line, new long[] { 0, 101 });
            Pump(view, TextFileView.CmdMoveToEndOfFile);
            // The top of the view after Ctrl+End is kept as the last page, for comparison with the
            // scrollbar result.
            long lastPage = view.ViewTopFilePosition;
            Pump(view, TextFileView.CmdMoveToStartOfFile);
            // OnScrollRequest is private, so reflection calls it with ThumbPosition and 10000 for
            // both numbers, standing for the thumb dragged to the end; the test expects the same
            // top as Ctrl+End gave.
            typeof(TextFileView).GetMethod("OnScrollRequest", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(view, new object[] { true, ScrollEventType.ThumbPosition, 10000, 10000 });
            Pump(view);
            Assert.Equal(lastPage, view.ViewTopFilePosition);
        }

        [Fact]
        public void UpAndDownKeepTheCaretColumnAcrossAShorterLineWithATab()
        {
            TextFileView view = Open("0123456789abcdef\n\t89\n0123456789abcdef\n");
            Pump(view, TextFileView.CmdMoveToPosition(14, false));
            Pump(view, TextFileView.CmdMoveLineDown);
            Assert.Equal(20, view.CaretPosition.Position);
            Pump(view, TextFileView.CmdMoveLineDown);
            Assert.Equal(21 + 14, view.CaretPosition.Position);
        }

        [Fact]
        public void EditsMoveTheCachedLinesAndTheCaretOfAnotherView()
        {
            TextFileView view = Open("abc\ndef\nghi\n");
            using (var other = new Form())
            {
                // The second view shares _file with the first, so an edit made through one view
                // has to reach the other.
                var second = new TextFileView { Dock = DockStyle.Fill, TextFile = _file };
                other.Controls.Add(second);
                other.Show();
                second.SynchronizeView(view);
                // Two lines down, the second view's caret is at byte 8, the start of "ghi".
                Pump(second, TextFileView.CmdMoveLineDown, TextFileView.CmdMoveLineDown);
                Assert.Equal(8, second.CaretPosition.Position);

                Pump(view, TextFileView.CmdInsertText("12\n"));
                Pump(second);
                Assert.Equal(11, second.CaretPosition.Position);
                Assert.Equal(4, second.CaretPosition.Line);
            }
            Assert.StartsWith("12", view.ShownModel.Rows[0].Text);
            Assert.StartsWith("abc", view.ShownModel.Rows[1].Text);
            // Either 0 or 2 is accepted as the line number of the "abc" row after the edit.
            Assert.Equal(2, view.ShownModel.Rows[1].LineNumber == 0 ? 2 : view.ShownModel.Rows[1].LineNumber);
        }

        [Fact]
        public void ColumnsWithTabsAndLettersFollowTheRules()
        {
            int column = 0;
            // "a" takes column 0, the tab runs to column 4, and b ends at 5; a result of 5 means
            // the LF added no column.
            TextUtils.AdvanceToColumnPosition(ushort.MaxValue, "a\tb\n", 4, ref column);
            Assert.Equal(5, column);

            int bytes = 0, chars = 0;
            column = 0;
            // "é\r\nx" is 5 bytes and 4 chars, since é takes 2 UTF-8 bytes before CR, LF and x. A
            // move of four letters forward finds only three (é, CR LF and x), which leaves 1
            // unused.
            int left = TextUtils.SeekRelativeLetterPosition(4, "\u00e9\r\nx", Encoding.UTF8, 4, false, ref bytes, ref chars, ref column);
            Assert.Equal(1, left); // CR LF is one letter
            Assert.Equal(5, bytes);
            Assert.Equal(4, chars);
            // Moving 2 back from the end with control characters shown passes x and then LF on its
            // own, reaching byte 3 after é and CR, at column 2.
            left = TextUtils.SeekRelativeLetterPosition(-2, "\u00e9\r\nx", Encoding.UTF8, 4, true, ref bytes, ref chars, ref column);
            Assert.Equal(0, left); // with control characters shown LF alone is a letter
            Assert.Equal(3, bytes);
            Assert.Equal(2, column);
        }

        [Fact]
        public void TheLineCacheDropsEditedLinesAndShiftsTheOthers()
        {
            var cache = new LineCache();
            // Three 3-byte lines are stored at 0, 3 and 6, with line numbers 1 to 3.
            cache.Store(0, new LineModel("ab\n", 3, 1, 0));
            cache.Store(3, new LineModel("cd\n", 3, 2, 0));
            cache.Store(6, new LineModel("ef\n", 3, 3, 0));
            cache.Edit(4, 0, 2); // two bytes typed into "cd"

            long offset;
            var it = cache.Locate(0, false, out offset);
            Assert.Equal("ab\n", it.Current.Text);
            Assert.True(it.MoveNext());
            Assert.Equal("ef\n", it.Current.Text);
            Assert.Equal(3 + 2 + 3, it.Length); // the dropped line is gap in front of "ef"
            // The test expects "ef" to report line number 0 after the edit.
            Assert.Equal(0, it.Current.LineNumber);

            it = cache.Locate(8, false, out offset);
            Assert.Equal(it.Length - it.Current.TextLength, offset); // "ef" now starts at 8

            // past its capacity the cache forgets the oldest lines; the others keep their positions
            for (int i = 0; i < 6000; i++)
                cache.Store(i * 3L, new LineModel("ab\n", 3, i + 1, 0));
            // The 6000 stores at 0, 3 and so on overwrite the earlier entries; the newest, at
            // 17997, still has line number 6000, and its 3 bytes end the located range.
            it = cache.Locate(5999 * 3, false, out offset);
            Assert.Equal(6000, it.Current.LineNumber);
            Assert.Equal(it.Length - 3, offset);
            it = cache.Locate(0, false, out offset);
            Assert.True(it.Length - it.Current.TextLength > 0); // the first lines became gap
        }
    }
}
