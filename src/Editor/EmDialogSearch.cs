/*
 * Search tool window whose split button offers four actions on the view returned by AffectedView:
 * search forward, search backward, count forward and count backward. Each action first asks the
 * base class for its cached set-search-pattern command. That command is null when the pattern is
 * empty, and then nothing is posted. Searches also reset the replace pattern, and counts put the
 * result of the view's count call on the clipboard. An exception from any action is caught and
 * shown with the sender's string form as its label.
 */
using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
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
            // Clicking the main part of the split button repeats the drop-down item held in
            // FollowDropDownItem; when none is set, the null-conditional call does nothing.
            _buttonApply.FollowDropDownItem?.PerformClick();
        }

        private void OnButtonSearchForward(object sender, EventArgs e)
        {
            var view = this.AffectedView;
            if (view == null) return;
            try
            {
                // A null command means the pattern is empty; otherwise a single Post sends
                // reset-replace, then set-pattern, then search, in that order.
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
                    // The pattern is posted before counting so that the count uses the current
                    // text and options; the count call's return value is passed straight to the
                    // clipboard.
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
            System.Windows.Forms.ContextMenuStrip actionMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            System.Windows.Forms.ToolStripMenuItem itemSearchForward = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemSearchBackward = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemCountForward = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemCountBackward = new System.Windows.Forms.ToolStripMenuItem();
            actionMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // _buttonApply
            // 
            _buttonApply.DropDownMenu = actionMenuStrip;
            _buttonApply.Click += new System.EventHandler(OnButtonApplyClicked);
            // 
            // actionMenuStrip
            // 
            actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { itemSearchForward, itemSearchBackward, itemCountForward, itemCountBackward });
            actionMenuStrip.Name = "actionMenuStrip";
            actionMenuStrip.Size = new System.Drawing.Size(181, 114);
            // 
            // itemSearchForward
            // 
            itemSearchForward.Checked = true;
            itemSearchForward.CheckState = System.Windows.Forms.CheckState.Checked;
            itemSearchForward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_4;
            itemSearchForward.Name = "searchForwardsToolStripMenuItem";
            itemSearchForward.Size = new System.Drawing.Size(180, 22);
            itemSearchForward.Text = "Search forwards";
            itemSearchForward.Click += new System.EventHandler(OnButtonSearchForward);
            // 
            // itemSearchBackward
            // 
            itemSearchBackward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_6;
            itemSearchBackward.Name = "searchBackwardsToolStripMenuItem";
            itemSearchBackward.Size = new System.Drawing.Size(180, 22);
            itemSearchBackward.Text = "Search backwards";
            itemSearchBackward.Click += new System.EventHandler(OnButtonSearchBackward);
            // 
            // itemCountForward
            // 
            itemCountForward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Count_4;
            itemCountForward.Name = "countForwardsToolStripMenuItem";
            itemCountForward.Size = new System.Drawing.Size(180, 22);
            itemCountForward.Text = "Count forwards";
            itemCountForward.Click += new System.EventHandler(OnButtonCountForward);
            // 
            // itemCountBackward
            // 
            itemCountBackward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Count_6;
            itemCountBackward.Name = "countBackwardsToolStripMenuItem";
            itemCountBackward.Size = new System.Drawing.Size(180, 22);
            itemCountBackward.Text = "Count backwards";
            itemCountBackward.Click += new System.EventHandler(OnButtonCountBackward);
            // 
            // EmDialogSearch
            // 
            DefaultShiftModifier = true;
            this.Name = "EmDialogSearch";
            this.Controls.SetChildIndex(this._textBoxSearchPattern, 0);
            this.Controls.SetChildIndex(this._labelLookupFor, 0);
            this.Controls.SetChildIndex(this._buttonApply, 0);
            actionMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
