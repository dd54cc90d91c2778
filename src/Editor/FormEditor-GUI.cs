using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RALRAREX.Editor {
    partial class FormEditor : Form {
        //*** Start of designer code ***
        private void InitializeComponent() {
            this._miFileRecent = new ToolStripMenuItem();
            this._miFileEncoding = new ToolStripMenuItem();
            this._miFileEncodingStrip = new ToolStripSeparator();
            this._miFileLineEndingWindows = new ToolStripMenuItem();
            this._miFileLineEndingUnix = new ToolStripMenuItem();
            this._miFileLineEndingMac = new ToolStripMenuItem();
            this._miFileLogChanges = new ToolStripMenuItem();
            this._miEditUndo = new ToolStripMenuItem();
            this._miEditRedo = new ToolStripMenuItem();
            this._miEditColumnSelection = new ToolStripMenuItem();
            this._miEditAutoIndent = new ToolStripMenuItem();
            this._miAdEditMacroCapture = new ToolStripMenuItem();
            this._miViewModes = new ToolStripMenuItem();
            this._miViewWiden = new ToolStripMenuItem();
            this._miViewSeparator1 = new ToolStripSeparator();
            this._miViewLineWrapMode = new ToolStripMenuItem();
            this._miViewLineWrapModeHardColumn = new ToolStripMenuItem();
            this._miViewLineWrapModeSoftColumn = new ToolStripMenuItem();
            this._miViewLineWrapModeHardViewport = new ToolStripMenuItem();
            this._miViewLineWrapModeSoftViewport = new ToolStripMenuItem();
            this._miViewMaxLineLength = new ToolStripMenuItem();
            this._miViewReadOnly = new ToolStripMenuItem();
            this._miViewLineNumber = new ToolStripMenuItem();
            this._miViewControlCharacters = new ToolStripMenuItem();
            this._miViewTabWidth = new ToolStripMenuItem();
            this._miWindowUngroup = new ToolStripMenuItem();
            this._miWindowRegroup = new ToolStripMenuItem();
            this._miWindowLeftTab = new ToolStripMenuItem();
            this._miWindowShiftTabLeft = new ToolStripMenuItem();
            this._miWindowRightTab = new ToolStripMenuItem();
            this._miWindowShiftTabRight = new ToolStripMenuItem();
            this._statusStrip = new StatusStrip();
            this._messageBar = new ToolStripStatusLabel();
            this._progressBar = new ToolStripProgressBar();
            this._positionBar = new ToolStripStatusLabel();
            this._positionUnitSelector = new ToolStripDropDownButton();
            this._positionUnitPct = new ToolStripMenuItem();
            this._positionUnitByte = new ToolStripMenuItem();
            this._menuStrip = new MenuStrip();
            this._miTool = new ToolStripMenuItem();
            this._miToolSeparator = new ToolStripSeparator();
            this._dialogFileOpen = new OpenFileDialog();
            this._dialogFileSave = new SaveFileDialog();
            this._tabBar = new OwnTabBar();
            var _miFileCopyPath = new ToolStripMenuItem();
            var _miViewSeparator2 = new ToolStripSeparator();
            var _miEditSeparator2 = new ToolStripSeparator();
            var _miEditSeparator1 = new ToolStripSeparator();
            var _miEditSeparator3 = new ToolStripSeparator();
            var _miFileSeparator1 = new ToolStripSeparator();
            var _miWindowSeparator1 = new ToolStripSeparator();
            var _miWindowSeparator2 = new ToolStripSeparator();
            var _miToolConfigure = new ToolStripMenuItem();
            var _miHelpAbout = new ToolStripMenuItem();
            var _miHelpOnline = new ToolStripMenuItem();
            var _miHelpShortcuts = new ToolStripMenuItem();
            var _miAdEditRegister = new ToolStripMenuItem();
            var _miAdEditRegisterClear = new ToolStripMenuItem();
            var _miAdEditRegisterStoreSelection = new ToolStripMenuItem();
            var _miAdEditRegisterStorePosition = new ToolStripMenuItem();
            var _miAdEditRegisterReturnToPosition = new ToolStripMenuItem();
            var _miAdEditRegisterIncrement = new ToolStripMenuItem();
            var _miAdEditRegisterDecrement = new ToolStripMenuItem();
            var _miAdEditSeparator = new ToolStripSeparator();
            var _miFileRecentDelimiter = new ToolStripSeparator();
            var _miEditMarkSelection = new ToolStripMenuItem();
            var _miEditSelectAll = new ToolStripMenuItem();
            var _miEditSelectionCopy = new ToolStripMenuItem();
            var _miFile = new ToolStripMenuItem();
            var _miFileNew = new ToolStripMenuItem();
            var _miFileOpen = new ToolStripMenuItem();
            var _miFileSave = new ToolStripMenuItem();
            var _miFileSaveAs = new ToolStripMenuItem();
            var _miFileClose = new ToolStripMenuItem();
            var _miFileEncodingAutodetect = new ToolStripMenuItem();
            var _miFileLineEnding = new ToolStripMenuItem();
            var _miEdit = new ToolStripMenuItem();
            var _miEditSelection = new ToolStripMenuItem();
            var _miEditSelectionCut = new ToolStripMenuItem();
            var _miEditSelectionDelete = new ToolStripMenuItem();
            var _miEditSelectionLowerCase = new ToolStripMenuItem();
            var _miEditSelectionUpperCase = new ToolStripMenuItem();
            var _miEditInsert = new ToolStripMenuItem();
            var _miEditInsertClipboard = new ToolStripMenuItem();
            var _miEditInsertCharacter = new ToolStripMenuItem();
            var _miEditInsertRegister = new ToolStripMenuItem();
            var _miEditInsertFile = new ToolStripMenuItem();
            var _miEditDelete = new ToolStripMenuItem();
            var _miEditDeleteWhitespaces = new ToolStripMenuItem();
            var _miEditDeleteTruncate = new ToolStripMenuItem();
            var _miEditDeleteDuplicateLine = new ToolStripMenuItem();
            var _miEditDeleteLine = new ToolStripMenuItem();
            var _miEditReplace = new ToolStripMenuItem();
            var _miEditReplacePrev = new ToolStripMenuItem();
            var _miEditReplaceNext = new ToolStripMenuItem();
            var _miAdvancedEdit = new ToolStripMenuItem();
            var _miAdEditMacroPlayback = new ToolStripMenuItem();
            var _miAdEditRepeatNext = new ToolStripMenuItem();
            var _miAdEditRemoveMatchingLines = new ToolStripMenuItem();
            var _miAdEditRemoveDuplicateLines = new ToolStripMenuItem();
            var _miAdEditSortLines = new ToolStripMenuItem();
            var _miAdEditConvertEncoding = new ToolStripMenuItem();
            var _miView = new ToolStripMenuItem();
            var _miViewNarrow = new ToolStripMenuItem();
            var _miViewRecountLineNumber = new ToolStripMenuItem();
            var _miViewBookmarks = new ToolStripMenuItem();
            var _miViewJump = new ToolStripMenuItem();
            var _miViewSearch = new ToolStripMenuItem();
            var _miViewFindPrev = new ToolStripMenuItem();
            var _miViewFindNext = new ToolStripMenuItem();
            var _miWindow = new ToolStripMenuItem();
            var _miWindowAlwaysOnTop = new ToolStripMenuItem();
            var _miWindowNew = new ToolStripMenuItem();
            var _miWindowReopen = new ToolStripMenuItem();
            var _miWindowClose = new ToolStripMenuItem();
            var _miWindowSeek = new ToolStripMenuItem();
            var _miWindowWindows = new ToolStripMenuItem();
            var _miHelp = new ToolStripMenuItem();
            this._statusStrip.SuspendLayout();
            this._menuStrip.SuspendLayout();
            this.SuspendLayout();

            _miFileCopyPath.Name = "_miFileCopyPath";
            _miFileCopyPath.Size = new Size(148, 22);
            _miFileCopyPath.Text = "Copy file path";
            _miFileCopyPath.Click += new System.EventHandler(this.OnEvent_FilePutPathInClipboard);
            _miViewSeparator2.Name = "_miViewSeparator2";
            _miViewSeparator2.Size = new Size(168, 6);
            _miEditSeparator2.Name = "_miEditSeparator2";
            _miEditSeparator2.Size = new Size(160, 6);
            _miEditSeparator1.Name = "_miEditSeparator1";
            _miEditSeparator1.Size = new Size(160, 6);
            _miEditSeparator3.Name = "_miEditSeparator3";
            _miEditSeparator3.Size = new Size(160, 6);
            _miFileSeparator1.Name = "_miFileSeparator1";
            _miFileSeparator1.Size = new Size(145, 6);
            _miWindowSeparator1.Name = "_miWindowSeparator1";
            _miWindowSeparator1.Size = new Size(147, 6);
            _miWindowSeparator2.Name = "_miWindowSeparator2";
            _miWindowSeparator2.Size = new Size(147, 6);
            _miToolConfigure.Name = "_miToolConfigure";
            _miToolConfigure.Size = new Size(139, 22);
            _miToolConfigure.Tag = "Tool.Configure";
            _miToolConfigure.Text = "&Configure ...";
            _miToolConfigure.Click += new System.EventHandler(this.OnEvent_ConfigureTools);
            _miHelpAbout.Name = "_miHelpAbout";
            _miHelpAbout.Size = new Size(136, 22);
            _miHelpAbout.Text = "About ...";
            _miHelpAbout.Click += new System.EventHandler(this.OnEvent_HelpAbout);
            _miHelpOnline.Name = "_miHelpOnline";
            _miHelpOnline.Size = new Size(136, 22);
            _miHelpOnline.Text = "Online";
            _miHelpOnline.Click += new System.EventHandler(this.OnEvent_HelpOnline);
            _miHelpShortcuts.Name = "_miHelpShortcuts";
            _miHelpShortcuts.Size = new Size(136, 22);
            _miHelpShortcuts.Text = "Shortcuts ...";
            _miHelpShortcuts.Click += new System.EventHandler(this.OnEvent_HelpShortcuts);
            _miAdEditRegister.DropDownItems.AddRange(new ToolStripItem[] {
            _miAdEditRegisterClear,
            _miAdEditRegisterStoreSelection,
            _miAdEditRegisterStorePosition,
            _miAdEditRegisterReturnToPosition,
            _miAdEditRegisterIncrement,
            _miAdEditRegisterDecrement});
            _miAdEditRegister.Name = "_miAdEditRegister";
            _miAdEditRegister.Size = new Size(210, 22);
            _miAdEditRegister.Text = "Register";
            _miAdEditRegisterClear.Name = "_miAdEditRegisterClear";
            _miAdEditRegisterClear.Size = new Size(169, 22);
            _miAdEditRegisterClear.Tag = "AdEdit.PromptRegisterClear";
            _miAdEditRegisterClear.Text = "Clear";
            _miAdEditRegisterClear.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptClear);
            _miAdEditRegisterStoreSelection.Name = "_miAdEditRegisterStoreSelection";
            _miAdEditRegisterStoreSelection.Size = new Size(169, 22);
            _miAdEditRegisterStoreSelection.Tag = "AdEdit.PromptRegisterStoreSelection";
            _miAdEditRegisterStoreSelection.Text = "Store selection";
            _miAdEditRegisterStoreSelection.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptStoreSelection);
            _miAdEditRegisterStorePosition.Name = "_miAdEditRegisterStorePosition";
            _miAdEditRegisterStorePosition.Size = new Size(169, 22);
            _miAdEditRegisterStorePosition.Tag = "AdEdit.PromptRegisterStorePosition";
            _miAdEditRegisterStorePosition.Text = "Store position";
            _miAdEditRegisterStorePosition.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptStorePosition);
            _miAdEditRegisterReturnToPosition.Name = "_miAdEditRegisterReturnToPosition";
            _miAdEditRegisterReturnToPosition.Size = new Size(169, 22);
            _miAdEditRegisterReturnToPosition.Tag = "AdEdit.PromptRegisterReturnToPosition";
            _miAdEditRegisterReturnToPosition.Text = "Return to position";
            _miAdEditRegisterReturnToPosition.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptReturnToPosition);
            _miAdEditRegisterIncrement.Name = "_miAdEditRegisterIncrement";
            _miAdEditRegisterIncrement.Size = new Size(169, 22);
            _miAdEditRegisterIncrement.Tag = "AdEdit.PromptRegisterIncrement";
            _miAdEditRegisterIncrement.Text = "Increment";
            _miAdEditRegisterIncrement.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptIncrement);
            _miAdEditRegisterDecrement.Name = "_miAdEditRegisterDecrement";
            _miAdEditRegisterDecrement.Size = new Size(169, 22);
            _miAdEditRegisterDecrement.Tag = "AdEdit.PromptRegisterDecrement";
            _miAdEditRegisterDecrement.Text = "Decrement";
            _miAdEditRegisterDecrement.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptDecrement);
            _miAdEditSeparator.Name = "_miAdEditSeparator";
            _miAdEditSeparator.Size = new Size(207, 6);
            _miFileRecentDelimiter.Name = "_miFileRecentDelimiter";
            _miFileRecentDelimiter.Size = new Size(57, 6);
            _miEditMarkSelection.Name = "_miEditMarkSelection";
            _miEditMarkSelection.Size = new Size(163, 22);
            _miEditMarkSelection.Tag = "Edit.ToggleSelectionMarker";
            _miEditMarkSelection.Text = "Mark selection";
            _miEditMarkSelection.Click += new System.EventHandler(this.OnEvent_EditToggleSelectionMarker);
            _miEditSelectAll.Name = "_miEditSelectAll";
            _miEditSelectAll.Size = new Size(163, 22);
            _miEditSelectAll.Tag = "Edit.SelectAll";
            _miEditSelectAll.Text = "Select &all";
            _miEditSelectAll.Click += new System.EventHandler(this.OnEvent_EditSelectAll);
            _miEditSelectionCopy.Name = "_miEditSelectionCopy";
            _miEditSelectionCopy.Size = new Size(134, 22);
            _miEditSelectionCopy.Tag = "Edit.CopySelectionToClipboard";
            _miEditSelectionCopy.Text = "&Copy";
            _miEditSelectionCopy.Click += new System.EventHandler(this.OnEvent_CopyToClipboard);
            _miFile.DropDownItems.AddRange(new ToolStripItem[] {
            _miFileNew,
            _miFileOpen,
            _miFileSave,
            _miFileSaveAs,
            _miFileClose,
            this._miFileRecent,
            _miFileSeparator1,
            this._miFileEncoding,
            _miFileLineEnding,
            _miFileCopyPath,
            this._miFileLogChanges});
            _miFile.Name = "_miFile";
            _miFile.Size = new Size(37, 20);
            _miFile.Text = "&File";
            _miFile.DropDownOpening += new System.EventHandler(this.OnEvent_File_DropDown);
            _miFileNew.Name = "_miFileNew";
            _miFileNew.Size = new Size(148, 22);
            _miFileNew.Tag = "File.New";
            _miFileNew.Text = "&New";
            _miFileNew.Click += new System.EventHandler(this.OnEvent_FileNew);
            _miFileOpen.Name = "_miFileOpen";
            _miFileOpen.Size = new Size(148, 22);
            _miFileOpen.Tag = "File.Open";
            _miFileOpen.Text = "&Open ...";
            _miFileOpen.Click += new System.EventHandler(this.OnEvent_FileOpen);
            _miFileSave.Name = "_miFileSave";
            _miFileSave.Size = new Size(148, 22);
            _miFileSave.Tag = "File.Save";
            _miFileSave.Text = "&Save";
            _miFileSave.Click += new System.EventHandler(this.OnEvent_FileSave);
            _miFileSaveAs.Name = "_miFileSaveAs";
            _miFileSaveAs.Size = new Size(148, 22);
            _miFileSaveAs.Tag = "File.SaveAs";
            _miFileSaveAs.Text = "Save &as ...";
            _miFileSaveAs.Click += new System.EventHandler(this.OnEvent_FileSaveAs);
            _miFileClose.Name = "_miFileClose";
            _miFileClose.Size = new Size(148, 22);
            _miFileClose.Tag = "File.Close";
            _miFileClose.Text = "&Close ...";
            _miFileClose.Click += new System.EventHandler(this.OnEvent_FileClose);
            this._miFileRecent.DropDownItems.AddRange(new ToolStripItem[] {
            _miFileRecentDelimiter});
            this._miFileRecent.Name = "_miFileRecent";
            this._miFileRecent.Size = new Size(148, 22);
            this._miFileRecent.Text = "&Recent";
            this._miFileRecent.DropDownOpening += new System.EventHandler(this.OnEvent_FileMRU_DropDown);
            this._miFileEncoding.DropDownItems.AddRange(new ToolStripItem[] {
            _miFileEncodingAutodetect,
            this._miFileEncodingStrip});
            this._miFileEncoding.Name = "_miFileEncoding";
            this._miFileEncoding.Size = new Size(180, 22);
            this._miFileEncoding.Text = "&Encoding";
            this._miFileEncoding.DropDownOpening += new System.EventHandler(this.OnEvent_FileEncoding_DropDown);
            this._miFileEncodingStrip.Name = "_miFileEncodingStrip";
            this._miFileEncodingStrip.Size = new Size(130, 6);
            _miFileLineEnding.DropDownItems.AddRange(new ToolStripItem[] {
            this._miFileLineEndingWindows,
            this._miFileLineEndingUnix,
            this._miFileLineEndingMac});
            _miFileLineEnding.Name = "_miFileLineEnding";
            _miFileLineEnding.Size = new Size(148, 22);
            _miFileLineEnding.Text = "Line ending";
            _miFileLineEnding.DropDownOpening += new System.EventHandler(this.OnEvent_FileLineEnding_DropDown);
            _miFileEncodingAutodetect.Name = "_miFileEncodingAutodetect";
            _miFileEncodingAutodetect.Padding = new Padding(0);
            _miFileEncodingAutodetect.Size = new Size(133, 20);
            _miFileEncodingAutodetect.Text = "&Autodetect";
            _miFileEncodingAutodetect.Click += new System.EventHandler(this.OnEvent_FileEncodingAutodetection);
            this._miFileLineEndingWindows.Name = "_miFileLineEndingWindows";
            this._miFileLineEndingWindows.Size = new Size(143, 22);
            this._miFileLineEndingWindows.Text = "MS Windows";
            this._miFileLineEndingWindows.Click += new System.EventHandler(this.OnEvent_FileLineEnding);
            this._miFileLineEndingUnix.Name = "_miFileLineEndingUnix";
            this._miFileLineEndingUnix.Size = new Size(143, 22);
            this._miFileLineEndingUnix.Text = "Unix / Linux";
            this._miFileLineEndingUnix.Click += new System.EventHandler(this.OnEvent_FileLineEnding);
            this._miFileLineEndingMac.Name = "_miFileLineEndingMac";
            this._miFileLineEndingMac.Size = new Size(143, 22);
            this._miFileLineEndingMac.Text = "Mac / OS X";
            this._miFileLineEndingMac.Click += new System.EventHandler(this.OnEvent_FileLineEnding);
            this._miFileLogChanges.Name = "_miFileLogChanges";
            this._miFileLogChanges.Size = new Size(148, 22);
            this._miFileLogChanges.Text = "Log changes";
            this._miFileLogChanges.Click += new System.EventHandler(this.OnEvent_FileLogChanges);
            _miEdit.DropDownItems.AddRange(new ToolStripItem[] {
            this._miEditUndo,
            this._miEditRedo,
            _miEditSeparator1,
            this._miEditColumnSelection,
            _miEditMarkSelection,
            _miEditSelectAll,
            _miEditSelection,
            _miEditSeparator2,
            _miEditInsert,
            _miEditDelete,
            _miEditReplace,
            _miEditReplacePrev,
            _miEditReplaceNext,
            _miEditSeparator3,
            this._miEditAutoIndent});
            _miEdit.Name = "_miEdit";
            _miEdit.Size = new Size(39, 20);
            _miEdit.Text = "&Edit";
            _miEdit.DropDownOpening += new System.EventHandler(this.OnEvent_Edit_DropDown);
            this._miEditUndo.Name = "_miEditUndo";
            this._miEditUndo.Size = new Size(163, 22);
            this._miEditUndo.Tag = "Edit.Undo";
            this._miEditUndo.Text = "Undo";
            this._miEditUndo.Click += new System.EventHandler(this.OnEvent_Edit_Undo);
            this._miEditRedo.Name = "_miEditRedo";
            this._miEditRedo.Size = new Size(163, 22);
            this._miEditRedo.Tag = "Edit.Redo";
            this._miEditRedo.Text = "Redo";
            this._miEditRedo.Click += new System.EventHandler(this.OnEvent_Edit_Redo);
            this._miEditColumnSelection.Name = "_miEditColumSelection";
            this._miEditColumnSelection.Size = new Size(163, 22);
            this._miEditColumnSelection.Tag = "Edit.ToggleSelectionMode";
            this._miEditColumnSelection.Text = "Column mode";
            this._miEditColumnSelection.Click += new System.EventHandler(this.OnEvent_EditToggleSelectionMode);
            _miEditSelection.DropDownItems.AddRange(new ToolStripItem[] {
            _miEditSelectionCopy,
            _miEditSelectionCut,
            _miEditSelectionDelete,
            _miEditSelectionLowerCase,
            _miEditSelectionUpperCase});
            _miEditSelection.Name = "_miEditSelection";
            _miEditSelection.Size = new Size(163, 22);
            _miEditSelection.Text = "&Selection";
            _miEditSelectionCut.Name = "_miEditSelectionCut";
            _miEditSelectionCut.Size = new Size(134, 22);
            _miEditSelectionCut.Tag = "Edit.CutSelectionToClipboard";
            _miEditSelectionCut.Text = "Cut";
            _miEditSelectionCut.Click += new System.EventHandler(this.OnEvent_EditCutoutSelectionToClipboard);
            _miEditSelectionDelete.Name = "_miEditSelectionDelete";
            _miEditSelectionDelete.Size = new Size(134, 22);
            _miEditSelectionDelete.Tag = "Edit.DeleteSelection";
            _miEditSelectionDelete.Text = "&Delete";
            _miEditSelectionDelete.Click += new System.EventHandler(this.OnEvent_EditDeleteSelection);
            _miEditSelectionLowerCase.Name = "_miEditSelectionLowerCase";
            _miEditSelectionLowerCase.Size = new Size(134, 22);
            _miEditSelectionLowerCase.Tag = "Edit.ConvertSelectedTextLowerCase";
            _miEditSelectionLowerCase.Text = "&Lower-case";
            _miEditSelectionLowerCase.Click += new System.EventHandler(this.OnEvent_EditLowerCaseSelection);
            _miEditSelectionUpperCase.Name = "_miEditSelectionUpperCase";
            _miEditSelectionUpperCase.Size = new Size(134, 22);
            _miEditSelectionUpperCase.Tag = "Edit.ConvertSelectedTextUpperCase";
            _miEditSelectionUpperCase.Text = "&Upper-case";
            _miEditSelectionUpperCase.Click += new System.EventHandler(this.OnEvent_EditUpperCaseSelection);
            _miEditInsert.DropDownItems.AddRange(new ToolStripItem[] {
            _miEditInsertClipboard,
            _miEditInsertCharacter,
            _miEditInsertRegister,
            _miEditInsertFile});
            _miEditInsert.Name = "_miEditInsert";
            _miEditInsert.Size = new Size(163, 22);
            _miEditInsert.Text = "&Insert";
            _miEditInsertClipboard.Name = "_miEditInsertClipboard";
            _miEditInsertClipboard.Size = new Size(137, 22);
            _miEditInsertClipboard.Tag = "Edit.PasteFromClipboard";
            _miEditInsertClipboard.Text = "Clip&board";
            _miEditInsertClipboard.Click += new System.EventHandler(this.OnEvent_EditPasteFromClipboard);
            _miEditInsertCharacter.Name = "_miEditInsertCharacter";
            _miEditInsertCharacter.Size = new Size(137, 22);
            _miEditInsertCharacter.Tag = "Edit.InsertSpecialCharacter";
            _miEditInsertCharacter.Text = "&Character ...";
            _miEditInsertCharacter.Click += new System.EventHandler(this.OnEvent_EditCaptureAndInsertNonPrintable);
            _miEditInsertRegister.Name = "_miEditInsertRegister";
            _miEditInsertRegister.Size = new Size(137, 22);
            _miEditInsertRegister.Tag = "Edit.PromptInsertRegister";
            _miEditInsertRegister.Text = "&Register ...";
            _miEditInsertRegister.Click += new System.EventHandler(this.OnEvent_AdEdit_RegisterPromptInsert);
            _miEditInsertFile.Name = "_miEditInsertFile";
            _miEditInsertFile.Size = new Size(137, 22);
            _miEditInsertFile.Tag = "Dialog.InsertFile";
            _miEditInsertFile.Text = "&File ...";
            _miEditInsertFile.Click += new System.EventHandler(this.OnEvent_EditInsertFile);
            _miEditDelete.DropDownItems.AddRange(new ToolStripItem[] {
            _miEditDeleteWhitespaces,
            _miEditDeleteTruncate,
            _miEditDeleteDuplicateLine,
            _miEditDeleteLine});
            _miEditDelete.Name = "_miEditDelete";
            _miEditDelete.Size = new Size(163, 22);
            _miEditDelete.Text = "&Delete";
            _miEditDeleteWhitespaces.Name = "_miEditDeleteWhitespaces";
            _miEditDeleteWhitespaces.Size = new Size(146, 22);
            _miEditDeleteWhitespaces.Tag = "Edit.TruncateWhitespace";
            _miEditDeleteWhitespaces.Text = "&Whitespaces";
            _miEditDeleteWhitespaces.Click += new System.EventHandler(this.OnEvent_EditTruncateWhitespaces);
            _miEditDeleteTruncate.Name = "_miEditDeleteTruncate";
            _miEditDeleteTruncate.Size = new Size(146, 22);
            _miEditDeleteTruncate.Tag = "Edit.TruncateLine";
            _miEditDeleteTruncate.Text = "&Truncate line";
            _miEditDeleteTruncate.Click += new System.EventHandler(this.OnEvent_EditTruncateLine);
            _miEditDeleteDuplicateLine.Name = "_miEditDeleteDuplicateLine";
            _miEditDeleteDuplicateLine.Size = new Size(146, 22);
            _miEditDeleteDuplicateLine.Tag = "Edit.DeleteDuplicateLine";
            _miEditDeleteDuplicateLine.Text = "&Duplicate line";
            _miEditDeleteDuplicateLine.Click += new System.EventHandler(this.OnEvent_EditDeleteDuplicateLine);
            _miEditDeleteLine.Name = "_miEditDeleteLine";
            _miEditDeleteLine.Size = new Size(146, 22);
            _miEditDeleteLine.Tag = "Edit.DeleteLine";
            _miEditDeleteLine.Text = "Whole &Line";
            _miEditDeleteLine.Click += new System.EventHandler(this.OnEvent_EditDeleteLine);
            _miEditReplace.Name = "_miEditReplace";
            _miEditReplace.Size = new Size(163, 22);
            _miEditReplace.Tag = "Dialog.Replace";
            _miEditReplace.Text = "&Replace ...";
            _miEditReplace.Click += new System.EventHandler(this.OnEvent_Replace_Open);
            _miEditReplacePrev.Name = "_miEditReplacePrev";
            _miEditReplacePrev.Size = new Size(163, 22);
            _miEditReplacePrev.Tag = "Edit.ReplaceBackward";
            _miEditReplacePrev.Text = "Replace previous";
            _miEditReplacePrev.Click += new System.EventHandler(this.OnEvent_EditReplaceBackward);
            _miEditReplaceNext.Name = "_miEditReplaceNext";
            _miEditReplaceNext.Size = new Size(163, 22);
            _miEditReplaceNext.Tag = "Edit.ReplaceForward";
            _miEditReplaceNext.Text = "Replace next";
            _miEditReplaceNext.Click += new System.EventHandler(this.OnEvent_EditReplaceForward);
            this._miEditAutoIndent.Name = "_miEditAutoIndent";
            this._miEditAutoIndent.Size = new Size(163, 22);
            this._miEditAutoIndent.Text = "Auto Indent";
            this._miEditAutoIndent.Click += new System.EventHandler(this.OnEvent_EditAutoIndent);
            _miAdvancedEdit.DropDownItems.AddRange(new ToolStripItem[] {
            _miAdEditRegister,
            this._miAdEditMacroCapture,
            _miAdEditMacroPlayback,
            _miAdEditRepeatNext,
            _miAdEditSeparator,
            _miAdEditRemoveMatchingLines,
            _miAdEditRemoveDuplicateLines,
            _miAdEditSortLines,
            _miAdEditConvertEncoding});
            _miAdvancedEdit.Name = "_miAdvancedEdit";
            _miAdvancedEdit.Size = new Size(72, 20);
            _miAdvancedEdit.Text = "&Advanced";
            _miAdvancedEdit.DropDownOpening += new System.EventHandler(this.OnEvent_AdEdit_DropDown);
            this._miAdEditMacroCapture.Name = "_miAdEditMacroCapture";
            this._miAdEditMacroCapture.Size = new Size(210, 22);
            this._miAdEditMacroCapture.Tag = "AdEdit.PromptMacroCapture";
            this._miAdEditMacroCapture.Text = "Capture macro ...";
            this._miAdEditMacroCapture.Click += new System.EventHandler(this.OnEvent_AdEdit_MacroPromptCapture);
            _miAdEditMacroPlayback.Name = "_miAdEditMacroPlayback";
            _miAdEditMacroPlayback.Size = new Size(210, 22);
            _miAdEditMacroPlayback.Tag = "AdEdit.PromptMacroPlayback";
            _miAdEditMacroPlayback.Text = "Playback macro ...";
            _miAdEditMacroPlayback.Click += new System.EventHandler(this.OnEvent_AdEdit_MacroPromptPlayback);
            _miAdEditRepeatNext.Name = "_miAdEditRepeatNext";
            _miAdEditRepeatNext.Size = new Size(210, 22);
            _miAdEditRepeatNext.Tag = "Dialog.RepeatNext";
            _miAdEditRepeatNext.Text = "Repeat ...";
            _miAdEditRepeatNext.Click += new System.EventHandler(this.OnEvent_DialogRepeatNext_Open);
            _miAdEditRemoveMatchingLines.Name = "_miAdEditRemoveMatchingLines";
            _miAdEditRemoveMatchingLines.Size = new Size(210, 22);
            _miAdEditRemoveMatchingLines.Tag = "Dialog.RemoveMatchingLines";
            _miAdEditRemoveMatchingLines.Text = "Remove matching lines ...";
            _miAdEditRemoveMatchingLines.Click += new System.EventHandler(this.OnEvent_DialogRemoveMatchingLines_Open);
            _miAdEditRemoveDuplicateLines.Name = "_miAdEditRemoveDuplicateLines";
            _miAdEditRemoveDuplicateLines.Size = new Size(210, 22);
            _miAdEditRemoveDuplicateLines.Tag = "Dialog.RemoveDuplicateLines";
            _miAdEditRemoveDuplicateLines.Text = "Remove duplicate lines ...";
            _miAdEditRemoveDuplicateLines.Click += new System.EventHandler(this.OnEvent_DialogRemoveDuplicateLines_Open);
            _miAdEditSortLines.Name = "_miAdEditSortLines";
            _miAdEditSortLines.Size = new Size(210, 22);
            _miAdEditSortLines.Tag = "Dialog.SortLines";
            _miAdEditSortLines.Text = "Sort lines ...";
            _miAdEditSortLines.Click += new System.EventHandler(this.OnEvent_DialogSortLines_Open);
            _miAdEditConvertEncoding.Name = "_miAdEditConvertEncoding";
            _miAdEditConvertEncoding.Size = new Size(210, 22);
            _miAdEditConvertEncoding.Tag = "Dialog.ConvertEncoding";
            _miAdEditConvertEncoding.Text = "Convert encoding ...";
            _miAdEditConvertEncoding.Click += new System.EventHandler(this.OnEvent_DialogConvertEncoding_Open);
            _miView.DropDownItems.AddRange(new ToolStripItem[] {
            this._miViewModes,
            _miViewNarrow,
            this._miViewWiden,
            _miViewRecountLineNumber,
            this._miViewSeparator1,
            _miViewBookmarks,
            _miViewJump,
            _miViewSearch,
            _miViewFindPrev,
            _miViewFindNext,
            _miViewSeparator2,
            this._miViewLineWrapMode,
            this._miViewMaxLineLength,
            this._miViewReadOnly,
            this._miViewLineNumber,
            this._miViewControlCharacters,
            this._miViewTabWidth});
            _miView.Name = "_miView";
            _miView.Size = new Size(44, 20);
            _miView.Text = "&View";
            _miView.DropDownOpening += new System.EventHandler(this.OnEvent_View_DropDown);
            this._miViewModes.Name = "_miViewModes";
            this._miViewModes.Size = new Size(171, 22);
            this._miViewModes.Text = "&Modes";
            this._miViewModes.DropDownOpening += new System.EventHandler(this.OnEvent_ViewStyle_DropDown);
            this._miViewModes.DropDownItemClicked += new ToolStripItemClickedEventHandler(this.OnEvent_ViewStyle_ItemClicked);
            _miViewNarrow.Name = "_miViewNarrow";
            _miViewNarrow.Size = new Size(171, 22);
            _miViewNarrow.Tag = "View.Narrow";
            _miViewNarrow.Text = "&Narrow";
            _miViewNarrow.Click += new System.EventHandler(this.OnEvent_ViewNarrow);
            this._miViewWiden.Name = "_miViewWiden";
            this._miViewWiden.Size = new Size(171, 22);
            this._miViewWiden.Tag = "View.Widen";
            this._miViewWiden.Text = "&Widen";
            this._miViewWiden.Click += new System.EventHandler(this.OnEvent_ViewWiden);
            _miViewRecountLineNumber.Name = "_miViewRecountLineNumber";
            _miViewRecountLineNumber.Size = new Size(171, 22);
            _miViewRecountLineNumber.Tag = "View.RecountLineNum";
            _miViewRecountLineNumber.Text = "Recount lines";
            _miViewRecountLineNumber.Click += new System.EventHandler(this.OnEvent_ViewRecountLineNumber);
            this._miViewSeparator1.Name = "_miViewSeparator1";
            this._miViewSeparator1.Size = new Size(168, 6);
            _miViewBookmarks.Name = "_miViewBookmarks";
            _miViewBookmarks.Size = new Size(171, 22);
            _miViewBookmarks.Tag = "View.PromptJumpToBookmark";
            _miViewBookmarks.Text = "&Bookmarks ...";
            _miViewBookmarks.Click += new System.EventHandler(this.OnEvent_ViewBookmarks);
            _miViewJump.Name = "_miViewJump";
            _miViewJump.Size = new Size(171, 22);
            _miViewJump.Tag = "Dialog.Jump";
            _miViewJump.Text = "&Jump to ...";
            _miViewJump.Click += new System.EventHandler(this.OnEvent_DialogJump_Open);
            _miViewSearch.Name = "_miViewSearch";
            _miViewSearch.Size = new Size(171, 22);
            _miViewSearch.Tag = "Dialog.Search";
            _miViewSearch.Text = "&Find ...";
            _miViewSearch.Click += new System.EventHandler(this.OnEvent_DialogSearch_Open);
            _miViewFindPrev.Name = "_miViewFindPrev";
            _miViewFindPrev.Size = new Size(171, 22);
            _miViewFindPrev.Tag = "View.FindBackward";
            _miViewFindPrev.Text = "Find previous";
            _miViewFindPrev.Click += new System.EventHandler(this.OnEvent_ViewFindBackward);
            _miViewFindNext.Name = "_miViewFindNext";
            _miViewFindNext.Size = new Size(171, 22);
            _miViewFindNext.Tag = "View.FindForward";
            _miViewFindNext.Text = "Find next";
            _miViewFindNext.Click += new System.EventHandler(this.OnEvent_ViewFindForward);
            this._miViewLineWrapMode.DropDownItems.AddRange(new ToolStripItem[] {
            this._miViewLineWrapModeHardColumn,
            this._miViewLineWrapModeSoftColumn,
            this._miViewLineWrapModeHardViewport,
            this._miViewLineWrapModeSoftViewport});
            this._miViewLineWrapMode.Name = "_miViewLineWrapMode";
            this._miViewLineWrapMode.Size = new Size(180, 22);
            this._miViewLineWrapMode.Text = "Wrap lines";
            this._miViewLineWrapMode.DropDownOpening += new System.EventHandler(this.OnEvent_ViewLineWrapMode_DropDown);
            this._miViewLineWrapModeHardColumn.Checked = true;
            this._miViewLineWrapModeHardColumn.CheckState = CheckState.Checked;
            this._miViewLineWrapModeHardColumn.Name = "_miViewLineWrapModeHardColumn";
            this._miViewLineWrapModeHardColumn.Size = new Size(205, 22);
            this._miViewLineWrapModeHardColumn.Text = "hard on column's bound";
            this._miViewLineWrapModeHardColumn.Click += new System.EventHandler(this.OnEvent_ViewLineWrapMode);
            this._miViewLineWrapModeSoftColumn.Name = "_miViewLineWrapModeSoftColumn";
            this._miViewLineWrapModeSoftColumn.Size = new Size(205, 22);
            this._miViewLineWrapModeSoftColumn.Text = "soft on column's bound";
            this._miViewLineWrapModeSoftColumn.Click += new System.EventHandler(this.OnEvent_ViewLineWrapMode);
            this._miViewLineWrapModeHardViewport.Name = "_miViewLineWrapModeHardViewport";
            this._miViewLineWrapModeHardViewport.Size = new Size(205, 22);
            this._miViewLineWrapModeHardViewport.Text = "hard on viewport";
            this._miViewLineWrapModeHardViewport.Click += new System.EventHandler(this.OnEvent_ViewLineWrapMode);
            this._miViewLineWrapModeSoftViewport.Name = "_miViewLineWrapModeSoftViewport";
            this._miViewLineWrapModeSoftViewport.Size = new Size(205, 22);
            this._miViewLineWrapModeSoftViewport.Text = "soft on viewport";
            this._miViewLineWrapModeSoftViewport.Click += new System.EventHandler(this.OnEvent_ViewLineWrapMode);
            this._miViewMaxLineLength.Name = "_miViewMaxLineLength";
            this._miViewMaxLineLength.Size = new Size(171, 22);
            this._miViewMaxLineLength.Text = "Max line length";
            this._miViewMaxLineLength.Click += new System.EventHandler(this.OnEvent_ViewSetMaxLineLength);
            this._miViewReadOnly.Name = "_miViewReadOnly";
            this._miViewReadOnly.Size = new Size(171, 22);
            this._miViewReadOnly.Text = "Read Only";
            this._miViewReadOnly.Click += new System.EventHandler(this.OnEvent_ViewReadOnly);
            this._miViewLineNumber.Name = "_miViewLineNumber";
            this._miViewLineNumber.Size = new Size(171, 22);
            this._miViewLineNumber.Text = "Line number";
            this._miViewLineNumber.Click += new System.EventHandler(this.OnEvent_ViewLineNumber);
            this._miViewControlCharacters.Name = "_miViewControlCharacters";
            this._miViewControlCharacters.Size = new Size(171, 22);
            this._miViewControlCharacters.Text = "Control characters";
            this._miViewControlCharacters.Click += new System.EventHandler(this.OnEvent_ViewControlCharacters);
            this._miViewTabWidth.Name = "_miViewTabWidth";
            this._miViewTabWidth.Size = new Size(171, 22);
            this._miViewTabWidth.Text = "Tab width";
            this._miViewTabWidth.Click += new System.EventHandler(this.OnEvent_ViewSetTabWidth);
            _miWindow.DropDownItems.AddRange(new ToolStripItem[] {
            _miWindowAlwaysOnTop,
            _miWindowSeparator1,
            _miWindowNew,
            _miWindowReopen,
            this._miWindowUngroup,
            this._miWindowRegroup,
            this._miWindowLeftTab,
            this._miWindowShiftTabLeft,
            this._miWindowRightTab,
            this._miWindowShiftTabRight,
            _miWindowClose,
            _miWindowSeparator2,
            _miWindowSeek,
            _miWindowWindows});
            _miWindow.Name = "_miWindow";
            _miWindow.Size = new Size(63, 20);
            _miWindow.Text = "&Window";
            _miWindow.DropDownOpening += new System.EventHandler(this.OnEvent_Window_DropDown);
            _miWindowAlwaysOnTop.CheckOnClick = true;
            _miWindowAlwaysOnTop.Name = "_miWindowAlwaysOnTop";
            _miWindowAlwaysOnTop.Size = new Size(150, 22);
            _miWindowAlwaysOnTop.Text = "Always on &Top";
            _miWindowAlwaysOnTop.Click += new System.EventHandler(this.OnEvent_WindowAlwaysOnTop);
            _miWindowNew.Name = "_miWindowNew";
            _miWindowNew.Size = new Size(150, 22);
            _miWindowNew.Tag = "Window.New";
            _miWindowNew.Text = "&New";
            _miWindowNew.Click += new System.EventHandler(this.OnEvent_WindowNew);
            _miWindowReopen.Name = "_miWindowReopen";
            _miWindowReopen.Size = new Size(150, 22);
            _miWindowReopen.Tag = "Window.ReopenWorkspace";
            _miWindowReopen.Text = "Re&open ...";
            _miWindowReopen.Click += new System.EventHandler(this.OnEvent_WindowReopenWorkspace);
            this._miWindowUngroup.Name = "_miWindowUngroup";
            this._miWindowUngroup.Size = new Size(150, 22);
            this._miWindowUngroup.Tag = "Window.Ungroup";
            this._miWindowUngroup.Text = "&Ungroup";
            this._miWindowUngroup.Click += new System.EventHandler(this.OnEvent_WindowUngroup);
            this._miWindowRegroup.Name = "_miWindowRegroup";
            this._miWindowRegroup.Size = new Size(150, 22);
            this._miWindowRegroup.Tag = "Window.Regroup";
            this._miWindowRegroup.Text = "Re&group";
            this._miWindowRegroup.Click += new System.EventHandler(this.OnEvent_WindowRegroup);
            this._miWindowLeftTab.Name = "_miWindowLeftTab";
            this._miWindowLeftTab.Size = new Size(150, 22);
            this._miWindowLeftTab.Tag = "Window.SelectLeftTab";
            this._miWindowLeftTab.Text = "&Left tab";
            this._miWindowLeftTab.Click += new System.EventHandler(this.OnEvent_WindowLeftTab);
            this._miWindowShiftTabLeft.Name = "_miWindowShiftTabLeft";
            this._miWindowShiftTabLeft.Size = new Size(150, 22);
            this._miWindowShiftTabLeft.Tag = "Window.ShiftTabLeft";
            this._miWindowShiftTabLeft.Text = "Shift tab left";
            this._miWindowShiftTabLeft.Click += new System.EventHandler(this.OnEvent_WindowShiftTabLeft);
            this._miWindowRightTab.Name = "_miWindowRightTab";
            this._miWindowRightTab.Size = new Size(150, 22);
            this._miWindowRightTab.Tag = "Window.SelectRightTab";
            this._miWindowRightTab.Text = "&Right tab";
            this._miWindowRightTab.Click += new System.EventHandler(this.OnEvent_WindowRightTab);
            this._miWindowShiftTabRight.Name = "_miWindowShiftTabRight";
            this._miWindowShiftTabRight.Size = new Size(150, 22);
            this._miWindowShiftTabRight.Tag = "Window.ShiftTabRight";
            this._miWindowShiftTabRight.Text = "Shift tab right";
            this._miWindowShiftTabRight.Click += new System.EventHandler(this.OnEvent_WindowShiftTabRight);
            _miWindowClose.Name = "_miWindowClose";
            _miWindowClose.Size = new Size(150, 22);
            _miWindowClose.Tag = "Window.Close";
            _miWindowClose.Text = "&Close";
            _miWindowClose.Click += new System.EventHandler(this.OnEvent_WindowClose);
            _miWindowSeek.Name = "_miWindowSeek";
            _miWindowSeek.Size = new Size(150, 22);
            _miWindowSeek.Tag = "Window.Seek";
            _miWindowSeek.Text = "&Seek ...";
            _miWindowSeek.Click += new System.EventHandler(this.OnEvent_WindowSeekWindow);
            _miWindowWindows.Name = "_miWindowWindows";
            _miWindowWindows.Size = new Size(150, 22);
            _miWindowWindows.Tag = "Window.ControlWindows";
            _miWindowWindows.Text = "&Windows ...";
            _miWindowWindows.Click += new System.EventHandler(this.OnEvent_WindowControlWindows);
            _miHelp.DropDownItems.AddRange(new ToolStripItem[] {
            _miHelpAbout,
            _miHelpOnline,
            _miHelpShortcuts});
            _miHelp.Name = "_miHelp";
            _miHelp.Size = new Size(44, 20);
            _miHelp.Text = "&Help";
            this._statusStrip.BackColor = SystemColors.Control;
            this._statusStrip.Items.AddRange(new ToolStripItem[] {
            this._messageBar,
            this._progressBar,
            this._positionBar,
            this._positionUnitSelector});
            this._statusStrip.Location = new Point(0, 379);
            this._statusStrip.Name = "_statusStrip";
            this._statusStrip.ShowItemToolTips = true;
            this._statusStrip.Size = new Size(604, 22);
            this._statusStrip.TabIndex = 2;
            this._messageBar.DoubleClickEnabled = true;
            this._messageBar.Name = "_messageBar";
            this._messageBar.Size = new Size(537, 17);
            this._messageBar.Spring = true;
            this._messageBar.TextAlign = ContentAlignment.MiddleLeft;
            this._messageBar.DoubleClick += new System.EventHandler(this.OnEvent_messageBar_DoubleClick);
            this._progressBar.AutoToolTip = true;
            this._progressBar.Maximum = 1000;
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new Size(200, 17);
            this._progressBar.Step = 1;
            this._progressBar.Style = ProgressBarStyle.Continuous;
            this._progressBar.ToolTipText = "Click to abort operation";
            this._progressBar.Visible = false;
            this._progressBar.ProgressBar.Click += new System.EventHandler(this.OnRequestAbortOperation);
            this._positionBar.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this._positionBar.Name = "_positionBar";
            this._positionBar.Size = new Size(22, 17);
            this._positionBar.Text = "---";
            this._positionBar.ToolTipText = "Line : Column : Char : Position";
            this._positionUnitSelector.Alignment = ToolStripItemAlignment.Right;
            this._positionUnitSelector.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this._positionUnitSelector.DropDownItems.AddRange(new ToolStripItem[] {
            this._positionUnitPct,
            this._positionUnitByte});
            this._positionUnitSelector.Name = "_positionUnitSelector";
            this._positionUnitSelector.Size = new Size(30, 20);
            this._positionUnitSelector.Text = "%";
            this._positionUnitPct.BackgroundImageLayout = ImageLayout.None;
            this._positionUnitPct.Checked = true;
            this._positionUnitPct.CheckState = CheckState.Checked;
            this._positionUnitPct.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this._positionUnitPct.Name = "_positionUnitPct";
            this._positionUnitPct.Size = new Size(102, 22);
            this._positionUnitPct.Text = "%";
            this._positionUnitPct.Click += new System.EventHandler(this.OnEvent_PositionUnitClicked);
            this._positionUnitByte.BackgroundImageLayout = ImageLayout.None;
            this._positionUnitByte.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this._positionUnitByte.Name = "_positionUnitByte";
            this._positionUnitByte.Size = new Size(102, 22);
            this._positionUnitByte.Text = "bytes";
            this._positionUnitByte.Click += new System.EventHandler(this.OnEvent_PositionUnitClicked);
            this._menuStrip.Items.AddRange(new ToolStripItem[] {
            _miFile,
            _miEdit,
            _miAdvancedEdit,
            this._miTool,
            _miView,
            _miWindow,
            _miHelp});
            this._menuStrip.Location = new Point(0, 0);
            this._menuStrip.Name = "_menuStrip";
            this._menuStrip.Size = new Size(604, 24);
            this._menuStrip.TabIndex = 0;
            this._miTool.DropDownItems.AddRange(new ToolStripItem[] {
            _miToolConfigure,
            this._miToolSeparator});
            this._miTool.Name = "_miTool";
            this._miTool.Size = new Size(46, 20);
            this._miTool.Text = "&Tools";
            this._miTool.DropDownOpening += new System.EventHandler(this.OnEvent_Tools_DropDown);
            this._miToolSeparator.Name = "_miToolSeparator";
            this._miToolSeparator.Size = new Size(136, 6);
            this._dialogFileOpen.AddExtension = false;
            this._dialogFileOpen.Filter = "All files|*.*";
            this._dialogFileOpen.SupportMultiDottedExtensions = true;
            this._dialogFileOpen.Title = "Open file";
            this._dialogFileSave.AddExtension = false;
            this._dialogFileSave.Filter = "All files|*.*";
            this._dialogFileSave.SupportMultiDottedExtensions = true;
            this._dialogFileSave.Title = "Save file as";
            this._tabBar.AllowMenuThumb = true;
            this._tabBar.Dock = DockStyle.Top;
            this._tabBar.Location = new Point(0, 24);
            this._tabBar.Name = "_tabBar";
            this._tabBar.SelectedIndex = -1;
            this._tabBar.Size = new Size(604, 24);
            this._tabBar.TabIndex = 1;
            this._tabBar.TabStop = false;
            this._tabBar.Visible = false;
            this._tabBar.OnSelectionChanging += new System.EventHandler<WinForms.TabBarCancelEventArgs>(this.OnEvent_TabBar_SelectionChanging);
            this._tabBar.OnSelectionChanged += new System.EventHandler<WinForms.TabBarEventArgs>(this.OnEvent_TabBar_SelectionChanged);
            this._tabBar.OnTabClosing += new System.EventHandler<WinForms.TabBarEventArgs>(this.OnEvent_TabBar_TabClosing);
            this._tabBar.OnTabMenu += new System.EventHandler<EventArgs>(this.OnEvent_WindowSeekTab);
// 
// FormEditor
// 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Control;
            this.ClientSize = new Size(604, 401);
            this.Controls.Add(this._tabBar);
            this.Controls.Add(this._statusStrip);
            this.Controls.Add(this._menuStrip);
            this.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)0));
            this.ForeColor = SystemColors.ControlText;
            this.MainMenuStrip = this._menuStrip;
            this.Name = "FormEditor";
            this._statusStrip.ResumeLayout(false);
            this._statusStrip.PerformLayout();
            this._menuStrip.ResumeLayout(false);
            this._menuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
