/*
 * Shows a license text in a read-only rich text box and reports the user's answer through two
 * events. The constructor loads rich text from AppContext.LoadLicenseAgreement for the given
 * license string and keeps that string. Each button raises its event with the string and then
 * closes the form. Closing with the window's close box raises neither event.
 */
using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    internal class FormLicenseAgreement : Form
    {
        private string _license;

        #region Form Controls

        private System.ComponentModel.IContainer components;
        private RichTextBox _textBoxLicense;
        private Panel panelButtons;
        #endregion Form Controls


        public FormLicenseAgreement(string license)
        {
            InitializeComponent();

            Text = string.Format("{0} License Agreement", Application.ProductName);
            Icon = AppContext.GetApplicationIcon();

            // Load Our License Agreement
            _textBoxLicense.Clear();
            // Kept so both click handlers give subscribers the same string the constructor
            // received.
            _license = license;
            _textBoxLicense.Rtf = AppContext.LoadLicenseAgreement(license);
        }


        public event System.Action<string> LicenseAgreementAccepted;

        public event System.Action<string> LicenseAgreementDeclined;

        private void buttonDecline_Click(object sender, EventArgs e)
        {
            // Pressing Escape also reaches this handler, because the Decline button is the form's
            // CancelButton.
            LicenseAgreementDeclined?.Invoke(_license);
            Close();
        }

        private void buttonAccept_Click(object sender, EventArgs e)
        {
            LicenseAgreementAccepted?.Invoke(_license);
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this._textBoxLicense = new System.Windows.Forms.RichTextBox();
            this.panelButtons = new System.Windows.Forms.Panel();
            var buttonAccept = new System.Windows.Forms.Button();
            var buttonDecline = new System.Windows.Forms.Button();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonAccept
            // 
            buttonAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            buttonAccept.DialogResult = System.Windows.Forms.DialogResult.Yes;
            buttonAccept.Location = new System.Drawing.Point(483, 12);
            buttonAccept.Name = "buttonAccept";
            buttonAccept.Size = new System.Drawing.Size(75, 31);
            buttonAccept.TabIndex = 1;
            buttonAccept.Text = "&Accept";
            buttonAccept.Click += new System.EventHandler(this.buttonAccept_Click);
            // 
            // buttonDecline
            // 
            buttonDecline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            buttonDecline.DialogResult = System.Windows.Forms.DialogResult.No;
            buttonDecline.Location = new System.Drawing.Point(388, 12);
            buttonDecline.Name = "buttonDecline";
            buttonDecline.Size = new System.Drawing.Size(75, 31);
            buttonDecline.TabIndex = 0;
            buttonDecline.Text = "&Decline";
            buttonDecline.Click += new System.EventHandler(this.buttonDecline_Click);
            // 
            // _textBoxLicense
            // 
            this._textBoxLicense.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._textBoxLicense.Dock = System.Windows.Forms.DockStyle.Fill;
            this._textBoxLicense.Location = new System.Drawing.Point(9, 9);
            this._textBoxLicense.Name = "_textBoxLicense";
            this._textBoxLicense.ReadOnly = true;
            this._textBoxLicense.ShortcutsEnabled = false;
            this._textBoxLicense.Size = new System.Drawing.Size(571, 321);
            this._textBoxLicense.TabIndex = 0;
            this._textBoxLicense.TabStop = false;
            this._textBoxLicense.Text = "";
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(buttonDecline);
            this.panelButtons.Controls.Add(buttonAccept);
            this.panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelButtons.Location = new System.Drawing.Point(9, 330);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(571, 55);
            this.panelButtons.TabIndex = 1;
            // 
            // FormLicenseAgreement
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = buttonDecline;
            this.ClientSize = new System.Drawing.Size(589, 394);
            this.Controls.Add(this._textBoxLicense);
            this.Controls.Add(this.panelButtons);
            this.Name = "FormLicenseAgreement";
            this.Padding = new System.Windows.Forms.Padding(9);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "License agreement";
            this.panelButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
