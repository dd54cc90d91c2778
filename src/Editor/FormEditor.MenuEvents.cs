/*
 * Wires the editor window's menus, status bar and embedded bottom-panel dialogs to the active text
 * view and to shared editor services. Most menu handlers do nothing when no view is active, and
 * otherwise forward to a Command* method with a null argument. The others rebuild menus when they
 * open (the external tools list, and the check marks for view options, wrap modes and view styles)
 * or run small workflows: the bookmark manager, opening the key-binding file, and swapping the
 * single embedded dialog held in _dialogPanel. View events feed the status bar: operation status
 * drives the message text and progress bar, and caret moves are formatted into the position
 * readout in the unit the user picked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    internal partial class FormEditor : Form
    {
        #region ****  メニュー・ダイアログ イベント  ****
        /// <summary>
        /// Each register command acts on the active view only; without one, the menu click does
        /// nothing.
        /// </summary>
        private void OnEvent_AdEdit_RegisterPromptStorePosition(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterStorePosition(_activeView, null);
            }
        }

        private void OnEvent_AdEdit_RegisterPromptReturnToPosition(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterReturnToPosition(_activeView, null);
            }
        }

        private void OnEvent_AdEdit_RegisterPromptIncrement(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterIncrement(_activeView, null);
            }
        }

        private void OnEvent_AdEdit_RegisterPromptDecrement(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandPromptRegisterDecrement(_activeView, null);
            }
        }

        /// <summary>
        /// One menu item toggles capture: if the view is already recording, it ends the recording
        /// and reports it; otherwise it opens the macro selector in record mode.
        /// </summary>
        private void OnEvent_AdEdit_MacroPromptCapture(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                if (_activeView.IsMacroCapture)
                {
                    _activeView.FinishMacroCapture();
                    _activeView.PostStatus("Macro captured.");
                }
                else
                {
                    // The selector window is set up before Prepare, so it exists and is bound to
                    // the current view before Show puts it on screen over this form's handle.
                    InitMacroSelectorWindow();
                    _macroSelectorWindow.Prepare(_activeView, recordMode: true);
                    _macroSelectorWindow.Show(this.Handle);
                }
            }
        }

        /// <summary>
        /// Playback uses the same selector window as capture, prepared with recordMode false.
        /// </summary>
        private void OnEvent_AdEdit_MacroPromptPlayback(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                InitMacroSelectorWindow();
                _macroSelectorWindow.Prepare(_activeView, recordMode: false);
                _macroSelectorWindow.Show(this.Handle);
            }
        }

        private void OnEvent_ConfigureTools(object sender, EventArgs e)
        {
            CommandConfigureExTools(this, null);
        }

        /// <summary>
        /// Rebuilds the tool entries only when the external tool list's Version differs from the
        /// one last applied, so opening the menu when nothing has changed costs nothing.
        /// </summary>
        private void OnEvent_Tools_DropDown(object sender, EventArgs e)
        {
            if (_externalToolsVersion != _externalTools.Version)
            {
                int toolMenuHead = _miTool.DropDownItems.IndexOf(_miToolSeparator);
                // Removes every item after the separator, counting down from the end. Example: 7
                // items with the separator at index 3 removes indexes 6, 5 and 4. If the separator
                // is missing, IndexOf gives -1 and every item is removed.
                for (int i = _miTool.DropDownItems.Count; --i > toolMenuHead;)
                {
                    _miTool.DropDownItems.RemoveAt(i);
                }

                string toolExecuteCommandShortcutsPrefix;
                // When no "Tool.PromptExecute" binding exists the prefix stays null and no tool
                // shows a shortcut hint, although the items are still added.
                _commandShortcuts.TryGetValue("Tool.PromptExecute", out toolExecuteCommandShortcutsPrefix);

                HashSet<char> usedShortcuts = null;
                foreach (ExternalToolConfiguration config in _externalTools)
                {
                    if (config.IsValid)
                    {
                        ToolStripMenuItem menu = new ToolStripMenuItem(config.Title);
                        menu.Tag = config;
                        menu.Click += this.OnEvent_Tool;
                        // A shortcut character of 0 means the tool has none. Only the first tool
                        // that claims a character gets the hint; later tools with the same
                        // character are listed without one.
                        if (config.Shortcut != 0 && toolExecuteCommandShortcutsPrefix != null)
                        {
                            if (usedShortcuts == null)
                            {
                                usedShortcuts = new HashSet<char>();
                            }
                            if (usedShortcuts.Add(config.Shortcut))
                            {
                                // The hint joins the prompt binding and the tool's own key, for
                                // example "<prefix>,<key>", because the tool key is pressed after
                                // the prompt keystroke.
                                menu.ShortcutKeyDisplayString = (toolExecuteCommandShortcutsPrefix + "," + Keystroke.Format(Keystroke.Parse(config.Shortcut)));
                            }
                        }
                        _miTool.DropDownItems.Add(menu);
                    }
                }
                // The version is stored only after the rebuild completes, so an exception part way
                // through leaves the old version and the next opening tries again.
                _externalToolsVersion = _externalTools.Version;
            }
        }

        /// <summary>
        /// The configuration travels in the item's Tag, set when the menu was built. An item
        /// without one is ignored, and any failure in running the tool is shown rather than thrown
        /// out of the click.
        /// </summary>
        private void OnEvent_Tool(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;
            try
            {
                ExternalToolConfiguration config = menu.Tag as ExternalToolConfiguration;
                if (config != null)
                {
                    this.ExecuteTool(config);
                }
            }
            catch (Exception ex)
            {
                this.ShowException(ex);
            }
        }

        /// <summary>
        /// With no active view every toggle is cleared and Widen disabled. The tab width and line
        /// length hints keep whatever text they last held.
        /// </summary>
        private void OnEvent_View_DropDown(object sender, EventArgs e)
        {
            if (_activeView == null)
            {
                _miViewWiden.Enabled = false;
                _miViewReadOnly.Checked = false;
                _miViewLineNumber.Checked = false;
                _miViewControlCharacters.Checked = false;
            }
            else
            {
                // Widen only makes sense on a narrowed view, so its enabled state follows
                // IsNarrowed.
                _miViewWiden.Enabled = _activeView.IsNarrowed;
                _miViewReadOnly.Checked = _activeView.IsReadOnly;
                _miViewLineNumber.Checked = _activeView.ShowLineNumber;
                _miViewControlCharacters.Checked = _activeView.ShowControlCharacters;
                _miViewTabWidth.ShortcutKeyDisplayString = _activeView.TabWidth.ToString();
                _miViewMaxLineLength.ShortcutKeyDisplayString = _activeView.MaxLineLength.ToString();
            }
        }

        /// <summary>
        /// The new state is taken from the view, not from the menu item, so the check mark always
        /// matches the view even if the two had drifted apart.
        /// </summary>
        private void OnEvent_ViewReadOnly(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                bool newState = !_activeView.IsReadOnly;
                _activeView.IsReadOnly = newState;
                _miViewReadOnly.Checked = newState;
            }
        }

        private void OnEvent_ViewLineNumber(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                bool newState = !_activeView.ShowLineNumber;
                _activeView.ShowLineNumber = newState;
                _miViewLineNumber.Checked = newState;
            }
        }

        private void OnEvent_ViewControlCharacters(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                bool newState = !_activeView.ShowControlCharacters;
                _activeView.ShowControlCharacters = newState;
                _miViewControlCharacters.Checked = newState;
            }
        }

        private void OnEvent_ViewSetTabWidth(object sender, EventArgs e)
        {
            if (_activeView == null)
            {
                return;
            }
            // The dialog opens with the current width filled in and is limited to digits by the
            // pattern.
            string input = FormInputDialog.QueryUserInput(
                this, System.Drawing.SystemIcons.Question,
                "Tabulation",
                "Enter tabulation width",
                initialHeading: null,
                HorizontalAlignment.Right,
                inputPattern: new System.Text.RegularExpressions.Regex(@"\d+"),
                initialInput: _activeView.TabWidth.ToString(),
                buttonLabels: null);
            // A cancelled or empty answer changes nothing, and ushort.TryParse rejects anything
            // above 65535, so "70000" leaves the width as it was.
            if (!string.IsNullOrEmpty(input) && ushort.TryParse(input, out ushort width))
            {
                _activeView.TabWidth = width;
            }
        }

        private void OnEvent_ViewSetMaxLineLength(object sender, EventArgs e)
        {
            if (_activeView == null)
            {
                return;
            }
            // Same flow as the tab width prompt: digits only, prefilled with the current value,
            // applied only when it parses as a ushort.
            string input = FormInputDialog.QueryUserInput(
                this, System.Drawing.SystemIcons.Question,
                "Max line width",
                "Enter max width of lines",
                initialHeading: null,
                HorizontalAlignment.Right,
                inputPattern: new System.Text.RegularExpressions.Regex(@"\d+"),
                initialInput: _activeView.MaxLineLength.ToString(),
                buttonLabels: null);
            if (!string.IsNullOrEmpty(input) && ushort.TryParse(input, out ushort width))
            {
                _activeView.MaxLineLength = width;
            }
        }

        /// <summary>
        /// With no view, or a view without a file, the check mark falls on HardColumnBound.
        /// </summary>
        private void OnEvent_ViewLineWrapMode_DropDown(object sender, EventArgs e)
        {
            LineWrapMode mode = LineWrapMode.HardColumnBound;
            if (_activeView != null && _activeView.TextFile != null)
            {
                mode = _activeView.LineWrapMode;
            }
            _miViewLineWrapModeHardColumn.Checked = mode == LineWrapMode.HardColumnBound;
            _miViewLineWrapModeSoftColumn.Checked = mode == LineWrapMode.SoftColumnBound;
            _miViewLineWrapModeHardViewport.Checked = mode == LineWrapMode.HardViewportBound;
            _miViewLineWrapModeSoftViewport.Checked = mode == LineWrapMode.SoftViewportBound;
        }

        private void OnEvent_ViewLineWrapMode(object sender, EventArgs e)
        {
            // The current mode is the starting value, so a sender that matches none of the four
            // items reapplies the mode already in effect.
            LineWrapMode mode = _activeView != null ? _activeView.LineWrapMode : LineWrapMode.HardColumnBound;
            if (sender == _miViewLineWrapModeHardColumn)
            {
                mode = LineWrapMode.HardColumnBound;
            }
            else if (sender == _miViewLineWrapModeSoftColumn)
            {
                mode = LineWrapMode.SoftColumnBound;
            }
            else if (sender == _miViewLineWrapModeHardViewport)
            {
                mode = LineWrapMode.HardViewportBound;
            }
            else if (sender == _miViewLineWrapModeSoftViewport)
            {
                mode = LineWrapMode.SoftViewportBound;
            }
            if (_activeView != null)
            {
                _activeView.LineWrapMode = mode;
                // The mode is read back after setting it, so the check marks show what the view
                // actually holds rather than what was requested.
                mode = _activeView.LineWrapMode;
            }
            _miViewLineWrapModeHardColumn.Checked = mode == LineWrapMode.HardColumnBound;
            _miViewLineWrapModeSoftColumn.Checked = mode == LineWrapMode.SoftColumnBound;
            _miViewLineWrapModeHardViewport.Checked = mode == LineWrapMode.HardViewportBound;
            _miViewLineWrapModeSoftViewport.Checked = mode == LineWrapMode.SoftViewportBound;
        }

        private void OnEvent_ViewStyle_DropDown(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem styleMenu)
            {
                // Items are matched by their string Tag against the view's mode name, ignoring
                // case. With no active view the name is null, so nothing is checked.
                string modeName = _activeView?.ViewModeName;
                foreach (ToolStripMenuItem item in styleMenu.DropDownItems)
                {
                    item.Checked = item.Tag != null && StringComparer.OrdinalIgnoreCase.Equals((string)item.Tag, modeName);
                }
            }
        }

        private void OnEvent_ViewStyle_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e == null || e.ClickedItem == null || e.ClickedItem.Tag == null || _activeView == null)
            {
                return;
            }
            try
            {
                // The item's Tag is the mode name handed to SetViewMode, and its visible Text is
                // used in the status message. A failure is shown instead of leaving the click half
                // done.
                SetViewMode(_activeView, e.ClickedItem.Tag.ToString());
                _activeView.SetOperationStatusMessage(string.Format("{0} mode active", e.ClickedItem.Text));
            }
            catch (Exception ex)
            {
                this.ShowException(ex);
            }
        }

        private void OnEvent_ViewNarrow(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandNarrowView(_activeView, null);
            }
        }

        private void OnEvent_ViewWiden(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandWidenView(_activeView, null);
            }
        }

        private void OnEvent_ViewRecountLineNumber(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandRecountLineNum(_activeView, null);
            }
        }

        private void OnEvent_ViewBookmarks(object sender, EventArgs e)
        {
            try
            {
                // The bookmark store is reloaded from disk first, so the dialog lists what is
                // currently saved.
                if (_bookmarks.Load() && _activeView != null)
                {
                    // Reload bookmarks for active view only if and only if bookmars are effectively updated.
                    UpdateBookmarks(_activeView.TextFile);
                }

                using (var form = new FormBookmarks())
                {
                    // The dialog is modal. Its removals and edits are applied to the shared store
                    // only after it closes, even when it was cancelled.
                    form.Initialize(_bookmarks.List());
                    DialogResult ret = form.ShowDialog(this);
                    if (form.RemovedBookmarks != null)
                    {
                        // Removals are applied before the save below, so deleted bookmarks do not
                        // come back the next time the store is loaded.
                        foreach (var bm in form.RemovedBookmarks)
                        {
                            _bookmarks.Remove(bm);
                        }
                    }
                    if (form.HasChanges && _activeView != null)
                    {
                        // Reload bookmarks for active view only if and only if bookmarks are edited.
                        UpdateBookmarks(_activeView.TextFile);
                    }
                    // The store is written when it reports changes of its own or when the dialog
                    // edited entries, and not otherwise.
                    if (_bookmarks.HasModification || form.HasChanges)
                    {
                        _bookmarks.Save();
                    }
                    // Navigation happens last, after saving, and only when the user confirmed with
                    // OK and picked a bookmark.
                    if (ret == DialogResult.OK && form.SelectedBookmark != null)
                    {
                        this.NavigateToBookmark(form.SelectedBookmark);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ShowException(ex);
            }
        }

        private void OnEvent_ViewFindBackward(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandFindBackward(_activeView, null);
            }
        }

        private void OnEvent_ViewFindForward(object sender, EventArgs e)
        {
            if (_activeView != null)
            {
                CommandFindForward(_activeView, null);
            }
        }

        private void OnEvent_Window_DropDown(object sender, EventArgs e)
        {
            // Ungroup needs at least two tabs here, and Regroup needs at least two open windows.
            // Example: with 3 tabs and index 2 selected, Left and Shift Left are enabled while
            // Right and Shift Right are not, because 2 + 1 < 3 is false.
            _miWindowUngroup.Enabled = _tabBar.TabCount > 1;
            _miWindowRegroup.Enabled = _openWindowCounter > 1;
            _miWindowLeftTab.Enabled = _tabBar.SelectedIndex > 0;
            _miWindowShiftTabLeft.Enabled = _tabBar.SelectedIndex > 0;
            _miWindowRightTab.Enabled = _tabBar.SelectedIndex + 1 < _tabBar.TabCount;
            _miWindowShiftTabRight.Enabled = _tabBar.SelectedIndex + 1 < _tabBar.TabCount;
        }

        private void OnEvent_WindowAlwaysOnTop(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            // TopMost follows the item's Checked state as it stands when the click arrives. A
            // sender that is not a menu item turns TopMost off.
            this.TopMost = (menu != null) && menu.Checked;
        }

        private void OnEvent_WindowNew(object sender, EventArgs e)
        {
            // Window commands act on the form itself and do not need an active view.
            CommandNewWindow(this, null);
        }

        private void OnEvent_WindowClose(object sender, EventArgs e)
        {
            CommandCloseWindow(this, null);
        }

        private void OnEvent_WindowUngroup(object sender, EventArgs e)
        {
            CommandUngroupWindow(this, null);
        }

        private void OnEvent_WindowRegroup(object sender, EventArgs e)
        {
            CommandRegroupWindow(this, null);
        }

        private void OnEvent_WindowLeftTab(object sender, EventArgs e)
        {
            CommandLeftTabWindow(this, null);
        }

        private void OnEvent_WindowRightTab(object sender, EventArgs e)
        {
            CommandRightTabWindow(this, null);
        }

        private void OnEvent_WindowSeekTab(object sender, EventArgs e)
        {
            CommandSeekTabWindow(this, null);
        }

        private void OnEvent_WindowShiftTabLeft(object sender, EventArgs e)
        {
            CommandShiftTabLeft(this, null);
        }

        private void OnEvent_WindowShiftTabRight(object sender, EventArgs e)
        {
            CommandShiftTabRight(this, null);
        }

        private void OnEvent_WindowSeekWindow(object sender, EventArgs e)
        {
            CommandSeekWindow(this, null);
        }

        private void OnEvent_WindowReopenWorkspace(object sender, EventArgs e)
        {
            CommandReopenWorkspace(this, null);
        }

        private void OnEvent_WindowControlWindows(object sender, EventArgs e)
        {
            CommandControlWindows(this, null);
        }

        private void OnEvent_HelpAbout(object sender, EventArgs e)
        {
            // The About box is shown modally and disposed when it closes.
            using (var form = new FormAbout())
            {
                form.ShowDialog();
            }
        }

        private void OnEvent_HelpOnline(object sender, EventArgs e)
        {
            // Only the Process object is disposed here; the program it started keeps running.
            using (var proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = "http://www.vendor.example/editor.html";
                proc.Start();
            }
        }

        private void OnEvent_HelpShortcuts(object sender, EventArgs e)
        {
            // The key-binding file lives in the user's local data folder and is opened in a mode
            // that allows it not to exist yet.
            string keyBindingFilePath = System.IO.Path.Combine(AppContext.LocalUserDataPath, KEYBINDING_FILE_NAME);
            TextFile file = null;
            TextFileView view = null;
            FormEditor form = null;
            try
            {
                bool newFile = false;
                bool opened;
                
                file = OpenTextFile(keyBindingFilePath, System.Text.Encoding.UTF8, RawDataFile.OpenMode.NewFile, out opened);
                // When opened is true, the code looks for an existing view of the same file
                // object, brings its form forward and stops. If no view belongs to a FormEditor,
                // it falls through and opens a new view.
                if (opened)
                {
                    foreach (int index in _openViews.ItemIndexes)
                    {
                        TextFileView openView = _openViews[index];
                        if (object.ReferenceEquals(openView.TextFile, file))
                        {
                            form = openView.FindForm() as FormEditor;
                            if (form != null)
                            {
                                _openViews.PickUp(index);
                                form.Activate(openView);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // A file that does not exist on disk yet is filled from the gzip-compressed
                    // key-binding resource in the assembly.
                    if (file.IsNewFile)
                    {
                        newFile = true;
                        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RALRAREX.Editor.Resources.KeyBinding.xml.gz"))
                        using (var ungzipped = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                        {
                            file.InsertStream(0L, ungzipped, null);
                        }
                        // Clearing the modified flag keeps the seeded default text from counting
                        // as an unsaved edit.
                        file.ForgetModification();
                    }
                }

                // An untouched blank new document in the active view is closed silently so the
                // key-binding file can take its place. This happens only when the key-binding file
                // already exists on disk and the view has no pending tasks.
                if (!file.IsNewFile && _activeView != null &&
                    !_activeView.HasPostedTasks &&
                    _activeView.TextFile != null && _activeView.TextFile.IsNewFile && !_activeView.TextFile.Modified)
                {
                    this.CloseTextView(_activeView, interactive: false);
                }
                // A separate window is used only when there is an active view and _upUseWindows is
                // set.
                view = this.OpenTextView(file, newWindow: (_activeView != null && _upUseWindows));
                if (!opened)
                {
                    form = (FormEditor)view.FindForm();
                    try
                    {
                        // A freshly seeded file starts an empty log, as a new file does in OpenTextView.
                        // Errors here are reported by the form that owns the new view.
                        form.AttachLogFile(view, newFile);
                    }
                    catch (Exception ex)
                    {
                        form.ShowException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure before or during opening the view is reported as a failed file open
                // by this form.
                this.ShowException("Open file failed.", ex);
            }
        }

        /// <summary>
        /// Only one embedded dialog exists per form. The old one saves its state and is removed and
        /// disposed before the new one loads its state and is docked at the bottom.
        /// </summary>
        private void SetEmbeddedDialog(EmDialog dialog)
        {
            // 現状の埋め込みのダイアログは Ｄｉｓｐｏｓｅ
            if (_dialogPanel != null)
            {
                _dialogPanel.SaveState();
                this.Controls.Remove(_dialogPanel);
                _dialogPanel.Dispose();
            }
            _dialogPanel = dialog;
            if (dialog != null)
            {
                dialog.LoadState();
                dialog.Dock = DockStyle.Bottom;
                this.Controls.Add(dialog);
                // WinForms docks controls from the highest child index down, so putting the status
                // strip last docks it first: it stays along the bottom edge and the dialog sits
                // just above it.
                this.Controls.SetChildIndex(_statusStrip, this.Controls.Count - 1);
            }
        }

        internal void OnDialogClosed(EmDialog dialog)
        {
            // A close from a dialog that has already been replaced is ignored, so a late call
            // cannot clear the current panel.
            if (object.ReferenceEquals(_dialogPanel, dialog))
            {
                _dialogPanel = null;
                this.Controls.Remove(dialog);
                // Keyboard focus goes back to the view; Mono already names it ActiveControl, so only Focus moves it.
                _activeView?.Focus();
                // ダイアログが単なるパネルなので Ｄｉｓｐｏｓｅ は呼び出し側で面倒をみる必用がある
                //   (エディタが Ｄｉｓｐｏｓｅ する)
            }
        }

        /// <summary>
        /// An open dialog of the same type is kept, with its contents, and only focused again. Any
        /// other type replaces it through SetEmbeddedDialog.
        /// </summary>
        private void OnEvent_DialogJump_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogJump))
            {
                this.SetEmbeddedDialog(new EmDialogJump());
            }
            // ActiveControl is cleared before Focus, so focus starts from the panel itself rather
            // than from the child that last held it.
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogSearch_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogSearch))
            {
                this.SetEmbeddedDialog(new EmDialogSearch());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_Replace_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogReplace))
            {
                this.SetEmbeddedDialog(new EmDialogReplace());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogRemoveMatchingLines_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogRemoveMatchingLines))
            {
                this.SetEmbeddedDialog(new EmDialogRemoveMatchingLines());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogRemoveDuplicateLines_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogRemoveDuplicateLines))
            {
                this.SetEmbeddedDialog(new EmDialogRemoveDuplicateLines());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogSortLines_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogSortLines))
            {
                EmDialogSortLines dialog = new EmDialogSortLines();

                // Sort keys are prefilled from a column selection only when the dialog is newly
                // created; reopening an existing one keeps what the user typed.
                TextView.ViewModel viewModel = _activeView != null ? _activeView.ShownModel : null;
                if ((viewModel != null) &&
                    viewModel.Flags.HasFlag(TextView.ViewModelFlags.ColumnSelection) &&
                    (viewModel.SelectionStartColumn < viewModel.SelectionEndColumn))
                {
                    // The selection's start column is zero-based and its end column is exclusive,
                    // so both become 1-based inclusive by adding 1 to the start only. Example:
                    // columns 4 to 10 become "5-10".
                    dialog.KeyColumns = string.Format("{0}-{1}",
                        1 + viewModel.SelectionStartColumn, viewModel.SelectionEndColumn);
                }
                this.SetEmbeddedDialog(dialog);
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogConvertEncoding_Open(object sender, EventArgs e)
        {
            // Unlike Sort Lines, the encoding is written even when the dialog was already open.
            if (!(_dialogPanel is EmDialogConvertEncoding))
            {
                this.SetEmbeddedDialog(new EmDialogConvertEncoding());
            }
            if (_activeView != null && _activeView.TextFile != null)
            {
                // Prefills the source encoding with the active file's WebName on every open.
                ((EmDialogConvertEncoding)_dialogPanel).SourceEncoding = _activeView.TextFile.Encoding.WebName;
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_DialogRepeatNext_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogRepeat))
            {
                this.SetEmbeddedDialog(new EmDialogRepeat());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }

        private void OnEvent_InsertFile_Open(object sender, EventArgs e)
        {
            if (!(_dialogPanel is EmDialogFilePath))
            {
                this.SetEmbeddedDialog(new EmDialogFilePath());
            }
            _dialogPanel.ActiveControl = null;
            _dialogPanel.Focus();
        }
        #endregion

        /// <summary>
        /// ファイル位置の更新に従って、ブックマークする。
        /// </summary>
        /// <param name="file"></param>
        /// <param name="position"></param>
        /// <param name="stripLength"></param>
        /// <param name="editLength"></param>
        private static void OnEvent_FileEdit_UpdateBookmarks(RawDataFile file, long position, long stripLength, long editLength)
        {
            // The shared bookmark store shifts the positions it holds for this file path around
            // the edit. The file's bookmarks are pushed to views again only when that call returns
            // true.
            if (_bookmarks.AdjustFilePosition(file.FilePath, position, stripLength, editLength))
            {
                UpdateBookmarks(file);
            }
        }
        #region ****  UI 状態更新  ****
        private void OnEvent_messageBar_DoubleClick(object sender, EventArgs e)
        {
            // The stored exception is shown with its details in the standard thread exception
            // dialog, titled with the product name. Without one, double-clicking does nothing.
            if (_exception != null)
            {
                using (var form = new System.Windows.Forms.ThreadExceptionDialog(_exception))
                {
                    form.Text = System.Windows.Forms.Application.ProductName;
                    form.ShowDialog();
                }
            }
        }

        private void OnEvent_TextViewOperationStatus(object sender, OperationStatus eventArgs)
        {
            // A null status clears the message and hides the progress bar. Every branch except the
            // progress one hides the bar.
            if (eventArgs == null)
            {
                this.ShowStatus(null); _progressBar.Visible = false;
            }
            else if (eventArgs.IsProgress)
            {
                int max = _progressBar.ProgressBar.Maximum;
                // Progress is scaled to the bar's Maximum and capped there. Example: Maximum 100
                // and Progress 0.37 gives 37, while 1.2 gives 120, which is capped to 100.
                _progressBar.ProgressBar.Value = Math.Min(max, Convert.ToInt32(max * eventArgs.Progress));
                // During progress the message changes only when new text comes with the update, so
                // the last message stays visible while the value moves.
                if (eventArgs.Status != null)
                {
                    this.ShowStatus(eventArgs.Status);
                }
                _progressBar.Visible = true;
            }
            else if (eventArgs.IsError)
            {
                this.ShowException(eventArgs.Status, eventArgs.Exception); _progressBar.Visible = false;
            }
            else
            {
                this.ShowStatus(eventArgs.Status); _progressBar.Visible = false;
            }
        }

        private void OnEvent_TextViewPositionChanged(object sender, TextFilePosition e)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // The readout is line : column : character : position, and each part shows "-" when it
            // is unknown.
            if (sender == null || e == null)
            {
                b.Append("- : - : - : -");
            }
            else
            {
                if (e.Line == 0L)
                {
                    b.Append('-');
                }
                else
                {
                    b.AppendFormat("{0:N0}", e.Line);
                }
                b.Append(" : ");
                // ushort.MaxValue marks an unknown column. Columns are shown 1-based.
                if (e.Column == ushort.MaxValue)
                {
                    b.Append('-');
                }
                else
                {
                    b.AppendFormat("{0:N0}", e.Column + 1);
                    // When the start column lies between 1 and the caret column, the width counted
                    // from it is added. Example: Column 9 and StartColumn 4 show "10 (+6)".
                    if (e.StartColumn > 0 && e.StartColumn <= e.Column)
                    {
                        b.AppendFormat(" (+{0:N0})", e.Column - e.StartColumn + 1);
                    }
                }
                b.Append(" : ");
                if (e.Character < 0)
                {
                    b.Append('-');
                }
                else
                {
                    b.AppendFormat("{0:D}", e.Character);
                }
                b.Append(" : ");
                if (e.Position < 0L)
                {
                    b.Append('-');
                }
                else if (_positionUnitByte.Checked)
                {
                    // Byte positions are shown 1-based, so offset 0 displays as 1.
                    b.AppendFormat("{0:N0}", 1 + e.Position);
                }
                else if (_positionUnitPct.Checked && _activeView.TextFile.Size > 0L)
                {
                    // The percentage uses the active view's file size with four decimals. Example:
                    // 512 of 2048 bytes shows 25.0000. A zero-size file, or no unit checked, falls
                    // through to "-".
                    b.AppendFormat("{0:F4}", e.Position * 100.0 / _activeView.TextFile.Size);
                }
                else
                {
                    b.Append('-');
                }
            }
            _positionBar.Text = b.ToString();
        }

        private void OnEvent_PositionUnitClicked(object sender, EventArgs e)
        {
            // The two unit items behave like radio buttons, and the selector's label copies the
            // clicked item's text.
            _positionUnitByte.Checked = (sender == _positionUnitByte);
            _positionUnitPct.Checked = (sender == _positionUnitPct);
            _positionUnitSelector.Text = ((ToolStripMenuItem)sender).Text;
            if (_activeView != null)
            {
                // The readout is refreshed at once from the caret, so it does not wait for the
                // next caret move to show the new unit.
                this.OnEvent_TextViewPositionChanged(_activeView, _activeView.CaretPosition);
            }
        }
        #endregion

        /// <summary>
        /// ユーザーが使用しているリソースをすべてクリーンアップします。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer's component container is disposed only on an explicit dispose and only
            // if it was created, before the base form releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
