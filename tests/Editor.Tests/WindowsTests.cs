/*
 * Exercises the editor's window management and its WinForms parts: moving views between FormEditor
 * windows, the seek popup, closing, stored workspaces, TabBar selection events, the lookup pattern
 * matcher, SplitButton's followed item and the input dialog. Each instance gets its own temp
 * folder, made in the constructor and deleted with its contents in Dispose. The window tests end
 * by closing every editor window so later tests start without leftovers. Private editor commands
 * and fields are reached by reflection, and the input dialog runs on its own STA thread with a
 * timer that fills it in and submits it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using RALRAREX.WinForms;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class WindowsTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid in the folder name keeps each instance's files apart from those of other
        /// tests and runs.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "WindowsTests." + Guid.NewGuid().ToString("N"));

        public WindowsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        #region Jobs through the editor windows

        private string[] MakeFiles(params string[] names)
        {
            // Every file gets the same two lines, so the tests tell the files apart by path only.
            return names.Select(name =>
            {
                string path = Path.Combine(_dir, name);
                File.WriteAllText(path, "first line\nsecond line\n");
                return path;
            }).ToArray();
        }

        private static List<TextFileView> OpenViews()
        {
            var views = new List<TextFileView>();
            // EnumOpenViews returns an IEnumerator rather than a sequence, so it is drained into a
            // list by hand.
            IEnumerator<TextFileView> e = FormEditor.EnumOpenViews();
            while (e.MoveNext())
            {
                views.Add(e.Current);
            }
            return views;
        }

        private static void CloseAll()
        {
            // ToList copies the windows first, because closing forms changes Application.OpenForms
            // while it is being walked.
            foreach (Form form in Application.OpenForms.OfType<FormEditor>().ToList())
            {
                form.Close();
                form.Dispose();
            }
        }

        [Fact]
        public void ViewsAreUngroupedGroupedActivatedAndClosedAcrossWindows()
        {
            string[] paths = MakeFiles("a.txt", "b.txt");
            FormEditor form = Program.Start(paths);
            try
            {
                TextFileView a = OpenViews().Single(v => v.TextFile.FilePath == paths[0]);
                TextFileView b = OpenViews().Single(v => v.TextFile.FilePath == paths[1]);
                // b, the second path, opens in the window that Start returned.
                Assert.Same(form, b.FindForm());

                // UngroupView moves b into a window of its own and returns that window; the start
                // window falls back to a.
                FormEditor other = FormEditor.UngroupView(b);
                Assert.NotSame(form, other);
                Assert.Same(other, b.FindForm());
                Assert.Same(b, other.ActiveView);
                Assert.Same(a, form.ActiveView);
                Assert.Same(other, FormEditor.UngroupView(b));   // the only view of its window stays
                Assert.Equal(new[] { b, a }, OpenViews());         // window by window, the last used first

                // Grouping b with a moves b back into a's window, and the window it leaves is
                // disposed.
                FormEditor.GroupViews(a, b);
                Assert.Same(form, b.FindForm());
                Assert.True(other.IsDisposed);
                FormEditor.ActivateView(b);
                Assert.Same(b, form.ActiveView);

                // Closing b leaves a as the only open view and the active one.
                Assert.True(FormEditor.CloseView(b, true));
                Assert.Equal(new[] { a }, OpenViews());
                Assert.Same(a, form.ActiveView);
            }
            finally
            {
                CloseAll();
            }
        }

        /// <summary>Opens the seek popup (Ctrl+P), types the text into it and presses the key there.</summary>
        private static LookupWindow Seek(FormEditor form, string text, Keys key)
        {
            // CommandSeekWindow and _lookupWindow are private statics, so reflection opens the
            // popup and fetches it; the popup's Form is found from its handle.
            typeof(FormEditor).GetMethod("CommandSeekWindow", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { form, null });
            var seek = (LookupWindow)typeof(FormEditor).GetField("_lookupWindow", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Form popup = (Form)Control.FromHandle(seek.Handle);
            // The text is set before the key arrives, so Enter or Escape acts on the typed
            // pattern.
            popup.Controls.OfType<TextBox>().Single().Text = text;
            // OnKeyDown is protected on Control, so reflection calls it to deliver the key without
            // a real keyboard.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(popup, new object[] { new KeyEventArgs(key) });
            return seek;
        }

        [Fact]
        public void SeekActivatesTheViewWhosePathHoldsTheTypedCharacters()
        {
            string[] paths = MakeFiles("alpha.txt", "beta.txt", "gamma.txt");
            FormEditor form = Program.Start(paths);
            try
            {
                // alpha is made active first, so a switch to beta shows that the seek worked.
                FormEditor.ActivateView(OpenViews().Single(v => v.TextFile.FilePath == paths[0]));
                LookupWindow seek = Seek(form, "beta", Keys.Enter);

                Assert.Equal(paths[1], form.ActiveView.TextFile.FilePath);
                Assert.True(form.ActiveView.Focused);
                // A destroyed handle shows that the popup closed after Enter.
                Assert.False(seek.IsHandleCreated);
            }
            finally
            {
                CloseAll();
            }
        }

        [Fact]
        public void EscapeInTheSeekPopupGivesTheFocusBackToTheView()
        {
            string[] paths = MakeFiles("alpha.txt", "beta.txt");
            FormEditor form = Program.Start(paths);
            try
            {
                // alpha.txt is previewed while typed, and Escape goes back to beta.txt
                LookupWindow seek = Seek(form, "alpha", Keys.Escape);
                // Escape destroys the popup's handle as well.
                Assert.False(seek.IsHandleCreated);
                Assert.Equal(paths[1], form.ActiveView.TextFile.FilePath);
                Assert.True(form.ActiveView.Focused);
            }
            finally
            {
                CloseAll();
            }
        }

        [Fact]
        public void ClosingTheLastViewOfAWindowFocusesItsNewUntitledView()
        {
            FormEditor form = Program.Start(MakeFiles("alpha.txt"));
            try
            {
                // The view gets focus first, so the test can check that focus moves to the
                // replacement view.
                form.ActiveView.Focus();
                // CommandCloseWindow is a private static command, called with the form and a null
                // second argument, the same way as the seek command; the window must end up with a
                // new temporary view in focus.
                typeof(FormEditor).GetMethod("CommandCloseWindow", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { form, null });
                Assert.True(form.ActiveView.TextFile.IsTemporaryFile);
                Assert.True(form.ActiveView.Focused);
            }
            finally
            {
                CloseAll();
            }
        }

        [Fact]
        public void WorkspaceIsStoredReopenedAndDeleted()
        {
            string[] paths = MakeFiles("c.txt", "d.txt");
            // A Guid in the workspace name keeps it from clashing with any workspace the user has
            // stored.
            string name = "WindowsTests." + Guid.NewGuid().ToString("N");
            FormEditor form = Program.Start(paths);
            try
            {
                List<TextFileView> views = OpenViews();
                string[] stored = views.Select(v => v.TextFile.FilePath).ToArray();
                // Only the second view's tab width changes, so the restore can be seen to keep
                // settings per view; the first is expected back at 8.
                views[1].TabWidth = 4;
                FormEditor.StoreWorkspace(name, views.ToArray());
                Assert.Contains(name, FormEditor.EnumStoredWorkspaces());
                // Every view is closed before the restore, so the restored views cannot be the old
                // ones.
                foreach (TextFileView view in views)
                {
                    Assert.True(FormEditor.CloseView(view, true));
                }

                // The restore must give the paths in stored order, tab widths 8 and 4, and a
                // single window other than the start window.
                TextFileView[] restored = FormEditor.RestoreWorkspace(name);
                Assert.Equal(stored, restored.Select(v => v.TextFile.FilePath));
                Assert.Equal(new ushort[] { 8, 4 }, restored.Select(v => v.TabWidth));
                Assert.NotSame(form, restored[0].FindForm());
                Assert.Same(restored[0].FindForm(), restored[1].FindForm());
            }
            finally
            {
                // Deleting in finally removes the stored workspace even when an assert failed;
                // DeleteWorkspace must return true, and the name must drop out of the list.
                Assert.True(FormEditor.DeleteWorkspace(name));
                Assert.DoesNotContain(name, FormEditor.EnumStoredWorkspaces());
                CloseAll();
            }
        }

        #endregion

        #region Tab bar

        private static TabBar NewTabBar(List<string> log, params string[] tags)
        {
            TabBar bar = new TabBar { Size = new Size(600, 24) };
            for (int i = 0; i < tags.Length; i++)
            {
                // The tabs are inserted before the handlers are attached, so building the bar logs
                // nothing.
                bar.Insert(i, tags[i] + ".txt", tags[i], null);
            }
            bar.OnSelectionChanging += (s, e) => log.Add("changing " + e.TabObject);
            // A null tab object, as when the last tab is gone, logs "none"; the changing handler
            // concatenates null as an empty string.
            bar.OnSelectionChanged += (s, e) => log.Add("changed " + (e.TabObject ?? "none"));
            return bar;
        }

        [Fact]
        public void PickingATabRaisesChangingThenChangedUnlessCancelledWhileSettingItByCodeRaisesOnlyChanged()
        {
            var log = new List<string>();
            using (TabBar bar = NewTabBar(log, "A", "B"))
            {
                // Setting SelectedIndex in code logs only "changed B", while SelectTab logs
                // changing and then changed.
                bar.SelectedIndex = 1;
                bar.SelectTab(0);
                Assert.Equal(new[] { "changed B", "changing A", "changed A" }, log);

                // This handler runs after the logging one and cancels, so SelectTab(1) leaves tab
                // 0 selected.
                bar.OnSelectionChanging += (s, e) => e.Cancel = true;
                bar.SelectTab(1);
                Assert.Equal(0, bar.SelectedIndex);
            }
        }

        [Fact]
        public void RemovingTheSelectedTabSelectsTheTabTakingItsPlace()
        {
            var log = new List<string>();
            using (TabBar bar = NewTabBar(log, "A", "B", "C"))
            {
                bar.SelectedIndex = 1;
                log.Clear();
                // Removing B at index 1 shifts C into its place, and C becomes selected. Removing
                // C then selects A at 0, and removing A leaves nothing, so the index is -1.
                bar.Remove(1);
                Assert.Equal("C", bar.Items[bar.SelectedIndex].Tag);
                bar.Remove(1);
                Assert.Equal("A", bar.Items[bar.SelectedIndex].Tag);
                bar.Remove(0);
                Assert.Equal(-1, bar.SelectedIndex);
                Assert.Equal(new[] { "changing C", "changed C", "changing A", "changed A", "changing ", "changed none" }, log);
            }
        }

        [Fact]
        public void InsertingRemovingAndShiftingOtherTabsKeepsTheSelectedTab()
        {
            var log = new List<string>();
            using (TabBar bar = NewTabBar(log, "A", "B"))
            {
                bar.SelectedIndex = 1;
                log.Clear();
                // Inserting X in front moves B from 1 to 2, and removing X moves it back; B stays
                // selected throughout.
                bar.Insert(0, "X.txt", "X", null);
                Assert.Equal(2, bar.SelectedIndex);
                bar.Remove(0);
                Assert.Equal(1, bar.SelectedIndex);
                // Shifting B left swaps it with A, putting B at 0 and A at 1.
                bar.ShiftSelectedTabLeft();
                Assert.Equal(0, bar.SelectedIndex);
                Assert.Equal(1, bar.Items.IndexOfTag("A"));
                // At index 0 a further shift left changes nothing, and SelectTab(-1) leaves the
                // selection at 0; none of these steps is logged.
                bar.ShiftSelectedTabLeft();
                bar.SelectTab(-1);
                Assert.Equal(0, bar.SelectedIndex);
                Assert.Equal("B", bar.Items[0].Tag);
                Assert.Empty(log);
            }
        }

        #endregion

        #region Lookup window

        [Fact]
        public void PatternsMatchInOrderIgnoringCaseFromEitherEnd()
        {
            // In this path, t stands at 1, 13 and 15, and a at 5, 7 and 11.
            const string path = "/tmp/a/alpha.txt";
            // The results read as start and length pairs: forwards, "TA" matches t at 1 and then
            // the first a after it, at 5, with case ignored.
            Assert.Equal(new[] { 1, 1, 5, 1 }, LookupWindow.MatchToPatternForwards(path, "TA"));
            // Backwards, the last a, at 11, is matched first, and then the last t before it, at 1.
            Assert.Equal(new[] { 1, 1, 11, 1 }, LookupWindow.MatchToPatternBackwards(path, "ta"));
            // "alp" appears as one run at 7, so a single pair covers all three letters.
            Assert.Equal(new[] { 7, 3 }, LookupWindow.MatchToPatternBackwards(path, "alp"));
            // No x stands before the last a, so the result is null.
            Assert.Null(LookupWindow.MatchToPatternBackwards(path, "xa"));
            // After the a at 5 the next t is at 13, and no / follows it.
            Assert.False(LookupWindow.IsPatternMatch(path, "at/"));
        }

        #endregion

        #region Split button

        [Fact]
        public void SplitButtonRunsTheCheckedThenTheClickedOrPreviewedItem()
        {
            using (SplitButton button = new SplitButton())
            using (ContextMenuStrip menu = new ContextMenuStrip())
            {
                var ran = new List<string>();
                // With FollowDropDownClickedItem set, a clicked menu item becomes the item the
                // button follows.
                button.DropDownMenu = menu;
                button.FollowDropDownClickedItem = true;
                var first = new ToolStripMenuItem("first");
                var second = new ToolStripMenuItem("second") { Checked = true };
                var third = new ToolStripMenuItem("third");
                menu.Items.AddRange(new ToolStripItem[] { first, second, third });
                foreach (ToolStripMenuItem item in menu.Items)
                {
                    item.Click += (s, e) => ran.Add(((ToolStripMenuItem)s).Text);
                }
                // The button's own click runs whichever item it follows at that moment.
                button.Click += (s, e) => button.FollowDropDownItem?.PerformClick();

                // The checked item, second, is followed first. Clicking first runs it and makes it
                // the followed item, so the next button click runs first again.
                button.PerformClick();
                first.PerformClick();
                button.PerformClick();
                // a modifier preview that is still pending when the key comes
                button.DeferFollowDropDownItem(third, 500);
                button.PerformClick();

                Assert.Equal(new[] { "second", "first", "first", "third" }, ran);
                // Following another item clears the check on second.
                Assert.False(second.Checked);
            }
        }

        [Fact]
        public void SplitButtonFollowsAClickedItemBeforeItsOwnClickHandlersRun()
        {
            using (SplitButton button = new SplitButton())
            using (ContextMenuStrip menu = new ContextMenuStrip())
            {
                var first = new ToolStripMenuItem("first");
                var second = new ToolStripMenuItem("second");
                menu.Items.AddRange(new ToolStripItem[] { first, second });
                string seen = null;
                // The item's handler is subscribed before the menu is given to the button, yet it
                // must see second as the followed item already.
                second.Click += (s, e) => seen = button.FollowDropDownItem.Text;
                button.DropDownMenu = menu;
                button.FollowDropDownClickedItem = true;
                // first is followed before the click, so the switch to second can be seen.
                button.FollowDropDownItem = first;

                second.PerformClick();

                Assert.Equal("second", seen);
            }
        }

        #endregion

        #region Input dialog

        [Fact]
        public void InputDialogRefusesInputNotMatchingThePattern()
        {
            bool refused = false;
            string result = null;
            // On a thread of its own, since closing the last editor window in an earlier test ends the
            // message loops of the test thread.
            Thread thread = new Thread(() =>
            {
                // The timer finds the dialog once QueryUserInput shows it, and then stops itself.
                using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    timer.Tick += (s, e) =>
                    {
                        Form dialog = Application.OpenForms.OfType<FormInputDialog>().FirstOrDefault();
                        if (dialog == null)
                        {
                            return;
                        }
                        timer.Stop();
                        TextBox input = dialog.Controls.OfType<TextBox>().Single();
                        // "abc" has no digit, so the pattern \d+ refuses it; after the click the
                        // dialog must still be visible, with its accept button disabled.
                        input.Text = "abc";
                        ((Button)dialog.AcceptButton).PerformClick();
                        refused = dialog.Visible && !((Button)dialog.AcceptButton).Enabled;
                        // "12" matches the pattern, so the second click closes the dialog and
                        // returns that text.
                        input.Text = "12";
                        ((Button)dialog.AcceptButton).PerformClick();
                    };
                    timer.Start();
                    // QueryUserInput blocks in the dialog on this thread until the timer's clicks
                    // close it.
                    result = FormInputDialog.QueryUserInput(null, SystemIcons.Question, "Tabulation", "Enter tabulation width",
                        null, HorizontalAlignment.Right, new Regex(@"\d+"), "8", null);
                }
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Both values are read only after Join, once the thread has finished writing them.
            Assert.True(refused);
            Assert.Equal("12", result);
        }

        #endregion
    }
}
