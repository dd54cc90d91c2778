/*
 * Sorts lines of the active view by a key-column definition and a field delimiter, optionally
 * keeping only unique lines and ignoring case, in one of three directions chosen from the split
 * button's menu. Each menu item passes its direction to TakeAction. TakeAction first records an
 * edited key definition as the most recent one, then posts one sort command to the view and hands
 * focus back to it. Recent definitions, the delimiter and both toggles persist in a per-user
 * registry key. LoadState must run before SaveState or TakeAction, because it creates the
 * recent-definition store they both use.
 */
#region Using directives
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;
using System.Security.AccessControl;
using System.Globalization;

using RALRAREX.Common;
using RALRAREX.WinForms;
#endregion Using directives

namespace RALRAREX.Editor
{
    internal class EmDialogSortLines : EmDialog
    {
        /// <summary>
        /// Created only in LoadState with the argument 30; it is filled from and saved to the same
        /// registry key as the other settings.
        /// </summary>
        private MRUStringStore _recentKeyDefinition;

        // registry keys for serialization of Settings
        private const string REGKEY_SORT_LINES = "SortLines";
        private const string REGKEY_VALUE_DELIMITER = "delimiter";
        private const string REGKEY_VALUE_UNIQUE = "unique";
        private const string REGKEY_VALUE_CASE_SENSITIVE = "key_sensitive";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ComboBox _textBoxKeyColumns;
        private System.Windows.Forms.CheckBox _cbUnique;
        private System.Windows.Forms.CheckBox _cbCaseSensitive;
        private System.Windows.Forms.TextBox _textBoxDelimiter;

        // construction

        public EmDialogSortLines()
        {
            InitializeComponent();
        }

        public override void LoadState()
        {
            base.LoadState();

            // load MRU combobox items
            _recentKeyDefinition = new MRUStringStore(30);
            using (RegistryKey regkeyLines = Registry.CurrentUser.OpenSubKey(
                AppContext.GetRegistryKey(REGKEY_SORT_LINES),
                RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
            {
                if (regkeyLines != null)
                {
                    _recentKeyDefinition.Reload(regkeyLines);
                    // When a value is absent, the delimiter defaults to the current UI culture's
                    // list separator and both toggles default to 1, so unique and case-sensitive
                    // start switched on.
                    FieldDelimiters = Convert.ToString(regkeyLines.GetValue(REGKEY_VALUE_DELIMITER, CultureInfo.CurrentUICulture.TextInfo.ListSeparator));
                    // SaveState stores the flags as 1 or 0, and any positive number reads back as
                    // true.
                    IsKeepUnique = Convert.ToInt32(regkeyLines.GetValue(REGKEY_VALUE_UNIQUE, 1)) > 0;
                    IsCaseSensitive = Convert.ToInt32(regkeyLines.GetValue(REGKEY_VALUE_CASE_SENSITIVE, 1)) > 0;
                }
            }
            // Runs even when the key is missing, so the list then mirrors the empty store.
            _textBoxKeyColumns.Items.Clear();
            foreach (string item in _recentKeyDefinition)
            {
                _textBoxKeyColumns.Items.Add(item);
            }

        }

        public override void SaveState()
        {
            base.SaveState();
            using (RegistryKey regkeyLines = Registry.CurrentUser.CreateSubKey(
                AppContext.GetRegistryKey(REGKEY_SORT_LINES),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                _recentKeyDefinition.Save(regkeyLines);
                regkeyLines.SetValue(REGKEY_VALUE_DELIMITER, FieldDelimiters);
                regkeyLines.SetValue(REGKEY_VALUE_UNIQUE, IsKeepUnique ? 1: 0);
                regkeyLines.SetValue(REGKEY_VALUE_CASE_SENSITIVE, IsCaseSensitive ? 1 : 0);
            }
        }

        // functionality

        public string KeyColumns
        {
            get => _textBoxKeyColumns.Text;
            set => _textBoxKeyColumns.Text = value;
        }

        public string FieldDelimiters
        {
            get => _textBoxDelimiter.Text;
            set => _textBoxDelimiter.Text = value;
        }

        public bool IsKeepUnique
        {
            get => _cbUnique.Checked;
            set => _cbUnique.Checked = value;
        }

        public bool IsCaseSensitive
        {
            get => _cbCaseSensitive.Checked;
            set => _cbCaseSensitive.Checked = value;
        }

        // event handlers

        #region Event handling

        // combobox key definition handlers

        // a key definition string was modified
        private bool _textKeyDefinitionModified;
        /// <summary>
        /// Typing in the key list, picking from it, and any delimiter change all raise this, so a
        /// delimiter edit also makes the next sort record the current key text.
        /// </summary>
        private void OnTextBoxKeyDefinitionUpdated(object sender, EventArgs e) => _textKeyDefinitionModified = true;

        private void OnButtonApplyClicked(object sender, EventArgs e)
        {
            if (sender is WinForms.SplitButton splitButton)
            {
                // Does nothing while the button has no follow item.
                splitButton.FollowDropDownItem?.PerformClick();
            }
        }

        private void OnSortLinesAbove(object sender, EventArgs e) => TakeAction(ActionDirection.Backwards);
        private void OnSortLinesBelow(object sender, EventArgs e) => TakeAction(ActionDirection.Forwards);
        private void OnSortSelectedLines(object sender, EventArgs e) => TakeAction(ActionDirection.Selection);

        #endregion Event handling

        private void TakeAction(ActionDirection direction)
        {

            // Pushes the definition to the store and moves it to the top of the list; removing
            // before inserting keeps a single copy, and selecting index 0 shows it. Blank text is
            // not recorded, but the flag is still cleared.
            if (_textKeyDefinitionModified)
            {
                _textKeyDefinitionModified = false;
                string keyDefinition = _textBoxKeyColumns.Text;
                if (!string.IsNullOrWhiteSpace(keyDefinition))
                {
                    _recentKeyDefinition.Add(keyDefinition);
                    _textBoxKeyColumns.Items.Remove(keyDefinition);
                    _textBoxKeyColumns.Items.Insert(0, keyDefinition);
                    _textBoxKeyColumns.SelectedIndex = 0;
                }
            }

            TextFileView view = AffectedView;
            if (view == null)
            {
                return;
            }
            try
            {
                string columns = KeyColumns;
                // A blank definition becomes "p1-*" or "P1-*". Case-insensitivity travels only in
                // letter case: without it the definition is upper-cased, so "p1-20, c25-35" goes
                // out as "P1-20, C25-35"; with it the text is passed as typed.
                if (string.IsNullOrWhiteSpace(columns))
                {
                    columns = IsCaseSensitive ? "p1-*" : "P1-*";
                }
                else if (!IsCaseSensitive)
                {
                    columns = columns.ToUpperInvariant();
                }
                view.Post(TextFileView.CmdSortLines(direction, IsKeepUnique,
                    new CompareKeysDefinition(columns, FieldDelimiters)));
                // Returns focus to the text view after the command is posted.
                view.Select();
            }
            catch (Exception ex)
            {
                // Errors from building the key definition or posting the command are shown instead
                // of thrown.
                ShowException("Sort", ex);
            }
        }

#region Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _textBoxKeyColumns = new System.Windows.Forms.ComboBox();
            System.Windows.Forms.Label labelKeyColumns = new System.Windows.Forms.Label();
            _cbCaseSensitive = new System.Windows.Forms.CheckBox();
            _cbUnique = new System.Windows.Forms.CheckBox();
            _textBoxDelimiter = new System.Windows.Forms.TextBox();
            System.Windows.Forms.Label labelDelimiter = new System.Windows.Forms.Label();
            System.Windows.Forms.ContextMenuStrip actionMenuStrip = new System.Windows.Forms.ContextMenuStrip(components);
            System.Windows.Forms.ToolStripMenuItem itemSortLinesBelow = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemSortLinesAbove = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemSortSelectedLines = new System.Windows.Forms.ToolStripMenuItem();
            WinForms.SplitButton buttonApply = new WinForms.SplitButton();
            actionMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // lbKeyColumns
            // 
            labelKeyColumns.Location = new System.Drawing.Point(3, 3);
            labelKeyColumns.Margin = new System.Windows.Forms.Padding(0);
            labelKeyColumns.Name = "lbKeyColumns";
            labelKeyColumns.Size = new System.Drawing.Size(98, 20);
            labelKeyColumns.TabIndex = 1;
            labelKeyColumns.Text = "&Order by keys";
            labelKeyColumns.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // actionMenuStrip
            // 
            actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            itemSortLinesBelow,
            itemSortLinesAbove,
            itemSortSelectedLines});
            actionMenuStrip.Name = "actionMenuStrip";
            actionMenuStrip.Size = new System.Drawing.Size(169, 70);
            // 
            // itemSortLinesBelow
            // 
            itemSortLinesBelow.Checked = true;
            itemSortLinesBelow.CheckState = System.Windows.Forms.CheckState.Checked;
            itemSortLinesBelow.Image = Properties.Resources.Image16Gear_1;
            itemSortLinesBelow.Name = "itemSortLinesBelow";
            itemSortLinesBelow.Size = new System.Drawing.Size(168, 22);
            itemSortLinesBelow.Text = "Sort lines below";
            itemSortLinesBelow.Click += new System.EventHandler(OnSortLinesBelow);
            // 
            // itemSortLinesAbove
            // 
            itemSortLinesAbove.Image = Properties.Resources.Image16Gear_2;
            itemSortLinesAbove.Name = "itemSortLinesAbove";
            itemSortLinesAbove.Size = new System.Drawing.Size(168, 22);
            itemSortLinesAbove.Text = "Sort lines above";
            itemSortLinesAbove.Click += new System.EventHandler(OnSortLinesAbove);
            // 
            // itemSortSelectedLines
            // 
            itemSortSelectedLines.Image = Properties.Resources.Image16Gear_3;
            itemSortSelectedLines.Name = "itemSortSelectedLines";
            itemSortSelectedLines.Size = new System.Drawing.Size(168, 22);
            itemSortSelectedLines.Text = "Sort selected lines";
            itemSortSelectedLines.Click += new System.EventHandler(OnSortSelectedLines);
            // 
            // buttonApply
            // 
            buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            buttonApply.AutoSize = true;
            buttonApply.DropDownMenu = actionMenuStrip;
            buttonApply.FollowDropDownClickedItem = true;
            buttonApply.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            buttonApply.Location = new System.Drawing.Point(415, 3);
            buttonApply.Margin = new System.Windows.Forms.Padding(9, 3, 9, 3);
            buttonApply.Name = "buttonApply";
            buttonApply.Size = new System.Drawing.Size(155, 23);
            buttonApply.TabIndex = 99;
            buttonApply.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            buttonApply.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            buttonApply.UseVisualStyleBackColor = true;
            buttonApply.Click += new System.EventHandler(OnButtonApplyClicked);
            // 
            // lbDelim
            // 
            labelDelimiter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            labelDelimiter.Location = new System.Drawing.Point(251, 3);
            labelDelimiter.Margin = new System.Windows.Forms.Padding(0);
            labelDelimiter.Name = "lbDelim";
            labelDelimiter.Size = new System.Drawing.Size(61, 20);
            labelDelimiter.TabIndex = 3;
            labelDelimiter.Text = "Delimiter";
            labelDelimiter.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _textBoxKeyColumns
            // 
            _textBoxKeyColumns.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            _textBoxKeyColumns.Location = new System.Drawing.Point(104, 3);
            _textBoxKeyColumns.Name = "_textBoxKeyColumns";
            _textBoxKeyColumns.Size = new System.Drawing.Size(144, 21);
            _textBoxKeyColumns.TabIndex = 2;
            toolTip.SetToolTip(_textBoxKeyColumns, "column definition like \"P1-20, C25-35\" ");
            _textBoxKeyColumns.SelectionChangeCommitted += new System.EventHandler(OnTextBoxKeyDefinitionUpdated);
            _textBoxKeyColumns.TextUpdate += new System.EventHandler(OnTextBoxKeyDefinitionUpdated);
            // 
            // _cbCaseSensitive
            // 
            _cbCaseSensitive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            _cbCaseSensitive.Appearance = System.Windows.Forms.Appearance.Button;
            _cbCaseSensitive.AutoSize = true;
            _cbCaseSensitive.Image = Properties.Resources.Image16Search_1;
            _cbCaseSensitive.Location = new System.Drawing.Point(381, 3);
            _cbCaseSensitive.Name = "_cbCaseSensitive";
            _cbCaseSensitive.Size = new System.Drawing.Size(22, 22);
            _cbCaseSensitive.TabIndex = 41;
            toolTip.SetToolTip(_cbCaseSensitive, "Case-sensitive");
            _cbCaseSensitive.UseMnemonic = false;
            _cbCaseSensitive.UseVisualStyleBackColor = true;
            // 
            // _cbUnique
            // 
            _cbUnique.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            _cbUnique.Appearance = System.Windows.Forms.Appearance.Button;
            _cbUnique.AutoSize = true;
            _cbUnique.Image = Properties.Resources.Image16Unique;
            _cbUnique.Location = new System.Drawing.Point(353, 3);
            _cbUnique.Name = "_cbUnique";
            _cbUnique.Size = new System.Drawing.Size(22, 22);
            _cbUnique.TabIndex = 40;
            toolTip.SetToolTip(_cbUnique, "Keep only unique lines");
            _cbUnique.UseMnemonic = false;
            _cbUnique.UseVisualStyleBackColor = true;
            // 
            // _textBoxDelimiter
            // 
            _textBoxDelimiter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            _textBoxDelimiter.Location = new System.Drawing.Point(315, 3);
            _textBoxDelimiter.MaxLength = 4;
            _textBoxDelimiter.Name = "_textBoxDelimiter";
            _textBoxDelimiter.Size = new System.Drawing.Size(32, 20);
            _textBoxDelimiter.TabIndex = 4;
            _textBoxDelimiter.TextChanged += new System.EventHandler(OnTextBoxKeyDefinitionUpdated);
            // 
            // EmDialogSortLines
            // 
            Controls.Add(labelDelimiter);
            Controls.Add(_textBoxDelimiter);
            Controls.Add(buttonApply);
            Controls.Add(_cbCaseSensitive);
            Controls.Add(_cbUnique);
            Controls.Add(labelKeyColumns);
            Controls.Add(_textBoxKeyColumns);
            DefaultButton = buttonApply;
            DefaultShiftModifier = true;
            Name = "EmDialogSortLines";
            Size = new System.Drawing.Size(600, 32);
            actionMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Designer generated code
    }
}
