/*
 * Reads a repetition count and asks the active view to repeat the next command that many times,
 * then closes the panel.
 */
#region Using directives
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

using RALRAREX.Common;
using RALRAREX.WinForms;
#endregion Using directives

namespace RALRAREX.Editor
{
    internal class EmDialogRepeat : EmDialog
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox _textBox;
        private System.Windows.Forms.Button buttonRepeat;

        // construction

        public EmDialogRepeat()
        {
            InitializeComponent();
        }

        public string InputText
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }

        private void OnButtonRepeatClicked(object sender, EventArgs e)
        {
            var view = AffectedView;
            // With no view there is nothing to repeat, and the panel stays open.
            if (view == null)
            {
                return;
            }
            try
            {
                uint repetitions;
                // Only whole numbers from 1 up are accepted; empty, zero, negative or non-numeric
                // text does nothing and leaves the panel open. MaxLength 8 caps the input at
                // 99999999, inside uint's range, so parsing cannot overflow. For example, "3"
                // leads to RepeatNextCommand(3).
                if (uint.TryParse(InputText, out repetitions) && repetitions > 0)
                {
                    view.RepeatNextCommand(repetitions);
                    OnDialogClose(sender, e);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the view are shown rather than rethrown, and the panel then
                // stays open.
                ShowException($"Repeat user action", ex);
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
            _textBox = new System.Windows.Forms.TextBox();
            System.Windows.Forms.Label labelRepeat = new System.Windows.Forms.Label();
            buttonRepeat = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // labelRepeat
            // 
            labelRepeat.Location = new System.Drawing.Point(6, 4);
            labelRepeat.Margin = new System.Windows.Forms.Padding(3);
            labelRepeat.Name = "labelRepeat";
            labelRepeat.Size = new System.Drawing.Size(131, 19);
            labelRepeat.TabIndex = 0;
            labelRepeat.Text = "&Number of repetitions";
            labelRepeat.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _textBox
            // 
            _textBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _textBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            _textBox.Location = new System.Drawing.Point(143, 4);
            _textBox.MaxLength = 8;
            _textBox.Name = "_textBox";
            _textBox.Size = new System.Drawing.Size(110, 20);
            _textBox.TabIndex = 1;
            _textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // buttonRepeat
            // 
            buttonRepeat.Location = new System.Drawing.Point(259, 2);
            buttonRepeat.Name = "buttonRepeat";
            buttonRepeat.Size = new System.Drawing.Size(53, 23);
            buttonRepeat.TabIndex = 99;
            buttonRepeat.Text = "Take";
            buttonRepeat.UseVisualStyleBackColor = true;
            buttonRepeat.Click += new System.EventHandler(OnButtonRepeatClicked);
            // 
            // EmDialogRepeat
            // 
            Controls.Add(labelRepeat);
            Controls.Add(buttonRepeat);
            Controls.Add(_textBox);
            DefaultButton = buttonRepeat;
            Name = "EmDialogRepeat";
            Size = new System.Drawing.Size(600, 32);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Designer generated code

    }
}
