/*
 * Holds the editor window's controls, constants and per-window state, together with static state
 * that every editor window shares. InitializeSharedState fills the shared tables once, before the
 * first window is built; OpenFirstWindow then creates that window and opens the given paths. The
 * constructor builds the menus from the designer controls and the shared key tables. All
 * message-bar output goes through ShowMessage, which resets the pending exception and the warning
 * flag, so a warning or error stays visible through null status calls until ResetWarning or a new
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using RALRAREX.Common;
using RALRAREX.Common.RE;

namespace RALRAREX.Editor
{
    /// <summary>
    /// The fields, constants and constructor of the editor window, the process-wide state that all
    /// editor windows share and its set-up, and the message bar.
    /// </summary>
    internal partial class FormEditor : Form
    {
        #region Designer fields

        private IContainer components = null;
        private ToolStripMenuItem _miFileRecent;
        private ToolStripMenuItem _miFileEncoding;
        private ToolStripSeparator _miFileEncodingStrip;
        private ToolStripMenuItem _miFileLineEndingWindows;
        private ToolStripMenuItem _miFileLineEndingUnix;
        private ToolStripMenuItem _miFileLineEndingMac;
        private ToolStripMenuItem _miFileLogChanges;
        private ToolStripMenuItem _miEditUndo;
        private ToolStripMenuItem _miEditRedo;
        private ToolStripMenuItem _miEditColumnSelection;
        private ToolStripMenuItem _miEditAutoIndent;
        private ToolStripMenuItem _miAdEditMacroCapture;
        private ToolStripMenuItem _miViewModes;
        private ToolStripMenuItem _miViewWiden;
        private ToolStripSeparator _miViewSeparator1;
        private ToolStripMenuItem _miViewLineWrapMode;
        private ToolStripMenuItem _miViewLineWrapModeHardColumn;
        private ToolStripMenuItem _miViewLineWrapModeSoftColumn;
        private ToolStripMenuItem _miViewLineWrapModeHardViewport;
        private ToolStripMenuItem _miViewLineWrapModeSoftViewport;
        private ToolStripMenuItem _miViewMaxLineLength;
        private ToolStripMenuItem _miViewReadOnly;
        private ToolStripMenuItem _miViewLineNumber;
        private ToolStripMenuItem _miViewControlCharacters;
        private ToolStripMenuItem _miViewTabWidth;
        private ToolStripMenuItem _miWindowUngroup;
        private ToolStripMenuItem _miWindowRegroup;
        private ToolStripMenuItem _miWindowLeftTab;
        private ToolStripMenuItem _miWindowShiftTabLeft;
        private ToolStripMenuItem _miWindowRightTab;
        private ToolStripMenuItem _miWindowShiftTabRight;
        /// <summary>
        /// The status strip carries the message bar, a progress bar and the caret position, whose
        /// unit is chosen between percent and byte.
        /// </summary>
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _messageBar;
        private ToolStripProgressBar _progressBar;
        private ToolStripStatusLabel _positionBar;
        private ToolStripDropDownButton _positionUnitSelector;
        private ToolStripMenuItem _positionUnitPct;
        private ToolStripMenuItem _positionUnitByte;
        private MenuStrip _menuStrip;
        private ToolStripMenuItem _miTool;
        private ToolStripSeparator _miToolSeparator;
        private OpenFileDialog _dialogFileOpen;
        private SaveFileDialog _dialogFileSave;
        private OwnTabBar _tabBar;

        #endregion

        #region Constants

        /// <summary>
        /// Looked up under the user data path; when it is absent, the embedded compressed default
        /// is read instead.
        /// </summary>
        private const string KEYBINDING_FILE_NAME = "KeyBinding.xml";
        private const string WORKSPACE_DIRECTORY = "Workspaces";
        private const string MACRO_DIRECTORY = "Macros";
        private const string MACRO_FILE_EXTENSION = ".macro";
        private const string MODESELECTOR_FILE_NAME = "_selectors.xml";
        private const string DEFAULT_MODE_NAME = "Text";

        #endregion

        #region Instance state

        /// <summary>
        /// Null when the window holds no view; the close commands test this after closing to decide
        /// whether to close the window.
        /// </summary>
        private TextFileView _activeView;
        private EmDialog _dialogPanel;
        /// <summary>
        /// Either a one-shot FormKeyEventHandler set by a prompt command or a nested key table
        /// after a prefix key; null when no key sequence is pending.
        /// </summary>
        private object _keystrokeHandler;
        /// <summary>
        /// Formatted prefix strokes of a pending sequence, such as "Ctrl+K", used in status and
        /// warning text.
        /// </summary>
        private string _keystrokeCaptured;
        /// <summary>
        /// Only ShowException sets this, and every ShowMessage clears it, so it always belongs to
        /// the message currently shown.
        /// </summary>
        private Exception _exception;
        private bool _warningShown;
        private DateTime _externalToolsVersion;

        #endregion

        #region Process-wide state shared by all editor windows

        /// <summary>
        /// Views of all windows; a Top below zero means no view is open anywhere, which the close
        /// commands use to open a fresh temporary file.
        /// </summary>
        private static MRUHeapSmall<TextFileView> _openViews;
        /// <summary>
        /// Keyed by full path, ignoring case, so "C:\a.txt" and "c:\A.TXT" share one TextFile; its
        /// being non-null also marks the shared state as set up.
        /// </summary>
        private static Dictionary<string, TextFile> _openFiles;
        private static MRUStringStore _mruFiles;
        private static BookmarkCollection _bookmarks;
        private static ExternalTools _externalTools;
        private static ModeLoader _modeLoader;
        private static Matcher _modeSelector;
        private static Dictionary<string, string> _viewModes;
        /// <summary>
        /// Root tables for key dispatch; a value is a handler or a nested table for the next stroke
        /// of a sequence.
        /// </summary>
        private static Dictionary<Keys, object> _formKeyEventHandler;
        private static Dictionary<Keys, object> _viewKeyEventHandler;
        /// <summary>
        /// Command name to the display text of its first binding, shown beside the menu items.
        /// </summary>
        private static Dictionary<string, string> _commandShortcuts;
        private static bool _upUseWindows;
        /// <summary>
        /// Window.Regroup acts only when this exceeds one.
        /// </summary>
        private static int _openWindowCounter;
        /// <summary>
        /// These popups are created on first use and then reused by every window.
        /// </summary>
        private static SeekTextViewWindow _lookupWindow;
        private static WorkspaceSelectorWindow _workspaceSelectorWindow;
        private static MacroSelectorWindow _macroSelectorWindow;
        private static string[] _workspaces;
        private static string[] _macros;

        #endregion

        public FormEditor()
        {
            // Must run first: the menu set-up below fills the drop-downs and items that the
            // designer creates here.
            InitializeComponent();
            InitializeMenuFileEncoding();
            InitializeLineEndings();
            InitializeMenuEditModes();
            InitializeMenuShortcuts(_menuStrip.Items);
            Icon = AppContext.GetApplicationIcon();
            UpdateWindowCaption();
            UpdateStatusBar();
        }

        /// <summary>
        /// The view shown in this window, or null.
        /// </summary>
        public TextFileView ActiveView
        {
            get { return _activeView; }
        }

        #region Start

        /// <summary>
        /// Sets up the state that all editor windows share; runs once per process, before the
        /// first window is created.
        /// </summary>
        internal static void InitializeSharedState()
        {
            // Repeated calls return at once, so the tables are never rebuilt while windows use
            // them.
            if (_openFiles != null)
            {
                return;
            }
            _openViews = new MRUHeapSmall<TextFileView>(0);
            _openFiles = new Dictionary<string, TextFile>(StringComparer.OrdinalIgnoreCase);
            _mruFiles = LoadMRUFiles();
            _bookmarks = new BookmarkCollection();
            // Given the per-user file and the file next to the executable.
            _externalTools = new ExternalTools(Path.Combine(AppContext.LocalUserDataPath, "ExternalTools.csv"), Path.Combine(Application.StartupPath, "ExternalTools.csv"));
            _externalTools.Load();
            _externalTools.ValidateTools();
            _modeLoader = new ModeLoader();
            LoadEditModes();
            LoadKeyBindings();
        }

        /// <summary>
        /// Opens the first editor window: each path as drag and drop opens a file, or, with no
        /// path (or none that opens), a new untitled file as File > New does.
        /// </summary>
        internal static FormEditor OpenFirstWindow(string[] paths)
        {
            FormEditor form = new FormEditor();
            form.Show();
            foreach (string path in paths)
            {
                // Relative paths are resolved against the current directory before opening.
                form.OpenTextView(Path.GetFullPath(path), null, RawDataFile.OpenMode.ExistingFile, _upUseWindows, false);
            }
            // Reached when no path opened a view, including an empty path list.
            if (form._activeView == null)
            {
                // the new file clears the message bar: the error of a path that did not open is shown again
                Exception error = form._exception;
                // Opening the new file clears the message bar, so the saved error is shown again
                // right after.
                CommandNewFile(form, null);
                if (error != null)
                {
                    form.ShowException("Open file failed.", error);
                }
            }
            return form;
        }

        #endregion

        #region Message bar

        /// <summary>
        /// Shows a status message; null clears the bar unless it shows a warning or an error,
        /// which stays until another message or <see cref="ResetWarning"/>.
        /// </summary>
        private void ShowStatus(string message)
        {
            // A null status would otherwise wipe a warning or error the user has not yet seen.
            if (message == null && _warningShown)
            {
                return;
            }
            ShowMessage(message, SystemColors.ControlText, false);
        }

        private void ShowWarning(string message)
        {
            ShowMessage(message, Color.DarkOrange, true);
        }

        internal void ShowException(Exception ex)
        {
            ShowException(null, ex);
        }

        /// <summary>
        /// Shows an error; a double-click on the message bar shows the details of
        /// <paramref name="ex"/>.
        /// </summary>
        internal void ShowException(string message, Exception ex)
        {
            // ("Open file failed.", "Access denied") gives "Open file failed. Access denied"; with
            // only an exception its message alone is shown, and with no exception the message
            // alone.
            ShowMessage(ex == null ? message : message == null ? ex.Message : message + " " + ex.Message, Color.Red, true);
            // Set after ShowMessage, which clears it.
            _exception = ex;
        }

        private void ResetWarning()
        {
            if (_warningShown)
            {
                _warningShown = false;
                // With the flag cleared, this null status now empties the bar.
                ShowStatus(null);
            }
        }

        private void ShowMessage(string message, Color color, bool warning)
        {
            // A new message of any kind drops the details of an earlier error.
            _exception = null;
            _warningShown = warning;
            _messageBar.ForeColor = color;
            _messageBar.Text = message;
        }

        #endregion
    }
}
