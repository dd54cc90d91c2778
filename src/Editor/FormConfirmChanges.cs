/*
 * Asks how to handle a changed file. Save returns DialogResult.Yes, Keep returns No, Discard
 * returns Ignore and Cancel returns Cancel, with Enter and Escape both giving Cancel. Before
 * showing the dialog, callers can disable Save or Keep through the two properties so that those
 * results cannot be chosen by a click.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
	internal class FormConfirmChanges : Form
	{
		public FormConfirmChanges()
		{
			this.InitializeComponent();
			this._labelIcon.Image = SystemIcons.Question.ToBitmap();
		}

		/// <summary>
		/// Enables or disables the Keep button, whose result is DialogResult.No.
		/// </summary>
		public bool EnableKeepLogFile
		{
			get
			{
				return this._buttonKeepLog.Enabled;
			}
			set
			{
				this._buttonKeepLog.Enabled = value;
			}
		}
		/// <summary>
		/// Enables or disables the Save button, whose result is DialogResult.Yes.
		/// </summary>
		public bool EnableSaveFile
		{
			get
			{
				return this._buttonSave.Enabled;
			}
			set
			{
				this._buttonSave.Enabled = value;
			}
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private System.Windows.Forms.Button _buttonKeepLog;
		private System.Windows.Forms.Button _buttonSave;
		private System.Windows.Forms.Label _labelMessage;
		private System.Windows.Forms.Label _labelIcon;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._buttonSave = new System.Windows.Forms.Button();
			this._buttonKeepLog = new System.Windows.Forms.Button();
			this._labelMessage = new System.Windows.Forms.Label();
			this._labelIcon = new System.Windows.Forms.Label();
			System.Windows.Forms.Button _buttonDiscard = new System.Windows.Forms.Button();
			System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _buttonDiscard
			// 
			_buttonDiscard.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_buttonDiscard.DialogResult = System.Windows.Forms.DialogResult.Ignore;
			_buttonDiscard.Location = new System.Drawing.Point(182, 114);
			_buttonDiscard.Margin = new System.Windows.Forms.Padding(5);
			_buttonDiscard.Name = "_buttonDiscard";
			_buttonDiscard.Size = new System.Drawing.Size(60, 24);
			_buttonDiscard.TabIndex = 4;
			_buttonDiscard.Text = "&Discard";
			_buttonDiscard.UseVisualStyleBackColor = true;
			// 
			// _buttonCancel
			// 
			_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_buttonCancel.Location = new System.Drawing.Point(266, 114);
			_buttonCancel.Margin = new System.Windows.Forms.Padding(5);
			_buttonCancel.Name = "_buttonCancel";
			_buttonCancel.Size = new System.Drawing.Size(60, 24);
			_buttonCancel.TabIndex = 1;
			_buttonCancel.Text = "&Cancel";
			_buttonCancel.UseVisualStyleBackColor = true;
			// 
			// _buttonSave
			// 
			this._buttonSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._buttonSave.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this._buttonSave.Location = new System.Drawing.Point(14, 114);
			this._buttonSave.Margin = new System.Windows.Forms.Padding(5);
			this._buttonSave.Name = "_buttonSave";
			this._buttonSave.Size = new System.Drawing.Size(60, 24);
			this._buttonSave.TabIndex = 2;
			this._buttonSave.Text = "&Save";
			this._buttonSave.UseVisualStyleBackColor = true;
			// 
			// _buttonKeepLog
			// 
			this._buttonKeepLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._buttonKeepLog.DialogResult = System.Windows.Forms.DialogResult.No;
			this._buttonKeepLog.Location = new System.Drawing.Point(98, 114);
			this._buttonKeepLog.Margin = new System.Windows.Forms.Padding(5);
			this._buttonKeepLog.Name = "_buttonKeepLog";
			this._buttonKeepLog.Size = new System.Drawing.Size(60, 24);
			this._buttonKeepLog.TabIndex = 3;
			this._buttonKeepLog.Text = "&Keep";
			this._buttonKeepLog.UseVisualStyleBackColor = true;
			// 
			// _labelMessage
			// 
			this._labelMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._labelMessage.ImageAlign = System.Drawing.ContentAlignment.TopRight;
			this._labelMessage.Location = new System.Drawing.Point(91, 9);
			this._labelMessage.Name = "_labelMessage";
			this._labelMessage.Size = new System.Drawing.Size(239, 100);
			this._labelMessage.TabIndex = 0;
			this._labelMessage.Text = "File has been changed. You have a choice:\r\n   - Save chages into the file.\r\n   -" +
    " Keep changes in the log file.\r\n   - Discard changes.\r\n   - Cancel close operat" +
    "ion.\r\n\r\nHow would you like to proceed?";
			this._labelMessage.UseMnemonic = false;
			// 
			// _labelIcon
			// 
			this._labelIcon.Location = new System.Drawing.Point(0, -2);
			this._labelIcon.Name = "_labelIcon";
			this._labelIcon.Size = new System.Drawing.Size(85, 111);
			this._labelIcon.TabIndex = 5;
			// 
			// FormConfirmChanges
			// 
			this.AcceptButton = _buttonCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = _buttonCancel;
			this.ClientSize = new System.Drawing.Size(342, 152);
			this.Controls.Add(this._labelIcon);
			this.Controls.Add(_buttonCancel);
			this.Controls.Add(_buttonDiscard);
			this.Controls.Add(this._buttonKeepLog);
			this.Controls.Add(this._buttonSave);
			this.Controls.Add(this._labelMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConfirmChanges";
			this.Padding = new System.Windows.Forms.Padding(9);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Confirm file modification";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
