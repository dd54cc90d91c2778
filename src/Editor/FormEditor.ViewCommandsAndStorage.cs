/*
 * Maps named keyboard commands to actions on a TextFileView, and saves and loads workspaces and
 * macros under the user data directory. Each keyboard handler is a static method tagged with a
 * command name. It mostly posts one or more view commands, and for movement it picks the selecting
 * variant when IsSelectingMovement approves the key event. StoreWorkspace writes an XML file that
 * lists the distinct files first and then the windows with their views. RestoreWorkspace reads the
 * file back in that order, opening each file only when the first view that needs it appears.
 * _workspaces and _macros are cached name lists; every method that adds or deletes one of these
 * files sets the cache to null, so the next load scans the directories again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using RALRAREX.Common;
using RALRAREX.WinAPI;

namespace RALRAREX.Editor
{
    internal partial class FormEditor : Form
    {
        #region Contextual commands based on KeyboardCommandAttribute

        /// <summary>
        /// Each movement handler posts one command, chosen by IsSelectingMovement(e): the Select
        /// variant extends the selection, and the Move variant only moves the caret.
        /// </summary>
        [KeyboardCommand("View.MoveCaretStartOfLine")]
        static void CommandMoveCaretStartOfLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToStartOfLine : TextFileView.CmdMoveToStartOfLine);
        }

        [KeyboardCommand("View.MoveCaretEndOfLine")]
        static void CommandMoveCaretEndOfLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToEndOfLine : TextFileView.CmdMoveToEndOfLine);
        }

        [KeyboardCommand("View.MoveCaretStartOfFile")]
        static void CommandMoveCaretStartOfFile(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToStartOfFile : TextFileView.CmdMoveToStartOfFile);
        }

        [KeyboardCommand("View.MoveCaretEndOfFile")]
        static void CommandMoveCaretEndOfFile(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToEndOfFile : TextFileView.CmdMoveToEndOfFile);
        }

        [KeyboardCommand("View.MoveCaretPrevWord")]
        static void CommandMoveCaretPrevWord(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToPrevWord : TextFileView.CmdMoveToPrevWord);
        }

        [KeyboardCommand("View.MoveCaretNextWord")]
        static void CommandMoveCaretNextWord(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToNextWord : TextFileView.CmdMoveToNextWord);
        }

        /// <summary>
        /// Sentence movement is carried out by the view's record commands.
        /// </summary>
        [KeyboardCommand("View.MoveCaretPrevSentence")]
        static void CommandMoveCaretPrevSentence(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToPrevRecord : TextFileView.CmdMoveToPrevRecord);
        }

        [KeyboardCommand("View.MoveCaretNextSentence")]
        static void CommandMoveCaretNextSentence(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectToNextRecord : TextFileView.CmdMoveToNextRecord);
        }

        /// <summary>
        /// Jumping to the selection start or end has no selecting variant, so modifier keys in e
        /// are not consulted.
        /// </summary>
        [KeyboardCommand("View.MoveCaretSelectionStart")]
        static void CommandMoveCaretSelectionStart(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdMoveToSelectionStart);
        }

        [KeyboardCommand("View.MoveCaretSelectionEnd")]
        static void CommandMoveCaretSelectionEnd(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdMoveToSelectionEnd);
        }

        [KeyboardCommand("View.MoveCaretPrevLine")]
        static void CommandMoveCaretPrevLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectLineUp : TextFileView.CmdMoveLineUp);
        }

        [KeyboardCommand("View.MoveCaretNextLine")]
        static void CommandMoveCaretNextLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectLineDown : TextFileView.CmdMoveLineDown);
        }

        [KeyboardCommand("View.MoveCaretPrevPage")]
        static void CommandMoveCaretPrevPage(TextFileView view, KeyEventArgs e)
        {
            // Unlike the line commands above, the page commands are methods that are invoked here,
            // and their return value is what gets posted.
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectPageUp() : TextFileView.CmdMovePageUp());
        }

        [KeyboardCommand("View.MoveCaretNextPage")]
        static void CommandMoveCaretNextPage(TextFileView view, KeyEventArgs e)
        {
            view.Post(IsSelectingMovement(e) ? TextFileView.CmdSelectPageDown() : TextFileView.CmdMovePageDown());
        }

        [KeyboardCommand("View.ScrollViewLineUp")]
        static void CommandScrollViewLineUp(TextFileView view, KeyEventArgs e)
        {
            // Scrolling posts an instance method of this view rather than a static TextFileView
            // command, and has no selecting variant.
            view.Post(view.ScrollLineUp);
        }

        [KeyboardCommand("View.ScrollViewLineDown")]
        static void CommandScrollViewLineDown(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollLineDown);
        }

        [KeyboardCommand("View.ScrollViewPageUp")]
        static void CommandScrollViewPageUp(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollPageUp);
        }

        [KeyboardCommand("View.ScrollViewPageDown")]
        static void CommandScrollViewPageDown(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollPageDown);
        }

        [KeyboardCommand("View.ScrollViewColumnLeft")]
        static void CommandScrollViewColumnLeft(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollHorizontalColumnLeft);
        }

        [KeyboardCommand("View.ScrollViewColumnRight")]
        static void CommandScrollViewColumnRight(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollHorizontalColumnRight);
        }

        [KeyboardCommand("View.ScrollViewPageLeft")]
        static void CommandScrollViewPageLeft(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollHorizontalViewLeft);
        }

        [KeyboardCommand("View.ScrollViewPageRight")]
        static void CommandScrollViewPageRight(TextFileView view, KeyEventArgs e)
        {
            view.Post(view.ScrollHorizontalViewRight);
        }

        [KeyboardCommand("View.FindForward")]
        static void CommandFindForward(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdSearchForward);
        }

        [KeyboardCommand("View.FindBackward")]
        static void CommandFindBackward(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdSearchBackward);
        }

        [KeyboardCommand("Edit.ReplaceForward")]
        static void CommandReplaceForward(TextFileView view, KeyEventArgs e)
        {
            // Two commands are posted in one call: first the matching selection is replaced, then
            // a search runs in the chosen direction.
            view.Post(TextFileView.CmdReplaceMatchingSelection, TextFileView.CmdSearchForward);
        }

        [KeyboardCommand("Edit.ReplaceBackward")]
        static void CommandReplaceBackward(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdReplaceMatchingSelection, TextFileView.CmdSearchBackward);
        }

        [KeyboardCommand("Edit.SelectAll")]
        static void CommandSelectAll(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdSelectAll);
        }

        [KeyboardCommand("Edit.ToggleSelectionMode")]
        static void CommandToggleSelectionMode(TextFileView view, KeyEventArgs e)
        {
            // CmdToggleColumnSelection() is invoked, and its result is the posted command.
            view.Post(TextFileView.CmdToggleColumnSelection());
        }

        [KeyboardCommand("Edit.ToggleSelectionMarker")]
        static void CommandToggleSelectionMarker(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdToggleSelectionMarker);
        }

        [KeyboardCommand("Edit.SetSelectionStartMarker")]
        static void CommandSetSelectionStartMarker(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdSetSelectionStartMarker);
        }

        [KeyboardCommand("Edit.SetSelectionEndMarker")]
        static void CommandSetSelectionEndMarker(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdSetSelectionEndMarker);
        }

        [KeyboardCommand("Edit.ResetSelectionMarker")]
        static void CommandResetSelectionMarker(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdResetSelectionMarker);
        }

        [KeyboardCommand("Edit.CopySelectionToClipboard")]
        static void CommandCopyToClipboard(TextFileView view, KeyEventArgs e)
        {
            // Copying is not posted as a task: the data returned by PostCopySelectionToClipboard
            // goes straight to NativeClipboard.SetData.
            NativeClipboard.SetData(view.PostCopySelectionToClipboard());
        }

        [KeyboardCommand("Edit.CutSelectionToClipboard")]
        static void CommandCutoutSelectionToClipboard(TextFileView view, KeyEventArgs e)
        {
            // The copy is taken before the deletion is posted, so the clipboard receives the text
            // that is about to be removed.
            NativeClipboard.SetData(view.PostCopySelectionToClipboard());
            view.Post(TextFileView.CmdDeleteSelectedText);
        }

        [KeyboardCommand("Edit.PasteFromClipboard")]
        static void CommandPasteFromClipboard(TextFileView view, KeyEventArgs e)
        {
            // The clipboard data is read at key time; the state of the Shift key is passed along
            // as the second argument.
            view.PostInsertClipboard(NativeClipboard.GetData(), e.Shift);
        }

        [KeyboardCommand("Edit.Undo")]
        static void CommandUndo(TextFileView view, KeyEventArgs e)
        {
            // Undo is posted only when the view has no pending tasks and is not capturing a macro;
            // otherwise the key does nothing.
            if (!view.HasPostedTasks && !view.IsMacroCapture)
                view.Post(view.Undo);
        }

        [KeyboardCommand("Edit.Redo")]
        static void CommandRedo(TextFileView view, KeyEventArgs e)
        {
            // Same conditions as undo: with pending tasks or an active macro capture, the key is
            // ignored.
            if (!view.HasPostedTasks && !view.IsMacroCapture)
                view.Post(view.Redo);
        }

        [KeyboardCommand("Edit.NewLine")]
        static void CommandNewLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdBeginNewLine);
        }

        /// <summary>
        /// Key maps find this handler by the exact string in the attribute, so a changed string
        /// breaks the existing bindings.
        /// </summary>
        [KeyboardCommand("Edit.InserIndent")]
        static void CommandInsertIndent(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdInsertIndent);
        }

        [KeyboardCommand("Edit.ConvertSelectedTextLowerCase")]
        static void CommandConvertSelectedTextLowerCase(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdConvertSelectedTextLowerCase);
        }

        [KeyboardCommand("Edit.ConvertSelectedTextUpperCase")]
        static void CommandConvertSelectedTextUpperCase(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdConvertSelectedTextUpperCase);
        }

        [KeyboardCommand("Edit.TruncateWhitespace")]
        static void CommandTruncateWhitespaces(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdTruncateWhitespace);
        }

        [KeyboardCommand("Edit.Delete")]
        static void CommandDelete(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdDeleteLiteralForwards);
        }

        [KeyboardCommand("Edit.DeleteBack")]
        static void CommandDeleteBack(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdDeleteLiteralBackwards);
        }

        [KeyboardCommand("Edit.DeleteSelection")]
        static void CommandDeleteSelection(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdDeleteSelectedText);
        }

        [KeyboardCommand("Edit.TruncateLine")]
        static void CommandTruncateLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdTruncateLine);
        }

        [KeyboardCommand("Edit.DeleteDuplicateLine")]
        static void CommandDeleteDuplicateLine(TextFileView view, KeyEventArgs e)
        {
            // The remove-duplicate command is built by calling CmdRemoveDuplicateLine with a null
            // argument.
            view.Post(TextFileView.CmdRemoveDuplicateLine(null));
        }

        [KeyboardCommand("Edit.DeleteLine")]
        static void CommandDeleteLine(TextFileView view, KeyEventArgs e)
        {
            view.Post(TextFileView.CmdDeleteLine);
        }

        #endregion

        #region Workspace and macro storage

        /// <summary>
        /// The names come from the cache, in the order LoadStoredWorkspaces gives them (newest
        /// first), wrapped read-only so callers cannot reorder the cached array.
        /// </summary>
        public static IReadOnlyList<string> EnumStoredWorkspaces()
        {
            LoadStoredWorkspaces();
            return Array.AsReadOnly(_workspaces);
        }

        public static void StoreWorkspace(string name, params TextFileView[] views)
        {
            // Each distinct TextFile gets an index in order of first appearance, and views are
            // grouped by their host form. Example: views A(file1, form X), B(file2, form X) and
            // C(file1, form Y) give file1=0 and file2=1; window X holds views with file 0 and 1,
            // and window Y holds one view with file 0.
            Dictionary<TextFile, int> textFileList = new Dictionary<TextFile, int>();
            Dictionary<Form, List<TextFileView>> formMap = new Dictionary<Form, List<TextFileView>>();

            foreach (TextFileView view in views)
            {
                // Views on new, unsaved files are left out because they have no path to reopen.
                if (!view.TextFile.IsNewFile)
                {
                    int fileIndex;

                    // The index is the count before the Add, so the indices run 0, 1, 2 without
                    // gaps.
                    if (!textFileList.TryGetValue(view.TextFile, out fileIndex))
                        textFileList.Add(view.TextFile, textFileList.Count);

                    List<TextFileView> viewList;
                    Form form = view.FindForm();

                    if (!formMap.TryGetValue(form, out viewList))
                    {
                        viewList = new List<TextFileView>();
                        formMap.Add(form, viewList);
                    }
                    viewList.Add(view);
                }
            }

            // With no saved files nothing is written, and an existing workspace file with the same
            // name is left as it was.
            if (textFileList.Count == 0)
                return;

            string filePath = Path.Combine(AppContext.LocalUserDataPath, WORKSPACE_DIRECTORY);

            Directory.CreateDirectory(filePath);

            // The workspace name is used as the file name, with ".xml" appended.
            filePath = Path.Combine(filePath, name + ".xml");

            try
            {
                // FileMode.Create truncates a file with the same name, so storing under an
                // existing name replaces that workspace.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(fileStream))
                    {
                        xmlWriter.WriteStartDocument();
                        xmlWriter.WriteStartElement("workspace");

                        xmlWriter.WriteStartElement("files");

                        // The restore code gives each file the position of its file element as its
                        // index, so the view elements' file attributes refer to the order of this
                        // loop.
                        foreach (TextFile file in textFileList.Keys)
                        {
                            xmlWriter.WriteStartElement("file");
                            xmlWriter.WriteAttributeString("path", file.FilePath);
                            xmlWriter.WriteAttributeString("encoding", file.Encoding.WebName);
                            // A file holding no more than its preamble is marked new, so restore
                            // only needs its directory to exist and opens it in new-file mode.
                            if (file.IsNewFile || file.Size <= file.PreambleLength)
                                xmlWriter.WriteAttributeString("new", "true");
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("windows");

                        foreach (KeyValuePair<Form, List<TextFileView>> formToViewList in formMap)
                        {
                            xmlWriter.WriteStartElement("window");

                            // For a minimized or maximized window, RestoreBounds holds the
                            // normal-state rectangle, so a restored window regains its normal
                            // size.
                            Rectangle region = formToViewList.Key.WindowState == FormWindowState.Normal ? formToViewList.Key.Bounds : formToViewList.Key.RestoreBounds;

                            // The window state is written as the integer value of FormWindowState,
                            // and the restore code casts it back.
                            xmlWriter.WriteAttributeString("state", ((int)formToViewList.Key.WindowState).ToString());
                            xmlWriter.WriteAttributeString("x", region.X.ToString());
                            xmlWriter.WriteAttributeString("y", region.Y.ToString());
                            xmlWriter.WriteAttributeString("w", region.Width.ToString());
                            xmlWriter.WriteAttributeString("h", region.Height.ToString());

                            foreach (TextFileView view in formToViewList.Value)
                            {
                                xmlWriter.WriteStartElement("view");
                                xmlWriter.WriteAttributeString("file", textFileList[view.TextFile].ToString());
                                xmlWriter.WriteAttributeString("position", view.CaretPosition.Position.ToString());
                                xmlWriter.WriteAttributeString("toppos", view.ViewTopFilePosition.ToString());
                                long lowBound, highBound;
                                view.GetViewNarrowing(out lowBound, out highBound);
                                // Narrowing is written only when it differs from the full range,
                                // which runs from PreambleLength to Size.
                                if (lowBound > view.TextFile.PreambleLength || highBound < view.TextFile.Size)
                                {
                                    xmlWriter.WriteAttributeString("lowbound", lowBound.ToString());
                                    xmlWriter.WriteAttributeString("highbound", highBound.ToString());
                                }
                                if (!String.IsNullOrEmpty(view.ViewModeName))
                                    xmlWriter.WriteAttributeString("mode", view.ViewModeName);
                                // The defaults (tab width 8, line length 1000) and flags that are
                                // off are left out; restore then keeps whatever the new view
                                // starts with.
                                if (view.TabWidth != 8)
                                    xmlWriter.WriteAttributeString("tabwidth", view.TabWidth.ToString());
                                if (view.MaxLineLength != 1000)
                                    xmlWriter.WriteAttributeString("linelength", view.MaxLineLength.ToString());
                                if (view.IsReadOnly)
                                    xmlWriter.WriteAttributeString("readonly", "true");
                                if (view.ShowLineNumber)
                                    xmlWriter.WriteAttributeString("linenum", "true");
                                if (view.ShowControlCharacters)
                                    xmlWriter.WriteAttributeString("ctlchar", "true");
                                xmlWriter.WriteEndElement();
                            }

                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndDocument();
                    }
                }
                // The cache is cleared only after a complete write, so the next
                // EnumStoredWorkspaces rescans the directory and includes this name.
                _workspaces = null;
            }
            catch (Exception)
            {
                // A partly written file is removed before the exception is passed on, so no
                // truncated workspace is left in the list.
                File.Delete(filePath);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or does not start with workspace, files and
        /// windows elements. Otherwise it returns the views it created; if parsing fails partway,
        /// the catch below keeps the views made so far.
        /// </summary>
        public static TextFileView[] RestoreWorkspace(string name)
        {
            string filePath = Path.Combine(AppContext.LocalUserDataPath, WORKSPACE_DIRECTORY, name + ".xml");

            if (!File.Exists(filePath))
                return null;

            List<TextFileView> result = new List<TextFileView>();
            int expectedDepth;
            List<STuple<TextFile, string, string, bool>> fileList;
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (XmlReader xmlReader = XmlReader.Create(fileStream))
                    {
                        // The root element must be workspace; expectedDepth is the depth of its
                        // children.
                        if (!xmlReader.Read() || xmlReader.MoveToContent() != XmlNodeType.Element || xmlReader.Name != "workspace")
                            return null;
                        expectedDepth = xmlReader.Depth + 1;

                        // ReadToElement receives the depth where each element is expected: files
                        // and windows one level below the root, file and window two levels, view
                        // three.
                        if (!ReadToElement(xmlReader, "files", expectedDepth, false))
                            return null;

                        fileList = new List<STuple<TextFile, string, string, bool>>();
                        string storedPath;

                        // A file element without a path gets no slot, so the indices in later view
                        // elements count only the kept entries.
                        while (ReadToElement(xmlReader, "file", 1 + expectedDepth, false))
                        {
                            storedPath = xmlReader["path"];
                            if (!String.IsNullOrEmpty(storedPath))
                                fileList.Add(new STuple<TextFile, string, string, bool>(null, storedPath, xmlReader["encoding"], xmlReader["new"] == "true"));
                        }

                        if (!ReadToElement(xmlReader, "windows", expectedDepth, false))
                            return null;

                        while (ReadToElement(xmlReader, "window", 1 + expectedDepth, false))
                        {
                            // int.TryParse sets its output to 0 whenever parsing fails, so these
                            // -1 values never last; a missing x, y, w, h or state attribute
                            // becomes 0.
                            int x = -1, y = -1, w = -1, h = -1, state = -1;

                            int.TryParse(xmlReader["x"], out x);
                            int.TryParse(xmlReader["y"], out y);
                            int.TryParse(xmlReader["w"], out w);
                            int.TryParse(xmlReader["h"], out h);
                            int.TryParse(xmlReader["state"], out state);

                            // The form is created lazily, so a window element whose views all fail
                            // to open produces no window.
                            FormEditor form = null;
                            int fileIndex;

                            while (ReadToElement(xmlReader, "view", 2 + expectedDepth, false))
                            {
                                // A view is skipped if its index is out of range, or if the slot
                                // was cleared to default (Item2 null) after an earlier failed
                                // open, so the same file is not retried.
                                if (Int32.TryParse(xmlReader["file"], out fileIndex) && fileIndex >= 0 && fileIndex < fileList.Count && fileList[fileIndex].Item2 != null)
                                {
                                    // newFile starts as true, so when the file was opened for an
                                    // earlier view, AttachLogFile is not called again for this
                                    // one.
                                    bool newFile = true;
                                    TextFileView view;
                                    string temp;
                                    TextFile textFile;

                                    if (fileList[fileIndex].Item1 == null)
                                    {
                                        textFile = null;
                                        try
                                        {
                                            string path;
                                            string encoding;
                                            bool isNewFile;

                                            fileList[fileIndex].Unpack(out textFile, out path, out encoding, out isNewFile);

                                            // A relative stored path is resolved against the
                                            // process's current directory.
                                            path = Path.GetFullPath(path);

                                            // An existing file must still be present; a file
                                            // marked new only needs its parent directory.
                                            if ((!isNewFile && File.Exists(path)) || (isNewFile && Directory.Exists(Path.GetDirectoryName(path))))
                                            {
                                                // The encoding is looked up by the stored web name,
                                                // with replacement fallbacks so undecodable bytes
                                                // are substituted instead of throwing.
                                                textFile = OpenTextFile(path, Encoding.GetEncoding(encoding, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback), isNewFile ? RawDataFile.OpenMode.NewFile : RawDataFile.OpenMode.ExistingFile, out newFile);
                                                // The opened TextFile is stored in the slot so later
                                                // views of the same file share it.
                                                fileList[fileIndex] = new STuple<TextFile, string, string, bool>(textFile, path, encoding, isNewFile);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // ignore files that can't be opened
                                        }
                                        // Any failure, including a thrown exception, clears the
                                        // slot so later references to this file are skipped.
                                        if (textFile == null)
                                        {
                                            fileList[fileIndex] = default(STuple<TextFile, string, string, bool>);
                                            continue;
                                        }
                                    }

                                    if (form == null)
                                    {
                                        form = new FormEditor();
                                        // Width and height are applied together, though only w is
                                        // checked.
                                        if (w >= 0)
                                            form.Size = new Size(w, h);
                                        if (x >= 0 && y >= 0)
                                        {
                                            form.Location = new Point(x, y);
                                            // WinForms honours Location at show time only with a
                                            // manual start position.
                                            form.StartPosition = FormStartPosition.Manual;
                                        }
                                        if (state >= 0)
                                            form.WindowState = (FormWindowState)state;
                                        // The window is shown before any view is attached to it.
                                        form.Show();
                                    }

                                    view = CreateNewTextFileView(fileList[fileIndex].Item1);
                                    form.AttachTextFileView(view, true);

                                    result.Add(view);

                                    if (!newFile)
                                    {
                                        try
                                        {
                                            // Item4 is the stored "new" flag. A failure to attach
                                            // the log is shown to the user, but the view is kept.
                                            form.AttachLogFile(view, fileList[fileIndex].Item4);
                                        }
                                        catch (Exception ex)
                                        {
                                            form.ShowException(ex);
                                        }
                                    }

                                    // Settings are applied in this order: mode, narrowing, caret
                                    // position, top position, then the display options.
                                    SetViewMode(view, xmlReader["mode"]);

                                    temp = xmlReader["lowbound"];
                                    long lowBound, highBound;
                                    // Narrowing is restored only when both bounds parse; a missing
                                    // or bad highbound leaves the view unnarrowed.
                                    if (!string.IsNullOrEmpty(temp) && long.TryParse(temp, out lowBound) && long.TryParse(xmlReader["highbound"], out highBound))
                                        view.NarrowView(lowBound, highBound);

                                    temp = xmlReader["position"];
                                    long position;
                                    // The caret is moved with false as the second argument.
                                    if (!String.IsNullOrEmpty(temp) && long.TryParse(temp, out position))
                                        view.MoveCaretToPosition(position, false);

                                    temp = xmlReader["toppos"];
                                    long topPos;
                                    if (!String.IsNullOrEmpty(temp) && long.TryParse(temp, out topPos))
                                        view.ViewTopFilePosition = topPos;

                                    temp = xmlReader["tabwidth"];
                                    ushort tabWidth;
                                    // ushort parsing rejects negative values and values above
                                    // 65535, which leaves the view's own tab width.
                                    if (!String.IsNullOrEmpty(temp) && ushort.TryParse(temp, out tabWidth))
                                        view.TabWidth = tabWidth;

                                    temp = xmlReader["linelength"];
                                    ushort maxLineLength;
                                    if (!String.IsNullOrEmpty(temp) && ushort.TryParse(temp, out maxLineLength))
                                        view.MaxLineLength = maxLineLength;

                                    // The flags can only be switched on here; when an attribute is
                                    // missing, the view keeps its initial setting.
                                    if ("true" == xmlReader["readonly"])
                                        view.IsReadOnly = true;

                                    if ("true" == xmlReader["linenum"])
                                        view.ShowLineNumber = true;

                                    if ("true" == xmlReader["ctlchar"])
                                        view.ShowControlCharacters = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Because the catch above swallows every exception, a broken file still returns
            // whatever views were created before the error.
            return result.ToArray();
        }

        /// <summary>
        /// The cache is cleared whether or not the delete succeeds; the return value is the Win32
        /// DeleteFile result, which is false if, for example, the file does not exist.
        /// </summary>
        public static bool DeleteWorkspace(string name)
        {
            _workspaces = null;
            return KERNEL32.DeleteFile(Path.Combine(Path.Combine(AppContext.LocalUserDataPath, WORKSPACE_DIRECTORY), name + ".xml"));
        }

        /// <summary>
        /// Rebuilds the name cache only when it is null; a missing workspace directory gives an
        /// empty array, not null.
        /// </summary>
        static void LoadStoredWorkspaces()
        {
            if (_workspaces == null)
            {
                List<STuple<DateTime, string>> list = new List<STuple<DateTime, string>>();
                DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(AppContext.LocalUserDataPath, WORKSPACE_DIRECTORY));

                if (dirInfo.Exists)
                {
                    foreach (FileInfo fileInfo in dirInfo.EnumerateFiles("*.xml"))
                        list.Add(STuple.New(fileInfo.LastWriteTime, Path.GetFileNameWithoutExtension(fileInfo.Name)));
                }

                // The newest workspace comes first; names break ties.
                list.Sort(FileTimeComparison);

                int i = list.Count;

                _workspaces = new string[i];

                // Counting down from the list length fills every slot in sorted order.
                while (--i >= 0)
                    _workspaces[i] = list[i].Item2;
            }
        }

        static int FileTimeComparison(STuple<DateTime, string> x, STuple<DateTime, string> y)
        {
            // This sorts by last write time, descending. On equal times the names decide.
            int result = y.Item1.CompareTo(x.Item1);
            // Example: two workspaces written at the same time, "beta" and "Alpha", list "Alpha"
            // first, because ordinal comparison places uppercase letters before lowercase.
            return result == 0 ? string.CompareOrdinal(x.Item2, y.Item2) : result;
        }

        /// <summary>
        /// Only the copy in the user data directory is deleted; a macro of the same name in the
        /// application directory stays and remains listed.
        /// </summary>
        public static bool DeleteMacro(string name)
        {
            _macros = null;
            return KERNEL32.DeleteFile(Path.Combine(Path.Combine(AppContext.LocalUserDataPath, MACRO_DIRECTORY), name + MACRO_FILE_EXTENSION));
        }

        /// <summary>
        /// Collects macro names from the user data directory and the application directory,
        /// including subdirectories. Each name is the path relative to its base without the
        /// extension, so base\sub\x plus extension becomes "sub\x". The HashSet merges names found
        /// in both places, and the array is sorted with the default string comparer.
        /// </summary>
        static void LoadStoredMacros()
        {
            if (_macros == null)
            {
                HashSet<string> macroNames = new HashSet<string>();
                DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(AppContext.LocalUserDataPath, MACRO_DIRECTORY));
                String macroBasePath;

                if (dirInfo.Exists)
                {
                    macroBasePath = dirInfo.FullName;

                    foreach (FileInfo fileInfo in dirInfo.EnumerateFiles("*" + MACRO_FILE_EXTENSION, SearchOption.AllDirectories))
                    {
                        string rel = PathUtil.MakeRelativePath(macroBasePath, fileInfo.FullName);
                        // Removing exactly the extension's length works because the enumeration
                        // pattern only matches files ending in MACRO_FILE_EXTENSION.
                        macroNames.Add(rel.Substring(0, rel.Length - MACRO_FILE_EXTENSION.Length));
                    }
                }

                dirInfo = new DirectoryInfo(Path.Combine(Application.StartupPath, MACRO_DIRECTORY));

                if (dirInfo.Exists)
                {
                    macroBasePath = dirInfo.FullName;

                    foreach (FileInfo fileInfo in dirInfo.EnumerateFiles("*" + MACRO_FILE_EXTENSION, SearchOption.AllDirectories))
                    {
                        string rel = PathUtil.MakeRelativePath(macroBasePath, fileInfo.FullName);
                        macroNames.Add(rel.Substring(0, rel.Length - MACRO_FILE_EXTENSION.Length));
                    }
                }

                _macros = macroNames.ToArray();
                Array.Sort(_macros);
            }
        }

        /// <summary>
        /// Does nothing for a null view or while a capture is already running. Only the base
        /// directory is created, and an existing macro of the same name is overwritten, since the
        /// writer opens with append set to false.
        /// </summary>
        static void StartMacroCapture(TextFileView view, string macroName)
        {
            if (view == null || view.IsMacroCapture)
                return;

            string basePath = Path.Combine(AppContext.LocalUserDataPath, MACRO_DIRECTORY);

            Directory.CreateDirectory(basePath);

            basePath = basePath + Path.DirectorySeparatorChar + macroName + MACRO_FILE_EXTENSION;

            // The cache is cleared so the new macro shows up in the next listing.
            _macros = null;
            // The open writer is handed to the view, which records into it.
            view.StartMacroCapture(new StreamWriter(basePath, false, Encoding.UTF8));
        }

        static bool PlaybackMacro(TextFileView view, string macroName)
        {
            // The user data copy is tried first and the application directory second, so a user
            // macro hides an application macro of the same name.
            string macroPath = AppContext.LocalUserDataPath + Path.DirectorySeparatorChar + MACRO_DIRECTORY + Path.DirectorySeparatorChar + macroName + MACRO_FILE_EXTENSION;

            if (!File.Exists(macroPath))
            {
                macroPath = Application.StartupPath + Path.DirectorySeparatorChar + MACRO_DIRECTORY + Path.DirectorySeparatorChar + macroName + MACRO_FILE_EXTENSION;

                if (!File.Exists(macroPath))
                    return false;
            }

            // The open reader is handed to the view for playback.
            view.PostPlaybackMacro(new StreamReader(macroPath, Encoding.UTF8));

            return true;
        }

        static bool EditMacro(TextFileView view, string macroName)
        {
            string macroPath = AppContext.LocalUserDataPath + Path.DirectorySeparatorChar + MACRO_DIRECTORY + Path.DirectorySeparatorChar + macroName + MACRO_FILE_EXTENSION;

            if (!File.Exists(macroPath))
            {
                macroPath = Application.StartupPath + Path.DirectorySeparatorChar + MACRO_DIRECTORY + Path.DirectorySeparatorChar + macroName + MACRO_FILE_EXTENSION;

                if (!File.Exists(macroPath))
                    return false;
            }

            // Editing needs the view's host form to be a FormEditor; otherwise false is returned
            // and nothing is opened.
            if (!(view.FindForm() is FormEditor form))
                return false;

            // The macro file is opened as an existing UTF-8 file in a new view of the same window.
            form.OpenTextView(macroPath, Encoding.UTF8, RawDataFile.OpenMode.ExistingFile, true, false);

            return true;
        }

        static void InitMacroSelectorWindow()
        {
            // The selector window is created once and reused. Its maximum size is a third of the
            // working area's width and half its height; for a 1920×1040 work area that is 640×520.
            if (_macroSelectorWindow == null)
            {
                Rectangle r = SystemInformation.WorkingArea;

                _macroSelectorWindow = new MacroSelectorWindow
                {
                    MaxSize = new Size(r.Width / 3, r.Height / 2),
                    ListViewMinLength = 14,
                    ListViewMinLines = 9
                };
            }
        }

        static string GetModeName(string fileName)
        {
            // Underscores in a file name become spaces to form the mode name, so "Plain_Text"
            // becomes "Plain Text".
            return fileName.Replace('_', ' ');
        }

        #endregion
    }
}
