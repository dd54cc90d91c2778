/*
 * Asks whether recorded changes should be applied to a file. Yes and No return DialogResult.Yes
 * and No, and "Don't use log file" returns Cancel. Enter and Escape both pick Cancel, since it is
 * the accept and cancel button.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
	internal class FormConfirmReplayChanges : Form
	{
		public FormConfirmReplayChanges()
		{
			this.InitializeComponent();

			// The icon is supplied at run time as a bitmap of the system question icon.
			this._labelIcon.Image = SystemIcons.Question.ToBitmap();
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
				this._labelIcon.Image?.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.Windows.Forms.Label _labelMessage;
		private System.Windows.Forms.Label _labelIcon;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._labelMessage = new System.Windows.Forms.Label();
			this._labelIcon = new System.Windows.Forms.Label();
			System.Windows.Forms.Button _buttonYes = new System.Windows.Forms.Button();
			System.Windows.Forms.Button _buttonNo = new System.Windows.Forms.Button();
			System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _buttonYes
			// 
			_buttonYes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_buttonYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
			_buttonYes.Location = new System.Drawing.Point(14, 88);
			_buttonYes.Margin = new System.Windows.Forms.Padding(5);
			_buttonYes.Name = "_buttonYes";
			_buttonYes.Size = new System.Drawing.Size(71, 24);
			_buttonYes.TabIndex = 2;
			_buttonYes.Text = "&Yes";
			_buttonYes.UseVisualStyleBackColor = true;
			// 
			// _buttonNo
			// 
			_buttonNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_buttonNo.DialogResult = System.Windows.Forms.DialogResult.No;
			_buttonNo.Location = new System.Drawing.Point(95, 88);
			_buttonNo.Margin = new System.Windows.Forms.Padding(5);
			_buttonNo.Name = "_buttonNo";
			_buttonNo.Size = new System.Drawing.Size(71, 24);
			_buttonNo.TabIndex = 3;
			_buttonNo.Text = "&No";
			_buttonNo.UseVisualStyleBackColor = true;
			// 
			// _buttonCancel
			// 
			_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_buttonCancel.Location = new System.Drawing.Point(176, 88);
			_buttonCancel.Margin = new System.Windows.Forms.Padding(5);
			_buttonCancel.Name = "_buttonCancel";
			_buttonCancel.Size = new System.Drawing.Size(115, 24);
			_buttonCancel.TabIndex = 1;
			_buttonCancel.Text = "&Don\'t use log file";
			_buttonCancel.UseVisualStyleBackColor = true;
			// 
			// _labelMessage
			// 
			this._labelMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this._labelMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this._labelMessage.ImageAlign = System.Drawing.ContentAlignment.TopRight;
			this._labelMessage.Location = new System.Drawing.Point(91, 9);
			this._labelMessage.Name = "_labelMessage";
			this._labelMessage.Size = new System.Drawing.Size(202, 69);
			this._labelMessage.TabIndex = 0;
			this._labelMessage.Text = "File seems to have some \r\nrecorded changes.\r\n\r\nDo you like to apply them?";
			this._labelMessage.UseMnemonic = false;
			// 
			// _labelIcon
			// 
			this._labelIcon.Location = new System.Drawing.Point(0, -2);
			this._labelIcon.Name = "_labelIcon";
			this._labelIcon.Size = new System.Drawing.Size(85, 80);
			this._labelIcon.TabIndex = 5;
			// 
			// FormConfirmReplayChanges
			// 
			this.AcceptButton = _buttonCancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = _buttonCancel;
			this.ClientSize = new System.Drawing.Size(305, 126);
			this.Controls.Add(this._labelIcon);
			this.Controls.Add(_buttonCancel);
			this.Controls.Add(_buttonNo);
			this.Controls.Add(_buttonYes);
			this.Controls.Add(this._labelMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConfirmReplayChanges";
			this.Padding = new System.Windows.Forms.Padding(9);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Apply recorded change";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
