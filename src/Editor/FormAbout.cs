/*
 * Fills a fixed-size about dialog at construction with the application's product name and version,
 * the product site and the support address. Clicking a link hands the site address, or a mailto
 * address, to the shell. The OK button is both the accept and the cancel button, so Enter and
 * Escape both close the dialog.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Shows the product name and version of the program, the product site and the support address.
    /// </summary>
    internal class FormAbout : Form
    {
        public FormAbout()
        {
            InitializeComponent();

            Icon = AppContext.GetApplicationIcon();
            Text = "About " + Application.ProductName;
            _labelProduct.Text = Application.ProductName + " " + Application.ProductVersion;
            _linkSite.Text = AppConstant.URL_PRODUCT_SITE;
            _linkSupport.Text = AppConstant.SUPPORT_EMAIL;
        }

        private void OnEvent_LinkSite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Process.Start returns null when no new process is started for the address, so the
            // handle is disposed only when one exists and is never waited on.
            Process.Start(AppConstant.URL_PRODUCT_SITE)?.Dispose();
        }

        private void OnEvent_LinkSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("mailto:" + AppConstant.SUPPORT_EMAIL)?.Dispose();
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private Label _labelProduct;
        private LinkLabel _linkSite;
        private LinkLabel _linkSupport;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._labelProduct = new System.Windows.Forms.Label();
            this._linkSite = new System.Windows.Forms.LinkLabel();
            this._linkSupport = new System.Windows.Forms.LinkLabel();
            System.Windows.Forms.Button _buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // _labelProduct
            //
            this._labelProduct.AutoSize = true;
            this._labelProduct.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this._labelProduct.Location = new System.Drawing.Point(12, 15);
            this._labelProduct.Name = "_labelProduct";
            this._labelProduct.TabIndex = 0;
            //
            // _linkSite
            //
            this._linkSite.AutoSize = true;
            this._linkSite.Location = new System.Drawing.Point(14, 50);
            this._linkSite.Name = "_linkSite";
            this._linkSite.TabIndex = 1;
            this._linkSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnEvent_LinkSite_LinkClicked);
            //
            // _linkSupport
            //
            this._linkSupport.AutoSize = true;
            this._linkSupport.Location = new System.Drawing.Point(14, 72);
            this._linkSupport.Name = "_linkSupport";
            this._linkSupport.TabIndex = 2;
            this._linkSupport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnEvent_LinkSupport_LinkClicked);
            //
            // _buttonOK
            //
            _buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            _buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            _buttonOK.Location = new System.Drawing.Point(292, 105);
            _buttonOK.Name = "_buttonOK";
            _buttonOK.Size = new System.Drawing.Size(75, 24);
            _buttonOK.TabIndex = 3;
            _buttonOK.Text = "OK";
            _buttonOK.UseVisualStyleBackColor = true;
            //
            // FormAbout
            //
            this.AcceptButton = _buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = _buttonOK;
            this.ClientSize = new System.Drawing.Size(379, 141);
            this.Controls.Add(this._labelProduct);
            this.Controls.Add(this._linkSite);
            this.Controls.Add(this._linkSupport);
            this.Controls.Add(_buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAbout";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
