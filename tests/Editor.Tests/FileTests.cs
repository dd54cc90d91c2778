/*
 * Drives TextFile through edits, saves, encoding guesses, line searches and an undo log on real
 * files, then repeats some of that through the editor window. Each test instance gets its own
 * folder under the system temp path: the constructor makes it and Dispose deletes it with
 * everything in it. MakeFile writes bytes into that folder, and Text reads a file's current
 * content back from position 0. The window tests start the program on one path and reach
 * FormEditor's private members by reflection. Before closing, WithEditor clears the file's
 * modified flag and detaches its log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// The GUID in N format adds 32 hex digits without hyphens, so parallel tests and runs do
        /// not share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "FileTests." + Guid.NewGuid().ToString("N"));

        public FileTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the saved copies and every other file a test wrote
            // into the folder.
            Directory.Delete(_dir, true);
        }

        private string MakeFile(string name, byte[] content)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Reads all Size bytes in one Read call into a fresh buffer and decodes them as UTF-8,
        /// whatever the file's own encoding is; the tests that use it store ASCII, which decodes
        /// the same way.
        /// </summary>
        private static string Text(RawDataFile file)
        {
            byte[] data = new byte[file.Size];
            file.Read(0, data.Length, data, 0);
            return Encoding.UTF8.GetString(data);
        }

        [Fact]
        public void EditsAcrossPiecesAndNegativeRemoveKeepTheBytesInOrder()
        {
            using (var file = new TextFile(MakeFile("a.txt", Encoding.ASCII.GetBytes("0123456789")), null, RawDataFile.OpenMode.ExistingFile))
            {
                long[] events = null;
                // Keeps only the values of the last modification event, which the two event
                // asserts show in the order position, bytes removed, bytes inserted.
                file.OnRawDataFileModified += (f, p, s, e) => events = new[] { p, s, e };
                file.Insert(3, Encoding.ASCII.GetBytes("abc"));
                // After abc goes in at 3 the text is 012abc3456789, so 6 is right after the
                // inserted piece; the event reports 6, 0 removed, 2 inserted.
                file.Insert(6, Encoding.ASCII.GetBytes("de"));
                Assert.Equal(new long[] { 6, 0, 2 }, events);
                Assert.Equal("012abcde3456789", Text(file));
                // Positions 2 to 8 hold 2abcde3, and removing them leaves 01 followed by 456789.
                file.Remove(2, 7);       // across two original and two inserted pieces
                Assert.Equal("01456789", Text(file));
                // A negative length counts back from the position: on 01456789 it removes
                // positions 2 to 4, which are 456, and the event reports start 2 with 3 bytes
                // removed.
                file.Remove(5, -3);      // the 3 bytes before position 5
                Assert.Equal(new long[] { 2, 3, 0 }, events);
                Assert.Equal("01789", Text(file));
                Assert.True(file.Modified);
            }
        }

        [Fact]
        public void SegmentKeepsItsBytesAfterEditSaveAndClose()
        {
            string path = MakeFile("b.txt", Encoding.ASCII.GetBytes("hello world"));
            var file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            file.Insert(5, Encoding.ASCII.GetBytes(","));
            // The segment covers the first 8 bytes of the edited text hello, world, so it mixes
            // initial file bytes with the inserted comma.
            var segment = new RawDataFile.Segment(file, 0, 8);
            file.Remove(0, file.Size);
            file.Insert(0, Encoding.ASCII.GetBytes("changed"));
            file.Save(null);
            file.Close(true);
            file.Dispose();
            // The segment still yields hello, w after its file was emptied, rewritten, saved and
            // disposed, while the disk holds the new content.
            Assert.Equal("hello, w", new StreamReader(segment.OpenStream()).ReadToEnd());
            Assert.Equal("changed", File.ReadAllText(path));
        }

        [Fact]
        public void SaveOfEditedLargeFileWritesTheEditsAndReadsFromTheSavedFile()
        {
            // 3 << 20 is 3,145,728 bytes of a repeating a to z pattern.
            byte[] content = Enumerable.Range(0, 3 << 20).Select(i => (byte)('a' + i % 26)).ToArray();
            string path = MakeFile("large.txt", content);
            string copy = Path.Combine(_dir, "copy.txt");
            using (var file = new TextFile(path, Encoding.ASCII, RawDataFile.OpenMode.ExistingFile))
            {
                // Removes the middle MiB, bytes 1,048,576 up to 2,097,152; the X inserted next
                // lands at 100, inside the first MiB, so neither edit shifts the other.
                file.Remove(1 << 20, 1 << 20);
                file.Insert(100, new byte[] { (byte)'X' });
                // After SaveAs the file refers to the copy and counts as neither modified nor new,
                // so the later Save of the Y insert writes to the copy and the first path keeps
                // its bytes.
                file.SaveAs(copy, true, true, null);
                Assert.Equal(copy, file.FilePath);
                Assert.False(file.Modified);
                Assert.False(file.IsNewFile);
                file.Insert(0, new byte[] { (byte)'Y' });
                file.Save(null);
            }
            // Expected copy: Y, initial bytes 0 to 99, X, initial bytes 100 up to 1 MiB, then
            // initial bytes from 2 MiB to the end, 1 + 100 + 1 + 1,048,476 + 1,048,576 = 2,097,154
            // bytes.
            byte[] expected = new[] { (byte)'Y' }.Concat(content.Take(100)).Concat(new[] { (byte)'X' })
                .Concat(content.Skip(100).Take((1 << 20) - 100)).Concat(content.Skip(2 << 20)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(copy));
            Assert.Equal(content, File.ReadAllBytes(path));
        }

        [Fact]
        public void NewAndTemporaryFilesAreNotOnDiskUntilSaved()
        {
            string path = Path.Combine(_dir, "new.txt");
            // NewFile mode starts empty with nothing on disk; the first Save creates the file, and
            // after that IsNewFile is false.
            using (var file = new TextFile(path, null, RawDataFile.OpenMode.NewFile))
            {
                Assert.True(file.IsNewFile);
                Assert.False(file.IsTemporaryFile);
                Assert.Equal(0, file.Size);
                file.Insert(0, Encoding.UTF8.GetBytes("x"));
                file.Save(null);
                Assert.False(file.IsNewFile);
            }
            Assert.Equal("x", File.ReadAllText(path));
            // Opening a path with no file as ExistingFile throws FileNotFoundException instead of
            // starting empty.
            Assert.Throws<FileNotFoundException>(() => new TextFile(Path.Combine(_dir, "none"), null, RawDataFile.OpenMode.ExistingFile));
            // TemporaryFile mode on a path whose file exists still reports the file as both
            // temporary and new.
            using (var file = new TextFile(path, null, RawDataFile.OpenMode.TemporaryFile))
            {
                Assert.True(file.IsTemporaryFile && file.IsNewFile);
            }
        }

        /// <summary>
        /// FF FE is the little-endian UTF-16 byte order mark, so the preamble is two bytes; the
        /// second case has no mark but a valid two-byte UTF-8 sequence after a, so UTF-8 is guessed
        /// with no preamble.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xFF, 0xFE, (byte)'a', 0 }, "utf-16", 2)]
        [InlineData(new byte[] { (byte)'a', 0xC3, 0xA4 }, "utf-8", 0)]
        public void EncodingIsGuessedFromByteOrderMarkThenUtf8(byte[] content, string webName, int preamble)
        {
            using (var file = new TextFile(MakeFile("e.txt", content), null, RawDataFile.OpenMode.ExistingFile))
            {
                // The last argument makes the web name comparison ignore case.
                Assert.Equal(webName, file.Encoding.WebName, true);
                Assert.Equal(preamble, file.PreambleLength);
            }
        }

        [Fact]
        public void LineSearchFindsBoundsOfAllLineBreaks()
        {
            // lines: "ab\n" [0,3), "cd\r\n" [3,7), "e\r" [7,9), "f" [9,10)
            using (var file = new TextFile(MakeFile("s.txt", Encoding.ASCII.GetBytes("ab\ncd\r\ne\rf")), Encoding.ASCII, RawDataFile.OpenMode.ExistingFile))
            {
                var buffer = new FileBuffer();
                // With true, a position that already is a line start is returned as it is (3);
                // with false, the search moves on to the previous start (0).
                Assert.Equal(3, file.SearchLineStartPosition(buffer, 3, 100, true));
                Assert.Equal(0, file.SearchLineStartPosition(buffer, 3, 100, false));
                // Position 6 sits inside the CRLF pair, which counts as one break, so it belongs
                // to the line that starts at 3.
                Assert.Equal(3, file.SearchLineStartPosition(buffer, 6, 100, true));   // between \r and \n
                // There is no line before position 0, so the overload without a buffer returns 0
                // even with false.
                Assert.Equal(0, file.SearchLineStartPosition(0, 100, false));
                // Line ends mirror this: from 6 the end is 7, after the CRLF; with true, 3 is
                // already the end of the first line, while with false it moves on to 7; from 9
                // with false the end is the file end, 10.
                Assert.Equal(7, file.SearchLineEndPosition(buffer, 6, 100, true));
                Assert.Equal(7, file.SearchLineEndPosition(buffer, 3, 100, false));
                Assert.Equal(3, file.SearchLineEndPosition(buffer, 3, 100, true));
                Assert.Equal(10, file.SearchLineEndPosition(buffer, 9, 100, false));
                // When no break lies within maxDistance, the search stops that far away: 6 - 1 = 5
                // and 7 + 1 = 8.
                Assert.Equal(5, file.SearchLineStartPosition(buffer, 6, 1, true));     // bounded by maxDistance
                Assert.Equal(8, file.SearchLineEndPosition(buffer, 7, 1, false));
            }
        }

        [Fact]
        public void Utf16LineSearchAndScannerWorkOnCodeUnits()
        {
            // Byte layout: 0-1 byte order mark, 2-3 U+0A0D stored little-endian as 0D 0A, 4-7
            // CRLF, 8-9 x, 10-11 CR, 12-13 y; the bytes at 2 look like CRLF to a byte-wise search.
            byte[] content = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("\u0a0d\r\nx\ry")).ToArray();
            using (var file = new TextFile(MakeFile("u.txt", content), null, RawDataFile.OpenMode.ExistingFile))
            {
                Assert.Equal(2, file.CharBlockLength);
                // Searching works on code units: 9 falls inside x, whose line starts at 8 after
                // the CRLF; from 5, inside the CR, the line start is 2, right after the mark, so
                // the 0D 0A bytes are not taken as a break.
                Assert.Equal(8, file.SearchLineStartPosition(9, 100, true));
                Assert.Equal(2, file.SearchLineStartPosition(5, 100, false));
                // A position inside a code unit moves down to the unit's start, so 3 becomes 2.
                Assert.Equal(2, file.AdjustFilePosition(3));
                var scanner = file.GetLineBreakScanner();
                // Scanning from byte 2 skips the mark; end minus MatchOffset gives the break's
                // byte position, 4 for the four-byte CRLF and then 10 for the two-byte lone CR on
                // the next Scan from end.
                int end = scanner.Scan(content, 2, content.Length - 2);
                Assert.True(scanner.HasMatch);
                Assert.Equal(4, end - scanner.MatchOffset);
                Assert.Equal(4, scanner.MatchLength);
                end = scanner.Scan(content, end, content.Length - end);
                Assert.True(scanner.HasMatch);
                Assert.Equal(10, end - scanner.MatchOffset);
                Assert.Equal(2, scanner.MatchLength);
            }
        }

        [Fact]
        public void UndoAndRedoWorkAcrossASave()
        {
            string path = MakeFile("u.txt", Encoding.ASCII.GetBytes("abc"));
            using (var file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile))
            {
                Assert.True(file.AttachLogFile(true, true));
                file.Insert(3, Encoding.ASCII.GetBytes("d"));
                file.Save(null);
                file.Remove(0, 1);
                // The save point is kept in the log: undoing the remove returns to the saved abcd,
                // so Modified is false; one more undo, to abc, sets it again and leaves nothing to
                // undo.
                Assert.True(file.Undo());
                Assert.False(file.Modified);
                Assert.True(file.Undo());
                Assert.Equal("abc", Text(file));
                Assert.True(file.Modified);
                Assert.False(file.CanUndo);
                // Redo walks the same steps forward, passing the save point (abcd, unmodified)
                // before reaching bcd.
                Assert.True(file.Redo());
                Assert.False(file.Modified);
                Assert.True(file.Redo());
                Assert.Equal("bcd", Text(file));
                file.Close(true);
            }
        }

        [Fact]
        public void NewEditAfterUndoDropsTheRedoTail()
        {
            using (var file = new TextFile(MakeFile("r.txt", Encoding.ASCII.GetBytes("abc")), null, RawDataFile.OpenMode.ExistingFile))
            {
                file.AttachLogFile(true, true);
                file.Insert(0, Encoding.ASCII.GetBytes("1"));
                file.Insert(0, Encoding.ASCII.GetBytes("2"));
                file.Undo();
                file.Undo();
                // After both undos the text is abc; inserting x at 3 drops the redo steps for 1
                // and 2, so the log holds a single step.
                file.Insert(3, Encoding.ASCII.GetBytes("x"));
                Assert.False(file.CanRedo);
                Assert.True(file.Undo());
                Assert.False(file.CanUndo);
                Assert.True(file.Redo());
                Assert.Equal("abcx", Text(file));
                file.Close(true);
            }
        }

        [Fact]
        public void EditMadeBeforeTheLogIsAttachedStaysUnsavedAfterUndo()
        {
            using (var file = new TextFile(MakeFile("m.txt", Encoding.ASCII.GetBytes("abc")), null, RawDataFile.OpenMode.ExistingFile))
            {
                file.Insert(0, Encoding.ASCII.GetBytes("A"));
                file.AttachLogFile(true, true);
                file.Insert(0, Encoding.ASCII.GetBytes("B"));
                // Undo only goes back to the state when the log was attached, Aabc, which still
                // differs from the disk, so the file stays modified.
                Assert.True(file.Undo());
                Assert.True(file.Modified);
                file.Close(true);
            }
        }

        [Fact]
        public void KeptLogIsFoundAgainAndReplayedAfterARestart()
        {
            string path = MakeFile("k.txt", Encoding.ASCII.GetBytes("abc"));
            var file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            file.AttachLogFile(true, false);
            file.Insert(3, Encoding.ASCII.GetBytes("de"));
            // The text is now bcde, and IsLogFileUseful is true once the log holds these edits.
            file.Remove(0, 1);
            Assert.True(file.IsLogFileUseful);
            // Closing with false leaves the disk at abc while the log keeps the edits for the next
            // open.
            file.Close(false);
            file.Dispose();

            file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            // The kept log is found again: the opened text equals the disk, so Modified is false,
            // and the logged edits wait as redo steps.
            Assert.True(file.AttachLogFile(true, false));
            Assert.True(file.CanRedo);
            Assert.False(file.Modified);
            // Replaying every redo step rebuilds bcde, which differs from the disk, so the file
            // becomes modified.
            while (file.Redo())
            {
            }
            Assert.Equal("bcde", Text(file));
            Assert.True(file.Modified);
            file.Close(true);     // discard: the unsaved edits leave the log
            file.Dispose();

            file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            file.AttachLogFile(true, false);
            // A third open finds no redo steps.
            Assert.False(file.CanRedo);
            file.Close(true);
            file.Dispose();
        }

        [Fact]
        public void LogOfAFileChangedOutsideIsNotReplayed()
        {
            string path = MakeFile("o.txt", Encoding.ASCII.GetBytes("abc"));
            var file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            file.AttachLogFile(true, false);
            file.Insert(0, Encoding.ASCII.GetBytes("x"));
            file.Close(false);
            // After the log was kept, the file gets other content from outside, and the next open
            // offers none of the logged edits for redo.
            File.WriteAllText(path, "other content");
            file = new TextFile(path, null, RawDataFile.OpenMode.ExistingFile);
            file.AttachLogFile(true, false);
            Assert.False(file.CanRedo);
            file.DetachLogFile(true);
            file.Close(true);
        }

        #region Jobs through the editor window

        /// <summary>
        /// Looks up a non-public FormEditor method, instance or static, by name and by the runtime
        /// types of the arguments, so no argument may be null; if no overload matches, method is
        /// null and the Invoke call throws.
        /// </summary>
        private static object Invoke(FormEditor form, string name, params object[] args)
        {
            MethodInfo method = typeof(FormEditor).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic,
                null, args.Select(a => a.GetType()).ToArray(), null);
            return method.Invoke(form, args);
        }

        /// <summary>
        /// Starts the editor on the one path and hands the job the form and its active view; the
        /// finally block runs even when an assert in the job fails, so the window is closed and
        /// disposed.
        /// </summary>
        private void WithEditor(string path, Action<FormEditor, TextFileView> job)
        {
            FormEditor form = Program.Start(new[] { path });
            try
            {
                job(form, form.ActiveView);
            }
            finally
            {
                // nothing left to confirm on close
                form.ActiveView.TextFile.ForgetModification();
                form.ActiveView.TextFile.DetachLogFile(true);
                form.Close();
                form.Dispose();
            }
        }

        [Fact]
        public void FileOpenedFromTheCommandLineIsSavedWithItsEdits()
        {
            string path = MakeFile("job.txt", Encoding.ASCII.GetBytes("abc"));
            WithEditor(path, (form, view) =>
            {
                TextFile file = view.TextFile;
                Assert.Equal(path, file.FilePath);
                // Edits made straight on the file, outside the view, take the file object's lock,
                // and the undo test through the view does the same.
                lock (file)
                {
                    file.Insert(3, Encoding.ASCII.GetBytes("d"));
                }
                // The boxed bool picks the overload with a bool parameter; the test expects true,
                // no pending modification, abcd on disk, focus back in the view and File saved. in
                // the message bar.
                Assert.True((bool)Invoke(form, "SaveTextFile", false));
                Assert.False(file.Modified);
                Assert.Equal("abcd", File.ReadAllText(path));
                Assert.True(view.Focused);
                Assert.Equal("File saved.", ((ToolStripItem)typeof(FormEditor).GetField("_messageBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text);
            });
        }

        [Fact]
        public void RecentFileThatIsMissingIsDroppedFromTheList()
        {
            string path = MakeFile("mru.txt", Encoding.ASCII.GetBytes("x"));
            string missing = Path.Combine(_dir, "missing.txt");
            WithEditor(path, (form, view) =>
            {
                // The list is a static field, read with a null target, so every FormEditor in the
                // process shares it.
                var mruFiles = (Common.MRUStringStore)typeof(FormEditor).GetField("_mruFiles", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                mruFiles.Add(missing);
                // Choosing a recent entry whose file does not exist removes it from the list;
                // choosing one whose file exists keeps it there.
                Invoke(form, "OnEvent_FileMRU", new ToolStripMenuItem { Tag = missing }, EventArgs.Empty);
                Assert.DoesNotContain(missing, mruFiles);
                Invoke(form, "OnEvent_FileMRU", new ToolStripMenuItem { Tag = path }, EventArgs.Empty);
                Assert.Contains(path, mruFiles);

                // A subkey with a unique name under HKEY_CURRENT_USER keeps this saved list apart
                // from other keys, and the test deletes it after the check.
                string keyPath = AppContext.GetRegistryKey("RecentFilesTest." + Guid.NewGuid().ToString("N"));
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    mruFiles.Save(key);                                  // the dropped path has no value there
                    var saved = new Common.MRUStringStore(16);
                    saved.Reload(key);
                    // After Save and Reload, the path that was opened last is the first entry.
                    Assert.Equal(path, saved[0]);
                }
                Registry.CurrentUser.DeleteSubKeyTree(keyPath);
            });
        }

        [Fact]
        public void EncodingMenuRereadsTheFileAndAutodetectGuessesItBack()
        {
            string path = MakeFile("enc.txt", Encoding.UTF8.GetBytes("a\u00e4"));
            WithEditor(path, (form, view) =>
            {
                var menu = (ToolStripMenuItem)typeof(FormEditor).GetField("_miFileEncoding", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // The encoding menu items carry the encoding's web name as Tag; clicking the
                // ISO-8859-1 item rereads the file in that encoding and checks the item.
                ToolStripItem latin1 = menu.DropDownItems.Cast<ToolStripItem>().First(item => "iso-8859-1".Equals(item.Tag));
                latin1.PerformClick();
                Assert.Equal("iso-8859-1", view.TextFile.Encoding.WebName);
                Assert.True(((ToolStripMenuItem)latin1).Checked);
                // Autodetection is invoked with the form as sender and guesses UTF-8 again from
                // the same bytes.
                Invoke(form, "OnEvent_FileEncodingAutodetection", form, EventArgs.Empty);
                Assert.Equal("utf-8", view.TextFile.Encoding.WebName);
            });
        }

        [Fact]
        public void ViewUndoesAndRedoesEditsOfTheFile()
        {
            string path = MakeFile("undo.txt", Encoding.ASCII.GetBytes("abc"));
            WithEditor(path, (form, view) =>
            {
                TextFile file = view.TextFile;
                // Opening through the editor attaches the undo log without any call from the test.
                Assert.True(file.IsLogFileAttached);
                lock (file)
                {
                    file.Insert(0, Encoding.ASCII.GetBytes("12"));
                    // Removes c at 4 from 12abc, leaving 12ab; the two undos below reverse the
                    // remove and then the insert.
                    file.Remove(4, 1);
                }
                Assert.True(view.Undo());
                Assert.True(view.Undo());
                Assert.Equal("abc", Text(file));
                Assert.False(view.CanUndo());
                // Redo brings back only the insert, 12abc; undoing it again returns to the disk
                // content, so Modified is false.
                Assert.True(view.Redo());
                Assert.Equal("12abc", Text(file));
                Assert.True(view.Undo());
                Assert.False(file.Modified);
            });
        }

        #endregion
    }
}
