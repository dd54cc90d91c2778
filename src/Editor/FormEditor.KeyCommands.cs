/*
 * Routes key presses for the editor form and holds the commands those keys run. ProcessDialogKey
 * looks each key up in the key map, where a value can be a form command, a nested map for
 * multi-key chords, or a command for the text view. Two fields carry state from one key to the
 * next: _keystrokeHandler holds either a pending one-shot form command or the nested map to search
 * next, and _keystrokeCaptured holds the text of the chord typed so far. Prompt commands arm a
 * handler for the next key, and the matching follow-up command reads that key. Most commands are
 * static methods with a KeyboardCommand name that take either the form or the active TextFileView.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using RALRAREX.WinAPI;
using RALRAREX.Common;
using System.IO;

namespace RALRAREX.Editor
{
	partial class FormEditor : Form
	{
		/// <summary>
		/// True when Shift is part of the key data, so a caret movement extends the selection
		/// instead of only moving. A null argument gives false, which means a plain move.
		/// </summary>
		static bool IsSelectingMovement(KeyEventArgs e)
		{
			return e != null && (e.KeyData & Keys.Shift) == Keys.Shift;
		}
		/// <summary>
		/// Returns true when the key was used here, including when it was recorded as part of an
		/// unfinished chord. Returns false to let normal key handling go on. A pending one-shot
		/// handler takes the next key before any map lookup is done.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Returns before any state is read or cleared, so a pending handler and the captured
			// chord text are still there when the next real key arrives.
			if (Keystroke.IsModifierKey(keyData))
				return false;

			// A FormKeyEventHandler stored here by a prompt command, such as Tool.PromptExecute or
			// View.PromptJumpToBookmark, gets this key whatever the key map says. It is cleared so
			// that it runs only once.
			FormKeyEventHandler handler = _keystrokeHandler as FormKeyEventHandler;
			if (handler != null)
				_keystrokeHandler = null;
			else
			{
				// Clears any status text left by an earlier "captured, await next" message.
				ShowStatus(null);

				// A nested map stored by the previous chord key is searched first. Without one,
				// the search starts at the root map _formKeyEventHandler.
				Dictionary<Keys, object> handlerDict = (_keystrokeHandler as Dictionary<Keys, object>) ?? _formKeyEventHandler;

				// Cleared before the lookup so that an unmatched key ends the chord. It is set
				// again only when the value found is itself another map.
				_keystrokeHandler = null;

				object o;
				// The value found can be a form command, a nested map, or a text view command. Any
				// other type, or no entry, leaves both handler and _keystrokeHandler null.
				if (handlerDict != null && handlerDict.TryGetValue(keyData, out o))
				{
					// Allow to cascade dictionaries
					handler = o as FormKeyEventHandler;
					if (handler == null) // not a keystroke command
					{
						_keystrokeHandler = o as Dictionary<Keys, object>; // dictionary?
						// A view command runs only when a view is active and has focus. Otherwise
						// it is dropped here and the key falls through to the unassigned-key
						// handling below.
						if (_keystrokeHandler == null && _activeView != null)
						{
							TextFileView.KeyEventHandler viewHandler = o as TextFileView.KeyEventHandler;
							if (viewHandler != null && _activeView.Focused)
							{
								// Let the text view capture the next key as well ...
								string captured = _keystrokeCaptured == null ? 
									Keystroke.Format(keyData) : _keystrokeCaptured + "," + Keystroke.Format(keyData);
								// The chord text now goes with the view's handler, so the form's
								// copy is cleared. Otherwise a later key would be reported with a
								// stale prefix.
								_keystrokeCaptured = null;
								_activeView.SetNextKeyHandler(captured, viewHandler);
								return false;
							}
						}
					}
				}
			}
			// Reached with either the pending one-shot handler or the command just found in the
			// map. Either way the chord is finished.
			if (handler != null)
			{
				_keystrokeCaptured = null;

				// The args start out handled and with the key press suppressed. A command can set
				// Handled back to false so the key is passed on to normal processing, because the
				// return value is taken from e.Handled.
				KeyEventArgs e = new KeyEventArgs(keyData);
				e.Handled = true;
				e.SuppressKeyPress = true;
				handler(this, e);
				return e.Handled;
			}

			// Set only when the key led to a nested map. The key is added to the chord text: the
			// first key gives its formatted name, and each later key adds a comma and its own
			// name.
			if (_keystrokeHandler != null)
			{
				// Stay listening ...
				_keystrokeCaptured = _keystrokeCaptured == null ? Keystroke.Format(keyData) : _keystrokeCaptured + "," + Keystroke.Format(keyData);
				ShowStatus(string.Format("Keystroke <{0}> captured. Await next ...", _keystrokeCaptured));
				return true;
			}
			else if (_keystrokeCaptured != null)
			{
				// Warns only when the unmatched key ended a chord that had started. A single key
				// with no map entry is passed on without a message.
				ShowWarning(string.Format("Keystroke <{0},{1}> is unassigned.", _keystrokeCaptured, Keystroke.Format(keyData)));
				_keystrokeCaptured = null;
			}

			return false;
		}

		#region FormEditor Commands

		[KeyboardCommand("AbortOperation")]
		static void CommandAbortOperation(FormEditor form, KeyEventArgs e)
		{
			form._activeView?.SetNextKeyHandler(null); // Escape also ends a key prompt of the view
			// The view's pending key prompt is cancelled first, so after an abort no later key is
			// taken as a register or macro choice.
			form.OnRequestAbortOperation(form, e);
		}

		[KeyboardCommand("Dialog.Jump")]
		static void CommandDialogJump(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogJump_Open(form, e);
		}

		[KeyboardCommand("Dialog.Search")]
		static void CommandDialogSearch(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogSearch_Open(form, e);
		}

		[KeyboardCommand("Dialog.Replace")]
		static void CommandDialogReplace(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_Replace_Open(form, e);
		}

		[KeyboardCommand("Dialog.RemoveMatchingLines")]
		static void CommandDialogRemoveMatchingLines(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogRemoveMatchingLines_Open(form, e);
		}

		[KeyboardCommand("Dialog.RemoveDuplicateLines")]
		static void CommandDialogRemoveDuplicateLines(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogRemoveDuplicateLines_Open(form, e);
		}

		[KeyboardCommand("Dialog.SortLines")]
		static void CommandDialogSortLines(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogSortLines_Open(form, e);
		}

		[KeyboardCommand("Dialog.ConvertEncoding")]
		static void CommandDialogConvertEncoding(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogConvertEncoding_Open(form, e);
		}

		[KeyboardCommand("Dialog.RepeatNext")]
		static void CommandDialogRepeatNext(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_DialogRepeatNext_Open(form, e);
		}

		[KeyboardCommand("Dialog.InsertFile")]
		static void CommandDialogInsertFile(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_InsertFile_Open(form, e);
		}

		[KeyboardCommand("File.New")]
		static void CommandNewFile(FormEditor form, KeyEventArgs e)
		{
			try
			{
				// The three New commands differ only in the two final flags. File.New takes both
				// flags from _upUseWindows, NewInWindow passes true for both, and NewInTab passes
				// false for both.
				form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, _upUseWindows, _upUseWindows);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.NewInWindow")]
		static void CommandNewFileInWindow(FormEditor form, KeyEventArgs e)
		{
			try
			{
				form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, true, true);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.NewInTab")]
		static void CommandNewFileInTab(FormEditor form, KeyEventArgs e)
		{
			try
			{
				form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, false, false);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.Open")]
		static void CommandOpenFile(FormEditor form, KeyEventArgs e)
		{
			try
			{
				// If the dialog is cancelled or closed, nothing is opened.
				if (form._dialogFileOpen.ShowDialog(form) != DialogResult.OK)
					return;

				form.OpenTextView(form._dialogFileOpen.FileName, null, RawDataFile.OpenMode.ExistingFile, _upUseWindows, false);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.Save")]
		static void CommandSaveFile(FormEditor form, KeyEventArgs e)
		{
			try
			{
				// Stops the command when EnsureNoOperationInProgress returns false. Save, Save As,
				// Close and Window.Close all share this check.
				if (!form.EnsureNoOperationInProgress())
					return;

				// Save currently open view ...
				if (form._activeView == null || !form._activeView.TextFile.Modified) 
					return;

				// The argument false saves to the file's current path. Save As passes true and
				// skips the Modified check, so an unchanged file can still be written under a new
				// name.
				form.SaveTextFile(false);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.SaveAs")]
		static void CommandSaveFileAs(FormEditor form, KeyEventArgs e)
		{
			try
			{
				if (!form.EnsureNoOperationInProgress())
					return;

				// Save currently open view as ...
				if (form._activeView == null) return;

				form.SaveTextFile(true);
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("File.Close")]
		static void CommandCloseFile(FormEditor form, KeyEventArgs e)
		{
			try
			{
				if (!form.EnsureNoOperationInProgress())
					return;

				if (form._activeView == null || form._activeView.TextFile == null) return;

				// Closing can leave the form with no active view. That case is handled in the same
				// way as in Window.Close.
				form.CloseTextFile(form._activeView.TextFile, true);
				if (form._activeView == null)
				{
					// When _openViews.Top is below zero, a fresh temporary file is opened so the
					// form keeps a view. Otherwise the now empty form closes itself.
					if (_openViews.Top < 0)
						form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, _upUseWindows, false);
					else
						form.Close();
				}
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		#endregion

		#region TextFileView Commands

		[KeyboardCommand("Edit.InsertSpecialCharacter")]
		static void CommandCaptureAndInsertNonPrintable(TextFileView view, KeyEventArgs e)
		{
			// The view itself takes the next typed character and inserts it, so no follow-up
			// command is set up here.
			view.CaptureNextCharacter();
		}

		[KeyboardCommand("Edit.PromptInsertRegister")]
		static void CommandPromptInsertRegister(TextFileView view, KeyEventArgs e)
		{
			// Prompt step of a two-key command: the view's next key goes to CommandInsertRegister,
			// which picks the register. The same prompt-then-handler pattern is used by every
			// register and macro prompt below.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandInsertRegister));
			view.PostStatus("Insert register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("Edit.InsertRegister")]
		static void CommandInsertRegister(TextFileView view, KeyEventArgs e)
		{
			// A result of -1 means the key was Escape or not a digit, so nothing is posted to the
			// view.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdInsertRegister(registerKey));
		}

		[KeyboardCommand("AdEdit.PromptRegisterClear")]
		static void CommandPromptRegisterClear(TextFileView view, KeyEventArgs e)
		{
			// The next key picks which register is cleared.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterClear));
			view.PostStatus("clear register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterClear")]
		static void CommandRegisterClear(TextFileView view, KeyEventArgs e)
		{
			// Only a register number from 0 to 9 posts the clear command.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdClearRegister(registerKey));
		}

		[KeyboardCommand("AdEdit.PromptRegisterStoreSelection")]
		static void CommandPromptRegisterStoreSelection(TextFileView view, KeyEventArgs e)
		{
			// The next key picks the register that receives the current selection.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterStoreSelection));
			view.PostStatus("Store in register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterStoreSelection")]
		static void CommandRegisterStoreSelection(TextFileView view, KeyEventArgs e)
		{
			// Stores the selection in the chosen register when the key gave a valid register
			// number.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdStoreInRegister(registerKey));
		}

		[KeyboardCommand("AdEdit.PromptRegisterStorePosition")]
		static void CommandPromptRegisterStorePosition(TextFileView view, KeyEventArgs e)
		{
			// The next key picks the register that receives the caret position.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterStorePosition));
			view.PostStatus("Store caret position in register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterStorePosition")]
		static void CommandRegisterStorePosition(TextFileView view, KeyEventArgs e)
		{
			// Stores the caret position when the key gave a valid register number.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdStorePositionInRegister(registerKey));
		}

		[KeyboardCommand("AdEdit.PromptRegisterReturnToPosition")]
		static void CommandPromptRegisterReturnToPosition(TextFileView view, KeyEventArgs e)
		{
			// The next key picks the register whose stored position the caret jumps back to.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterReturnToPosition));
			view.PostStatus("Return to stored position: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterReturnToPosition")]
		static void CommandRegisterReturnToPosition(TextFileView view, KeyEventArgs e)
		{
			// Moves the caret to the position stored in the chosen register.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdRestorePositionFromRegister(registerKey));
		}

		[KeyboardCommand("AdEdit.PromptRegisterIncrement")]
		static void CommandPromptRegisterIncrement(TextFileView view, KeyEventArgs e)
		{
			// The next key picks the register to increase by one.
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterIncrement));
			view.PostStatus("Increment register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterIncrement")]
		static void CommandRegisterIncrement(TextFileView view, KeyEventArgs e)
		{
			// The step is +1. Decrement uses the same command with a step of -1.
			int registerKey = HandleRegisterEvent(view, e);
			if (registerKey >= 0)
				view.Post(TextFileView.CmdIncrementRegister(registerKey, +1L));
		}

		[KeyboardCommand("AdEdit.PromptRegisterDecrement")]
		static void CommandPromptRegisterDecrement(TextFileView view, KeyEventArgs e)
		{
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandRegisterDecrement));
			// The next key picks the register to decrease by one.
			view.PostStatus("Decrement register: Press a registrer corresponding key.");
		}

		[KeyboardCommand("AdEdit.RegisterDecrement")]
		static void CommandRegisterDecrement(TextFileView view, KeyEventArgs e)
		{
			int registerKey = HandleRegisterEvent(view, e);
			// Same command as increment, with a step of -1.
			if (registerKey >= 0)
				view.Post(TextFileView.CmdIncrementRegister(registerKey, -1L));
		}

		/// <summary>
		/// Maps the key that answers a register prompt to a register number. Escape gives -1 with
		/// no message. The digit keys D0 to D9 give 0 to 9; for example, D7 gives 7. Any other key
		/// posts "Register unknown" and gives -1. The digit check uses KeyCode, so a digit pressed
		/// with a modifier still counts. The Escape check compares the full KeyData, so
		/// Shift+Escape is reported as an unknown register.
		/// </summary>
		static int HandleRegisterEvent(TextFileView view, KeyEventArgs keys)
		{
			if (keys.KeyData == Keys.Escape)
				return -1;
			else if (keys.KeyCode < Keys.D0 || keys.KeyCode > Keys.D9 || keys.KeyCode >= Keys.D0 + 10)
			{
				view.PostStatus("Register unknown");
				return -1;
			}
			return (int)keys.KeyCode - (int)Keys.D0;
		}

		[KeyboardCommand("AdEdit.PromptMacroCapture")]
		static void CommandPromptMacroCapture(TextFileView view, KeyEventArgs e)
		{
			// Works as a toggle: while a capture is running, the same command ends it. Otherwise
			// it asks for the shortcut key of the new macro.
			if (view.IsMacroCapture)
			{
				view.FinishMacroCapture();
				view.PostStatus("Macro captured.");
			}
			else
			{
				view.PostStatus("Capture macro: Press a macro shortkey or space.");
				view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandMacroCapture));
			}
		}

		[KeyboardCommand("AdEdit.MacroCapture")]
		static void CommandMacroCapture(TextFileView view, KeyEventArgs e)
		{
			if (e.KeyData == Keys.Escape)
				return;                    // cancelled

			char ch;
			// Turns the key into a one-character macro name: D0 to D9 become '0' to '9', and A to
			// Z become 'A' to 'Z' (for example, Keys.C gives 'C'). Only KeyCode is read, so
			// modifiers are ignored.
			if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
				ch = Convert.ToChar(Convert.ToInt32('0') + ((int)e.KeyCode - (int)Keys.D0));
			else if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
				ch = Convert.ToChar(Convert.ToInt32('A') + ((int)e.KeyCode - (int)Keys.A));
			else if (e.KeyCode == Keys.Space)
			{
				view.PostStatus(null);

				// Space opens the macro selector instead. It is set up here before
				// _macroSelectorWindow is used, and the flag true tells Prepare this is a capture.
				InitMacroSelectorWindow();
				_macroSelectorWindow.Prepare(view, true);
				_macroSelectorWindow.Show(view.FindForm().Handle);
				return;
			}
			else
			{
				view.PostStatus("invalid shortcut");
				return;
			}

			view.PostStatus("Continue with macro ...");

			// Start storing the macro with a shortcut key:
			// - Insert the key in front of the macro list
			// - Restart macro processing from the very beginning
			StartMacroCapture(view, new string(ch, 1));
		}

		[KeyboardCommand("AdEdit.PromptMacroPlayback")]
		static void CommandPromptMacroPlayback(TextFileView view, KeyEventArgs e)
		{
			view.PostStatus("Playback macro: Press a macro shortkey or space.");
			view.SetNextKeyHandler(new TextFileView.KeyEventHandler(CommandMacroPlayback));
		}

		[KeyboardCommand("AdEdit.MacroPlayback")]
		static void CommandMacroPlayback(TextFileView view, KeyEventArgs e)
		{
			if (e.KeyData == Keys.Escape)
				return;                    // cancelled

			char ch;
			// Same key-to-name mapping as capture. Space opens the selector with Prepare's flag
			// set to false, for playback.
			if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
				ch = Convert.ToChar(Convert.ToInt32('0') + ((int)e.KeyCode - (int)Keys.D0));
			else if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
				ch = Convert.ToChar(Convert.ToInt32('A') + ((int)e.KeyCode - (int)Keys.A));
			else if (e.KeyCode == Keys.Space)
			{
				view.PostStatus(null);

				InitMacroSelectorWindow();
				_macroSelectorWindow.Prepare(view, false);
				_macroSelectorWindow.Show(view.FindForm().Handle);
				return;
			}
			else
			{
				view.PostStatus("invalid shortcut");
				return;
			}

			// Start playback with the given shortcut
			if (!PlaybackMacro(view, new string(ch, 1)))
				view.PostStatus("macro is not available.");
		}

		[KeyboardCommand("Tool.Configure")]
		static void CommandConfigureExTools(FormEditor form, KeyEventArgs e)
		{
			// If the dialog ends with OK, the tool list is saved. Otherwise it is reloaded.
			// ValidateTools runs after a save or a successful reload, but not when Load returns
			// false.
			using (FormConfigTools dlg = new FormConfigTools())
			{
				dlg.Initialize(_externalTools);
				if (dlg.ShowDialog(form) == DialogResult.OK)
					_externalTools.Save();
				else if (!_externalTools.Load())
					return;
				_externalTools.ValidateTools();
			}
		}

		[KeyboardCommand("Tool.PromptExecute")]
		static void CommandPromptExecuteTool(FormEditor form, KeyEventArgs e)
		{
			form.ShowStatus("Press a shortcut to execute external tool");
			// Stored as a one-shot form handler, so ProcessDialogKey passes the next key straight
			// to CommandExecuteTool without any map lookup.
			form._keystrokeHandler = new FormKeyEventHandler(CommandExecuteTool);
		}

		[KeyboardCommand("Tool.Execute")]
		static void CommandExecuteTool(FormEditor form, KeyEventArgs keys)
		{
			form.ShowStatus(null);
			keys.Handled = true;

			if (keys.KeyData == Keys.Escape)
				return;                     // cancelled

			try
			{
				// The key is turned into a character and compared with each tool's Shortcut. The
				// first tool that matches is executed and the search stops.
				char ch = Keystroke.Translate(keys.KeyData);

				bool executed = false;
				foreach (ExternalToolConfiguration tool in _externalTools)
				{
					if (tool.Shortcut == ch)
					{
						executed = true;
						form.ExecuteTool(tool);
						break;
					}
				}

				if (!executed)
					form.ShowWarning("No tool matches the shortcut.");
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("View.PromptSetBookmark")]
		static void CommandPromptSetBookmark(FormEditor form, KeyEventArgs e)
		{
			// The prompt is armed only when a file is open. Otherwise the command does nothing and
			// the next key goes through the normal key map.
			if (form._activeView != null && form._activeView.TextFile != null)
			{
				form._keystrokeHandler = new FormKeyEventHandler(CommandSetBookmark);
				form.ShowStatus("Press a key to assign a shortcut for the bookmark:");
			}
		}

		[KeyboardCommand("View.SetBookmark")]
		static void CommandSetBookmark(FormEditor form, KeyEventArgs e)
		{
			form.ShowStatus(null);
			e.Handled = true;

			TextFileView view = form._activeView;
			if (view == null || view.TextFile == null)
				return;                    // cancelled

			if (e.KeyData == Keys.Escape)
				return;                    // cancelled

			// Allows Space, and key codes from D0 up to Z. Space means toggle: the bookmark gets
			// no shortcut and is stored with the toggle flag.
			if (e.KeyCode != Keys.Space && (e.KeyCode < Keys.D0 || e.KeyCode > Keys.Z))
			{
				form.ShowWarning("Key not allowed");
				return;
			}

			Bookmark bookmark = new Bookmark();

			// Set the bookmark's file path ...
			bookmark.FilePath = view.TextFile.FilePath;
			bool toggle = e.KeyData == Keys.Space;
			if (!toggle)
				bookmark.Shortcut = Keystroke.Translate(e.KeyData);

			// The caret position is read inside a delegate posted to the view. BeginInvoke then
			// queues the store step onto the form's thread, so bookmark storage and status updates
			// run there.
			view.Post(new Func<bool>(delegate
			{
				// Get caret position as text position ...
				view.SafeGetCaretFilePosition().Unpack(out bookmark.Position, out bookmark.OriginalPosition);

				form.BeginInvoke(new Action<Bookmark, bool>(form.FinishKeyCmdSetBookmark), bookmark, toggle);
				return true;
			}));
		}

		/// <summary>
		/// Finishes Set Bookmark on the form's thread once the caret position is known. The
		/// bookmark store is loaded first so Put works on current data. Put returns the bookmark
		/// that held the same shortcut before. If that one belonged to another file that is still
		/// open, that file's markers are refreshed too, and then the active file's markers are
		/// refreshed.
		/// </summary>
		void FinishKeyCmdSetBookmark(Bookmark bookmark, bool toggle)
		{
			try
			{
				_bookmarks.Load();
				Bookmark sameShortcut = _bookmarks.Put(bookmark, toggle);
				if (sameShortcut != null && !PathUtil.AreEqual(sameShortcut.FilePath, bookmark.FilePath))
				{
					// Update bookmarks of two files, if shortcut has been transferred from other file ...
					// Update other file's bookmarks ...
					TextFile file;
					if (_openFiles.TryGetValue(sameShortcut.FilePath, out file))
						UpdateBookmarks(file);
				}
				UpdateBookmarks(_activeView.TextFile);
				ShowStatus("Bookmark set");
			}
			catch (Exception ex)
			{
				ShowException(ex);
			}
		}

		[KeyboardCommand("View.PromptJumpToBookmark")]
		static void CommandPromptJumpToBookmark(FormEditor form, KeyEventArgs e)
		{
			// One-shot form handler: the next key goes to CommandJumpToBookmark.
			form._keystrokeHandler = new FormKeyEventHandler(CommandJumpToBookmark);
			form.ShowStatus("Press a key to jump to related bookmark");
		}

		[KeyboardCommand("View.JumpToBookmark")]
		static void CommandJumpToBookmark(FormEditor form, KeyEventArgs e)
		{
			form.ShowStatus(null);
			e.Handled = true;

			// Space lists all bookmarks. Left or Up moves to the previous marker, Right or Down to
			// the next one, and Escape cancels. Any other key from D0 to Z is looked up as a
			// bookmark shortcut.
			switch (e.KeyData)
			{
				case Keys.Space:
					form.OnEvent_ViewBookmarks(form, e);
					break;
				case Keys.Left:
				case Keys.Up:
					form._activeView.Post(TextFileView.CmdMoveToPreviousMarker);
					break;
				case Keys.Right:
				case Keys.Down:
					form._activeView.Post(TextFileView.CmdMoveToNextMarker);
					break;
				case Keys.Escape:
					break;
				default:
					if (e.KeyCode < Keys.D0 || e.KeyCode > Keys.Z)
					{
						form.ShowWarning("Key not allowed");
						break;
					}
					try
					{
						// When Load reports that it read the store, the active file's markers are
						// refreshed before the lookup.
						bool loaded = _bookmarks.Load();
						if (loaded)
							UpdateBookmarks(form._activeView.TextFile);
						Bookmark bookmark = _bookmarks.GetByShortcut(Keystroke.Translate(e.KeyData));
						if (bookmark == null)
							form.ShowWarning("Bookmark is not assigned");
						else
							form.NavigateToBookmark(bookmark);
					}
					catch (Exception ex)
					{
						form.ShowException(ex);
					}
					break;
			}
		}

		[KeyboardCommand("View.ShowBookmarks")]
		static void CommandShowBookmarks(FormEditor form, KeyEventArgs e)
		{
			form.OnEvent_ViewBookmarks(form, e);
		}

		[KeyboardCommand("View.Narrow")]
		static void CommandNarrowView(TextFileView view, KeyEventArgs e)
		{
			view.Post(TextFileView.CmdNarrowViewToSelection);
		}

		[KeyboardCommand("View.Widen")]
		static void CommandWidenView(TextFileView view, KeyEventArgs e)
		{
			view.Post(TextFileView.CmdWidenView);
		}

		[KeyboardCommand("View.RecountLineNum")]
		static void CommandRecountLineNum(TextFileView view, KeyEventArgs e)
		{
			// The line recount is posted as a delegate, so it runs where the view runs its posted
			// work.
			view.Post(() => view.RecountLineNumber());
		}

		#endregion

		#region Window Commands

		[KeyboardCommand("Window.New")]
		static void CommandNewWindow(FormEditor form, KeyEventArgs e)
		{
			try
			{
				TextFileView view = form._activeView;
				if (view != null && view.TextFile != null)
				{
					// Opens a second view on the same TextFile, then synchronizes it with the view
					// it came from. A null result skips the synchronization.
					TextFileView newView = form.OpenTextView(view.TextFile, _upUseWindows);
					if (newView != null)
						newView.SynchronizeView(view);
				}
			}
			catch (Exception ex)
			{
				form.ShowException("Open a new view failed.", ex);
			}
		}

		[KeyboardCommand("Window.Close")]
		static void CommandCloseWindow(FormEditor form, KeyEventArgs e)
		{
			try
			{
				if (!form.EnsureNoOperationInProgress())
					return;

				// Stops if CloseTextView returns false; otherwise the same empty-form handling as
				// File.Close follows.
				if (!form.CloseTextView(form._activeView, true))
					return;
				if (form._activeView == null)
				{
					if (_openViews.Top < 0)
						form.OpenTextView(AppContext.GenerateUniqueTempFileName(), null, RawDataFile.OpenMode.TemporaryFile, _upUseWindows, false);
					else
						form.Close();
				}
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("Window.Ungroup")]
		static void CommandUngroupWindow(FormEditor form, KeyEventArgs e)
		{
			try
			{
				TextFileView view = form._activeView;
				// Ungrouping needs at least two tabs, so the last view is never moved out of its
				// own form.
				if (view != null && view.TextFile != null && form._tabBar.TabCount > 1)
				{
					FormEditor newForm = UngroupView(view);
					newForm.Activate();
					view.Select();
				}
			}
			catch (Exception ex)
			{
				form.ShowException("Open a new window failed.", ex);
			}
		}

		[KeyboardCommand("Window.Regroup")]
		static void CommandRegroupWindow(FormEditor form, KeyEventArgs e)
		{
			try
			{
				// The target is the first editor form listed after this one in
				// Application.OpenForms, and the fallback is the first one listed before it.
				// Example with forms A, B, C and this form B: A becomes the fallback, B sets
				// newForm to null, and C is chosen. With this form C, no form follows it, so A is
				// used. With no other editor form at all, the command returns.
				if (form._activeView != null && _openWindowCounter > 1)
				{
					FormEditor newForm = form, fallbackForm = null;
					foreach (object o in Application.OpenForms)
					{
						FormEditor curForm = o as FormEditor;
						if (curForm != null)
						{
							if (curForm == form)
								newForm = null;             // pass our window
							else if (newForm == null)
							{
								newForm = curForm;          // this is the 1st window
								break;
							}
							else if (fallbackForm == null)
								fallbackForm = curForm;     // this is an alternative
						}
					}
					if (newForm == null || newForm == form)
					{
						// Last editor has no other one to be grouped in ...
						if (fallbackForm == null)
							return;
						newForm = fallbackForm;
					}

					TextFileView view = form._activeView;
					// Copy the TextFileView from old to new window ...
					form.DetachTextFileView(view);
					// The view is detached from this form before being attached to the target. If
					// the view was the last one here, this form closes afterwards.
					newForm.AttachTextFileView(view, true);
					// Make new window active ...
					if (newForm.WindowState == FormWindowState.Minimized)
						USER32.ShowWindow(newForm.Handle, USER32.WindowShowStyle.Restore);
					newForm.Activate();
					view.Select();
					// Close old window if it holds no more views ...
					if (form._activeView == null)
						form.Close();
				}
			}
			catch (Exception ex)
			{
				form.ShowException(ex);
			}
		}

		[KeyboardCommand("Window.SelectLeftTab")]
		static void CommandLeftTabWindow(FormEditor form, KeyEventArgs e)
		{
			// Moves the selection one tab to the left or right, then scrolls the tab bar so the
			// selected tab is shown.
			form._tabBar.SelectTab(form._tabBar.SelectedIndex - 1);
			form._tabBar.MakeTabVisible(form._tabBar.SelectedIndex);
		}

		[KeyboardCommand("Window.SelectRightTab")]
		static void CommandRightTabWindow(FormEditor form, KeyEventArgs e)
		{
			form._tabBar.SelectTab(form._tabBar.SelectedIndex + 1);
			form._tabBar.MakeTabVisible(form._tabBar.SelectedIndex);
		}

		[KeyboardCommand("Window.SeekTab")]
		static void CommandSeekTabWindow(FormEditor form, KeyEventArgs e)
		{
			// A lookup is pointless with a single tab. The lookup window is half as wide as the
			// active view, or as the form when no view is active.
			if (form._tabBar.TabCount <= 1)
				return;

			Size size = form._activeView != null ? form._activeView.Size : form.Size;
			size.Width /= 2;
			form._tabBar.ShowLookupWindow(size);
		}

		[KeyboardCommand("Window.ShiftTabLeft")]
		static void CommandShiftTabLeft(FormEditor form, KeyEventArgs e)
		{
			form._tabBar.ShiftSelectedTabLeft();
			form._tabBar.MakeTabVisible(form._tabBar.SelectedIndex);
		}

		[KeyboardCommand("Window.ShiftTabRight")]
		static void CommandShiftTabRight(FormEditor form, KeyEventArgs e)
		{
			form._tabBar.ShiftSelectedTabRight();
			form._tabBar.MakeTabVisible(form._tabBar.SelectedIndex);
		}

		[KeyboardCommand("Window.Seek")]
		static void CommandSeekWindow(FormEditor form, KeyEventArgs e)
		{
			// Created once in a static field, limited to a third of the working area's width and
			// half its height, and reused after that. Each call points it at the calling form.
			if (_lookupWindow == null)
			{
				Rectangle rect = SystemInformation.WorkingArea;
				_lookupWindow = new SeekTextViewWindow();
				_lookupWindow.MaxSize = new Size(rect.Width / 3, rect.Height / 2);
				_lookupWindow.ListViewMinLength = 14;
				_lookupWindow.ListViewMinLines = 9;
			}
			_lookupWindow.SetAnchorWindow(form);
			_lookupWindow.CreateHandle(form.Handle, "seek window", "file path");
		}

		[KeyboardCommand("Window.ReopenWorkspace")]
		static void CommandReopenWorkspace(FormEditor form, KeyEventArgs e)
		{
			// Created lazily in the same way as the seek window. Prepare is called on every use,
			// so it always targets the calling form.
			if (_workspaceSelectorWindow == null)
			{
				Rectangle rect = SystemInformation.WorkingArea;
				_workspaceSelectorWindow = new WorkspaceSelectorWindow();
				_workspaceSelectorWindow.MaxSize = new Size(rect.Width / 3, rect.Height / 2);
				_workspaceSelectorWindow.ListViewMinLength = 14;
				_workspaceSelectorWindow.ListViewMinLines = 9;
			}
			_workspaceSelectorWindow.Prepare(form);
			_workspaceSelectorWindow.CreateHandle(form.Handle, "Reopen Workspace", "workspace name");
		}

		[KeyboardCommand("Window.ControlWindows")]
		static void CommandControlWindows(FormEditor form, KeyEventArgs e)
		{
			// Each call opens a new window; no earlier instance is reused.
			FormWindowsControl window = new FormWindowsControl();
			window.Initialize(form);
			window.Show();
			window.Activate();
		}

		#endregion

		#region Navigation Commands

		[KeyboardCommand("View.MoveCaretBackward")]
		static void CommandMoveCaretBackward(TextFileView view, KeyEventArgs e)
		{
			// Holding Shift switches these moves to their selecting variants.
			view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToPrevLetter : TextFileView.CmdMoveToPrevLetter);
		}

		[KeyboardCommand("View.MoveCaretForward")]
		static void CommandMoveCaretForward(TextFileView view, KeyEventArgs e)
		{
			view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToNextLetter : TextFileView.CmdMoveToNextLetter);
		}

		#endregion
	}
}
