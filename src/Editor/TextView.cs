using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// A control that paints a model of rows of text built by its subclass, with a caret,
    /// selections, line numbers and scroll bars, and that runs the subclass's operations on a
    /// serial background task queue.
    /// </summary>
    public abstract class TextView : Control
    {
        /// <summary>Throw away the shown layout and build it again.</summary>
        protected const int STATUS_REBUILD_MODEL = 0x0001;
        /// <summary>After the rebuild, scroll so the caret is visible.</summary>
        protected const int STATUS_SCROLL_VIEW_ON_CARET = 0x0002;
        /// <summary>The caret jumped: the desired column of vertical moves is reset.</summary>
        protected const int STATUS_CARET_MOVED = 0x0040;

        /// <summary>Flags of a shown model.</summary>
        [Flags]
        public enum ViewModelFlags
        {
            None = 0,
            ColumnSelection = 1,
            LineNumbers = 2,
            ControlCharacters = 4,
            Markers = 8,
        }

        /// <summary>One shown row: a line (or wrapped segment) with its selection and frames.</summary>
        public class ViewRow
        {
            /// <summary>Display text, tabs expanded, one character per column.</summary>
            public string Text;
            /// <summary>Line number shown in the gutter; 0 = none.</summary>
            public long LineNumber;
            /// <summary>Marker shown in the gutter; '\0' = unnamed marker, null = none.</summary>
            public char? Marker;
            /// <summary>Selected display columns [SelectionStart, SelectionEnd); -1 = none.</summary>
            public int SelectionStart = -1, SelectionEnd = -1;
            /// <summary>Style runs: display column, length, style (null = default).</summary>
            public List<Common.STuple<int, int, DecorationStyle>> Styles;
            /// <summary>Search frames: display column and length.</summary>
            public List<Common.STuple<int, int>> Frames;
            /// <summary>File position of the row and the subclass's data for it.</summary>
            public long Position;
            public object Tag;
        }

        /// <summary>The model painted by the view.</summary>
        public class ViewModel
        {
            public ViewModelFlags Flags { get; set; }
            /// <summary>Columns of a column selection (logical columns).</summary>
            public int SelectionStartColumn { get; set; }
            public int SelectionEndColumn { get; set; }
            public List<ViewRow> Rows { get; } = new List<ViewRow>();
            /// <summary>Row and display column of the caret; row -1 = not shown.</summary>
            public int CaretRow { get; set; } = -1;
            public int CaretColumn { get; set; }
            /// <summary>First display column shown (horizontal scroll).</summary>
            public int LeftColumn { get; set; }
            /// <summary>Vertical scroll position 0..1 and the widest column for the scroll bars.</summary>
            public double TopFraction { get; set; }
            public int MaxColumn { get; set; }
        }

        private readonly VScrollBar _vScroll = new VScrollBar();
        private readonly HScrollBar _hScroll = new HScrollBar();
        private readonly object _taskLock = new object();
        private Task _taskTail = Task.FromResult(true);
        private int _postedTasks;
        private int _abortEpoch;
        private volatile bool _abortRequested;
        private int _freeze;
        private int _pendingStatus;
        private bool _rebuildPosted;
        private ViewModel _shownModel;
        private OperationStatus _operationStatus;
        private TextFilePosition _caretPosition;
        private SizeF _cell;
        private bool _mouseSelecting;
        private Point _mouseDownHit;

        protected TextView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            Font = new Font(FontFamily.GenericMonospace, 10f);
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            CaretColor = SystemColors.WindowText;
            SelectionColor = SystemColors.Highlight;
            HighlightColor = SystemColors.Info;
            InfoColor = SystemColors.GrayText;
            SearchFrameColors = new[] { Color.OrangeRed };
            _vScroll.Dock = DockStyle.Right;
            _hScroll.Dock = DockStyle.Bottom;
            _vScroll.Maximum = 10000 + 9;
            _vScroll.LargeChange = 10;
            _vScroll.Scroll += (s, e) => OnScrollRequest(true, e.Type, e.NewValue, _vScroll.Maximum - 9);
            _hScroll.Scroll += (s, e) => OnScrollRequest(false, e.Type, e.NewValue, 0);
            _vScroll.Cursor = _hScroll.Cursor = Cursors.Default;
            Controls.Add(_vScroll);
            Controls.Add(_hScroll);
            Cursor = Cursors.IBeam;
        }

        #region Colours
        public Color CaretColor { get; set; }
        public Color SelectionColor { get; set; }
        public Color HighlightColor { get; set; }
        public Color InfoColor { get; set; }
        public Color[] SearchFrameColors { get; set; }
        #endregion

        #region Status and events
        /// <summary>Raised (on the UI thread) when the status or progress of an operation changes.</summary>
        public event EventHandler<OperationStatus> OnOperationStatus;

        /// <summary>Raised (on the UI thread) when the caret position shown in the status bar changes.</summary>
        public event EventHandler<TextFilePosition> OnViewChanged;

        public OperationStatus OperationStatus => _operationStatus;

        public TextFilePosition CaretPosition
        {
            get { return _caretPosition; }
            protected set
            {
                _caretPosition = value;
                RunOnUi(() => OnViewChanged?.Invoke(this, _caretPosition));
            }
        }

        public void SetOperationStatusMessage(string message)
        {
            SetOperationStatus(message == null ? null : new OperationStatus(message, false, 0f, false, null));
        }

        public void SetOperationErrorMessage(string message)
        {
            SetOperationErrorMessage(message, null);
        }

        public void SetOperationErrorMessage(string message, Exception exception)
        {
            SetOperationStatus(new OperationStatus(message, false, 0f, true, exception));
        }

        internal void SetOperationProgress(string message, float progress)
        {
            SetOperationStatus(new OperationStatus(message, true, progress, false, null));
        }

        /// <summary>A message from the UI thread; null clears the status.</summary>
        public void PostStatus(string message)
        {
            SetOperationStatusMessage(message);
        }

        private void SetOperationStatus(OperationStatus status)
        {
            _operationStatus = status;
            RunOnUi(() => OnOperationStatus?.Invoke(this, status));
        }

        /// <summary>Runs an action on the UI thread: now when already there, else posted.</summary>
        private void RunOnUi(Action action)
        {
            if (!InvokeRequired)
                action();
            else if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        #endregion

        #region Model
        /// <summary>The model currently painted; null before the first build.</summary>
        public ViewModel ShownModel => _shownModel;

        /// <summary>Builds the model of the rows to show. Called on the UI thread.</summary>
        /// <returns>The model, or null to retry later (e.g. the file is busy).</returns>
        protected abstract ViewModel BuildViewModel(int status, int rows, int columns);

        /// <summary>A scroll bar was moved; value is the new bar value, maximum the range for a vertical bar.</summary>
        protected abstract void OnScrollRequest(bool vertical, ScrollEventType type, int value, int maximum);

        /// <summary>The mouse put the caret on a row and display column, extending the selection or not.</summary>
        protected abstract void OnCaretHit(int row, int column, bool select);

        /// <summary>
        /// Asks for a rebuild of the model and a repaint. Thread-safe: the flags are collected and
        /// the rebuild runs once on the UI thread.
        /// </summary>
        protected void InvalidateViewModel(int status)
        {
            lock (_taskLock)
            {
                _pendingStatus |= status | STATUS_REBUILD_MODEL;
                if (_rebuildPosted || _freeze > 0 || !IsHandleCreated)
                    return;
                _rebuildPosted = true;
            }
            try
            {
                BeginInvoke(new Action(RebuildModel));
            }
            catch (InvalidOperationException)
            {
                lock (_taskLock)
                    _rebuildPosted = false;
            }
        }

        private void RebuildModel()
        {
            int status;
            lock (_taskLock)
            {
                _rebuildPosted = false;
                if (_freeze > 0)
                    return;
                status = _pendingStatus;
                _pendingStatus = 0;
            }
            if (status == 0 || IsDisposed)
                return;
            SizeF cell = CellSize;
            int rows = Math.Max(1, (int)((ClientSize.Height - (_hScroll.Visible ? _hScroll.Height : 0)) / cell.Height));
            int columns = Math.Max(1, (int)((ClientSize.Width - _vScroll.Width - GutterWidth(_shownModel)) / cell.Width) - 1);
            ViewModel model;
            try
            {
                model = BuildViewModel(status, rows, columns);
            }
            catch (Exception ex)
            {
                SetOperationErrorMessage(ex.Message, ex);
                return;
            }
            if (model == null)
            {
                // busy: retry a little later
                lock (_taskLock)
                    _pendingStatus |= status;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => { timer.Dispose(); InvalidateViewModel(0); };
                timer.Start();
                return;
            }
            _shownModel = model;
            UpdateScrollBars(model);
            Invalidate();
        }

        private void UpdateScrollBars(ViewModel model)
        {
            int v = (int)Math.Round(model.TopFraction * (_vScroll.Maximum - 9));
            _vScroll.Value = Math.Max(0, Math.Min(v, _vScroll.Maximum - 9));
            int hmax = Math.Max(model.MaxColumn, model.LeftColumn + 1);
            _hScroll.Maximum = hmax + 9;
            _hScroll.LargeChange = 10;
            _hScroll.Value = Math.Max(0, Math.Min(model.LeftColumn, hmax));
        }

        /// <summary>Stops model building and painting, e.g. while the view is hidden.</summary>
        public void FreezeUpdate()
        {
            lock (_taskLock)
                _freeze++;
        }

        public void UnfreezeUpdate()
        {
            lock (_taskLock)
            {
                if (_freeze > 0)
                    _freeze--;
            }
            InvalidateViewModel(STATUS_REBUILD_MODEL);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            InvalidateViewModel(STATUS_REBUILD_MODEL);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            InvalidateViewModel(STATUS_REBUILD_MODEL);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            _cell = SizeF.Empty;
            base.OnFontChanged(e);
            InvalidateViewModel(STATUS_REBUILD_MODEL);
        }
        #endregion

        #region Painting
        /// <summary>Width and height of one character cell of the (monospace) font.</summary>
        protected SizeF CellSize
        {
            get
            {
                if (_cell.IsEmpty)
                {
                    using (Graphics g = CreateGraphics())
                    {
                        SizeF s = g.MeasureString(new string('M', 100), Font, PointF.Empty, StringFormat.GenericTypographic);
                        _cell = new SizeF(s.Width / 100f, Font.GetHeight(g));
                    }
                }
                return _cell;
            }
        }

        private float GutterWidth(ViewModel model)
        {
            if (model == null)
                return 0f;
            return CellSize.Width * ((model.Flags.HasFlag(ViewModelFlags.LineNumbers) ? 9 : 0) + (model.Flags.HasFlag(ViewModelFlags.Markers) ? 2 : 0));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            ViewModel model = _shownModel;
            if (model == null)
                return;
            SizeF cell = CellSize;
            float gutter = GutterWidth(model);
            var format = StringFormat.GenericTypographic;
            using (var textBrush = new SolidBrush(ForeColor))
            using (var infoBrush = new SolidBrush(InfoColor))
            using (var selBrush = new SolidBrush(Color.FromArgb(128, SelectionColor)))
            {
                for (int r = 0; r < model.Rows.Count; r++)
                {
                    ViewRow row = model.Rows[r];
                    float y = r * cell.Height;
                    float numbers = 0f;
                    if (model.Flags.HasFlag(ViewModelFlags.Markers))
                    {
                        numbers = 2 * cell.Width;
                        if (row.Marker.HasValue)
                        {
                            g.FillRectangle(selBrush, 0, y, cell.Width * 1.5f, cell.Height);
                            if (row.Marker.Value != '\0')
                                g.DrawString(row.Marker.Value.ToString(), Font, textBrush, 0, y, format);
                        }
                    }
                    if (model.Flags.HasFlag(ViewModelFlags.LineNumbers) && row.LineNumber > 0)
                        g.DrawString(row.LineNumber.ToString().PadLeft(8), Font, infoBrush, numbers, y, format);
                    float x0 = gutter - model.LeftColumn * cell.Width;
                    if (row.SelectionStart >= 0 && row.SelectionEnd > row.SelectionStart)
                        g.FillRectangle(selBrush, x0 + row.SelectionStart * cell.Width, y, (row.SelectionEnd - row.SelectionStart) * cell.Width, cell.Height);
                    PaintText(g, row, x0, y, cell, textBrush, format);
                    if (row.Frames != null)
                    {
                        using (var pen = new Pen(SearchFrameColors != null && SearchFrameColors.Length > 0 ? SearchFrameColors[0] : Color.OrangeRed))
                        {
                            foreach (var f in row.Frames)
                                g.DrawRectangle(pen, x0 + f.Item1 * cell.Width, y, f.Item2 * cell.Width, cell.Height - 1);
                        }
                    }
                }
                if (model.CaretRow >= 0)
                {
                    float x = gutter + (model.CaretColumn - model.LeftColumn) * cell.Width;
                    if (x >= gutter)
                    {
                        using (var pen = new Pen(CaretColor, 2f))
                            g.DrawLine(pen, x, model.CaretRow * cell.Height, x, (model.CaretRow + 1) * cell.Height);
                    }
                }
            }
        }

        private void PaintText(Graphics g, ViewRow row, float x0, float y, SizeF cell, Brush textBrush, StringFormat format)
        {
            if (string.IsNullOrEmpty(row.Text))
                return;
            if (row.Styles == null)
            {
                g.DrawString(row.Text, Font, textBrush, x0, y, format);
                return;
            }
            foreach (var run in row.Styles)
            {
                int start = Math.Min(run.Item1, row.Text.Length);
                int length = Math.Min(run.Item2, row.Text.Length - start);
                if (length <= 0)
                    continue;
                DecorationStyle style = run.Item3;
                if (style == null)
                {
                    g.DrawString(row.Text.Substring(start, length), Font, textBrush, x0 + start * cell.Width, y, format);
                    continue;
                }
                using (var font = new Font(style.FontName ?? Font.FontFamily.Name, Math.Max(1f, Font.Size + style.FontSize), style.FontStyle))
                using (var brush = new SolidBrush(style.FontColor.IsEmpty ? ForeColor : style.FontColor))
                    g.DrawString(row.Text.Substring(start, length), font, brush, x0 + start * cell.Width, y, format);
            }
        }
        #endregion

        #region Mouse
        private bool HitTest(Point p, out int row, out int column)
        {
            ViewModel model = _shownModel;
            row = column = 0;
            if (model == null || model.Rows.Count == 0)
                return false;
            SizeF cell = CellSize;
            row = Math.Max(0, Math.Min(model.Rows.Count - 1, (int)(p.Y / cell.Height)));
            column = Math.Max(0, (int)Math.Round((p.X - GutterWidth(model)) / cell.Width) + model.LeftColumn);
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left && HitTest(e.Location, out int row, out int column))
            {
                _mouseSelecting = true;
                _mouseDownHit = new Point(column, row);
                OnCaretHit(row, column, (ModifierKeys & Keys.Shift) != 0);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_mouseSelecting && e.Button == MouseButtons.Left && !HasPostedTasks && HitTest(e.Location, out int row, out int column)
                    && _mouseDownHit != new Point(column, row))
                OnCaretHit(row, column, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_mouseSelecting && e.Button == MouseButtons.Left && HitTest(e.Location, out int row, out int column)
                    && _mouseDownHit != new Point(column, row))
                OnCaretHit(row, column, true);
            _mouseSelecting = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int lines = -e.Delta / 40;
            for (int i = 0; i < Math.Abs(lines); i++)
                OnScrollRequest(true, lines < 0 ? ScrollEventType.SmallDecrement : ScrollEventType.SmallIncrement, 0, 0);
        }
        #endregion

        #region Task queue
        /// <summary>A node of a chain of operations run on the view's task queue.</summary>
        protected abstract class TaskItem
        {
            public TaskItem Next;

            /// <summary>Runs the operation; false stops the chain.</summary>
            protected internal abstract bool Execute(TextView view);
        }

        private sealed class FuncTaskItem : TaskItem
        {
            private readonly Func<bool> _action;

            public FuncTaskItem(Func<bool> action)
            {
                _action = action;
            }

            protected internal override bool Execute(TextView view) => _action();
        }

        /// <summary>True after AbortPostedTasks, until the queue is empty.</summary>
        internal bool IsAbortRequested => _abortRequested;

        /// <summary>True while an operation is queued or running.</summary>
        public bool HasPostedTasks => Volatile.Read(ref _postedTasks) > 0;

        /// <summary>Queues an operation; it runs on a background thread after the ones queued before.</summary>
        public void Post(Func<bool> action)
        {
            TaskItem item = new FuncTaskItem(action);
            PostChain(item, item);
        }

        /// <summary>
        /// Queues the chain head..tail (linked by Next; a null tail runs to the end of the links).
        /// The chain stops at the first item that fails.
        /// </summary>
        protected Task PostChain(TaskItem head, TaskItem tail)
        {
            return PostChain(null, head, tail);
        }

        /// <summary>Queues a chain that runs only after dependency (e.g. another queue's task) has completed.</summary>
        protected Task PostChain(Task dependency, TaskItem head, TaskItem tail)
        {
            lock (_taskLock)
            {
                _postedTasks++;
                int epoch = _abortEpoch;
                Task previous = dependency == null ? _taskTail : Task.WhenAll(_taskTail, dependency.ContinueWith(t => { }));
                _taskTail = previous.ContinueWith(t => RunChain(epoch, head, tail), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
                return _taskTail;
            }
        }

        private void RunChain(int epoch, TaskItem head, TaskItem tail)
        {
            try
            {
                for (TaskItem item = head; item != null && epoch == Volatile.Read(ref _abortEpoch) && !IsDisposed; item = item.Next)
                {
                    bool ok;
                    try
                    {
                        ok = item.Execute(this);
                    }
                    catch (Exception ex)
                    {
                        SetOperationErrorMessage(ex.Message, ex);
                        break;
                    }
                    if (!ok || item == tail)
                        break;
                }
                if (_operationStatus != null && _operationStatus.IsProgress)
                    SetOperationStatus(null);
            }
            finally
            {
                lock (_taskLock)
                {
                    if (--_postedTasks == 0)
                        _abortRequested = false;
                }
            }
        }

        /// <summary>
        /// Drops the queued operations and asks the running one to stop. Unless noWait, waits
        /// (pumping messages) until the queue is empty.
        /// </summary>
        /// <returns>True when the queue is empty.</returns>
        public bool AbortPostedTasks(bool noWait)
        {
            lock (_taskLock)
            {
                if (_postedTasks == 0)
                    return true;
                _abortEpoch++;
                _abortRequested = true;
            }
            if (noWait)
                return !HasPostedTasks;
            int until = Environment.TickCount + 10000;
            while (HasPostedTasks && Environment.TickCount - until < 0)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return !HasPostedTasks;
        }
        #endregion
    }
}
