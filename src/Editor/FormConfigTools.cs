/*
 * Edits a list of external tools in place. Initialize fills the list box from the given list and
 * selects the first entry, and ShowTool copies the selected entry into the fields. Each field
 * change builds a new configuration and writes it back at the same index in both the list and the
 * list box. The _showingTool flag keeps the change events raised by these updates from feeding
 * back into one another, and a field change with no selection is ignored.
 */
using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Lists the external tools and lets the user add, remove, reorder and edit them. Edits go
    /// straight into the list given to Initialize: the caller saves it after OK and reloads it
    /// after Cancel.
    /// </summary>
    internal class FormConfigTools : Form
    {
        private ExternalTools _tools;
        /// <summary>
        /// Set while code writes the fields or list box items, so that the events this raises
        /// neither write a half-filled tool back nor reload the fields.
        /// </summary>
        private bool _showingTool;

        public FormConfigTools()
        {
            InitializeComponent();

            Icon = AppContext.GetApplicationIcon();
            // The enum values are added as boxed objects, so SelectedItem can be cast back to
            // ExternalToolMode when a field changes.
            foreach (object mode in Enum.GetValues(typeof(ExternalToolMode)))
            {
                _comboMode.Items.Add(mode);
            }
        }

        public void Initialize(ExternalTools tools)
        {
            _tools = tools;
            _listTools.Items.Clear();
            foreach (ExternalToolConfiguration tool in tools)
            {
                _listTools.Items.Add(tool);
            }
            if (_listTools.Items.Count > 0)
            {
                _listTools.SelectedIndex = 0;
            }
            // Also called directly because an empty list raises no selection change, yet the
            // fields must still be cleared and disabled.
            ShowTool();
        }

        /// <summary>
        /// Fills the fields with the selected tool; they are disabled when nothing is selected.
        /// </summary>
        private void ShowTool()
        {
            var tool = _listTools.SelectedItem as ExternalToolConfiguration;
            _showingTool = true;
            _textTitle.Text = tool?.Title;
            _textExecutable.Text = tool?.ExecutablePath;
            _textArguments.Text = tool?.Arguments;
            _textDirectory.Text = tool?.StartDirectory;
            // With nothing selected the combo shows StartAndForget rather than staying blank; a
            // '\0' shortcut shows as an empty box.
            _comboMode.SelectedItem = tool?.Mode ?? ExternalToolMode.StartAndForget;
            _textShortcut.Text = tool != null && tool.Shortcut != '\0' ? tool.Shortcut.ToString() : null;
            _showingTool = false;
            _panelTool.Enabled = _buttonRemove.Enabled = tool != null;
            // SelectedIndex is -1 with no selection, which also disables Up; Down needs the null
            // check because -1 is below Count - 1.
            _buttonUp.Enabled = _listTools.SelectedIndex > 0;
            _buttonDown.Enabled = tool != null && _listTools.SelectedIndex < _listTools.Items.Count - 1;
        }

        /// <summary>
        /// Replaces the tool at index, in the list and in the list box.
        /// </summary>
        private void SetTool(int index, ExternalToolConfiguration tool)
        {
            _showingTool = true;
            // Any SelectedIndexChanged raised by replacing the list box item is ignored under the
            // flag, so the fields keep the text being typed.
            _tools[index] = tool;
            _listTools.Items[index] = tool;
            _showingTool = false;
        }

        private void OnEvent_ListTools_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_showingTool)
            {
                ShowTool();
            }
        }

        private void OnEvent_Field_Changed(object sender, EventArgs e)
        {
            int index = _listTools.SelectedIndex;
            if (_showingTool || index < 0)
            {
                return;
            }
            char shortcut = ExternalToolConfiguration.IsValidShortcut(_textShortcut.Text) ? _textShortcut.Text[0] : '\0';
            // Every keystroke builds a whole new configuration from all six fields and replaces
            // the old one; a shortcut failing IsValidShortcut is stored as '\0'.
            SetTool(index, new ExternalToolConfiguration(_textTitle.Text, _textExecutable.Text, _textArguments.Text, _textDirectory.Text, (ExternalToolMode)_comboMode.SelectedItem, shortcut));
        }

        private void OnEvent_ButtonAdd_Click(object sender, EventArgs e)
        {
            var tool = new ExternalToolConfiguration("New tool", string.Empty, string.Empty, string.Empty, ExternalToolMode.StartAndForget, '\0');
            _tools.Add(tool);
            // Items.Add returns the new index, and selecting it shows the new tool and enables the
            // fields before the title gets focus.
            _listTools.SelectedIndex = _listTools.Items.Add(tool);
            _textTitle.Focus();
            _textTitle.SelectAll();
        }

        private void OnEvent_ButtonRemove_Click(object sender, EventArgs e)
        {
            int index = _listTools.SelectedIndex;
            _tools.RemoveAt(index);
            _listTools.Items.RemoveAt(index);
            // Keeps the same position, or moves to the new last item when the last was removed; an
            // emptied list gives -1, and ShowTool then disables the fields.
            _listTools.SelectedIndex = Math.Min(index, _listTools.Items.Count - 1);
            ShowTool();
        }

        private void OnEvent_ButtonMove_Click(object sender, EventArgs e)
        {
            int index = _listTools.SelectedIndex;
            // A neighbour always exists, because ShowTool disables Up at index 0 and Down at the
            // last index; for example, Down at index 2 swaps items 2 and 3 and selects 3.
            int other = sender == _buttonUp ? index - 1 : index + 1;
            ExternalToolConfiguration tool = _tools[index];
            SetTool(index, _tools[other]);
            SetTool(other, tool);
            _listTools.SelectedIndex = other;
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private ListBox _listTools;
        private Button _buttonAdd;
        private Button _buttonRemove;
        private Button _buttonUp;
        private Button _buttonDown;
        private Panel _panelTool;
        private TextBox _textTitle;
        private TextBox _textExecutable;
        private TextBox _textArguments;
        private TextBox _textDirectory;
        private ComboBox _comboMode;
        private TextBox _textShortcut;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds a label and its field as one row of the tool panel.
        /// </summary>
        private void AddToolField(string label, Control field, int row)
        {
            var labelField = new System.Windows.Forms.Label();
            labelField.AutoSize = true;
            labelField.Location = new System.Drawing.Point(0, 6 + row * 28);
            labelField.Text = label;
            field.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            field.Location = new System.Drawing.Point(95, 3 + row * 28);
            // For example, with the panel 332 wide each field is 237 wide from x 95, and row 5
            // lies at y 143 with its label at y 146.
            field.Size = new System.Drawing.Size(this._panelTool.Width - 95, 20);
            field.TabIndex = row;
            this._panelTool.Controls.Add(labelField);
            this._panelTool.Controls.Add(field);
        }

        private void InitializeComponent()
        {
            this._listTools = new System.Windows.Forms.ListBox();
            this._buttonAdd = new System.Windows.Forms.Button();
            this._buttonRemove = new System.Windows.Forms.Button();
            this._buttonUp = new System.Windows.Forms.Button();
            this._buttonDown = new System.Windows.Forms.Button();
            this._panelTool = new System.Windows.Forms.Panel();
            this._textTitle = new System.Windows.Forms.TextBox();
            this._textExecutable = new System.Windows.Forms.TextBox();
            this._textArguments = new System.Windows.Forms.TextBox();
            this._textDirectory = new System.Windows.Forms.TextBox();
            this._comboMode = new System.Windows.Forms.ComboBox();
            this._textShortcut = new System.Windows.Forms.TextBox();
            System.Windows.Forms.Button _buttonAccept = new System.Windows.Forms.Button();
            System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // _listTools
            //
            this._listTools.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this._listTools.IntegralHeight = false;
            this._listTools.Location = new System.Drawing.Point(12, 12);
            this._listTools.Name = "_listTools";
            this._listTools.Size = new System.Drawing.Size(198, 205);
            this._listTools.TabIndex = 0;
            this._listTools.SelectedIndexChanged += new System.EventHandler(this.OnEvent_ListTools_SelectedIndexChanged);
            //
            // _buttonAdd, _buttonRemove, _buttonUp, _buttonDown
            //
            System.Windows.Forms.Button[] listButtons = { this._buttonAdd, this._buttonRemove, this._buttonUp, this._buttonDown };
            string[] listButtonTexts = { "&Add", "&Remove", "&Up", "Do&wn" };
            for (int i = 0; i < listButtons.Length; i++)
            {
                listButtons[i].Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
                listButtons[i].Location = new System.Drawing.Point(12 + i * 50, 223);
                listButtons[i].Size = new System.Drawing.Size(48, 24);
                listButtons[i].TabIndex = 1 + i;
                listButtons[i].Text = listButtonTexts[i];
                listButtons[i].UseVisualStyleBackColor = true;
            }
            this._buttonAdd.Click += new System.EventHandler(this.OnEvent_ButtonAdd_Click);
            this._buttonRemove.Click += new System.EventHandler(this.OnEvent_ButtonRemove_Click);
            this._buttonUp.Click += new System.EventHandler(this.OnEvent_ButtonMove_Click);
            this._buttonDown.Click += new System.EventHandler(this.OnEvent_ButtonMove_Click);
            //
            // _panelTool
            //
            this._panelTool.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this._panelTool.Location = new System.Drawing.Point(222, 12);
            this._panelTool.Name = "_panelTool";
            this._panelTool.Size = new System.Drawing.Size(332, 170);
            this._panelTool.TabIndex = 5;
            this.AddToolField("&Title:", this._textTitle, 0);
            this.AddToolField("&Executable:", this._textExecutable, 1);
            this.AddToolField("Ar&guments:", this._textArguments, 2);
            this.AddToolField("Start &directory:", this._textDirectory, 3);
            this.AddToolField("&Mode:", this._comboMode, 4);
            this.AddToolField("&Shortcut:", this._textShortcut, 5);
            this._comboMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._textShortcut.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this._textShortcut.MaxLength = 1;
            this._textShortcut.Width = 30;
            this._textTitle.TextChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            this._textExecutable.TextChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            this._textArguments.TextChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            this._textDirectory.TextChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            this._comboMode.SelectedIndexChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            this._textShortcut.TextChanged += new System.EventHandler(this.OnEvent_Field_Changed);
            //
            // _buttonAccept
            //
            _buttonAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _buttonAccept.DialogResult = System.Windows.Forms.DialogResult.OK;
            _buttonAccept.Location = new System.Drawing.Point(424, 223);
            _buttonAccept.Size = new System.Drawing.Size(60, 24);
            _buttonAccept.TabIndex = 6;
            _buttonAccept.Text = "&OK";
            _buttonAccept.UseVisualStyleBackColor = true;
            //
            // _buttonCancel
            //
            _buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _buttonCancel.CausesValidation = false;
            _buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _buttonCancel.Location = new System.Drawing.Point(494, 223);
            _buttonCancel.Size = new System.Drawing.Size(60, 24);
            _buttonCancel.TabIndex = 7;
            _buttonCancel.Text = "&Cancel";
            _buttonCancel.UseVisualStyleBackColor = true;
            //
            // FormConfigTools
            //
            this.AcceptButton = _buttonAccept;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = _buttonCancel;
            this.ClientSize = new System.Drawing.Size(566, 259);
            this.Controls.Add(this._listTools);
            this.Controls.AddRange(listButtons);
            this.Controls.Add(this._panelTool);
            this.Controls.Add(_buttonAccept);
            this.Controls.Add(_buttonCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(480, 240);
            this.Name = "FormConfigTools";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "External tools";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
