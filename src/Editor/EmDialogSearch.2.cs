using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Search panel: each menu item posts the current pattern before searching or counting in the
    /// chosen direction.
    /// </summary>
    internal class EmDialogSearch : EmDialogSearchBase
    {

        #region Components

        private System.ComponentModel.IContainer components;

        #endregion
        #region C'tor

        public EmDialogSearch()
        {
            InitializeComponent();
        }

        #endregion
        #region Events

        private void OnButtonApplyClicked(object sender, EventArgs e)
        {
            _buttonApply.FollowDropDownItem?.PerformClick();
        }

        private void OnButtonSearchForward(object sender, EventArgs e)
        {
            var view = this.AffectedView;
            if (view == null) return;
            try
            {
                var viewCommand = this.GetSetSearchPatternCommand();
                if (viewCommand != null)
                    view.Post(TextFileView.CmdResetReplacePattern, viewCommand, TextFileView.CmdSearchForward);
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private void OnButtonSearchBackward(object sender, EventArgs e)
        {
            var view = this.AffectedView;
            if (view == null) return;
            try
            {
                var viewCommand = this.GetSetSearchPatternCommand();
                if (viewCommand != null)
                    view.Post(TextFileView.CmdResetReplacePattern, viewCommand, TextFileView.CmdSearchBackward);
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private void OnButtonCountForward(object sender, EventArgs e)
        {
            var view = this.AffectedView;
            if (view == null) return;
            try
            {
                var viewCommand = this.GetSetSearchPatternCommand();
                if (viewCommand != null)
                {
                    // The pattern command is posted before the count, so the count uses the new
                    // pattern.
                    view.Post(viewCommand);
                    RALRAREX.WinAPI.NativeClipboard.SetData(view.PostCountMatchesForwardToClipboard());
                }
            }
            catch (Exception ex)
            {
                ShowException(sender.ToString(), ex);
            }
        }

        private void OnButtonCountBackward(object sender, EventArgs e)
        {
            var view = this.AffectedView;
            if (view == null) return;
            try
            {
                var viewCommand = this.GetSetSearchPatternCommand();
                if (viewCommand != null)
                {
                    view.Post(viewCommand);
                    RALRAREX.WinAPI.NativeClipboard.SetData(view.PostCountMatchesBackwardToClipboard());
                }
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ContextMenuStrip c1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            System.Windows.Forms.ToolStripMenuItem c2 = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem c3 = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem c4 = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem c5 = new System.Windows.Forms.ToolStripMenuItem();
            c1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _buttonApply
            // 
            _buttonApply.DropDownMenu = c1;
            _buttonApply.Click += new System.EventHandler(OnButtonApplyClicked);
            // 
            // _actionMenuStrip
            // 
            c1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { c2, c3, c4, c5 });
            c1.Name = "actionMenuStrip";
            c1.Size = new System.Drawing.Size(181, 114);
            // 
            // _buttonSearchForward
            // 
            c2.Checked = true;
            c2.CheckState = System.Windows.Forms.CheckState.Checked;
            c2.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_4;
            c2.Name = "searchForwardsToolStripMenuItem";
            c2.Size = new System.Drawing.Size(180, 22);
            c2.Text = "Search forwards";
            c2.Click += new System.EventHandler(OnButtonSearchForward);
            // 
            // _buttonSearchBackward
            // 
            c3.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_6;
            c3.Name = "searchBackwardsToolStripMenuItem";
            c3.Size = new System.Drawing.Size(180, 22);
            c3.Text = "Search backwards";
            c3.Click += new System.EventHandler(OnButtonSearchBackward);
            // 
            // _buttonCountForward
            // 
            c4.Image = global::RALRAREX.Editor.Properties.Resources.Image16Count_4;
            c4.Name = "countForwardsToolStripMenuItem";
            c4.Size = new System.Drawing.Size(180, 22);
            c4.Text = "Count forwards";
            c4.Click += new System.EventHandler(OnButtonCountForward);
            // 
            // _buttonCountBackward
            // 
            c5.Image = global::RALRAREX.Editor.Properties.Resources.Image16Count_6;
            c5.Name = "countBackwardsToolStripMenuItem";
            c5.Size = new System.Drawing.Size(180, 22);
            c5.Text = "Count backwards";
            c5.Click += new System.EventHandler(OnButtonCountBackward);
            // 
            // EmDialogSearch
            // 
            DefaultShiftModifier = true;
            this.Name = "EmDialogSearch";
            this.Controls.SetChildIndex(this._textBoxSearchPattern, 0);
            this.Controls.SetChildIndex(this._labelLookupFor, 0);
            this.Controls.SetChildIndex(this._buttonApply, 0);
            c1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
