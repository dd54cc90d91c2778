/*
 * Jump panel that reads an offset from a text box and treats it as bytes, lines or a percentage of
 * the file size, according to the selected radio button. It then posts a move command to the
 * active view. The text and the unit are restored from and saved to a per-user registry key. The
 * split Apply button runs either Jump or Jump and close, chosen through the base class's modifier
 * handling, and both go through ApplyAction.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RALRAREX.Editor
{
    internal class EmDialogJump : EmDialog
    {
        #region Members

        private const string REGKEY_KEY = "Jump";
        private const string REGKEY_VALUE_OFFSET = "offset";
        private const string REGKEY_VALUE_UNITS = "units";

        #endregion
        #region Components

        private System.ComponentModel.IContainer components;
        private TextBox _textBox;
        private RadioButton _rbBytes;
        private RadioButton _rbLine;
        private RadioButton _rbPercent;

        #endregion
        #region C'tor

        public EmDialogJump()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the key is missing, the designer defaults stay. If the unit string is absent or
        /// unknown, the current radio selection stays.
        /// </summary>
        public override void LoadState()
        {
            base.LoadState();
            using (var key = Registry.CurrentUser.OpenSubKey(AppContext.GetRegistryKey(REGKEY_KEY), RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey))
            {
                if (key != null)
                {
                    JumpOffset = key.GetValue(REGKEY_VALUE_OFFSET) as string;
                    TextLengthUnit unit;
                    if (Enum.TryParse<TextLengthUnit>(key.GetValue(REGKEY_VALUE_UNITS) as string, out unit))
                        JumpUnits = unit;
                }
            }
        }

        public override void SaveState()
        {
            base.SaveState();
            using (var key = Registry.CurrentUser.CreateSubKey(
              AppContext.GetRegistryKey(REGKEY_KEY), // Name of the Key
              RegistryKeyPermissionCheck.ReadWriteSubTree)) // <<< We must specify RW else fails!!
            {
                // The unit is stored by its enum name, which LoadState parses back.
                key.SetValue(REGKEY_VALUE_OFFSET, JumpOffset);
                key.SetValue(REGKEY_VALUE_UNITS, JumpUnits.ToString());
            }
        }

        private string JumpOffset
        {
            get { return _textBox.Text; }
            set { _textBox.Text = value; }
        }

        /// <summary>
        /// Returns Bytes when no radio button is checked; the setter ignores any other value.
        /// </summary>
        private TextLengthUnit JumpUnits
        {
            get
            {
                if (_rbBytes.Checked) return TextLengthUnit.Bytes;
                if (_rbLine.Checked) return TextLengthUnit.Lines;
                if (_rbPercent.Checked) return TextLengthUnit.Percent;
                return TextLengthUnit.Bytes;
            }
            set
            {
                switch (value)
                {
                    case TextLengthUnit.Bytes: _rbBytes.Checked = true; break;
                    case TextLengthUnit.Lines: _rbLine.Checked = true; break;
                    case TextLengthUnit.Percent: _rbPercent.Checked = true; break;
                }
            }
        }

        /// <summary>
        /// A leading sign marks the offset as relative and stays in the parsed value. A trailing k,
        /// m, g or t multiplies by powers of 1000, and K, M, G or T by powers of 1024. For example,
        /// "+2K" gives isRelative true and 2048. "k" alone leaves an empty string, which fails to
        /// parse.
        /// </summary>
        private static bool TryParseOffset(string text, out long offset, out bool isRelative)
        {
            offset = 0;
            isRelative = false;

            if (String.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            isRelative = (text[0] == '-' || text[0] == '+');

            long multiplier = 1;
            switch (text[text.Length - 1])
            {
                case 'k': multiplier = 1000;
                    break;
                case 'K': multiplier = 1024;
                    break;
                case 'm': multiplier = 1000000;
                    break;
                case 'M': multiplier = 1048576;
                    break;
                case 'g': multiplier = 1000000000;
                    break;
                case 'G': multiplier = 1048576 * 1024;
                    break;
                case 't': multiplier = 1000000000000;
                    break;
                case 'T': multiplier = 1048576L * 1048576;
                    break;
            }
            if (multiplier != 1)
                text = text.Substring(0, text.Length - 1);
            if (!Int64.TryParse(text, out offset))
                return false;
            offset = offset * multiplier;
            return true;
        }

        /// <summary>
        /// The value is divided by 100 and accepted only within -1 to 1, so "+25" gives 0.25
        /// relative and "150" fails.
        /// </summary>
        private static bool TryParseOffsetPercent(string text, out float offset, out bool isRelative)
        {
            offset = 0.0f;
            isRelative = false;

            if (String.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            isRelative = (text[0] == '-' || text[0] == '+');

            if (Single.TryParse(text, out offset))
            {
                return Math.Abs(offset /= 100) <= 1.0f;
            }
            return false;
        }

        /// <summary>
        /// A percentage is multiplied by the file size and rounded by Convert.ToInt64; for example,
        /// 0.5 of a 1000-byte file gives 500. Bytes and lines use the parsed value as it is. If
        /// there is no view or the text doesn't parse, nothing happens and the panel stays open; it
        /// closes only after a command is posted.
        /// </summary>
        private void ApplyAction(bool close)
        {
            var view = this.AffectedView;
            if (view == null) return;

            TextFileView.Command viewCommand = null;
            var offset = JumpOffset;
            var units = JumpUnits;
            if (units == TextLengthUnit.Percent)
            {
                float value;
                bool isRelative;
                if (TryParseOffsetPercent(offset, out value, out isRelative))
                    viewCommand = TextFileView.CmdMoveToPosition(Convert.ToInt64(value * view.TextFile.Size), isRelative);
            }
            else
            {
                long value;
                bool isRelative;
                if (TryParseOffset(offset, out value, out isRelative))
                    viewCommand = (units == TextLengthUnit.Bytes) ? TextFileView.CmdMoveToPosition(value, isRelative) : TextFileView.CmdMoveCaretToLine(value, isRelative);
            }
            if (viewCommand != null)
            {
                view.Post(viewCommand);
                if (close)
                    OnDialogClose(this, EventArgs.Empty);
            }
        }

        #endregion
        #region Events

        /// <summary>
        /// The message is first raised as this panel's own key events, so OnKeyPress can try
        /// mnemonics; if they don't handle it, the base modifier handling runs.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            return this.ProcessKeyEventArgs(ref m)
                || base.ProcessKeyPreview(ref m);
        }

        /// <summary>
        /// Offers the character to the child controls' mnemonics, such as the &amp; letters on the
        /// radio buttons, and marks it handled if one takes it.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (this.ProcessMnemonic(e.KeyChar)) { e.Handled = true; }
            else base.OnKeyPress(e);
        }

        /// <summary>
        /// A click on the main part of the split button clicks its current follow item, which is
        /// Jump or Jump and close.
        /// </summary>
        private void OnButtonApplyClicked(object sender, EventArgs e)
        {
            (sender as RALRAREX.WinForms.SplitButton).FollowDropDownItem?.PerformClick();
        }

        /// <summary>
        /// Exceptions are reported through the FormEditor, using the sender's string form as the
        /// operation name.
        /// </summary>
        private void OnButtonJump(object sender, EventArgs e)
        {
            try
            {
                ApplyAction(false);
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private void OnButtonJumpAndClose(object sender, EventArgs e)
        {
            try
            {
                ApplyAction(true);
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        #endregion

        #region Disposal

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #endregion
        #region Windows.Forms generated code

        /// <summary>
        /// Lines starts checked and Jump is the first follow item. itemJump is menu index 0 and
        /// itemJumpAndClose index 1, the order the base class's modifier index picks from.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._textBox = new System.Windows.Forms.TextBox();
            this._rbBytes = new System.Windows.Forms.RadioButton();
            this._rbLine = new System.Windows.Forms.RadioButton();
            this._rbPercent = new System.Windows.Forms.RadioButton();
            System.Windows.Forms.Label labelJumpTo = new System.Windows.Forms.Label();
            var buttonApply = new RALRAREX.WinForms.SplitButton();
            System.Windows.Forms.ContextMenuStrip actionMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            System.Windows.Forms.ToolStripMenuItem itemJump = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemJumpAndClose = new System.Windows.Forms.ToolStripMenuItem();
            actionMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelJumpTo
            // 
            labelJumpTo.Location = new System.Drawing.Point(3, 3);
            labelJumpTo.Margin = new System.Windows.Forms.Padding(0);
            labelJumpTo.Name = "labelJumpTo";
            labelJumpTo.Size = new System.Drawing.Size(55, 20);
            labelJumpTo.TabIndex = 0;
            labelJumpTo.Text = "Jump to";
            labelJumpTo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // buttonApply
            // 
            buttonApply.DropDownMenu = actionMenuStrip;
            buttonApply.FollowDropDownItem = itemJump;
            buttonApply.Location = new System.Drawing.Point(368, 4);
            buttonApply.Name = "buttonApply";
            buttonApply.Size = new System.Drawing.Size(137, 23);
            buttonApply.TabIndex = 101;
            buttonApply.Text = "Jump";
            buttonApply.UseVisualStyleBackColor = true;
            buttonApply.Click += new System.EventHandler(OnButtonApplyClicked);
            // 
            // actionMenuStrip
            // 
            actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { itemJump, itemJumpAndClose });
            actionMenuStrip.Name = "actionMenuStrip";
            actionMenuStrip.Size = new System.Drawing.Size(181, 70);
            // 
            // itemJump
            // 
            itemJump.Checked = true;
            itemJump.CheckState = System.Windows.Forms.CheckState.Checked;
            itemJump.Name = "jumpToolStripMenuItem";
            itemJump.Size = new System.Drawing.Size(180, 22);
            itemJump.Text = "Jump";
            itemJump.Click += new System.EventHandler(OnButtonJump);
            // 
            // itemJumpAndClose
            // 
            itemJumpAndClose.Name = "jumpAndLeaveToolStripMenuItem";
            itemJumpAndClose.Size = new System.Drawing.Size(180, 22);
            itemJumpAndClose.Text = "Jump and close";
            itemJumpAndClose.Click += new System.EventHandler(OnButtonJumpAndClose);
            // 
            // _textBox
            // 
            this._textBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._textBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this._textBox.Location = new System.Drawing.Point(61, 3);
            this._textBox.MaxLength = 30;
            this._textBox.Name = "_textBox";
            this._textBox.Size = new System.Drawing.Size(123, 20);
            this._textBox.TabIndex = 1;
            this._textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            toolTip.SetToolTip(this._textBox, "-10 = jump backward\r\n10 = jump to absolute position\r\n+10 = jump forward\r\nAvailable suffix: k = x1000; m = x1000000\r\n ");
            // 
            // _rbBytes
            // 
            this._rbBytes.AutoSize = true;
            this._rbBytes.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._rbBytes.Location = new System.Drawing.Point(190, 4);
            this._rbBytes.Name = "_rbBytes";
            this._rbBytes.Size = new System.Drawing.Size(50, 17);
            this._rbBytes.TabIndex = 3;
            this._rbBytes.Text = "&Bytes";
            // 
            // _rbLine
            // 
            this._rbLine.AutoSize = true;
            this._rbLine.Checked = true;
            this._rbLine.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._rbLine.Location = new System.Drawing.Point(246, 4);
            this._rbLine.Name = "_rbLine";
            this._rbLine.Size = new System.Drawing.Size(49, 17);
            this._rbLine.TabIndex = 4;
            this._rbLine.TabStop = true;
            this._rbLine.Text = "&Lines";
            // 
            // _rbPercent
            // 
            this._rbPercent.AutoSize = true;
            this._rbPercent.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this._rbPercent.Location = new System.Drawing.Point(301, 4);
            this._rbPercent.Name = "_rbPercent";
            this._rbPercent.Size = new System.Drawing.Size(61, 17);
            this._rbPercent.TabIndex = 5;
            this._rbPercent.Text = "&Percent";
            // 
            // EmDialogJump
            // 
            this.Controls.Add(buttonApply);
            this.Controls.Add(this._rbBytes);
            this.Controls.Add(this._rbLine);
            this.Controls.Add(this._rbPercent);
            this.Controls.Add(labelJumpTo);
            this.Controls.Add(this._textBox);
            this.DefaultButton = buttonApply;
            this.Name = "EmDialogJump";
            this.Size = new System.Drawing.Size(600, 33);
            actionMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
