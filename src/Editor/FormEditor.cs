using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using RALRAREX.WinAPI;
using RALRAREX.Common;


namespace RALRAREX.Editor
{
    /// <summary>
    /// General purpose text file editor with builtin support to aggregate logging information about all modifcations of an opened file.
    /// </summary>
    internal partial class FormEditor : Form
    {
        #region Associated text file view handling

        /// <summary>
        /// Close a text text by its file reference.
        /// </summary>
        /// <param name="textFile">Reference to a file data object</param>
        /// <param name="interactive">Interract with user to confirm changes, pending tasks, etc.</param>
        /// <returns>True if file was successfull closed</returns>
        private bool CloseTextFile(TextFile textFile, bool interactive)
        {
            if (textFile == null)
            {
                return true;
            }
            // A new file has no path on disk, so it is not put into the recent files list.
            if (!textFile.IsNewFile)
            {
                _mruFiles.Add(textFile.FilePath);
            }

            // reference to any view of the file ...
            TextFileView relativeView = null;
            // Picks the view that will host the confirm dialog. A view in this window wins and
            // ends the search; otherwise the first view of the file found in any window is used.
            foreach (TextFileView view in _openViews)
            {
                if (view.TextFile == textFile)
                {
                    // but at best the (eventually) active view of this form ...
                    if (view.FindForm() == this)
                    {
                        relativeView = view;
                        break;
                    }
                    // or at least any view attached to this form ...
                    if (relativeView == null)
                    {
                        relativeView = view;
                    }
                }
            }

            // release corresponding tabs ...
            bool hasPendingOperation = false;
            // Indexes are pushed onto the front of a singly linked list, so the views are freed in
            // the reverse order of the scan. They are collected first and freed afterwards so that
            // _openViews is not changed while it is being enumerated.
            ListNode<int> closeTasks = null;   // at later step the views will be close
            foreach (int index in _openViews.ItemIndexes)
            {
                TextFileView view = _openViews[index];
                if (view.TextFile == textFile)
                {
                    // A view with posted tasks is never freed here; the whole close is reported as
                    // failed further down, after the other views of the file are already gone.
                    if (view.HasPostedTasks)
                    {
                        hasPendingOperation = true;
                    }
                    else if (view != relativeView)
                    {
                        // The relative view is left out here because it is the one that shows the
                        // confirm dialog below and is closed last.
                        closeTasks = new ListNode<int>() { Value = index, Link = closeTasks };
                    }
                }
            }
            // close pending tabs ...
            while (closeTasks != null)
            {
                // Free removes the entry from _openViews and returns the view that was stored
                // there.
                TextFileView tabView = _openViews.Free(closeTasks.Value);
                // detach from containter form if not freed already
                FormEditor container = tabView.FindForm() as FormEditor;
                if (container != null)
                {
                    container.DetachTextFileView(tabView);
                    tabView.Dispose();
                    // close container window if we're not the only window (?), and there aren't any active views left
                    if (container != this && container._activeView == null)
                    {
                        // A secondary window whose last tab just went away is closed. This form is
                        // left open even when it has no active view.
                        container.Close();
                    }
                }
                tabView.Dispose();

                closeTasks = closeTasks.Link;   // next task ...
            }
            // early abort ?
            if (hasPendingOperation)
            {
                return false;
            }

            // keep log file, if a persitent undo is intended
            bool truncateLogFile = true;

            // close view if still exists
            if (relativeView != null)
            {
                FormEditor container = relativeView.FindForm() as FormEditor;
                // Closing asks the user when there are unsaved changes, or when an attached log
                // file still holds useful entries, even if the text itself is unchanged.
                if (textFile.Modified || (textFile.IsLogFileAttached && textFile.IsLogFileUseful))
                {
                    if (!interactive)
                    {
                        // A non-interactive close never drops changes; it returns false and leaves
                        // the view and the file open.
                        return false;   // not done now, but may be processed later by user (closing from user is "interactive")
                    }

                    // show active tab, an save file if neccesary ...

                    container._tabBar.SelectedIndex = container._tabBar.Items.IndexOfTag(relativeView);
                    // The log file is flushed before the dialog opens, so whatever the user picks,
                    // the log on disk already holds every edit made so far.
                    textFile.FlushLogFile();
                    container.Activate();   // bring to front ...
                    DialogResult requestOption;
                    using (FormConfirmChanges dialog = new FormConfirmChanges())
                    {
                        dialog.EnableSaveFile = textFile.Modified;
                        // Keeping the log is offered only for a file that exists on disk, since a
                        // new file has no saved state for the log to be replayed against.
                        dialog.EnableKeepLogFile = textFile.IsLogFileAttached && textFile.IsLogFileUseful && !textFile.IsNewFile;
                        requestOption = dialog.ShowDialog(container);
                    }
                    if (requestOption == DialogResult.Cancel)
                    {
                        return false;
                    }
                    // *** SaveTextFile (eventually) works on active view, so the proper file must be activated ***
                    // ***   unfortunately, only an active view can set its file as active file            ***
                    if (requestOption == DialogResult.Yes && !container.SaveTextFile(false))
                    {
                        return false;
                    }
                    // "No" means the changes are not written to disk; the log file is kept so the
                    // edits can be replayed later.
                    if (requestOption == DialogResult.No)
                    {
                        // keep log file if changes not applied to disk
                        truncateLogFile = false;
                    }
                }
                // The view is detached from its own container window, which may be another editor
                // window, while _openViews is shared by all windows.
                container.DetachTextFileView(relativeView);
                _openViews.FreeItem(relativeView);
                relativeView.Dispose();
            }

            // release data file
            _openFiles.Remove(textFile.FilePath);
            _bookmarks.ResetFilePosition(textFile.FilePath);

            // The truncate flag says whether the log file is cleared or kept when the file closes.
            textFile.Close(truncateLogFile);
            textFile.Dispose();

            return true;
        }

        /// <summary>
        /// Open a file for text editing.
        /// </summary>
        /// <param name="filePath">Path to an existing file, or an new non existing file to create</param>
        /// <param name="encoding">Encoding of the file, or null</param>
        /// <param name="openMode">How the file is to be opened</param>
        /// <param name="allowChangeWindow">Allow to activate an existing view in another window</param>
        /// <param name="openNewWindow">Open in window, even if a window can be (re)used</param>
        /// <returns>The view of the file, or null if opening failed</returns>
        private TextFileView OpenTextView(string filePath, Encoding encoding, RawDataFile.OpenMode openMode, bool allowChangeWindow, bool openNewWindow)
        {
            TextFile textFile = null;
            TextFileView textView = null;
            FormEditor textWindow = null;
            try
            {
                // open file --> (attach log file)
                textFile = OpenTextFile(filePath, encoding, openMode, out bool savedView);

                // search for existing view ...
                if (savedView && !openNewWindow)
                {
                    foreach (int index in _openViews.ItemIndexes)
                    {
                        TextFileView view = _openViews[index];
                        if (view.TextFile == textFile)
                        {
                            textWindow = view.FindForm() as FormEditor;
                            if (textWindow != null)
                            {
                                // A view in another window is reused only when changing windows is
                                // allowed; otherwise the search goes on and, if nothing matches, a
                                // second view of the same file is created here.
                                if (textWindow == this || allowChangeWindow)
                                {
                                    // PickUp moves the reused view's entry within _openViews.
                                    _openViews.PickUp(index);
                                    textWindow.Activate(view);
                                    return view;
                                }
                            }
                        }
                    }
                }
                // register recently (re)opened file
                else if (!textFile.IsNewFile)
                {
                    _mruFiles.Add(textFile.FilePath);
                }

                // close replaced temporary file
                if (!textFile.IsNewFile && _activeView != null && !_activeView.HasPostedTasks && _activeView.TextFile != null && _activeView.TextFile.IsNewFile && !_activeView.TextFile.Modified)
                {
                    CloseTextView(_activeView, false);
                }

                // open new view ...
                textView = OpenTextView(textFile, openNewWindow || (_activeView != null && _upUseWindows));
                // The log file is attached only the first time the file is opened; a reopened file
                // already has its log state.
                if (!savedView)
                {
                    // The log is attached through the window that really holds the view, so its
                    // dialogs show in front of that window.
                    textWindow = (FormEditor)textView.FindForm();
                    try
                    {
                        textWindow.AttachLogFile(textView, textFile.IsNewFile);
                    }
                    catch (Exception whyLogFile)
                    {
                        // *** non blocking ...
                        textWindow.ShowException(whyLogFile);
                    }
                }
            }
            catch (Exception why)
            {
                ShowException("Open file failed.", why);
                return null;
            }
            return textView;
        }

        /// <summary>
        /// Integrate a text file view to a form and activate it if requested.
        /// </summary>
        /// <param name="textFile">The file to expose</param>
        /// <param name="newWindow">Dedicate a new window for this file</param>
        /// <returns>Reference to the view</returns>
        private TextFileView OpenTextView(TextFile textFile, bool newWindow)
        {
            FormEditor window = this;
            if (newWindow)
            {
                // create new view window ...
                window = new FormEditor();
                window.Show();
            }

            // add view
            TextFileView view = CreateNewTextFileView(textFile);
            // The view mode is set before the view is attached, so it is shown in its default mode
            // from the start.
            SetDefaultViewMode(view);   // *** shouldn't be neccesary later, in principle the settings are already fine ***
            window.AttachTextFileView(view, true);
            view.Select();
            view.Focus();   // Mono moves the focus only through Focus, even to the control that Select made active
            window.ResetWarning();
            return view;
        }

        /// <summary>
        /// Close a text view and release its text file (interactive if requested).
        /// </summary>
        /// <param name="textView"></param>
        /// <param name="interactive">Interract with user to confirm changes, pending tasks, etc.</param>
        /// <returns>True if file was successfull closed</returns>
        private bool CloseTextView(TextFileView textView, bool interactive)
        {
            //... and wait for any pending activities to settle ...
            if (textView == null || textView.HasPostedTasks)
            {
                return false;
            }

            TextFile textFile = textView.TextFile;

            // skip file management if this view isn't the only view of the file ...
            bool releaseFile = true;
            // The scan covers views in every window, not only in this form.
            foreach (TextFileView view in _openViews)
            {
                if (view != textView && view.TextFile == textFile)
                {
                    releaseFile = false;
                    break;
                }
            }
            // keep log file, if a persitent undo is intended
            bool truncateLogFile = true;

            // release file reference if we're the last view of the data ...
            if (releaseFile)
            {
                // prevent (unsaved) changes to be lost ...
                if (textFile.Modified || (textFile.IsLogFileAttached && textFile.IsLogFileUseful))
                {
                    // A non-interactive close leaves the view open whenever changes or a useful
                    // log would be lost.
                    if (!interactive)
                    {
                        return false;   // not done now, but may be processed later by user (closing from user is "interactive")
                    }

                    // confirm close with unsaved changes ...
                    _tabBar.SelectedIndex = _tabBar.Items.IndexOfTag(textView);
                    textFile.FlushLogFile();
                    DialogResult requestOption;
                    using (FormConfirmChanges dialog = new FormConfirmChanges())
                    {
                        dialog.EnableSaveFile = textFile.Modified;
                        dialog.EnableKeepLogFile = textFile.IsLogFileAttached && textFile.IsLogFileUseful && !textFile.IsNewFile;
                        requestOption = dialog.ShowDialog(this);
                    }
                    if (requestOption == DialogResult.Cancel)
                    {
                        return false;
                    }
                    if (requestOption == DialogResult.Yes && !SaveTextFile( false ))
                    {
                        return false;
                    }
                    if (requestOption == DialogResult.No)
                    {
                        // keep log file if changes not applied to disk
                        truncateLogFile = false;
                    }
                }
            }

            // detach view from this form (as we're going to delete it) ...
            DetachTextFileView(textView);
            _openViews.FreeItem(textView);
            textView.Dispose();

            // release file ?
            if (releaseFile)
            {
                // The file goes into the recent list only when it is actually released, so closing
                // one of several views does not touch the list.
                if (!textFile.IsNewFile)
                {
                    _mruFiles.Add(textFile.FilePath);
                }
                _openFiles.Remove(textFile.FilePath);
                _bookmarks.ResetFilePosition(textFile.FilePath);

                textFile.Close(truncateLogFile);
                textFile.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Attach log file and activate undo/redo events of the given view which refers to the file.
        /// </summary>
        /// <param name="fileView"></param>
        private void AttachLogFile(TextFileView fileView, bool createEmptyLogFile)
        {
            TextFile textFile = fileView.TextFile;
            FileInfo info = new FileInfo(textFile.FilePath);
            bool isReadOnlyView = info.Exists && info.Attributes.HasFlag(FileAttributes.ReadOnly);
            // The redo check runs only when attaching succeeded; leftover redo entries mean edits
            // were logged but never saved.
            if (textFile.AttachLogFile(true, createEmptyLogFile) && textFile.CanRedo)
            {
                isReadOnlyView = false;
                // discard persitent redo's ...
                DialogResult choice;
                using (FormConfirmReplayChanges dialog = new FormConfirmReplayChanges())
                {
                    choice = dialog.ShowDialog(this);
                }
                if (choice == DialogResult.Yes)
                {
                    // The replay is posted to the view to run as a background task, not run here.
                    fileView.Post(fileView.ReplayLogFile);
                }
                else if (choice == DialogResult.Cancel)
                {
                    // Cancel detaches the log without clearing it and forces the view to
                    // read-only, so no new edits can make the kept log inconsistent.
                    textFile.DetachLogFile(false);
                    isReadOnlyView = true;
                }
            }
            else if (textFile.IsLogFileAttached)
            {
                isReadOnlyView = false;
            }
            fileView.IsReadOnly = isReadOnlyView;
        }

        /// <summary>
        /// Bring a view to the foreground then and give it focus.
        /// </summary>
        /// <param name="view"></param>
        private void Activate(TextFileView view)
        {
            const int SW_RESTORE = 9;

            _tabBar.SelectedIndex = _tabBar.Items.IndexOfTag(view);
            if (WindowState == FormWindowState.Minimized)
            {
                USER32.ShowWindow(Handle, SW_RESTORE);
            }
            view.Select();
            BringToFront();
            Activate();
        }

        /// <summary>
        /// In UI perspective change the view which references the file.
        /// </summary>
        /// <param name="view">View which refers the active file</param>
        private void ChangeActiveView(TextFileView view)
        {
            if (_activeView == view)
            {
                return;
            }

            // Focus is read before anything is hidden, since hiding the old view would clear its
            // focus.
            bool focus = _activeView != null && _activeView.Focused;

            if (view != null)
            {
                // The new view is wired and shown before the old one is hidden, so the window
                // never shows an empty area in between.
                view.OnOperationStatus += OnEvent_TextViewOperationStatus;
                view.OnViewChanged += OnEvent_TextViewPositionChanged;
                view.Show();
                view.UnfreezeUpdate();
                if (focus)
                {
                    view.Select();
                }
            }
            if (_activeView != null)
            {
                _activeView.OnOperationStatus -= OnEvent_TextViewOperationStatus;
                _activeView.OnViewChanged -= OnEvent_TextViewPositionChanged;
                _activeView.Hide();
                // Views that are not shown stay frozen so they skip redrawing while hidden.
                _activeView.FreezeUpdate();
            }

            _activeView = view;
            UpdateWindowCaption();
            UpdateStatusBar();
        }

        private void UpdateWindowCaption()
        {
            string title = Application.ProductName;
            if (_activeView != null && _activeView.TextFile != null)
            {
                // Example: for the path C:\a\b.txt the caption reads "b.txt @ " followed by the
                // product name.
                title = Path.GetFileName(_activeView.TextFile.FilePath) + " @ " + title;
            }
            Text = title;
        }

        private void UpdateStatusBar()
        {
            if (_activeView != null)
            {
                OnEvent_TextViewPositionChanged(_activeView, _activeView.CaretPosition);
                OnEvent_TextViewOperationStatus(_activeView, _activeView.OperationStatus);
            }
            else
            {
                // With no active view the handlers get null so they clear the status bar.
                OnEvent_TextViewPositionChanged(_activeView, null);
                OnEvent_TextViewOperationStatus(_activeView, null);
            }
        }

        /// <summary>
        /// Create a view instance for a given file instance ...
        /// </summary>
        /// <param name="textFile">The file to display</param>
        /// <returns>View instance not yet shown</returns>
        private static TextFileView CreateNewTextFileView(TextFile textFile)
        {
            TextFileView view = new TextFileView();

            // register control
            if (!_openViews.HasFreeSpace)
            {
                // Capacity grows to twice plus one, so it runs 0, 1, 3, 7, 15 and never stays at
                // zero.
                _openViews.Extend(_openViews.Capacity * 2 + 1);
            }
            int index = _openViews.Allocate();
            _openViews[index] = view;

            // switch view's "visible" state to default ...
            view.FreezeUpdate();

            // initialize view
            view.TextFile = textFile;
            UpdateBookmarks(textFile);
            view.Dock = DockStyle.Fill;
            view.Visible = false;

            return view;
        }

        /// <summary>
        /// Add the given text view to the form and activate it if requested.
        /// </summary>
        /// <param name="view">The new view to display</param>
        /// <param name="activate">Activate the new view</param>
        /// <returns>Index of the attached item</returns>
        private int AttachTextFileView(TextFileView view, bool activate)
        {
            view.Parent = this;
            view.BringToFront();

            view.KeyPressedHandlers = _viewKeyEventHandler;

            // insert tab
            string text = Path.GetFileName(view.TextFile.FilePath);
            int insertPos = _tabBar.SelectedIndex + 1;  // 0 if no tab is selected .. intended.
            // New files get no tooltip path, because they have no path on disk.
            _tabBar.Insert(insertPos, text, view, view.TextFile.IsNewFile ? null : view.TextFile.FilePath);
            _tabBar.Visible = _tabBar.TabCount > 1;
            if (activate)
            {
                _tabBar.SelectedIndex = insertPos;
            }
            return insertPos;
        }

        /// <summary>
        /// Remove the given view from this form.
        /// </summary>
        /// <param name="view">The view to close</param>
        /// <returns>Index of the removed tab</returns>
        private int DetachTextFileView(TextFileView view)
        {
            view.KeyPressedHandlers = null;
            view.SetNextKeyHandler(null);

            // activate next view ...
            if (_activeView == view)
            {
                TextFileView nextView = null;
                foreach (TextFileView openView in _openViews)
                {
                    if (openView == view)
                    {
                        continue;
                    }
                    if (this == openView.FindForm())
                    {
                        nextView = openView;
                        _tabBar.SelectedIndex = _tabBar.Items.IndexOfTag(nextView);
                        break;
                    }
                }
                ChangeActiveView(nextView);
            }

            // delete tab ...
            int index = _tabBar.Items.IndexOfTag(view);
            // The tab is removed after the active view has moved, so the selection event does not
            // act on the view being removed.
            _tabBar.Remove(index);
            _tabBar.Visible = _tabBar.TabCount > 1;
            return index;
        }

        /// <summary>
        /// Check if the current view has a pending operation.
        /// </summary>
        /// <returns>True if an operation is in progress</returns>
        private bool IsOperationInProgress()
        {
            return _activeView != null && _activeView.HasPostedTasks;
        }

        /// <summary>
        /// Wait for finished operation of the active view.
        /// </summary>
        private bool EnsureNoOperationInProgress()
        {
            while (IsOperationInProgress())
            {
                // what if view changes ? ...
                if (MessageBox.Show("Requested operation can not be carried out because of a background activity.", "Operation in progress", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Cancel)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Locks the file object without waiting; every true result must be matched by
        /// Monitor.Exit.
        /// </summary>
        private bool TryLockDataFile(RawDataFile file)
        {
            if (System.Threading.Monitor.TryEnter(file))
            {
                return true;
            }
            ShowWarning("File can't be locked. Some operation is in progress.");
            return false;
        }

        /// <summary>
        /// Write changes back to the file.
        /// </summary>
        /// <param name="askForNewName">Create copy or rename a "new file" even if the current name is not used</param>
        /// <returns>Ture if file saved</returns>
        private bool SaveTextFile(bool askForNewName)
        {
            // post of one operation per time only, synchronous blocks ...
            if (!EnsureNoOperationInProgress() || _activeView == null || _activeView.TextFile == null)
            {
                return false;
            }

            TextFile textFile = _activeView.TextFile;
            if (!TryLockDataFile(textFile))
            {
                return false;
            }

            try
            {
                string filePath = textFile.FilePath;
                FileInfo info = new FileInfo(filePath);

                // get new name if a new file should be created ...
                if (askForNewName || textFile.IsTemporaryFile ||
                    (!textFile.IsNewFile && !info.Exists) ||
                    (info.Exists && info.IsReadOnly))
                {
                    if (!textFile.IsNewFile && info.Exists)
                    {
                        _dialogFileSave.InitialDirectory = info.DirectoryName;
                        _dialogFileSave.FileName = info.Name;
                    }
                    if (_dialogFileSave.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }

                    string newFileName = _dialogFileSave.FileName;
                    // The file is written through ProcessActionAsync with a progress monitor;
                    // after that the file path may hold the new name.
                    ProcessActionAsync("Save file ...", monitor => textFile.SaveAs(newFileName, true, true, monitor));

                    // update saved bookmarks (names referenced to disk files only)
                    if (_bookmarks.FixFilePosition(info.FullName, textFile.FilePath) || _bookmarks.HasModification)
                    {
                        _bookmarks.Save();
                    }
                    UpdateBookmarks(textFile);

                    // update all views ...
                    _mruFiles.Add(textFile.FilePath);
                    // The table key changes from the old path to the new one; every window that
                    // shows the file gets its tab text, tooltip and caption updated.
                    _openFiles.Remove(filePath);    // *** (filePath is here "old" file name intendentionally) ***
                    _openFiles[textFile.FilePath] = textFile;
                    newFileName = Path.GetFileName(newFileName);
                    foreach (TextFileView view in _openViews)
                    {
                        if (view.TextFile == textFile && view.FindForm() is FormEditor textWindow)
                        {
                            if (textWindow._activeView == view)
                            {
                                textWindow.UpdateWindowCaption();
                            }
                            int index = textWindow._tabBar.Items.IndexOfTag(view);
                            if (index >= 0)
                            {
                                textWindow._tabBar.SetTabText(index, newFileName);
                                textWindow._tabBar.SetTabToolTip(index, textFile.FilePath);
                            }
                        }
                    }
                }
                else
                {
                    ProcessActionAsync("Save file ...", monitor => textFile.Save(monitor));

                    // update saved bookmarks (names referenced to disk files only)
                    if (_bookmarks.FixFilePosition(textFile.FilePath) || _bookmarks.HasModification)
                    {
                        _bookmarks.Save();
                    }
                }
            }
            catch (Exception why)
            {
                ShowException("Save file failed.", why);
                return false;
            }
            finally
            {
                System.Threading.Monitor.Exit(textFile);
            }

            _activeView.SetOperationStatusMessage("File saved.");
            ResetWarning();

            return true;
        }

        #endregion


        #region About line modes

        private void InitializeLineEndings()
        {
            // The menu item tags hold the line endings as strings, so the check marks can be set
            // by comparing with the view's NewLine.
            _miFileLineEndingUnix.Tag = "\n";
            _miFileLineEndingMac.Tag = "\r";
            _miFileLineEndingWindows.Tag = "\r\n";
        }

        #endregion


        #region Global timer services

        // access each second to periodically refresh log files
        private static void OnFeedbackTimerTick(object sender, EventArgs e)
        {
            // for more perfomance only frequent checks
            if ((FeedbackTimer.Ticks & 0xFF) == 0)
            {
                FlushAllChangeLogs();
            }
        }

        #endregion


        #region Custom message processing

        protected override void WndProc(ref Message m)
        {
            // WM_UPDATEUISTATE goes straight to the default window procedure and skips
            // base.WndProc, so the form's own handling of this message never runs; the note below
            // gives the layout reason.
            const int WM_UPDATEUISTATE = 0x0128;

            // WS_EX_LAYOUTRTL at window extended style causes resizing of WM_NCPAINT at combox-boxes, but not redrawing
            // see also https://stackoverflow.com/questions/33297280/combobox-inside-tablelayoutpanel-has-a-1-pixels-border-glitch-at-dpi-125-and-rig
            //   > see update 9/4/2017, 2017-09-04
            if (m.Msg == WM_UPDATEUISTATE)
            {
                DefWndProc(ref m);
                return;
            }

            base.WndProc(ref m);
        }

        #endregion


        #region End user interaction, override main form method

        protected override void OnLoad( EventArgs e )
        {
            // The shared timer is started only by the first window opened; _openWindowCounter
            // counts the open windows across all forms.
            if (_openWindowCounter == 0)
            {
                FeedbackTimer.StartTimer();
                FeedbackTimer.TimerTick += OnFeedbackTimerTick;
            }
            _openWindowCounter++;
            base.OnLoad(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (_activeView != null)
            {
                // PopUpItem is called for the active view so _openViews records it as used when
                // its window is activated.
                _openViews.PopUpItem(_activeView);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close or a Windows shutdown counts as manual and may ask questions; any other
            // reason closes without dialogs.
            bool manualClose = e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.WindowsShutDown;

            // A first non-interactive pass closes every tab that can be closed without losing
            // data, so the questions below come only for the rest.
            int idx = _tabBar.TabCount;
            while (--idx >= 0)
            {
                TextFileView view = (TextFileView)_tabBar.Items[idx].Tag;
                CloseTextView(view, false);
            }

            // manual close action: ask for pending operations and changes ...
            if (manualClose)
            {
                // close all tabs and so any bLog files by this window
                idx = _tabBar.TabCount;
                while (--idx >= 0)
                {
                    TextFileView view = (TextFileView)_tabBar.Items[idx].Tag;
                    if (!CloseTextView(view, true))
                    {
                        ShowWarning("Close request canceled.");
                        e.Cancel = true;
                        return;
                    }
                }
            }

            // shutdown action: post close (write log files in background, skip confirm message) ...
            else
            {
                // post of file closing for each attached view ...
                idx = _tabBar.TabCount;
                while (--idx >= 0)
                {
                    TextFileView view = (TextFileView)_tabBar.Items[idx].Tag;

                    // On a non-manual close the remaining tabs are removed without asking; their
                    // posted tasks are aborted without waiting.
                    _tabBar.Remove(idx);             // remove tab
                    view.AbortPostedTasks(true);     // non-blocking ...
                    _openViews.FreeItem(view);       // release tab object from memory
                    view.Dispose();
                }
                _tabBar.Visible = false;
            }

            // cleanup all global objects (if this was the last view)...
            try
            {
                // late saving of bookmarks if changed
                if (_bookmarks.HasModification)
                {
                    _bookmarks.Save();
                }

                // (eventually) save "dialog panel" state
                if (_dialogPanel != null)
                {
                    _dialogPanel.SaveState();
                }
            }
            catch (Exception why)
            {
                // Only a user close is cancelled when saving bookmarks or panel state fails; other
                // close reasons go on anyway.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    ShowWarning($"Close request aborted: {why.Message}");
                    e.Cancel = true;    // abort closing ...
                }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed( FormClosedEventArgs e )
        {
            _openWindowCounter--;
            // When the last window closes, the recent list is stored, the timer is stopped and the
            // message loop ends.
            if (_openWindowCounter == 0)
            {
                // store MRU files ...
                StoreMRUFiles();

                // global events to unregister
                FeedbackTimer.StopTimer();

                // quit message loop
                Application.ExitThread();
            }

            base.OnFormClosed( e );
        }

        #endregion


        #region Drag and drop operations ...

        protected override void OnDragEnter(DragEventArgs e)
        {
            // only the left mouse button pressed, without any modifier keys
            if ((e.KeyState & 0x3F) == 0x01 &&
                e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.AllowedEffect.HasFlag(DragDropEffects.Copy))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            // like in "drag enter" ...
            if ((e.KeyState & 0x3F) == 0x01 &&
                e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.AllowedEffect.HasFlag(DragDropEffects.Copy))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                // DragOver must reset the effect explicitly, otherwise the Copy effect set on
                // entry stays in force after the user presses a modifier key during the drag.
                e.Effect = DragDropEffects.None;
            }
        }

        protected override void OnDragLeave(EventArgs e)
        {
            // nothing (eventually redisplay "drag object" if this would be optional)
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            // The mask 0x3E leaves out the left button bit, because that button is usually already
            // released when the drop arrives; any other button or modifier still held rejects the
            // drop.
            if ((e.KeyState & 0x3E) == 0 &&
                e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.AllowedEffect.HasFlag(DragDropEffects.Copy))
            {
                try
                {
                    string[] filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];

                    // open all dropped files ...

                    if (filePaths != null && (filePaths.Length != 0))
                    {
                        foreach (string filePath in filePaths)
                        {
                            OpenTextView(filePath, null, RawDataFile.OpenMode.ExistingFile, _upUseWindows, false);
                        }
                    }
                }
                catch (Exception why)
                {
                    ShowException(why);
                }
            }
        }

        #endregion


        #region Status bar event handling

        private void OnRequestAbortOperation(object sender, EventArgs e)
        {
            if (_activeView != null && _activeView.HasPostedTasks)
            {
                if (_activeView.AbortPostedTasks(false))
                {
                    ShowWarning("Aborting  ...");
                    _progressBar.Visible = false;
                }
            }
        }

        #endregion


        #region TabBar event handling

        private void OnEvent_TabBar_SelectionChanging(object sender, RALRAREX.WinForms.TabBarCancelEventArgs e)
        {
            TextFileView view = (TextFileView)e.TabObject;
            _openViews.PopUpItem(view);
        }

        private void OnEvent_TabBar_SelectionChanged(object sender, RALRAREX.WinForms.TabBarEventArgs e)
        {
            TextFileView view = (TextFileView)e.TabObject;
            ChangeActiveView(view);
        }

        private void OnEvent_TabBar_TabClosing(object sender, RALRAREX.WinForms.TabBarEventArgs e)
        {
            TextFileView view = (TextFileView)e.TabObject;
            if (view != null && !view.HasPostedTasks)
            {
                CloseTextView(view, true);
            }
        }

        #endregion


        #region File menu event handling

        private void OnEvent_File_DropDown(object sender, EventArgs e)
        {
            if (_activeView == null)
            {
                _miFileLogChanges.Checked = false;
            }
            else
            {
                _miFileLogChanges.Checked = _activeView.TextFile != null && (_activeView.TextFile.IsLogFileAttached || !_activeView.IsLoggingAware);
            }
        }

        private void OnEvent_FileNew(object sender, EventArgs e)
        {
            CommandNewFile(this, null);
        }

        private void OnEvent_FileOpen(object sender, EventArgs e)
        {
            CommandOpenFile(this, null);
        }

        private void OnEvent_FileSave(object sender, EventArgs e)
        {
            CommandSaveFile(this, null);
        }

        private void OnEvent_FileSaveAs(object sender, EventArgs e)
        {
            CommandSaveFileAs(this, null);
        }

        private void OnEvent_FileClose(object sender, EventArgs e)
        {
            CommandCloseFile(this, null);
        }

        private void OnEvent_FileMRU_DropDown(object sender, EventArgs e)
        {
            // The menu is rebuilt on every drop-down so it always matches the current recent list.
            _miFileRecent.DropDownItems.Clear();

            if (_mruFiles.Count == 0)
            {
                // An empty list still gets one separator, so the submenu never shows with no items
                // at all.
                _miFileRecent.DropDownItems.Add(new ToolStripSeparator());
            }
            else
            {
                foreach (string filePath in _mruFiles)
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(Path.GetFileName(filePath));
                    item.ToolTipText = filePath;
                    item.Tag = filePath;
                    item.Click += OnEvent_FileMRU;

                    _miFileRecent.DropDownItems.Add(item);
                }
            }
        }

        private void OnEvent_FileMRU(object sender, EventArgs e)
        {
            ToolStripMenuItem button = (ToolStripMenuItem)sender;
            try
            {
                string filePath = (string)button.Tag;

                // remove menu item before calling OpenFile, otherwise .DropDownItems.ToList () causes exception
                _miFileRecent.DropDownItems.Remove(button);

                if (OpenTextView(filePath, null, RawDataFile.OpenMode.ExistingFile, _upUseWindows, false) != null)
                {
                    // After a successful open the path is added again; a failed open drops it from
                    // the recent list.
                    _mruFiles.Add(filePath);     // puts item back in list (if not lost during open)
                }
                else
                {
                    _mruFiles.Remove(filePath);  // file not found, forget about it.
                }
            }
            catch (Exception why)
            {
                ShowException(why);
            }
        }

        private void OnEvent_FileEncoding_DropDown(object sender, EventArgs e)
        {
            MarkSelectedEncoding(_activeView?.TextFile?.Encoding.WebName);
        }

        private void OnEvent_FileEncoding(object sender, EventArgs e)
        {
            try
            {
                if (_activeView != null && EnsureNoOperationInProgress() && _activeView.TextFile != null)
                {
                    string webName = ((ToolStripMenuItem)sender).Tag as string;
                    // Picking the encoding that is already set does nothing.
                    if (_activeView.TextFile.Encoding != null && string.Equals(_activeView.TextFile.Encoding.WebName, webName))
                    {
                        return;
                    }
                    MarkSelectedEncoding(webName);
                    lock (_activeView.TextFile)
                    {
                        // An unknown encoding name throws inside GetEncoding and is reported
                        // below; the check mark has already moved at that point.
                        _activeView.TextFile.Encoding = Encoding.GetEncoding(webName);
                    }
                }
            }
            catch (Exception why)
            {
                ShowException(why);
            }
        }

        private void OnEvent_FileEncodingAutodetection(object sender, EventArgs e)
        {
            try
            {
                if (_activeView != null && EnsureNoOperationInProgress() && _activeView.TextFile != null)
                {
                    lock (_activeView.TextFile)
                    {
                        _activeView.TextFile.Encoding = _activeView.TextFile.GuessEncoding();
                    }
                    MarkSelectedEncoding(_activeView.TextFile.Encoding.WebName);
                }
            }
            catch (Exception why)
            {
                ShowException(why);
            }
        }

        private void OnEvent_FileLineEnding_DropDown(object sender, EventArgs e)
        {
            string newLine = Environment.NewLine;
            if (_activeView != null && _activeView.TextFile != null)
            {
                  // The line ending comes from the active view; with no file open the system
                  // default is shown checked.
                  newLine = _activeView.NewLine;
            }
            _miFileLineEndingUnix.Checked = newLine.Equals(_miFileLineEndingUnix.Tag);
            _miFileLineEndingMac.Checked = newLine.Equals(_miFileLineEndingMac.Tag);
            _miFileLineEndingWindows.Checked = newLine.Equals(_miFileLineEndingWindows.Tag);
        }

        private void OnEvent_FileLineEnding(object sender, EventArgs e)
        {
            _miFileLineEndingUnix.Checked = _miFileLineEndingUnix == sender;
            _miFileLineEndingMac.Checked = _miFileLineEndingMac == sender;
            _miFileLineEndingWindows.Checked = _miFileLineEndingWindows == sender;

            if (_activeView != null && _activeView.TextFile != null)
            {
                _activeView.NewLine = (string)((ToolStripItem)sender).Tag;
            }
        }

        private void OnEvent_FilePutPathInClipboard(object sender, EventArgs e)
        {
            if (_activeView != null && _activeView.TextFile != null && !_activeView.TextFile.IsNewFile)
            {
                Clipboard.SetText(_activeView.TextFile.FilePath);
            }
        }

        private void OnEvent_FileLogChanges(object sender, EventArgs e)
        {
            // Usually, "aggregation of all changes" won't work, catch logging only from a persitent log file.
            // But keep in mind that only changes applied to log file will be commited to the currently
            // This may cause loss of all changes it the program crashes
            // saved file, an aggregated log will be attached immeadetily if the maximum text length
            // (0.5 GB) is exceeded. This new log overrides existing logs.
            if (EnsureNoOperationInProgress() && _activeView != null && _activeView.TextFile != null)
            {
                try
                {
                    TextFile file = _activeView.TextFile;
                    // The toggle is skipped without a message if the file is locked by another
                    // operation.
                    if (System.Threading.Monitor.TryEnter(file))
                    {
                        try
                        {
                            if (file.IsLogFileAttached)
                            {
                                file.DetachLogFile(true);
                            }
                            else if (_activeView.IsLoggingAware)
                            {
                                // A log is attached only when the view is already logging aware;
                                // the first toggle only sets that flag.
                                file.AttachLogFile(true, true);
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(file);
                        }
                        _activeView.IsLoggingAware = true;
                    }
                }
                catch (Exception why)
                {
                    ShowException(why);
                }
                // The check mark is read back from the file, so it shows the real state even when
                // the toggle failed.
                _miFileLogChanges.Checked = _activeView.TextFile.IsLogFileAttached;
            }
        }

        #endregion


        #region Edit menu event handling

        private void OnEvent_Edit_DropDown(object sender, EventArgs e)
        {
            if (_activeView == null)
            {
                _miEditColumnSelection.Checked = false;
                _miEditAutoIndent.Checked = false;
                _miEditUndo.Enabled = false;
                _miEditRedo.Enabled = false;
            }
            else
            {
                _miEditColumnSelection.Checked = _activeView.ColumnSelectionMode;
                _miEditAutoIndent.Checked = _activeView.AutoIndentMode;
                // Undo and redo stay disabled while tasks run or a macro is being captured.
                _miEditUndo.Enabled = !_activeView.HasPostedTasks && _activeView.CanUndo () && !_activeView.IsMacroCapture;
                _miEditRedo.Enabled = !_activeView.HasPostedTasks && _activeView.CanRedo () && !_activeView.IsMacroCapture;
            }
        }

        private void OnEvent_Edit_Undo(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandUndo(_activeView, null);
            }
        }

        private void OnEvent_Edit_Redo(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                  CommandRedo(_activeView, null);
            }
        }

        private void OnEvent_EditAutoIndent(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                bool autoIndent = !_activeView.AutoIndentMode;
                _activeView.AutoIndentMode = autoIndent;
                _miEditAutoIndent.Checked = autoIndent;
            }
        }

        private void OnEvent_EditSelectAll(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandSelectAll(_activeView, null);
            }
        }

        private void OnEvent_EditToggleSelectionMarker(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandToggleSelectionMarker(_activeView, null);
            }
        }

        private void OnEvent_EditToggleSelectionMode(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandToggleSelectionMode(_activeView, null);
            }
        }

        private void OnEvent_CopyToClipboard(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandCopyToClipboard(_activeView, null);
            }
        }

        private void OnEvent_EditPasteFromClipboard(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                // Holding Shift changes how the clipboard text is inserted.
                _activeView.PostInsertClipboard(NativeClipboard.GetData(), (ModifierKeys & Keys.Shift) == Keys.Shift);
            }
        }

        private void OnEvent_EditDeleteSelection(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandDeleteSelection(_activeView, null);
            }
        }

        private void OnEvent_EditLowerCaseSelection(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandConvertSelectedTextLowerCase(_activeView, null);
            }
        }

        private void OnEvent_EditUpperCaseSelection(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandConvertSelectedTextUpperCase(_activeView, null);
            }
        }

        private void OnEvent_EditCaptureAndInsertNonPrintable(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandCaptureAndInsertNonPrintable(_activeView, null);
            }
        }

        private void OnEvent_EditInsertFile(object sender, EventArgs e)
        {
            CommandDialogInsertFile(this, null);
        }

        private void OnEvent_EditTruncateWhitespaces(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandTruncateWhitespaces(_activeView, null);
            }
        }

        private void OnEvent_EditTruncateLine(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandTruncateLine(_activeView, null);
            }
        }

        private void OnEvent_EditDeleteDuplicateLine(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandDeleteDuplicateLine(_activeView, null);
            }
        }

        private void OnEvent_EditDeleteLine(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandDeleteLine(_activeView, null);
            }
        }

        private void OnEvent_EditReplaceBackward(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandReplaceBackward(_activeView, null);
            }
        }

        private void OnEvent_EditReplaceForward(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandReplaceForward(_activeView, null);
            }
        }

        private void OnEvent_EditCutoutSelectionToClipboard(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandCutoutSelectionToClipboard(_activeView, null);
            }
        }

        #endregion


        #region AdEdit menu event handling

        private void OnEvent_AdEdit_DropDown(object sender, EventArgs e)
        {
            // The check mark shows whether the active view is capturing a macro.
            _miAdEditMacroCapture.Checked = _activeView != null && _activeView.IsMacroCapture;
        }

        private void OnEvent_AdEdit_RegisterPromptInsert(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptInsertRegister(_activeView, null);
            }
        }

        private void OnEvent_AdEdit_RegisterPromptClear(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterClear(_activeView, null);
            }
        }

        private void OnEvent_AdEdit_RegisterPromptStoreSelection(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterStoreSelection(_activeView, null);
            }
        }

        #endregion
    }
}
