using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Small modal dialog that asks for one line of text.
    /// </summary>
    internal class FormInputDialog : Form
    {
        private readonly TextBox _textBox;
        private readonly Button _buttonOK;
        private readonly Label _labelError;
        private Regex _inputPattern;

        private FormInputDialog()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 120);
            Padding = new Padding(8);

            _textBox = new TextBox { Dock = DockStyle.Top };
            _labelError = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.Firebrick };
            _buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Button buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            AcceptButton = _buttonOK;
            CancelButton = buttonCancel;
            _textBox.TextChanged += (s, e) => CheckInput();
        }

        /// <summary>
        /// Ask the user for a text.
        /// </summary>
        /// <param name="owner">Window the dialog is modal to</param>
        /// <param name="icon">Icon shown beside the prompt, or null</param>
        /// <param name="title">Caption of the dialog</param>
        /// <param name="prompt">Text above the input box</param>
        /// <param name="initialHeading">Bold heading above the prompt, or null</param>
        /// <param name="alignment">Alignment of the input text</param>
        /// <param name="inputPattern">Pattern the whole input must match, or null for any text</param>
        /// <param name="initialInput">Text shown in the input box at first, or null</param>
        /// <param name="buttonLabels">Texts offered below the input box; picking one copies it to the input, or null</param>
        /// <returns>The text entered, or null if the dialog was cancelled</returns>
        public static string QueryUserInput(IWin32Window owner, Icon icon, string title, string prompt, string initialHeading,
            HorizontalAlignment alignment, Regex inputPattern, string initialInput, IReadOnlyList<string> buttonLabels)
        {
            using (FormInputDialog dialog = new FormInputDialog())
            {
                dialog.Text = title;
                dialog._inputPattern = inputPattern;
                dialog._textBox.TextAlign = alignment;
                dialog._textBox.Text = initialInput ?? string.Empty;
                dialog.BuildLayout(icon, initialHeading, prompt, buttonLabels);
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                return dialog._textBox.Text;
            }
        }

        private void BuildLayout(Icon icon, string heading, string prompt, IReadOnlyList<string> choices)
        {
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            Button buttonCancel = (Button)CancelButton;
            buttonCancel.Location = new Point(buttons.Width - buttonCancel.Width, 6);
            _buttonOK.Location = new Point(buttonCancel.Left - _buttonOK.Width - 6, 6);
            buttons.Controls.Add(_buttonOK);
            buttons.Controls.Add(buttonCancel);

            int height = Padding.Vertical + buttons.Height + _textBox.Height + _labelError.Height;
            if (choices != null && choices.Count > 0)
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                foreach (string choice in choices)
                {
                    list.Items.Add(choice);
                }
                list.SelectedIndexChanged += (s, e) => { if (list.SelectedItem != null) _textBox.Text = (string)list.SelectedItem; };
                list.DoubleClick += (s, e) => { if (list.SelectedItem != null && CheckInput()) { DialogResult = DialogResult.OK; } };
                Controls.Add(list);
                height += 100;
            }
            Controls.Add(_labelError);
            Controls.Add(_textBox);
            Label labelPrompt = new Label { Dock = DockStyle.Top, Text = prompt, AutoSize = false, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(labelPrompt);
            height += labelPrompt.Height;
            if (!string.IsNullOrEmpty(heading))
            {
                Label labelHeading = new Label { Dock = DockStyle.Top, Text = heading, AutoSize = false, Height = 22, Font = new Font(Font, FontStyle.Bold) };
                Controls.Add(labelHeading);
                height += labelHeading.Height;
            }
            if (icon != null)
            {
                PictureBox picture = new PictureBox { Dock = DockStyle.Left, Width = icon.Width + 8, Padding = new Padding(0, 8, 0, 0), Image = icon.ToBitmap() };
                Controls.Add(picture);
                picture.SendToBack();
            }
            Controls.Add(buttons);
            ClientSize = new Size(ClientSize.Width, height);
        }

        /// <summary>
        /// Check the input against the pattern; a refused input disables OK and says why.
        /// </summary>
        private bool CheckInput()
        {
            Match match = _inputPattern != null ? _inputPattern.Match(_textBox.Text) : null;
            bool valid = match == null || (match.Success && match.Index == 0 && match.Length == _textBox.TextLength);
            _buttonOK.Enabled = valid;
            _labelError.Text = valid ? string.Empty : "The input is not valid.";
            return valid;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (DialogResult == DialogResult.OK && !CheckInput())
            {
                e.Cancel = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            CheckInput();
            _textBox.SelectAll();
            _textBox.Focus();
        }
    }
}
