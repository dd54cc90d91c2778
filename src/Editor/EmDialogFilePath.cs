/*
 * Inserts the contents of one file into the active text view, using a path typed into an
 * autocompleting box or picked in a file dialog. The split button runs its current drop-down item,
 * which is either the insert action or the select action. Both routes end in InsertFile, which
 * posts a single insert command to the view.
 */
using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    internal class EmDialogFilePath : EmDialog
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox _textBoxPath;

        // construction
        public EmDialogFilePath()
        {
            InitializeComponent();
        }

        // button event handlers

        #region Event handling

        private void buttonApply_Click(object sender, EventArgs e)
        {
            (sender as WinForms.SplitButton)?.FollowDropDownItem?.PerformClick();
        }

        /// <summary>
        /// An empty box opens the file dialog instead, so Insert with no path behaves like Select;
        /// a typed path is passed on without being checked here.
        /// </summary>
        private void buttonInsert_Click(object sender, EventArgs e)
        {
            string path = _textBoxPath.Text;
            if (string.IsNullOrEmpty(path))
            {
                buttonSeek_Click(null, EventArgs.Empty);
                return;
            }
            else
            {
                InsertFile(path);
            }
        }

        private void buttonSeek_Click(object sender, EventArgs e)
        {
            // The dialog starts at the typed path and accepts only an existing file. The chosen
            // path is written back to the box before the insert, so a later Insert reuses it.
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "All files|*.*";
                dialog.AddExtension = false;
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                dialog.SupportMultiDottedExtensions = true;
                dialog.FileName = _textBoxPath.Text;
                dialog.Title = "Insert files";

                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _textBoxPath.Text = dialog.FileName;
                    InsertFile(dialog.FileName);
                }
            }
        }

        #endregion Event handling

        /// <summary>
        /// Does nothing for a missing or read-only view; the path is wrapped in a one-element
        /// array, and errors are shown rather than thrown.
        /// </summary>
        private void InsertFile(string filePath)
        {
            var view = AffectedView;
            if (view == null || view.IsReadOnly)
            {
                return;
            }
            try
            {
                view.Post(TextFileView.CmdInsertFiles(new string[] { filePath }));
            }
            catch(Exception ex)
            {
                ShowException("Insert file", ex);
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
            _textBoxPath = new System.Windows.Forms.TextBox();
            System.Windows.Forms.Label labelPrompt = new System.Windows.Forms.Label();
            WinForms.SplitButton buttonApply = new WinForms.SplitButton();
            System.Windows.Forms.ContextMenuStrip actionMenuStrip = new System.Windows.Forms.ContextMenuStrip(components);
            System.Windows.Forms.ToolStripMenuItem itemInsertFile = new System.Windows.Forms.ToolStripMenuItem();
            System.Windows.Forms.ToolStripMenuItem itemSeekFile = new System.Windows.Forms.ToolStripMenuItem();
            actionMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // labelPrompt
            // 
            labelPrompt.Location = new System.Drawing.Point(0, 3);
            labelPrompt.Margin = new System.Windows.Forms.Padding(0);
            labelPrompt.Name = "labelPrompt";
            labelPrompt.Padding = new System.Windows.Forms.Padding(10, 0, 5, 0);
            labelPrompt.Size = new System.Drawing.Size(76, 20);
            labelPrompt.TabIndex = 0;
            labelPrompt.Text = "File path";
            labelPrompt.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // buttonApply
            // 
            buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            buttonApply.DropDownMenu = actionMenuStrip;
            buttonApply.FollowDropDownItem = itemInsertFile;
            buttonApply.Location = new System.Drawing.Point(443, 4);
            buttonApply.Name = "buttonApply";
            buttonApply.Size = new System.Drawing.Size(119, 23);
            buttonApply.TabIndex = 101;
            buttonApply.Text = "Insert file";
            buttonApply.UseVisualStyleBackColor = true;
            buttonApply.Click += new System.EventHandler(buttonApply_Click);
            // 
            // actionMenuStrip
            // 
            actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            itemInsertFile,
            itemSeekFile});
            actionMenuStrip.Name = "menuStrip";
            actionMenuStrip.Size = new System.Drawing.Size(181, 70);
            // 
            // itemInsertFile
            // 
            itemInsertFile.Name = "insertFileToolStripMenuItem";
            itemInsertFile.Size = new System.Drawing.Size(180, 22);
            itemInsertFile.Text = "Insert file";
            itemInsertFile.Click += new System.EventHandler(buttonInsert_Click);
            // 
            // itemSeekFile
            // 
            itemSeekFile.Name = "seekFileToolStripMenuItem";
            itemSeekFile.Size = new System.Drawing.Size(180, 22);
            itemSeekFile.Text = "Select file";
            itemSeekFile.Click += new System.EventHandler(buttonSeek_Click);
            // 
            // _textBoxPath
            // 
            _textBoxPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            _textBoxPath.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            _textBoxPath.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            _textBoxPath.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _textBoxPath.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            _textBoxPath.Location = new System.Drawing.Point(79, 5);
            _textBoxPath.Name = "_textBoxPath";
            _textBoxPath.Size = new System.Drawing.Size(351, 20);
            _textBoxPath.TabIndex = 1;
            // 
            // EmDialogFilePath
            // 
            Controls.Add(buttonApply);
            Controls.Add(_textBoxPath);
            Controls.Add(labelPrompt);
            DefaultButton = buttonApply;
            Name = "EmDialogFilePath";
            Size = new System.Drawing.Size(600, 33);
            actionMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Designer generated code
    }
}
