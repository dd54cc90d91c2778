/*
 * Tool windows built on one base class: EmDialogSearchBase owns the pattern combo box, three
 * option toggles and a split button. It keeps pattern history and toggle states under the current
 * user's registry and caches a set-search-pattern command, which it rebuilds only when the text or
 * an option changes. EmDialogReplace adds a replace box with its own history and prepares the
 * replace text, unescaping Vim-style sequences in regexp mode or doubling '$' otherwise.
 * EmDialogRemoveMatchingLines adds an inverse toggle. The subclasses fill the split button's
 * drop-down and post the search pattern to AffectedView before their action command. LoadState
 * creates the history stores, so it must run before any action that records a pattern.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;

using RALRAREX.Common;
using RALRAREX.WinForms;

namespace RALRAREX.Editor
{
    // Search tool window base.
    class EmDialogSearchBase : EmDialog
    {
        /// <summary>
        /// Recent search patterns, at most 30, created in LoadState and written back in SaveState;
        /// the combo box items are kept in the same most-recent-first order.
        /// </summary>
        private MRUStringStore _recentSearchPatterns;
        private const string REGKEY_SEARCH_KEY = "Search";
        private const string REGKEY_VALUE_CASE_SENSITIVE = "key_sensitive";
        private const string REGKEY_VALUE_WHOLE_WORDS = "whole_word";
        private const string REGKEY_VALUE_REGEXP = "regexp";


        public EmDialogSearchBase()
        {
            InitializeComponent();
        }

        public override void LoadState()
        {
            // A fresh store on each load, so reloading replaces the history rather than appending
            // to it.
            _recentSearchPatterns = new MRUStringStore(30);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                AppContext.GetRegistryKey(REGKEY_SEARCH_KEY),
                RegistryKeyPermissionCheck.ReadSubTree))
            {
                // When the subkey does not exist, the history stays empty and the three toggles
                // keep their current checked state.
                if (key != null)
                {
                    _recentSearchPatterns.Reload(key);
                    // SaveState writes 1 or 0; if the key exists but a value is missing, the
                    // default of 1 turns that toggle on.
                    IsCaseSensitive = Convert.ToInt32(key.GetValue(REGKEY_VALUE_CASE_SENSITIVE, 1)) > 0;
                    IsWholeWord = Convert.ToInt32(key.GetValue(REGKEY_VALUE_WHOLE_WORDS, 1)) > 0;
                    IsRegExp = Convert.ToInt32(key.GetValue(REGKEY_VALUE_REGEXP, 1)) > 0;
                }
            }

            _textBoxSearchPattern.Items.Clear();
            foreach (string item in _recentSearchPatterns)
            {
                _textBoxSearchPattern.Items.Add(item);
            }

            // Item 0 is the most recent pattern; SelectedIndex is set by code here, which does not
            // raise SelectionChangeCommitted, so the pattern is not flagged as modified.
            if (_textBoxSearchPattern.Items.Count > 0)
            {
                _textBoxSearchPattern.SelectedIndex = 0;
            }
        }

        public override void SaveState()
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so key is not
            // expected to be null here.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                AppContext.GetRegistryKey(REGKEY_SEARCH_KEY),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                _recentSearchPatterns.Save(key);
                key.SetValue(REGKEY_VALUE_CASE_SENSITIVE, IsCaseSensitive ? 1 : 0);
                key.SetValue(REGKEY_VALUE_WHOLE_WORDS, IsWholeWord ? 1 : 0);
                key.SetValue(REGKEY_VALUE_REGEXP, IsRegExp ? 1 : 0);
            }
        }

        public string SearchPattern
        {
            get { return _textBoxSearchPattern.Text; }
            // Clearing the cached command makes the next GetSetSearchPatternCommand rebuild it
            // from the new text; the text is not flagged as modified, so it is not added to
            // history.
            set { _textBoxSearchPattern.Text = value; _commandSetSearchPattern = null; }
        }

        public bool IsCaseSensitive
        {
            get { return _cbCaseSensitive.Checked; }
            set { _cbCaseSensitive.Checked = value; }
        }

        public bool IsWholeWord
        {
            get { return _cbWholeWord.Checked; }
            set { _cbWholeWord.Checked = value; }
        }

        public bool IsRegExp
        {
            get { return _cbRegExp.Checked; }
            set { _cbRegExp.Checked = value; }
        }

        /// <summary>
        /// Set by user typing or list picks in the pattern box; UpdatePatternState clears it after
        /// each rebuild.
        /// </summary>
        private bool _textSearchPatternModified = false;
        /// <summary>
        /// These three record the options the cached command was built with, so UpdatePatternState
        /// can tell whether a toggle changed since then.
        /// </summary>
        bool _isCaseSensitive;
        bool _isWholeWord;
        bool _isRegExp;
        TextFileView.Command _commandSetSearchPattern = null;

        /// <summary>
        /// Returns null when the pattern text is empty; every caller shown treats null as nothing
        /// to post.
        /// </summary>
        public TextFileView.Command GetSetSearchPatternCommand()
        {
            UpdatePatternState();
            return _commandSetSearchPattern;
        }

        private void UpdatePatternState()
        {
            // Rebuild when nothing is cached, the text was edited, or any toggle differs from its
            // snapshot; for example, turning on whole word after a search yields a fresh command
            // for the same text on the next call.
            if (_commandSetSearchPattern == null ||
                _textSearchPatternModified ||
                _isCaseSensitive != IsCaseSensitive ||
                _isWholeWord != IsWholeWord ||
                _isRegExp != IsRegExp)
            {
                _commandSetSearchPattern = null;
                _isCaseSensitive = IsCaseSensitive;
                _isWholeWord = IsWholeWord;
                _isRegExp = IsRegExp;
                string newPattern = SearchPattern;
                if (!string.IsNullOrEmpty(newPattern))
                {
                    // Only user-edited text enters history: typing "foo" and searching twice adds
                    // "foo" once, because the flag is cleared at the end of the first rebuild.
                    if (_textSearchPatternModified)
                    {
                        _recentSearchPatterns.Add(newPattern);
                        // Removing before inserting at 0 keeps one entry per pattern and moves a
                        // repeated pattern to the top.
                        _textBoxSearchPattern.Items.Remove(newPattern);
                        _textBoxSearchPattern.Items.Insert(0, newPattern);
                        _textBoxSearchPattern.SelectedIndex = 0;
                    }

                    _commandSetSearchPattern = TextFileView.CmdSetSearchPattern(
                        newPattern,
                        _isRegExp,
                        _isWholeWord,
                        _isCaseSensitive);
                }

                // Cleared even when the pattern is empty, so an empty edit leaves the command null
                // without recording anything.
                _textSearchPatternModified = false;
            }
        }

        private void OnTextBoxSearchPatternUpdated(object sender, EventArgs e)
        {
            _textSearchPatternModified = true;
        }

        private IContainer components;
        private CheckBox _cbCaseSensitive;
        private CheckBox _cbWholeWord;
        private CheckBox _cbRegExp;
        /// <summary>
        /// These three are protected so derived windows can attach their drop-down menus, resize or
        /// relabel them, and reorder them.
        /// </summary>
        protected SplitButton _buttonApply;
        protected Label _labelLookupFor;
        protected ComboBox _textBoxSearchPattern;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _labelLookupFor = new Label();
            _cbCaseSensitive = new CheckBox();
            _cbWholeWord = new CheckBox();
            _cbRegExp = new CheckBox();
            _textBoxSearchPattern = new ComboBox();
            _buttonApply = new SplitButton();
            this.SuspendLayout();
            //
            // _labelLookupFor
            //
            _labelLookupFor.Location = new Point(3, 3);
            _labelLookupFor.Margin = new Padding(3);
            _labelLookupFor.Name = "_labelLookupFor";
            _labelLookupFor.Size = new Size(88, 20);
            _labelLookupFor.TabIndex = 0;
            _labelLookupFor.Text = "Look up for";
            _labelLookupFor.TextAlign = ContentAlignment.MiddleRight;
            //
            // _cbCaseSensitive
            //
            _cbCaseSensitive.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _cbCaseSensitive.Appearance = Appearance.Button;
            _cbCaseSensitive.AutoSize = true;
            _cbCaseSensitive.Image = Properties.Resources.Image16Search_1;
            _cbCaseSensitive.Location = new Point(320, 3);
            _cbCaseSensitive.Name = "_cbCaseSensitive";
            _cbCaseSensitive.Size = new Size(22, 22);
            _cbCaseSensitive.TabIndex = 40;
            toolTip.SetToolTip(_cbCaseSensitive, "Case-sensitive");
            _cbCaseSensitive.UseMnemonic = false;
            _cbCaseSensitive.UseVisualStyleBackColor = true;
            //
            // _cbWholeWord
            //
            _cbWholeWord.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _cbWholeWord.Appearance = Appearance.Button;
            _cbWholeWord.AutoSize = true;
            _cbWholeWord.Image = Properties.Resources.Image16Search_2;
            _cbWholeWord.Location = new Point(348, 3);
            _cbWholeWord.Name = "_cbWholeWord";
            _cbWholeWord.Size = new Size(22, 22);
            _cbWholeWord.TabIndex = 41;
            toolTip.SetToolTip(_cbWholeWord, "Whole word");
            _cbWholeWord.UseMnemonic = false;
            //
            // _cbRegExp
            //
            _cbRegExp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _cbRegExp.Appearance = Appearance.Button;
            _cbRegExp.AutoSize = true;
            _cbRegExp.Image = Properties.Resources.Image16Search_3;
            _cbRegExp.Location = new Point(376, 3);
            _cbRegExp.Name = "_cbRegExp";
            _cbRegExp.Size = new Size(22, 22);
            _cbRegExp.TabIndex = 42;
            toolTip.SetToolTip(_cbRegExp, "Regular expression");
            _cbRegExp.UseMnemonic = false;
            //
            // _textBoxSearchPattern
            //
            _textBoxSearchPattern.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _textBoxSearchPattern.CausesValidation = false;
            _textBoxSearchPattern.Location = new Point(97, 3);
            _textBoxSearchPattern.Name = "_textBoxSearchPattern";
            _textBoxSearchPattern.Size = new Size(217, 21);
            _textBoxSearchPattern.TabIndex = 1;
            _textBoxSearchPattern.SelectionChangeCommitted += new EventHandler(OnTextBoxSearchPatternUpdated);
            _textBoxSearchPattern.TextUpdate += new EventHandler(OnTextBoxSearchPatternUpdated);
            //
            // _buttonApply
            //
            _buttonApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _buttonApply.FollowDropDownClickedItem = true;
            _buttonApply.Location = new Point(410, 3);
            _buttonApply.Margin = new Padding(9, 3, 9, 3);
            _buttonApply.Name = "_buttonApply";
            _buttonApply.Size = new Size(160, 23);
            _buttonApply.TabIndex = 99;
            _buttonApply.TextImageRelation = TextImageRelation.ImageBeforeText;
            //
            // EmDialogSearchBase
            //
            this.Controls.Add(_buttonApply);
            this.Controls.Add(_textBoxSearchPattern);
            this.Controls.Add(_labelLookupFor);
            this.Controls.Add(_cbCaseSensitive);
            this.Controls.Add(_cbWholeWord);
            this.Controls.Add(_cbRegExp);
            DefaultButton = _buttonApply;
            this.Name = "EmDialogSearchBase";
            this.Size = new Size(600, 32);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    // Replace tool window.
    class EmDialogReplace: EmDialogSearchBase
    {
        /// <summary>
        /// Recent replace patterns, at most 30, kept under a separate registry subkey from the
        /// search history.
        /// </summary>
        private MRUStringStore _recentReplacePatterns;
        private const string REGKEY_REPLACE_KEY = "Replace";


        public EmDialogReplace()
        {
            InitializeComponent();
        }

        public override void LoadState()
        {
            // The base runs first, so search history and toggles are loaded before the replace
            // history.
            base.LoadState();
            _recentReplacePatterns = new MRUStringStore(30);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                AppContext.GetRegistryKey(REGKEY_REPLACE_KEY),
                RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    _recentReplacePatterns.Reload(key);
                }
            }

            _textBoxReplacePattern.Items.Clear();
            foreach (string item in _recentReplacePatterns)
            {
                _textBoxReplacePattern.Items.Add(item);
            }

            if (_textBoxReplacePattern.Items.Count > 0)
            {
                _textBoxReplacePattern.SelectedIndex = 0;
            }
        }

        public override void SaveState()
        {
            base.SaveState();

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                AppContext.GetRegistryKey(REGKEY_REPLACE_KEY),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                _recentReplacePatterns.Save(key);
            }
        }

        public string ReplacePattern
        {
            get { return _textBoxReplacePattern.Text; }
            set { _textBoxReplacePattern.Text = value; }
        }

        private bool _textReplacePatternModified = false;
        /// <summary>
        /// Separate from the base class's private field of the same name; records the regexp flag
        /// the cached replace text was built with.
        /// </summary>
        bool _isRegExp;
        /// <summary>
        /// Prepared replace text; null means UpdateStatus must rebuild it and its command.
        /// </summary>
        string _replacePattern;
        TextFileView.Command _commandSetReplacePattern;


        // Generates a preprocessed replace-pattern usable with setReplacePattern().
        public string GetPreparedReplacePattern()
        {
            UpdateStatus();
            return _replacePattern;
        }

        // Generates a setReplacePattern command suitable for TextFileView::post().
        public TextFileView.Command GetSetReplacePatternCommand()
        {
            UpdateStatus();
            return _commandSetReplacePattern;
        }

        private void UpdateStatus()
        {
            // Only a missing cache or a regexp toggle is checked here; edits to the replace text
            // reach this method because TakeAction clears _replacePattern first.
            if (_replacePattern == null ||
                _isRegExp != IsRegExp)
            {
                _replacePattern = null;
                _commandSetReplacePattern = null;
                _isRegExp = IsRegExp;
                string pattern = ReplacePattern;
                // Regexp mode turns Vim-style escapes into characters, while literal mode doubles
                // every '$' so that it is not read as a substitution.
                _replacePattern = _isRegExp ?
                    UnescapeSubstitutionPattern(pattern) :
                    EscapeSubstitutionPattern(pattern);
                _commandSetReplacePattern = TextFileView.CmdSetReplacePattern(_replacePattern);
            }
        }

        // In a non-regexp search, '$' characters should be interpreted literally.
        static string EscapeSubstitutionPattern(string pattern)
        {
            // i is one past the first '$', so 0 means there is none and the text is returned as
            // is.
            int i = 1 + pattern.IndexOf('$');
            if (i == 0)
            {
                return pattern;
            }

            // Copies pattern[0, i), which already ends with the first '$', then appends a second
            // one; "a$b" becomes "a$$b" and "$$" becomes "$$$$". The extra 8 in the capacity only
            // sets the initial size.
            StringBuilder ret = new StringBuilder(pattern, 0, i, pattern.Length + 8);
            ret.Append('$');
            while (i < pattern.Length)
            {
                char c = pattern[i];
                if (c == '$')
                {
                    ret.Append('$');
                }

                ret.Append(c);
                ++i;
            }

            return ret.ToString();
        }

        // In a regexp search, Vim style escape sequences are allowed.
        static string UnescapeSubstitutionPattern(string pattern)
        {
            // Text without a backslash needs no work and is returned unchanged; otherwise the part
            // before the first backslash is copied as is.
            int start = pattern.IndexOf('\\');
            if (start < 0)
            {
                return pattern;
            }

            StringBuilder ret = new StringBuilder(pattern, 0, start, pattern.Length);
            while (start < pattern.Length)
            {
                char c = pattern[start];
                ++start;

                // A backslash at the very end has nothing to escape and is kept: "ab\" stays
                // "ab\".
                if (c != '\\' || start == pattern.Length)
                {
                    ret.Append(c);
                }
                else
                {
                    c = pattern[start];
                    ++start;
                    switch (c)
                    {
                        case 'n':
                            c = '\n';
                            break;
                        case 'r':
                            c = '\r';
                            break;
                        case 't':
                            c = '\t';
                            break;
                        case 'v':
                            c = (char)0x0B;
                            break;
                        case 'f':
                            c = (char)0x0C;
                            break;
                        case 'a':
                            c = (char)0x07;
                            break;
                        case 'b':
                            c = (char)0x08;
                            break;
                        case '\\':
                            c = '\\';
                            break;
                        // \0 takes up to two more octal digits: "\012" gives 1, then 1*8+2 = 10, a
                        // line feed. "\0" alone gives character 0, and "\09" gives character 0
                        // followed by '9'.
                        case '0':
                            {
                                int i = 0;
                                if (start < pattern.Length && '0' <= pattern[start] && pattern[start] <= '7')
                                {
                                    i += pattern[start] - '0';
                                    ++start;
                                }
                                if (start < pattern.Length && '0' <= pattern[start] && pattern[start] <= '7')
                                {
                                    i = (i * 8) + pattern[start] - '0';
                                    ++start;
                                }
                                c = (char)i;
                            }
                            break;
                        case 'x':
                            #region parse hex value
                            {
                                // Only lowercase hex digits match, so "\x4A" reads 4, stops at 'A'
                                // and yields character 4 followed by 'A'; "\x" with no digit
                                // yields character 0.
                                const string hexalpha = "0123456789abcdef";

                                int i = 0;
                                // At most two hex digits are read, because the loop runs while --j
                                // stays non-negative, starting from 2. For example "\x41" yields
                                // 'A', and "\x4g" yields character 4 followed by 'g'.
                                int j = 2;
                                while (--j >= 0 && start < pattern.Length)
                                {
                                    c = pattern[start];
                                    int k = hexalpha.IndexOf(c);
                                    if (k < 0)
                                    {
                                        break;
                                    }
                                    i = (i << 4) + k;
                                    ++start;
                                }

                                c = (char)i;
                            }
                            #endregion
                            break;
                        case 'u':
                        case 'U':
                            #region parse UTF-16 code
                            {
                                const string hexalpha = "0123456789abcdef";

                                int numHexDigits = c == 'u' ? 4 : 8;
                                if (start + numHexDigits <= pattern.Length)
                                {
                                    int j = 0;
                                    bool valid = true;
                                    for (int k = 0; k < numHexDigits; ++k)
                                    {
                                        int i = hexalpha.IndexOf(pattern[start + k]);
                                        if (i < 0)
                                        {
                                            valid = false;
                                            break;
                                        }

                                        j = (j << 4) + i;
                                    }

                                    if (valid)
                                    {
                                        ret.Append(char.ConvertFromUtf32(j));
                                        start += numHexDigits;
                                        // continue is used because the converted text is already
                                        // appended, and the Append(c) after the switch must not append c again.
                                        continue;
                                    }
                                }
                            }
                            #endregion
                            ret.Append('\\');
                            break;
                        default:
                            // Unknown escapes keep their backslash, so "\1" stays "\1"; "\\" is
                            // handled above and becomes one backslash.
                            ret.Append('\\');
                            break;
                    }

                    ret.Append(c);
                }
            }

            return ret.ToString();
        }

        private void OnTextBoxReplacePattern_TextUpdate(object sender, EventArgs e)
        {
            _textReplacePatternModified = true;
        }


        private void OnButtonApply_Click(object sender, EventArgs e)
        {
            _buttonApply.FollowDropDownItem?.PerformClick();
        }

        private void OnButtonSearchForwards_Click(object sender, EventArgs e)
        {
            TakeAction(sender, false, false, false);
        }

        private void OnButtonSearchBackwards_Click(object sender, EventArgs e)
        {
            TakeAction(sender, true, false, false);
        }

        private void OnButtonReplaceForward_Click(object sender, EventArgs e)
        {
            TakeAction(sender, false, true, false);
        }

        private void OnButtonReplaceBackward_Click(object sender, EventArgs e)
        {
            TakeAction(sender, true, true, false);
        }
        private void OnButtonReplaceAllForward_Click(object sender, EventArgs e)
        {
            TakeAction(sender, false, false, true);
        }

        private void OnButtonReplaceAllBackward_Click(object sender, EventArgs e)
        {
            TakeAction(sender, true, false, true);
        }

        /// <summary>
        /// reverse picks the direction. replaceOnce replaces the matching selection and then
        /// searches on, replaceAll posts a replace-all, and with both false it only searches. The
        /// search pattern is always posted first, then the replace pattern, then the action.
        /// </summary>
        protected void TakeAction(object sender, bool reverse, bool replaceOnce, bool replaceAll)
        {
            // History is updated before the view check, so edited replace text is recorded even
            // when no view is affected; clearing _replacePattern forces UpdateStatus to rebuild
            // from the new text.
            if (_textReplacePatternModified)
            {
                _textReplacePatternModified = false;
                _replacePattern = null;
                _commandSetReplacePattern = null;
                string newPattern = _textBoxReplacePattern.Text;
                _recentReplacePatterns.Add(newPattern);
                _textBoxReplacePattern.Items.Remove(newPattern);
                _textBoxReplacePattern.Items.Insert(0, newPattern);
                _textBoxReplacePattern.SelectedIndex = 0;
            }

            TextFileView affectedView = AffectedView;
            if (affectedView == null)
            {
                return;
            }

            try
            {
                TextFileView.Command setSearchCommand = GetSetSearchPatternCommand();
                // A null search command means an empty search pattern; then nothing is posted, not
                // even the replace pattern.
                if (setSearchCommand != null)
                {
                    affectedView.Post(setSearchCommand);

                    if (replaceAll)
                    {
                        affectedView.Post(GetSetReplacePatternCommand());
                        affectedView.Post(reverse ? TextFileView.CmdReplaceAllBackward : TextFileView.CmdReplaceAllForward);
                    }
                    else
                    {
                        // Replace once posts the replace pattern, replaces the current selection
                        // if it matches, then moves on to the next match in the chosen direction.
                        if (replaceOnce)
                        {
                            affectedView.Post(GetSetReplacePatternCommand());
                            affectedView.Post(TextFileView.CmdReplaceMatchingSelection);
                        }

                        affectedView.Post(reverse ? TextFileView.CmdSearchBackward : TextFileView.CmdSearchForward);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private IContainer components;
        private ComboBox _textBoxReplacePattern;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            _textBoxReplacePattern = new ComboBox();
            Label labelReplaceBy = new Label();
            ContextMenuStrip actionMenuStrip = new ContextMenuStrip(components);
            ToolStripMenuItem searchForwardMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem searchBackwardMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem replaceForwardMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem replaceBackwardMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem replaceAllForwardMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem replaceAllBackwardMenuItem = new ToolStripMenuItem();
            actionMenuStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // _buttonApply
            //
            _buttonApply.DropDownMenu = actionMenuStrip;
            _buttonApply.Click += new EventHandler(OnButtonApply_Click);
            //
            // labelReplaceBy
            //
            labelReplaceBy.Location = new Point(0, 30);
            labelReplaceBy.Margin = new Padding(3);
            labelReplaceBy.Name = "labelReplaceBy";
            labelReplaceBy.Size = new Size(91, 19);
            labelReplaceBy.TabIndex = 20;
            labelReplaceBy.Text = "Replace by";
            labelReplaceBy.TextAlign = ContentAlignment.MiddleRight;
            //
            // actionMenuStrip
            //
            actionMenuStrip.Items.AddRange(new ToolStripItem[] {
                searchForwardMenuItem,
                searchBackwardMenuItem,
                replaceForwardMenuItem,
                replaceBackwardMenuItem,
                replaceAllForwardMenuItem,
                replaceAllBackwardMenuItem});
            actionMenuStrip.Name = "actionMenuStrip";
            actionMenuStrip.Size = new Size(181, 158);
            //
            // searchForwardMenuItem
            //
            searchForwardMenuItem.Checked = true;
            searchForwardMenuItem.CheckState = CheckState.Checked;
            searchForwardMenuItem.Image = Properties.Resources.Image16Search_4;
            searchForwardMenuItem.Name = "searchForwardMenuItem";
            searchForwardMenuItem.Size = new Size(180, 22);
            searchForwardMenuItem.Text = "Search forward";
            searchForwardMenuItem.Click += new EventHandler(OnButtonSearchForwards_Click);
            //
            // searchBackwardMenuItem
            //
            searchBackwardMenuItem.Image = Properties.Resources.Image16Search_6;
            searchBackwardMenuItem.Name = "searchBackwardMenuItem";
            searchBackwardMenuItem.Size = new Size(180, 22);
            searchBackwardMenuItem.Text = "Search backward";
            searchBackwardMenuItem.Click += new EventHandler(OnButtonSearchBackwards_Click);
            //
            // replaceForwardMenuItem
            //
            replaceForwardMenuItem.Image = Properties.Resources.Image16Replace_2;
            replaceForwardMenuItem.Name = "replaceForwardMenuItem";
            replaceForwardMenuItem.Size = new Size(180, 22);
            replaceForwardMenuItem.Text = "Replace forward";
            replaceForwardMenuItem.Click += new EventHandler(OnButtonReplaceForward_Click);
            //
            // replaceBackwardMenuItem
            //
            replaceBackwardMenuItem.Image = Properties.Resources.Image16Replace_3;
            replaceBackwardMenuItem.Name = "replaceBackwardMenuItem";
            replaceBackwardMenuItem.Size = new Size(180, 22);
            replaceBackwardMenuItem.Text = "Replace backward";
            replaceBackwardMenuItem.Click += new EventHandler(OnButtonReplaceBackward_Click);
            //
            // replaceAllForwardMenuItem
            //
            replaceAllForwardMenuItem.Image = Properties.Resources.Image16Replace_4;
            replaceAllForwardMenuItem.Name = "replaceAllForwardMenuItem";
            replaceAllForwardMenuItem.Size = new Size(180, 22);
            replaceAllForwardMenuItem.Text = "Replace all after";
            replaceAllForwardMenuItem.Click += new EventHandler(OnButtonReplaceAllForward_Click);
            //
            // replaceAllBackwardMenuItem
            //
            replaceAllBackwardMenuItem.Image = Properties.Resources.Image16Replace_5;
            replaceAllBackwardMenuItem.Name = "replaceAllBackwardMenuItem";
            replaceAllBackwardMenuItem.Size = new Size(180, 22);
            replaceAllBackwardMenuItem.Text = "Replace all before";
            replaceAllBackwardMenuItem.Click += new EventHandler(OnButtonReplaceAllBackward_Click);
            //
            // _textBoxReplacePattern
            //
            _textBoxReplacePattern.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _textBoxReplacePattern.Location = new Point(97, 30);
            _textBoxReplacePattern.Name = "_textBoxReplacePattern";
            _textBoxReplacePattern.Size = new Size(217, 21);
            _textBoxReplacePattern.TabIndex = 21;
            _textBoxReplacePattern.TextUpdate += new EventHandler(OnTextBoxReplacePattern_TextUpdate);
            _textBoxReplacePattern.SelectionChangeCommitted += new EventHandler(OnTextBoxReplacePattern_TextUpdate);
            //
            // EmDialogReplace
            //
            this.Controls.Add(_textBoxReplacePattern);
            this.Controls.Add(labelReplaceBy);
            DefaultShiftModifier = true;
            this.Name = "EmDialogReplace";
            this.Size = new Size(600, 57);
            this.Controls.SetChildIndex(labelReplaceBy, 0);
            this.Controls.SetChildIndex(_textBoxReplacePattern, 0);
            this.Controls.SetChildIndex(_labelLookupFor, 0);
            this.Controls.SetChildIndex(_textBoxSearchPattern, 0);
            this.Controls.SetChildIndex(_buttonApply, 0);
            actionMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    // Remove lines tool window.
    class EmDialogRemoveMatchingLines : EmDialogSearchBase
    {
        /// <summary>
        /// The inverse flag has its own registry subkey, while the base class loads and saves the
        /// search history and toggles.
        /// </summary>
        private const string REGKEY_LINE_REMOVE_KEY = "RemoveMatchingLines";
        private const string REGKEY_VALUE_INVERSE_MATCH = "inverse_match";


        public EmDialogRemoveMatchingLines()
        {
            InitializeComponent();
        }

        public override void LoadState()
        {
            base.LoadState();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                AppContext.GetRegistryKey(REGKEY_LINE_REMOVE_KEY),
                RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    // A missing value in an existing key defaults to 1, so inverse match comes up
                    // on; a missing subkey leaves the checkbox as it is.
                    IsInverseMatch = Convert.ToInt32(key.GetValue(REGKEY_VALUE_INVERSE_MATCH, 1)) > 0;
                }
            }
        }

        public override void SaveState()
        {
            base.SaveState();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                AppContext.GetRegistryKey(REGKEY_LINE_REMOVE_KEY),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(REGKEY_VALUE_INVERSE_MATCH, IsInverseMatch ? 1 : 0);
            }
        }

        public bool IsInverseMatch
        {
            get { return _cbInverseMatch.Checked; }
            set { _cbInverseMatch.Checked = value; }
        }

        private void OnButtonApplyClicked(object sender, EventArgs e)
        {
            _buttonApply.FollowDropDownItem?.PerformClick();
        }

        private void OnRemoveForward(object sender, EventArgs e)
        {
            TextFileView affectedView = AffectedView;
            if (affectedView == null)
            {
                return;
            }

            try
            {
                TextFileView.Command setSearchCommand = GetSetSearchPatternCommand();
                if (setSearchCommand != null)
                {
                    // Inverse match removes the lines that do not match instead of those that do;
                    // the pattern and the removal go to the view in a single Post.
                    affectedView.Post(setSearchCommand, IsInverseMatch ?
                        TextFileView.CmdRemoveAllNonMatchingLinesForward :
                        TextFileView.CmdRemoveAllMatchingLinesForward);
                }
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private void OnRemoveBackward(object sender, EventArgs e)
        {
            TextFileView affectedView = AffectedView;
            if (affectedView == null)
            {
                return;
            }

            try
            {
                TextFileView.Command setSearchCommand = GetSetSearchPatternCommand();
                if (setSearchCommand != null)
                {
                    affectedView.Post(setSearchCommand, IsInverseMatch ?
                        TextFileView.CmdRemoveAllNonMatchingLinesBackward :
                        TextFileView.CmdRemoveAllMatchingLinesBackward);
                }
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private IContainer components;
        private CheckBox _cbInverseMatch;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shrinks the inherited label and pattern box so the inverse toggle fits at x=292, left of
        /// the base toggles that start at x=320.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            _cbInverseMatch = new CheckBox();
            ContextMenuStrip actionMenuStrip = new ContextMenuStrip(components);
            ToolStripMenuItem itemRemoveForward = new ToolStripMenuItem();
            ToolStripMenuItem itemRemoveBackward = new ToolStripMenuItem();
            actionMenuStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // _buttonApply
            //
            _buttonApply.DropDownMenu = actionMenuStrip;
            _buttonApply.Click += new EventHandler(OnButtonApplyClicked);
            //
            // _labelLookupFor
            //
            _labelLookupFor.Size = new Size(89, 20);
            _labelLookupFor.Text = "Lines pattern";
            //
            // _textBoxSearchPattern
            //
            _textBoxSearchPattern.Location = new Point(98, 3);
            _textBoxSearchPattern.Size = new Size(188, 21);
            //
            // actionMenuStrip
            //
            actionMenuStrip.Items.AddRange(new ToolStripItem[] {
                itemRemoveForward,
                itemRemoveBackward});
            actionMenuStrip.Name = "actionMenuStrip";
            actionMenuStrip.Size = new Size(172, 48);
            //
            // itemRemoveForward
            //
            itemRemoveForward.Checked = true;
            itemRemoveForward.CheckState = CheckState.Checked;
            itemRemoveForward.Image = Properties.Resources.Image16Wipe_1;
            itemRemoveForward.Name = "itemRemoveForward";
            itemRemoveForward.Size = new Size(171, 22);
            itemRemoveForward.Text = "Remove forward";
            itemRemoveForward.Click += new EventHandler(OnRemoveForward);
            //
            // itemRemoveBackward
            //
            itemRemoveBackward.Image = Properties.Resources.Image16Wipe_2;
            itemRemoveBackward.Name = "itemRemoveBackward";
            itemRemoveBackward.Size = new Size(171, 22);
            itemRemoveBackward.Text = "Remove backward";
            itemRemoveBackward.Click += new EventHandler(OnRemoveBackward);
            //
            // _cbInverseMatch
            //
            _cbInverseMatch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _cbInverseMatch.Appearance = Appearance.Button;
            _cbInverseMatch.AutoSize = true;
            _cbInverseMatch.Image = Properties.Resources.Image16Invert;
            _cbInverseMatch.Location = new Point(292, 3);
            _cbInverseMatch.Name = "_cbInverseMatch";
            _cbInverseMatch.Size = new Size(22, 22);
            _cbInverseMatch.TabIndex = 10;
            toolTip.SetToolTip(_cbInverseMatch, "Inverse match");
            _cbInverseMatch.UseMnemonic = false;
            //
            // EmDialogRemoveMatchingLines
            //
            this.Controls.Add(_cbInverseMatch);
            DefaultShiftModifier = true;
            this.Name = "EmDialogRemoveMatchingLines";
            this.Controls.SetChildIndex(_labelLookupFor, 0);
            this.Controls.SetChildIndex(_textBoxSearchPattern, 0);
            this.Controls.SetChildIndex(_buttonApply, 0);
            this.Controls.SetChildIndex(_cbInverseMatch, 0);
            actionMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
