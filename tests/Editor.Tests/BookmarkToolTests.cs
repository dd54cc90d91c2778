/*
 * Tests for the bookmark store and for editor jobs run through the main window. The store tests
 * build a BookmarkCollection over a CSV file in a temporary folder and follow bookmark positions
 * through edits, saves, closes and reloads. The editor tests start the program on a temporary file
 * and replace the static _bookmarks field with a store of their own. They call private FormEditor
 * methods by reflection and pump the message loop until the view settles. Afterwards they save and
 * close every editor form and put the old store back. Each test instance creates its own folder in
 * the constructor and deletes it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class BookmarkToolTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format gives a folder name that no other test instance uses, so files left
        /// by one test cannot be seen by another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "BookmarkToolTests." + Guid.NewGuid().ToString("N"));

        public BookmarkToolTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes what the tests and their tools created, such as
            // the CSV stores and the file made by the touch tool.
            Directory.Delete(_dir, true);
        }

        private string MakeFile(string name, string content)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Position and OriginalPosition start out equal, so the tests can check that edits move
        /// only Position. Bookmarks made without a shortcut get '\0'.
        /// </summary>
        private static Bookmark NewBookmark(string filePath, long position, char shortcut = '\0')
        {
            return new Bookmark { FilePath = filePath, Position = position, OriginalPosition = position, Shortcut = shortcut };
        }

        #region Bookmark store rules

        [Fact]
        public void EditsMoveBookmarksAtAndAfterThemAndRemovalsPullInTheOnesInside()
        {
            var store = new BookmarkCollection(Path.Combine(_dir, "b.csv"));
            Bookmark at5 = NewBookmark("/a.txt", 5), at10 = NewBookmark("/a.txt", 10), other = NewBookmark("/b.txt", 10);
            store.Put(at5, true);
            store.Put(at10, true);
            store.Put(other, true);

            // AdjustFilePosition takes the file, the edit position, the removed length and the
            // inserted length. Inserting 3 at 5 moves the bookmarks at 5 and 10 to 8 and 13, and
            // leaves the one in /b.txt alone.
            Assert.True(store.AdjustFilePosition("/a.txt", 5, 0, 3));      // insert at a bookmark
            Assert.Equal(new long[] { 8, 13, 10 }, new[] { at5.Position, at10.Position, other.Position });
            Assert.True(store.AdjustFilePosition("/a.txt", 2, 0, 1));      // insert before
            // An edit after every bookmark of the file moves none of them, and the call reports
            // false.
            Assert.False(store.AdjustFilePosition("/a.txt", 20, 0, 4));    // insert after
            Assert.Equal(new long[] { 9, 14 }, new[] { at5.Position, at10.Position });
            // Removing 4 bytes at 8 covers the first bookmark, now at 9, so it is pulled back to
            // 8. The second one moves from 14 to 10.
            Assert.True(store.AdjustFilePosition("/a.txt", 8, 4, 0));      // remove around the first
            Assert.Equal(new long[] { 8, 10 }, new[] { at5.Position, at10.Position });
            // Removing 2 bytes at 8 leaves the bookmark at 8 in place and pulls the one at 10 back
            // to 8. OriginalPosition stays 5 through all of this.
            Assert.True(store.AdjustFilePosition("/a.txt", 8, 2, 0));      // remove at the first, before the second
            Assert.Equal(new long[] { 8, 8, 5 }, new[] { at5.Position, at10.Position, at5.OriginalPosition });
        }

        [Fact]
        public void SaveMovesTheOriginalPositionAndCloseWithoutSaveGoesBackToIt()
        {
            var store = new BookmarkCollection(Path.Combine(_dir, "b.csv"));
            Bookmark bookmark = NewBookmark("/a.txt", 4);
            store.Put(bookmark, true);

            store.AdjustFilePosition("/a.txt", 0, 0, 3);
            // Closing without saving puts the bookmark back at its OriginalPosition, so 7 goes
            // back to 4.
            store.ResetFilePosition("/a.txt");
            Assert.Equal(4, bookmark.Position);

            store.AdjustFilePosition("/a.txt", 0, 0, 3);
            // Saving makes the adjusted position, 4 + 3 = 7, the new original. The two-path
            // overload also moves the bookmark to the renamed file.
            Assert.True(store.FixFilePosition("/a.txt"));
            Assert.Equal(7, bookmark.OriginalPosition);
            Assert.True(store.FixFilePosition("/a.txt", "/c.txt"));
            Assert.Equal("/c.txt", bookmark.FilePath);
            // A further fix on the renamed file, with no edit since, reports false.
            Assert.False(store.FixFilePosition("/c.txt"));
        }

        [Fact]
        public void AShortcutMovesToTheNewBookmarkAndAnUnnamedOneToggles()
        {
            var store = new BookmarkCollection(Path.Combine(_dir, "b.csv"));
            Bookmark first = NewBookmark("/a.txt", 1, 'a'), second = NewBookmark("/b.txt", 2, 'a');
            // With false, putting a bookmark whose shortcut is already taken returns the bookmark
            // it displaces. The first put finds nothing to displace and returns null.
            Assert.Null(store.Put(first, false));
            Assert.Same(first, store.Put(second, false));
            Assert.Same(second, store.GetByShortcut('a'));

            store.Put(NewBookmark("/b.txt", 2), true);
            Assert.Equal(2, store.List().Count);
            // With true, putting an equal bookmark without a shortcut at the same place removes it
            // again, so only the shortcut bookmark is left.
            store.Put(NewBookmark("/b.txt", 2), true);
            Assert.Equal(new[] { second }, store.List());
        }

        [Fact]
        public void StoresReadWhatAnotherStoreSaved()
        {
            string path = Path.Combine(_dir, "b.csv");
            var store1 = new BookmarkCollection(path);
            // The ';' in the path and the quotes and ';' in the name check that the CSV fields are
            // quoted and read back whole.
            Bookmark bookmark = NewBookmark(@"C:\x;y.txt", 7, 'q');
            bookmark.Name = "say \"hi\"; then go";
            store1.Put(bookmark, false);
            Assert.True(store1.HasModification);
            store1.Save();

            var store2 = new BookmarkCollection(path);
            Bookmark read = store2.GetByShortcut('q');
            Assert.Equal(new object[] { bookmark.FilePath, 7L, 7L, bookmark.Name }, new object[] { read.FilePath, read.Position, read.OriginalPosition, read.Name });
            store2.Put(NewBookmark("/b.txt", 3), true);
            store2.Save();

            // Load reports true when another store has saved since this one last read the file. A
            // second Load right after finds nothing new and reports false.
            Assert.True(store1.Load());
            Assert.Equal(2, store1.List().Count);
            Assert.False(store1.Load());
        }

        #endregion

        #region Jobs through the editor window

        /// <summary>
        /// The overload is chosen by the runtime types of the arguments, so a null argument cannot
        /// be passed: GetType on it would throw. A null target is used for static methods.
        /// </summary>
        private static object Invoke(object target, string name, params object[] args)
        {
            MethodInfo method = typeof(FormEditor).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic,
                null, args.Select(a => a.GetType()).ToArray(), null);
            return method.Invoke(target, args);
        }

        private static void Pump(FormEditor form)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Runs at least 10 rounds of DoEvents. It then keeps going while the active view is
            // not settled, for at most 10 seconds, so background work of the view can finish
            // before the test checks results.
            for (int i = 0; i < 10 || (form.ActiveView != null && !ViewTests.IsSettled(form.ActiveView) && stopwatch.ElapsedMilliseconds < 10000); i++)
            {
                Application.DoEvents();
                Thread.Sleep(2);
            }
            Application.DoEvents();
        }

        private static string Content(TextFile file)
        {
            // Reads the whole file and decodes it as UTF-8.
            var bytes = new byte[file.Size];
            file.Read(0, bytes.Length, bytes, 0);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Runs a job in an editor started on a file, with a bookmark store of its own.
        /// </summary>
        private void WithEditor(string path, Action<FormEditor, BookmarkCollection> job)
        {
            FormEditor form = Program.Start(new[] { path });
            // The store is a static field, so the test's store is set before the job runs and the
            // old one is restored in finally, even if an assertion fails.
            FieldInfo field = typeof(FormEditor).GetField("_bookmarks", BindingFlags.Static | BindingFlags.NonPublic);
            object saved = field.GetValue(null);
            var store = new BookmarkCollection(Path.Combine(_dir, "bookmarks.csv"));
            field.SetValue(null, store);
            try
            {
                Pump(form);
                job(form, store);
            }
            finally
            {
                // ToList takes a copy of the open forms first, because closing a form changes
                // Application.OpenForms during the loop.
                foreach (FormEditor f in Application.OpenForms.OfType<FormEditor>().ToList())
                {
                    // A modified file would make closing ask what to do with it.
                    if (f.ActiveView != null && f.ActiveView.TextFile.Modified)
                    {
                        Invoke(f, "SaveTextFile", false);
                    }
                    f.Close();
                    f.Dispose();
                }
                field.SetValue(null, saved);
            }
        }

        private static long MarkerPosition(TextFileView view)
        {
            // Single also fails when there is more than one marker, so the check catches duplicate
            // markers.
            return view.LineMarkerProvider.ListMarkersForwards(0, long.MaxValue).Single().Item1;
        }

        [Fact]
        public void ABookmarkSetByKeyIsMarkedFollowsAnEditAboveItAndIsJumpedTo()
        {
            string path = MakeFile("a.txt", "line1\nline2\nline3\n");
            WithEditor(path, (form, store) =>
            {
                TextFileView view = form.ActiveView;
                // Position 12 is the start of line3: "line1\n" and "line2\n" take 6 bytes each.
                view.Post(TextFileView.CmdMoveToPosition(12, false));
                Pump(form);
                // The key X becomes the shortcut 'x' of the new bookmark.
                Invoke(null, "CommandSetBookmark", form, new KeyEventArgs(Keys.X));
                Pump(form);
                Assert.Equal(12, store.GetByShortcut('x').Position);
                Assert.Equal(12, MarkerPosition(view));

                lock (view.TextFile)
                {
                    // Inserting 3 bytes at 0 under the file's lock moves the marker from 12 to 15
                    // without a save.
                    view.TextFile.Insert(0, Encoding.ASCII.GetBytes("abc"));
                }
                Assert.Equal(15, MarkerPosition(view));

                view.Post(TextFileView.CmdMoveToPosition(0, false));
                Pump(form);
                Invoke(null, "CommandJumpToBookmark", form, new KeyEventArgs(Keys.X));
                Pump(form);
                Assert.Equal(15, view.CaretPosition.Position);

                // Saving makes 15 the bookmark's OriginalPosition.
                Assert.True((bool)Invoke(form, "SaveTextFile", false));
                Assert.Equal(15, store.GetByShortcut('x').OriginalPosition);
            });
        }

        [Fact]
        public void GoingToABookmarkOfAClosedFileOpensIt()
        {
            string path = MakeFile("a.txt", "abc\n");
            string other = MakeFile("b.txt", "line1\nline2\n");
            WithEditor(path, (form, store) =>
            {
                // Position 6 is the start of line2 in b.txt, a file the editor has not opened yet.
                Bookmark bookmark = NewBookmark(other, 6, 'b');
                store.Put(bookmark, false);
                Invoke(form, "NavigateToBookmark", bookmark);
                Pump(form);
                Assert.Equal(other, form.ActiveView.TextFile.FilePath);
                Assert.Equal(6, form.ActiveView.CaretPosition.Position);
                Assert.Equal(6, MarkerPosition(form.ActiveView));
            });
        }

        /// <summary>
        /// Closes the next dialog of type T that opens with the given result.
        /// </summary>
        private static System.Windows.Forms.Timer Answer<T>(DialogResult result) where T : Form
        {
            // The timer ticks on the UI thread's message loop, every 50 ms, so it can reach a
            // dialog that is shown while the invoking call waits. It stops after answering the
            // first dialog of type T, and the caller's using block disposes it.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (dialog != null)
                {
                    timer.Stop();
                    dialog.DialogResult = result;
                }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void AnInPlaceToolRunsOnTheSavedFileWithTheParameterDefaultAndTheFileIsShownAsLeft()
        {
            string path = MakeFile("a.txt", "aaa\n");
            WithEditor(path, (form, store) =>
            {
                lock (form.ActiveView.TextFile)
                {
                    // The unsaved "x" checks that the tool runs on the saved file: the file
                    // becomes "xaaa\n", and sed replaces its first "a".
                    form.ActiveView.TextFile.Insert(0, Encoding.ASCII.GetBytes("x"));
                }
                // The default value "s/a/b/" in ${expr:s/a/b/} is kept, because the parameter
                // dialog is answered with OK.
                var tool = new ExternalToolConfiguration("sed", "sed", "-i ${expr:s/a/b/}", null, ExternalToolMode.InPlaceFileProcessor, 's');
                using (Answer<FormConfigParameters>(DialogResult.OK))
                {
                    Invoke(form, "ExecuteTool", tool);
                }
                Pump(form);
                // Both the file on disk and the text shown in the view must hold the tool's
                // result.
                Assert.Equal("xbaa\n", File.ReadAllText(path));
                Assert.Equal("xbaa\n", Content(form.ActiveView.TextFile));
            });
        }

        [Fact]
        public void CancelInTheParameterDialogRunsNothing()
        {
            string path = MakeFile("a.txt", "abc\n");
            WithEditor(path, (form, store) =>
            {
                // If the cancelled run had gone ahead, touch would have created "made" in the
                // temporary folder.
                var tool = new ExternalToolConfiguration("touch", "touch", "${name:made}", _dir, ExternalToolMode.StartAndForget, 't');
                using (Answer<FormConfigParameters>(DialogResult.Cancel))
                {
                    Invoke(form, "ExecuteTool", tool);
                }
                using (Answer<FormConfigParameters>(DialogResult.OK))
                {
                    Invoke(form, "ExecuteTool", new ExternalToolConfiguration("touch", "touch", "${name:other}", _dir, ExternalToolMode.StartAndForget, 't'));
                }
                // StartAndForget does not wait for the process, so the test polls for up to 250 ×
                // 20 ms = 5 s. Once "other" exists, a run for "made" would most likely be done as
                // well.
                for (int i = 0; i < 250 && !File.Exists(Path.Combine(_dir, "other")); i++)
                {
                    Thread.Sleep(20);
                }
                Assert.True(File.Exists(Path.Combine(_dir, "other")));
                Assert.False(File.Exists(Path.Combine(_dir, "made")));
            });
        }

        [Fact]
        public void TheConvertPanelConvertsBackFromTheEncodingItConvertedTo()
        {
            // "ü" and "ß" are outside ASCII, so converting to UTF-16 and back to UTF-8 changes the
            // bytes twice and must end with the same text.
            string path = MakeFile("a.txt", "Grüße\n");
            WithEditor(path, (form, store) =>
            {
                Invoke(null, "CommandDialogConvertEncoding", form, new KeyEventArgs(Keys.None));
                var panel = (EmDialogConvertEncoding)typeof(FormEditor).GetField("_dialogPanel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                foreach (string target in new[] { "utf-16", "utf-8" })
                {
                    panel.TargetEncoding = target;
                    panel.Controls.OfType<RALRAREX.WinForms.SplitButton>().Single().PerformClick();
                    Pump(form);
                }
                Assert.Equal("Grüße\n", Content(form.ActiveView.TextFile));
            });
        }

        [Fact]
        public void TheReplacePanelExpandsTwoHexDigitsAndUsesAReplaceTextPickedFromItsList()
        {
            string path = MakeFile("r.txt", "one two\n");
            WithEditor(path, (form, store) =>
            {
                Invoke(null, "CommandDialogReplace", form, new KeyEventArgs(Keys.None));
                var panel = (EmDialogReplace)typeof(FormEditor).GetField("_dialogPanel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                ToolStripItem replaceAll = panel.Controls.OfType<RALRAREX.WinForms.SplitButton>().Single().DropDownMenu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Replace all after");
                panel.IsRegExp = true;
                panel.SearchPattern = "two";
                // In regex mode \x41 is expanded as two hex digits to "A", and the next "4" stays
                // a literal, so "two" becomes "A4".
                panel.ReplacePattern = @"\x414";
                replaceAll.PerformClick();
                Pump(form);
                Assert.Equal("one A4\n", Content(form.ActiveView.TextFile));

                var box = (ComboBox)typeof(EmDialogReplace).GetField("_textBoxReplacePattern", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
                box.SelectedIndex = box.Items.Add("B");               // an earlier replace text, picked by the user
                // Setting SelectedIndex from code does not raise SelectionChangeCommitted in
                // WinForms, so the user's pick is simulated by calling the protected handler.
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
                panel.SearchPattern = "A4";
                replaceAll.PerformClick();
                Pump(form);
                Assert.Equal("one B\n", Content(form.ActiveView.TextFile));
            });
        }

        [Fact]
        public void TheToolDialogAddsEditsMovesAndRemovesTools()
        {
            // The second file name is passed a path that the test never creates.
            var tools = new ExternalTools(Path.Combine(_dir, "tools.csv"), Path.Combine(_dir, "none.csv"));
            tools.Add(new ExternalToolConfiguration("first", "a", "", "", ExternalToolMode.StartAndForget, '\0'));
            using (var form = new FormConfigTools())
            {
                form.Initialize(tools);
                form.Show();
                Control Find(string name) => (Control)typeof(FormConfigTools).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

                ((Button)Find("_buttonAdd")).PerformClick();
                Find("_textTitle").Text = "second";
                Find("_textShortcut").Text = "z";
                ((ComboBox)Find("_comboMode")).SelectedItem = ExternalToolMode.StreamProcessor;
                ((Button)Find("_buttonUp")).PerformClick();
                Assert.Equal(new[] { "second", "first" }, tools.Select(t => t.Title));
                Assert.Equal(new object[] { 'z', ExternalToolMode.StreamProcessor }, new object[] { tools[0].Shortcut, tools[0].Mode });

                ((Button)Find("_buttonRemove")).PerformClick();
                Assert.Equal("first", tools.Single().Title);
                Assert.Equal("first", Find("_textTitle").Text);
            }
            tools.Save();
            // Fields are saved in the constructor's order and joined by ';'. The empty arguments
            // and folder give empty fields, and the '\0' shortcut is written as an empty last
            // field.
            Assert.Equal("first;a;;;StartAndForget;\n", File.ReadAllText(Path.Combine(_dir, "tools.csv")));
        }

        #endregion
    }
}
