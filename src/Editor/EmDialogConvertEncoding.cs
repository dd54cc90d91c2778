/*
 * Converts the active text view from a source encoding, picked from every encoding the runtime
 * lists, to a target encoding chosen on a split button, with a one-character fallback for
 * characters the target cannot hold. The target never comes from a control value; it comes from
 * the string Tag of the split button's current follow item, so the menu items' tags are the names
 * that reach the command. LoadState restores the target and fallback from a per-user registry key,
 * and SaveState writes them back.
 */
#region Using directives
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;

using Microsoft.Win32;

using RALRAREX.Common;
#endregion Using directives

namespace RALRAREX.Editor
{
    internal class EmDialogConvertEncoding : EmDialog
    {
        /// <summary>
        /// This is the subkey name under HKEY_CURRENT_USER, made into a full path by
        /// AppContext.GetRegistryKey; LoadState reads that path and SaveState creates it.
        /// </summary>
        private const string REGKEY_CONVERT_ENCODING = "ConvertEncoding";

        private const string REGKEY_VALUE_TGT_ENCODING = "encoding";
        private const string REGKEY_VALUE_FALLBACK = "fallback";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ComboBox _comboBoxEncoding;
        /// <summary>
        /// MaxLength is 1 in the designer, so the fallback is either empty or a single character.
        /// </summary>
        private System.Windows.Forms.TextBox _textBoxFallback;
        private System.Windows.Forms.ToolStripMenuItem _mitemWLocal;
        private RALRAREX.WinForms.SplitButton _buttonApply;

        // construction

        public EmDialogConvertEncoding()
        {
            InitializeComponent();
            _comboBoxEncoding.Items.Clear();
            foreach (EncodingInfo encInfo in Encoding.GetEncodings())
            {
                // Names are stored upper-cased, which is why the SourceEncoding setter upper-cases
                // its value before selecting it.
                _comboBoxEncoding.Items.Add(encInfo.Name.ToUpperInvariant());
            }
            _comboBoxEncoding.SelectedIndex = 1;
            // insert current code page encoding
            _mitemWLocal.Text += Encoding.Default.WebName.ToUpperInvariant();
            // The tag keeps the web name's original case; TargetEncoding compares tags ignoring
            // case, so a saved name still matches this item.
            _mitemWLocal.Tag = Encoding.Default.WebName;
        }

        public string SourceEncoding
        {
            get => _comboBoxEncoding.SelectedItem as string;
            set
            {
                if (value != null)
                {
                    _comboBoxEncoding.SelectedItem = value.ToUpperInvariant();
                }
            }
        }

        public string TargetEncoding
        {
            // Returns null when the button has no follow item or that item has no string tag.
            get => _buttonApply?.FollowDropDownItem?.Tag as string;
            set
            {
                // Searches the button's ContextMenuStrip; when it is null, or no item's tag equals
                // the value ignoring case, the current follow item stays as it was.
                if (_buttonApply.ContextMenuStrip != null)
                {
                    foreach (ToolStripMenuItem mitem in _buttonApply.ContextMenuStrip.Items)
                    {
                        if (string.Equals(mitem.Tag as string, value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _buttonApply.FollowDropDownItem = mitem;
                            return;
                        }
                    }
                }
            }
        }

        public string FallbackCharacter
        {
            get => _textBoxFallback.Text;
            set => _textBoxFallback.Text = value;
        }

        public override void LoadState()
        {
            base.LoadState();
            using (RegistryKey regkeyConv =
                Registry.CurrentUser.OpenSubKey(AppContext.GetRegistryKey(REGKEY_CONVERT_ENCODING),
                RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
            {
                if (regkeyConv != null)
                {
                    // A value missing from the key falls back to the UTF-8 web name or "?"; if the
                    // key itself is missing, the controls keep what the constructor set.
                    TargetEncoding = Convert.ToString(regkeyConv.GetValue(REGKEY_VALUE_TGT_ENCODING, Encoding.UTF8.WebName));
                    FallbackCharacter = Convert.ToString(regkeyConv.GetValue(REGKEY_VALUE_FALLBACK, "?"));
                }
            }
        }

        public override void SaveState()
        {
            base.SaveState();
            using (RegistryKey regkeyConv = Registry.CurrentUser.CreateSubKey(
                AppContext.GetRegistryKey(REGKEY_CONVERT_ENCODING),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                regkeyConv.SetValue(REGKEY_VALUE_TGT_ENCODING, TargetEncoding);
                regkeyConv.SetValue(REGKEY_VALUE_FALLBACK, FallbackCharacter);
            }
        }

        // button event handlers

        private void buttonApply_Click(object sender, EventArgs e)
        {
            // The split button and every menu item share this handler; the sender is ignored and
            // the target comes from TargetEncoding. Missing or read-only views are left untouched.
            var view = AffectedView;
            if (view == null || view.IsReadOnly)
            {
                return;
            }
            string encSrc = SourceEncoding;
            string encTgt = TargetEncoding;
            // The list holds upper-case names and the tags are lower-case, so this check ignores
            // case: "UTF-8" against "utf-8" counts as equal and nothing is posted.
            if (string.Equals(encSrc, encTgt, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            try
            {
                view.Post(TextFileView.CmdConvertEncoding(encSrc, encTgt, FallbackCharacter));
                SourceEncoding = encTgt;
            }
            catch (Exception ex)
            {
                // Errors from building or posting the command are shown to the user instead of
                // escaping the handler.
                ShowException($"Convert encoding", ex);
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
            _mitemWLocal = new ToolStripMenuItem();
            _buttonApply = new RALRAREX.WinForms.SplitButton();
            _comboBoxEncoding = new System.Windows.Forms.ComboBox();
            _textBoxFallback = new TextBox();
            System.Windows.Forms.Label labelPrompt = new Label();
            System.Windows.Forms.ContextMenuStrip actionMenuStrip = new ContextMenuStrip(components);
            System.Windows.Forms.ToolStripMenuItem itemConvUTF8 = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemConvUTF16LE = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemConvUTF16BE = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemConvASCII = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.Label _labelFallback = new Label();
            actionMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // labelPrompt
            // 
            labelPrompt.Location = new System.Drawing.Point(0, 3);
            labelPrompt.Margin = new System.Windows.Forms.Padding(0);
            labelPrompt.Name = "labelPrompt";
            labelPrompt.Padding = new System.Windows.Forms.Padding(10, 0, 5, 0);
            labelPrompt.Size = new System.Drawing.Size(111, 20);
            labelPrompt.TabIndex = 0;
            labelPrompt.Text = "File encoding";
            labelPrompt.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // actionMenuStrip
            // 
            actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            itemConvUTF8,
            _mitemWLocal,
            itemConvUTF16LE,
            itemConvUTF16BE,
            itemConvASCII});
            actionMenuStrip.Name = "menuStrip";
            actionMenuStrip.Size = new System.Drawing.Size(187, 114);
            // 
            // itemConvUTF8
            // 
            itemConvUTF8.Name = "mitemUTF8";
            itemConvUTF8.Size = new System.Drawing.Size(186, 22);
            itemConvUTF8.Tag = "utf-8";
            itemConvUTF8.Text = "Convert to UTF-8";
            itemConvUTF8.Click += new System.EventHandler(buttonApply_Click);
            // 
            // _mitemWLocal
            // 
            _mitemWLocal.Name = "_mitemWLocal";
            _mitemWLocal.Size = new System.Drawing.Size(186, 22);
            _mitemWLocal.Text = "Convert to ";
            _mitemWLocal.Click += new System.EventHandler(buttonApply_Click);
            // 
            // itemConvUTF16LE
            // 
            itemConvUTF16LE.Name = "mitemUTF16LE";
            itemConvUTF16LE.Size = new System.Drawing.Size(186, 22);
            itemConvUTF16LE.Tag = "utf-16";
            itemConvUTF16LE.Text = "Convert to UTF-16 LE";
            itemConvUTF16LE.Click += new System.EventHandler(buttonApply_Click);
            // 
            // itemConvUTF16BE
            // 
            itemConvUTF16BE.Name = "mitemUTF16BE";
            itemConvUTF16BE.Size = new System.Drawing.Size(186, 22);
            itemConvUTF16BE.Tag = "utf-16BE";
            itemConvUTF16BE.Text = "Convert to UTF-16 BE";
            itemConvUTF16BE.Click += new System.EventHandler(buttonApply_Click);
            // 
            // itemConvASCII
            // 
            itemConvASCII.Name = "mitemASCII";
            itemConvASCII.Size = new System.Drawing.Size(186, 22);
            itemConvASCII.Tag = "us-ascii";
            itemConvASCII.Text = "Convert to ASCII";
            itemConvASCII.Click += new System.EventHandler(buttonApply_Click);
            // 
            // _labelFallback
            // 
            _labelFallback.Location = new System.Drawing.Point(253, 3);
            _labelFallback.Margin = new System.Windows.Forms.Padding(0);
            _labelFallback.Name = "labelFallbackChar";
            _labelFallback.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            _labelFallback.Size = new System.Drawing.Size(62, 20);
            _labelFallback.TabIndex = 2;
            _labelFallback.Text = "fallback";
            _labelFallback.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // buttonApply
            // 
            _buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            _buttonApply.DropDownMenu = actionMenuStrip;
            _buttonApply.FollowDropDownClickedItem = true;
            _buttonApply.FollowDropDownItem = itemConvUTF8;
            _buttonApply.Location = new System.Drawing.Point(371, 3);
            _buttonApply.Name = "_buttonApply";
            _buttonApply.Size = new System.Drawing.Size(191, 23);
            _buttonApply.TabIndex = 101;
            _buttonApply.Text = "Convert to UTF-8";
            _buttonApply.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _buttonApply.UseVisualStyleBackColor = true;
            _buttonApply.Click += new System.EventHandler(buttonApply_Click);
            // 
            // _comboBoxEncoding
            // 
            _comboBoxEncoding.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _comboBoxEncoding.FormattingEnabled = true;
            _comboBoxEncoding.Location = new System.Drawing.Point(114, 3);
            _comboBoxEncoding.Name = "_comboBoxEncoding";
            _comboBoxEncoding.Size = new System.Drawing.Size(136, 21);
            _comboBoxEncoding.TabIndex = 1;
            // 
            // _textBoxFallback
            // 
            _textBoxFallback.Location = new System.Drawing.Point(318, 4);
            _textBoxFallback.MaxLength = 1;
            _textBoxFallback.Name = "_textBoxFallback";
            _textBoxFallback.Size = new System.Drawing.Size(34, 20);
            _textBoxFallback.TabIndex = 3;
            // 
            // EmDialogConvertEncoding
            // 
            Controls.Add(_textBoxFallback);
            Controls.Add(_labelFallback);
            Controls.Add(_comboBoxEncoding);
            Controls.Add(_buttonApply);
            Controls.Add(labelPrompt);
            DefaultButton = _buttonApply;
            Name = "EmDialogConvertEncoding";
            Size = new System.Drawing.Size(600, 33);
            actionMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Designer generated code
    }
}
