/*
 * Tests editing operations on views over temporary files written in UTF-8 or another chosen
 * encoding. These cover copy, cut and paste between files and with other programs through the
 * Windows clipboard, column paste, deletion, truncation, case conversion, auto-indent, inserting
 * files, encoding conversion and external filters. View writes the text with GetBytes, so the
 * caret and selection offsets the tests pass are byte offsets in that encoding. Text decodes the
 * file with its own encoding, while Bytes gives the raw bytes. Commands go through Run as a
 * single-repeat playback macro, and Dispose closes every file before it deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RALRAREX.WinAPI;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class EditTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "EditTests." + Guid.NewGuid().ToString("N"));
        private readonly List<TextFileView> _views = new List<TextFileView>();

        public EditTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            foreach (TextFileView view in _views)
            {
                TextFile file = view.TextFile;
                view.Dispose();
                file.Close(true);
                file.Dispose();
            }
            Directory.Delete(_dir, true);
        }

        private TextFileView View(string text, Encoding encoding = null, long caret = 0)
        {
            // GetBytes emits no byte order mark, so a file starts with one only when the text
            // itself begins with U+FEFF.
            encoding = encoding ?? new UTF8Encoding(false);
            string path = Path.Combine(_dir, _views.Count + ".txt");
            File.WriteAllBytes(path, encoding.GetBytes(text));
            var view = new TextFileView { TextFile = new TextFile(path, encoding, RawDataFile.OpenMode.ExistingFile) };
            _views.Add(view);
            view.MoveCaretToPosition(caret, false);
            return view;
        }

        private static string Text(TextFileView view)
        {
            byte[] data = new byte[view.TextFile.Size];
            view.TextFile.Read(0, data.Length, data, 0);
            // Decoding with the file's own encoding lets UTF-16 files be compared as plain
            // strings.
            return view.TextFile.Encoding.GetString(data);
        }

        private static void Select(TextFileView view, long start, long end, bool columns = false)
        {
            view.MoveCaretToPosition(start, false);
            view.SetSelectionStartMarker();
            view.MoveCaretToPosition(end, false);
            view.SetSelectionEndMarker();
            // Column mode is switched on only after both markers are set, turning the same two
            // points into a rectangle.
            if (columns)
                view.StartColumnSelectionMode();
        }

        private static bool Run(TextFileView view, params TextFileView.Command[] commands)
        {
            return new TextFileView.CommandPlaybackMacro(Guid.Empty, 1, commands).Execute(view);
        }

        [Fact]
        public void CopyCutAndPasteAStreamSelectionBetweenFilesOfDifferentEncodings()
        {
            TextFileView source = View("héllo wörld");
            // In UTF-8, "héllo " takes 7 bytes and "wörld" takes 6, so bytes 7 to 13 hold "wörld".
            Select(source, 7, 13);                               // "wörld"
            ClipboardTextData copied = source.CopySelectedContent();
            Assert.True(Run(source, TextFileView.CmdDeleteSelectedText));
            Assert.Equal("héllo ", Text(source));

            // Each UTF-16 letter is 2 bytes, so offset 2 falls between "a" and "b".
            TextFileView target = View("ab", Encoding.Unicode, 2);
            Assert.True(target.InsertClipboard(copied, false));
            Assert.Equal("awörldb", Text(target));               // the cut content outlives its deletion
            source.MoveCaretToPosition(0, false);
            Assert.True(source.InsertClipboard(copied, false));
            Assert.Equal("wörldhéllo ", Text(source));
        }

        [Fact]
        public void ColumnPastePadsShortLinesAndAddsMissingOnes()
        {
            TextFileView source = View("abcd\nefgh\nijkl");
            Select(source, 1, 8, true);                          // columns 1-2 of the first two lines
            ClipboardTextData copied = source.CopySelectedContent();
            Assert.Equal("bc\nfg", new StreamReader(copied.GetStream(Encoding.UTF8)).ReadToEnd());

            TextFileView target = View("x\n\nyyyyy", Encoding.Unicode);
            target.StartColumnSelectionMode();
            target.MoveCaretToPosition(2, false);                 // column 1 of line 1
            Assert.True(target.InsertClipboard(copied, false));
            // The empty middle line is padded with a space up to column 1 before "fg" is inserted.
            Assert.Equal("xbc\n fg\nyyyyy", Text(target));

            target.TextFile.InsertColumn(0, 3, 4, new MemoryStream(Encoding.UTF8.GetBytes("1\n2\n3\n4")), Encoding.UTF8, false, null);
            // Short lines are padded with spaces, and a fourth line "   4" is added because the
            // target has only three.
            Assert.Equal("xbc1\n fg2\nyyy3yy\n   4", Text(target));
        }

        [Fact]
        public void ClipboardTextGoesToAndComesFromOtherPrograms()
        {
            TextFileView view = View("one two");
            Select(view, 4, 7);
            var delayed = new DelayedClipboardData(ClipboardTextData.PROVIDED_FORMATS);
            delayed.SetClipboardData(view.CopySelectedContent());
            // Clipboard.GetText then reads the view's content the way another program would.
            NativeClipboard.SetData(delayed);
            Assert.Equal("two", Clipboard.GetText());

            var other = new DataObject();                          // another program copies
            other.SetData(DataFormats.Text, false, "ß\r\nx");
            // Passing true keeps the data on the clipboard after this program exits, as with a
            // copy from another program.
            Clipboard.SetDataObject(other, true);
            view.MoveCaretToPosition(0, false);
            Assert.True(view.InsertClipboard(NativeClipboard.GetData(), false));
            // The CR LF pair from the other program is inserted as it stands.
            Assert.Equal("ß\r\nxone two", Text(view));
        }

        [Fact]
        public void PastedFilesInsertTheirNamesOrWithShiftTheirContent()
        {
            string a = Path.Combine(_dir, "a.dat"), b = Path.Combine(_dir, "b.dat");
            File.WriteAllText(a, "AAA");
            File.WriteAllText(b, "BB");
            Clipboard.SetFileDropList(new StringCollection { a, b });
            TextFileView view = View("");
            // With true, the files' contents are inserted in list order: "AAA" then "BB".
            Assert.True(view.InsertClipboard(NativeClipboard.GetData(), true));
            Assert.Equal("AAABB", Text(view));
            view.MoveCaretToPosition(0, false);
            Assert.True(view.InsertClipboard(NativeClipboard.GetData(), false));
            // With false, the names are inserted, separated by the view's NewLine, ahead of the
            // content already there.
            Assert.StartsWith(a + view.NewLine + b, Text(view));
        }

        [Fact]
        public void DelayedDataIsAwaitedUntilSetOrUntilItsProducerEnds()
        {
            var data = new DelayedClipboardData(DelayedClipboardData.DEFAULT_TEXT_FORMATS);
            // With no producer set, the await returns null instead of waiting.
            Assert.Null(data.AwaitClipboardData());               // no producer, no data
            var release = new ManualResetEventSlim();
            var content = new DelayedClipboardData(DelayedClipboardData.DEFAULT_TEXT_FORMATS);
            // The producer sets the data and then blocks, so the await must return as soon as the
            // data arrives, not when the task ends.
            data.SetProducer(Task.Run(() => { data.SetClipboardData(content); release.Wait(); }));
            Assert.Same(content, data.AwaitClipboardData());      // while the producer still runs
            release.Set();

            var empty = new DelayedClipboardData(DelayedClipboardData.DEFAULT_TEXT_FORMATS);
            // This producer ends without setting any data, so the await gives null once it
            // finishes.
            empty.SetProducer(Task.Run(() => Thread.Sleep(20)));
            Assert.Null(empty.AwaitClipboardData());
        }

        [Fact]
        public void DeletesLettersSelectionsAndLines()
        {
            // The caret at 3 lies between "c" and "d". The forward delete removes "d", then the
            // backward delete removes "c".
            TextFileView view = View("abcdef\r\nline2\nline3", caret: 3);
            Assert.True(Run(view, TextFileView.CmdDeleteLiteralForwards));
            Assert.True(Run(view, TextFileView.CmdDeleteLiteralBackwards));
            Assert.Equal("abef\r\nline2\nline3", Text(view));
            view.MoveCaretToPosition(6, false);                   // CR LF counts as one letter
            Assert.True(Run(view, TextFileView.CmdDeleteLiteralBackwards));
            Assert.Equal("abefline2\nline3", Text(view));
            // The whole line "abefline2" goes together with its break.
            Assert.True(Run(view, TextFileView.CmdDeleteLine));
            Assert.Equal("line3", Text(view));

            view = View("abcd\nefgh\nijkl");
            // Offsets 1 and 8 span column 1 up to column 3 of the first two lines, so "bc" and
            // "fg" are deleted.
            Select(view, 1, 8, true);
            Assert.True(Run(view, TextFileView.CmdDeleteSelectedText));
            Assert.Equal("ad\neh\nijkl", Text(view));
        }

        [Fact]
        public void TruncatesFromTheCaretToTheLineEndAndAroundTheCaretWhitespace()
        {
            // Offset 4 is the start of "cd" after CR LF. Only "cd" is removed, and the break
            // stays.
            TextFileView view = View("ab\r\ncd\nef", caret: 4);
            Assert.True(Run(view, TextFileView.CmdTruncateLine));  // at a line start
            Assert.Equal("ab\r\n\nef", Text(view));
            view.MoveCaretToPosition(1, false);
            Assert.True(Run(view, TextFileView.CmdTruncateLine));
            Assert.Equal("a\r\n\nef", Text(view));
            // In "a\r\n\nef", offset 5 is "f", which is removed.
            view.MoveCaretToPosition(5, false);
            Assert.True(Run(view, TextFileView.CmdTruncateLine));  // the last line has no break
            Assert.Equal("a\r\n\ne", Text(view));

            // The caret at 3 lies inside the run " \t  ", and the whole run on both sides of it is
            // removed.
            view = View("x \t  y", caret: 3);
            Assert.True(Run(view, TextFileView.CmdTruncateWhitespace));
            Assert.Equal("xy", Text(view));
        }

        [Fact]
        public void ConvertsTheCaseOfStreamAndColumnSelections()
        {
            TextFileView view = View("Straße ÄB\nxyz");
            // In UTF-8, "ß" and "Ä" take two bytes each, so the first line is bytes 0 to 11. The
            // test expects "ß" to stay "ß" when upper-cased.
            Select(view, 0, 11);
            Assert.True(Run(view, TextFileView.CmdConvertSelectedTextUpperCase));
            Assert.Equal("STRAßE ÄB\nxyz", Text(view));
            Assert.True(Run(view, TextFileView.CmdConvertSelectedTextLowerCase));
            Assert.Equal("straße äb\nxyz", Text(view));

            view = View("abcd\nefgh");
            // The second line starts at 5, so offset 7 is its column 2, and only column 1 is
            // converted.
            Select(view, 1, 7, true);                              // column 1 of both lines
            Assert.True(Run(view, TextFileView.CmdConvertSelectedTextUpperCase));
            Assert.Equal("aBcd\neFgh", Text(view));

            // Reading one byte at a time splits the two bytes of "ß" across reads, yet the
            // converter must still produce the same text.
            var trickle = new Common.TextUpperCaseConverterStream(new OneByteStream(Encoding.UTF8.GetBytes("straße")), Encoding.UTF8);
            Assert.Equal("STRAßE", new StreamReader(trickle).ReadToEnd());
        }

        /// <summary>A source that hands out one byte a read, as a pipe may.</summary>
        private sealed class OneByteStream : MemoryStream
        {
            public OneByteStream(byte[] data) : base(data)
            {
            }

            /// <summary>
            /// Math.Min caps every read at one byte, even when the caller asks for more.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        }

        [Fact]
        public void NewLineKeepsTheIndentOfAnIndentedLineAndIndentInsertsTabs()
        {
            // The caret at 5 is the line end. The new line copies the "\t  " indent, and the
            // indent command adds a tab.
            TextFileView view = View("\t  ab", caret: 5);
            view.AutoIndentMode = true;
            // A fixed "\n" keeps the expected text from depending on the default line break.
            view.NewLine = "\n";
            Assert.True(Run(view, TextFileView.CmdBeginNewLine, TextFileView.CmdInsertIndent));
            Assert.Equal("\t  ab\n\t  \t", Text(view));
            view.AutoIndentMode = false;
            Assert.True(Run(view, TextFileView.CmdBeginNewLine));
            Assert.Equal("\t  ab\n\t  \t\n", Text(view));
        }

        [Fact]
        public void InsertsFilesAndConvertsTheEncodingBackAndForth()
        {
            string part = Path.Combine(_dir, "part.txt");
            // File.WriteAllText writes UTF-8 without a byte order mark, so only "é\n" is inserted.
            File.WriteAllText(part, "é\n");
            // The byte order mark takes 3 bytes, so the caret at 3 sits just before "x".
            TextFileView view = View("\uFEFFx€", Encoding.UTF8, 3);
            Assert.True(Run(view, TextFileView.CmdInsertFiles(new[] { part })));
            Assert.Equal("\uFEFFé\nx€", Text(view));

            Assert.True(Run(view, TextFileView.CmdConvertEncoding("utf-8", "utf-16", "?")));
            Assert.Equal(Encoding.Unicode, view.TextFile.Encoding);
            // The mark becomes FF FE, and "é", "\n", "x" and "€" each take two little-endian
            // bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFE, 0xE9, 0, 10, 0, 120, 0, 0xAC, 0x20 }, Bytes(view));
            Assert.True(Run(view, TextFileView.CmdConvertEncoding("utf-16", "us-ascii", "_")));
            // ASCII cannot hold "é" or "€", so each comes out as "_". The expected text has no
            // mark.
            Assert.Equal("_\nx_", Text(view));
        }

        [Fact]
        public void FiltersTheSelectionThroughAProgramAndKeepsItWhenTheProgramFails()
        {
            TextFileView view = View("c\nb\na\n");
            Select(view, 0, 6);
            // The selection covers all 6 bytes, and the program's output replaces it with the
            // lines in sorted order.
            Assert.True(Run(view, TextFileView.CmdApplyExternalFilter("sort", "", null)));
            Assert.Equal("a\nb\nc\n", Text(view));
            Select(view, 0, 6);
            // The run reports failure, and the selected text is left as it was.
            Assert.False(Run(view, TextFileView.CmdApplyExternalFilter("false", "", null)));
            Assert.Equal("a\nb\nc\n", Text(view));
        }

        private static byte[] Bytes(TextFileView view)
        {
            // Unlike Text, the bytes are not decoded, so the byte order mark can be checked too.
            byte[] data = new byte[view.TextFile.Size];
            view.TextFile.Read(0, data.Length, data, 0);
            return data;
        }
    }
}
