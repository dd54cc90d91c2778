/*
 * A small progress dialog that implements IProgressMonitor. Worker code calls Report with optional
 * callbacks for status text and fraction done, and gets back whether a close of the window was
 * requested. Report throttles updates by FeedbackTimer.Ticks. It forwards the drawing to
 * ReportProgress, queuing it with BeginInvoke when the caller is not on the UI thread. The closing
 * handler only records the request, so the dialog stays open after the user clicks close.
 */
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    public class FormProgressMonitor :  Form, IProgressMonitor
    {
        /// <summary>
        /// Tick of the last accepted report. Zero means no report yet, so the first Report call
        /// only records the tick and draws nothing.
        /// </summary>
        private uint _reportTick;
        /// <summary>
        /// Set by the FormClosing handler and never cleared.
        /// </summary>
        private bool _cancelationRequested;
        private string _message;

        #region Form Controls

        private System.ComponentModel.IContainer components;
        private ProgressBar _progressBar;

        #endregion Form Controls

        #region Properties

        public bool IsCancelationRequested => _cancelationRequested;

        #endregion Properties

        #region Constructors

        public FormProgressMonitor()
        {
            InitializeComponent();
        }

        public FormProgressMonitor(string message)
        {
            InitializeComponent();

            _message = message;
            Text = message;
        }

        public FormProgressMonitor(Form parent, string message)
        {
            Owner = parent;
            InitializeComponent();

            _message = message;
            Text = message;

            // Center the dialog box at owner
            var location = parent.Location;
            // Half the size difference offsets the owner's top-left corner to centre the dialog.
            // For example, an owner of 800x600 and a dialog of 400x100 give an offset of (200,
            // 250). A Manual start position keeps this location.
            var dimension = parent.Size - this.Size;
            location.Offset(dimension.Width / 2, dimension.Height / 2);
            this.StartPosition = FormStartPosition.Manual;
            this.Location = location;
        }

        #endregion Constructors

        #region IProgressMonitor

        bool IProgressMonitor.Report(System.Func<string> statusProvider, System.Func<float> progressProvider)
        {
            // Calls within the same tick return before running the callbacks, so the providers run
            // at most once per tick.
            if(_reportTick == FeedbackTimer.Ticks )
                return _cancelationRequested;

            if(_reportTick == 0)
            {
                _reportTick = FeedbackTimer.Ticks;
                return _cancelationRequested;
            }

            _reportTick = FeedbackTimer.Ticks;

            // A missing progress callback yields NaN, which leaves the bar unchanged. A missing
            // status callback leaves only the base message in the title.
            var progress = progressProvider == null ? float.NaN : progressProvider();
            var status = statusProvider == null ? null : statusProvider();

            if(InvokeRequired)
            {
                // The update is queued without waiting, so the returned flag is its value at the
                // moment of the call.
                this.BeginInvoke(new System.Action<string, float>(ReportProgress), new object[] { status, progress });
                return _cancelationRequested;
            }

            ReportProgress(status, progress);

            return _cancelationRequested;
        }

        private void ReportProgress(string status, float value)
        {
            var maxValue = _progressBar.Maximum;
            if(!float.IsNaN(value))
                _progressBar.Value = Common.MathM.Bound(0, System.Convert.ToInt32(maxValue * value), maxValue);
            this.Text = status == null ? _message : _message + " ▶▶ " + status;
            _reportTick = FeedbackTimer.Ticks;

            // Forces an immediate repaint, so the change shows even while the UI thread is busy.
            this.Update();
        }

        private void OnEvent_FormClosing(object sender, FormClosingEventArgs e)
        {
            _cancelationRequested = true;
            // Every close request marks cancellation, but one reported as user closing is refused
            // so the dialog stays open. Other close reasons are allowed through.
            e.Cancel = e.CloseReason == CloseReason.UserClosing;
        }

        #endregion IProgressMonitor

        #region Control Methods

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
            this._progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // _progressBar
            // 
            this._progressBar.Location = new System.Drawing.Point(12, 12);
            this._progressBar.Maximum = 1000;
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(390, 13);
            this._progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this._progressBar.TabIndex = 1;
            // 
            // FormProgressMonitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(414, 35);
            this.Controls.Add(this._progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FormProgressMonitor";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Progress ...";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnEvent_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion Control Methods
    }

} // namespace RALRAREX.Editor
