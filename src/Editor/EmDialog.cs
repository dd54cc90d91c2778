/*
 * Base panel for editor dialogs hosted in a FormEditor, with a close button, Escape and Enter
 * handling, and hooks for saving and loading settings. A chosen default button is shown as default
 * only while focus is inside the panel. The DefaultButton setter and OnEnter/OnLeave switch that
 * on and off. When the default button is a SplitButton with a drop-down menu, the modifier keys
 * held down pick which menu item a click runs. ProcessKeyPreview does this as the keys change, and
 * GetAccentMenuItem does it on request. Closing saves state, tells the owning FormEditor, then
 * disposes the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    internal class EmDialog : UserControl
    {
        #region Members

        private const int RESPONSE_DELAY = 500;

        #endregion
        #region Components

        private Button _defaultButton;
        private System.ComponentModel.IContainer components;
        protected System.Windows.Forms.ToolTip toolTip;

        #endregion
        #region C'tor

        public EmDialog()
        {
            InitializeComponent();
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            BackColor = SystemColors.Control;
        }

        #endregion
        #region Operations

        /// <summary>
        /// Hooks for derived dialogs. OnDialogClose calls SaveState, but nothing in this class
        /// calls LoadState.
        /// </summary>
        public virtual void LoadState()
        {
        }

        public virtual void SaveState()
        {
        }

        [System.ComponentModel.DefaultValue(null)]
        public Button DefaultButton
        {
            get { return _defaultButton; }
            // Moves the default highlight from the old button to the new one only while focus is
            // inside the panel or in the designer; otherwise OnEnter applies it later. Assigning
            // the same button again does nothing.
            set
            {
                if (_defaultButton == value)
                    return;
                var focused = DesignMode || ContainsFocus;
                if (_defaultButton != null && focused) _defaultButton.NotifyDefault(false);
                _defaultButton = value;
                if (_defaultButton != null && focused) _defaultButton.NotifyDefault(true);
            }
        }

        [System.ComponentModel.DefaultValue(false)]
        public bool DefaultShiftModifier { get; set; }

        /// <summary>
        /// Null when the panel's direct parent is not a FormEditor, so callers must check for null.
        /// </summary>
        protected TextFileView AffectedView
        {
            get
            {
                var p = (Parent as FormEditor);
                return (p != null) ? p.ActiveView : null;
            }
        }

        /// <summary>
        /// Adds " failed:" to the operation text and passes it to the FormEditor; with no such
        /// parent the exception is dropped.
        /// </summary>
        protected void ShowException(string message, Exception ex)
        {
            var p = (Parent as FormEditor);
            if (p != null)
                p.ShowException(message + " failed:", ex);
        }

        /// <summary>
        /// Alt adds 4 to the index, and Shift and Control add 2 and 1, swapped when
        /// DefaultShiftModifier is set. For example, with it false, Control gives 1, and
        /// Control+Shift gives 3, which falls back to 0 on a two-item menu. With no modifiers held
        /// or no menu items, the button's current follow item is returned.
        /// </summary>
        protected System.Windows.Forms.ToolStripMenuItem GetAccentMenuItem(RALRAREX.WinForms.SplitButton button)
        {
            if (button.DropDownMenu != null && button.DropDownMenu.Items.Count > 0) {
                var key = ModifierKeys;
                if (key != Keys.None) {
                    int i = 0;
                    if ((key & Keys.Alt) != 0) i += 4;
                    if ((key & Keys.Shift) != 0) i += (DefaultShiftModifier ? 1 : 2);
                    if ((key & Keys.Control) != 0) i += (DefaultShiftModifier ? 2 : 1);
                    if (i >= button.DropDownMenu.Items.Count) i = 0; // default to first item
                    return button.DropDownMenu.Items[i] as System.Windows.Forms.ToolStripMenuItem; // can be null for "-"
                }
            }
            return button.FollowDropDownItem; // can be null
        }

        #endregion
        #region Events

        /// <summary>
        /// Before marking the button default, its checked-item following is set back to its
        /// clicked-item setting; OnLeave does the same before clearing the mark.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (_defaultButton != null && !DesignMode) {
                var button = (_defaultButton as RALRAREX.WinForms.SplitButton);
                if (button != null) button.FollowDropDownCheckedItem = button.FollowDropDownClickedItem;
                _defaultButton.NotifyDefault(true);
            }
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            if (_defaultButton != null && !DesignMode) {
                var button = (_defaultButton as RALRAREX.WinForms.SplitButton);
                if (button != null) button.FollowDropDownCheckedItem = button.FollowDropDownClickedItem;
                _defaultButton.NotifyDefault(false);
            }
        }

        /// <summary>
        /// State is saved while the child controls still exist, and the owner is told before the
        /// panel is disposed.
        /// </summary>
        protected virtual void OnDialogClose(object sender, EventArgs e)
        {
            SaveState();

            var owner = (Parent as FormEditor);
            if (owner != null)
                owner.OnDialogClosed(this);

            Dispose();
        }

        /// <summary>
        /// Escape and Enter both return true, so the key is used up here even when there is no
        /// default button.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                OnDialogClose(this, EventArgs.Empty);
            }
            else if (keyData == Keys.Enter)
            {
                if (_defaultButton != null)
                    _defaultButton.PerformClick();
            }
            else
            {
                // Matches Enter together with any of Alt, Control or Shift, since plain Enter is
                // caught above. It clicks only a split button that has a menu, so the held
                // modifiers pick the item.
                if ((keyData | Keys.Alt | Keys.Control | Keys.Shift) == (Keys.Alt | Keys.Control | Keys.Shift | Keys.Enter))
                {
                    // alternative default button
                    var button = (_defaultButton as RALRAREX.WinForms.SplitButton);
                    if (button != null && button.DropDownMenu != null) { _defaultButton.PerformClick(); return true; }
                }
                return base.ProcessDialogKey(keyData);
            }
            return true;
        }

        /// <summary>
        /// Handles key-down and key-up messages, including their system (Alt) forms, before the
        /// focused child sees them.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            if (m.Msg == 0x100 || m.Msg == 0x101 || m.Msg == 0x104 || m.Msg == 0x105)
            {
                var button = (_defaultButton as RALRAREX.WinForms.SplitButton);
                if (button != null && button.DropDownMenu != null)
                {
                    // state of modifier keys is required
                    if (m.WParam != new IntPtr((int)Keys.ControlKey) && m.WParam != new IntPtr((int)Keys.ShiftKey) && m.WParam != new IntPtr((int)Keys.Menu))
                    {
                        // For a key other than Control, Shift or Alt, the follow switch is only
                        // deferred and the message goes on to the base class.
                        button.DeferFollowDropDownItem(RESPONSE_DELAY);
                    }
                    else
                    {
                        // A modifier key changed, so the index is worked out as in
                        // GetAccentMenuItem and that item is scheduled. The message is then used
                        // up by the return below.
                        var key = ModifierKeys;
                        if (key != Keys.None) // changed state
                        {
                            button.FollowDropDownCheckedItem = false;
                            int i = 0;
                            if ((key & Keys.Alt) != 0) i += 4;
                            if ((key & Keys.Shift) != 0) i += (DefaultShiftModifier ? 1 : 2);
                            if ((key & Keys.Control) != 0) i += (DefaultShiftModifier ? 2 : 1);
                            if (i >= button.DropDownMenu.Items.Count) i = 0; // default to first item
                            button.DeferFollowDropDownItem(button.DropDownMenu.Items[i] as System.Windows.Forms.ToolStripMenuItem, RESPONSE_DELAY);
                        }
                        else if (button.FollowDropDownClickedItem)
                        {
                            // With all modifiers released and clicked-item following on,
                            // checked-item following is restored instead of forcing item 0.
                            button.FollowDropDownCheckedItem = true;
                        }
                        else
                        {
                            // ditto reset on return to primary
                            button.DeferFollowDropDownItem(button.DropDownMenu.Items[0] as System.Windows.Forms.ToolStripMenuItem, RESPONSE_DELAY);
                        }
                        return true;
                    }
                }
            }
            return base.ProcessKeyPreview(ref m);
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
        /// The close button is anchored to the top right and its click runs OnDialogClose.
        /// CausesValidation and AutoValidate are both off, so validation never holds up closing.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            var buttonClose = new RALRAREX.WinForms.ControlCloseButton();
            this.SuspendLayout();
            // 
            // buttonClose
            // 
            buttonClose.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            buttonClose.CausesValidation = false;
            buttonClose.Location = new System.Drawing.Point(577, 3);
            buttonClose.Margin = new System.Windows.Forms.Padding(1);
            buttonClose.Name = "buttonClose";
            buttonClose.Padding = new System.Windows.Forms.Padding(1);
            buttonClose.Size = new System.Drawing.Size(19, 19);
            buttonClose.TabIndex = 100;
            toolTip.SetToolTip(buttonClose, "Close panel");
            buttonClose.Click += new System.EventHandler(OnDialogClose);
            // 
            // EmDialog
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.Controls.Add(buttonClose);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "EmDialog";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Size = new System.Drawing.Size(600, 28);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
