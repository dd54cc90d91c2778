using System;
using System.Drawing;
using System.Windows.Forms;

namespace RALRAREX.WinForms
{
    /// <summary>
    /// A button with a drop-down menu of actions behind an arrow at its right end. The button face
    /// shows the "follow" item of the menu, which the Click handlers run; by default it is the
    /// checked menu item.
    /// </summary>
    public class SplitButton : Button
    {
        private const int ARROW_WIDTH = 16;

        private ContextMenuStrip _dropDownMenu;
        private ToolStripMenuItem _followItem;
        private ToolStripMenuItem _previewItem;
        private ToolStripMenuItem _deferredItem;
        private bool _followCheckedItem = true;
        private bool _followClickedItem;
        private bool _skipClick;
        private readonly Timer _deferTimer = new Timer();

        public SplitButton()
        {
            Padding = new Padding(0, 0, ARROW_WIDTH, 0);
            _deferTimer.Tick += OnDeferTimerTick;
        }

        /// <summary>
        /// The menu of the arrow part (it is the button's context menu too).
        /// </summary>
        public ContextMenuStrip DropDownMenu
        {
            get { return _dropDownMenu; }
            set
            {
                if (_dropDownMenu != null)
                {
                    _dropDownMenu.ItemAdded -= OnMenuItemAdded;
                    foreach (ToolStripItem item in _dropDownMenu.Items)
                    {
                        item.Click -= OnMenuItemClick;
                        if (item is ToolStripMenuItem menuItem) menuItem.CheckedChanged -= OnMenuItemCheckedChanged;
                    }
                }
                _dropDownMenu = value;
                ContextMenuStrip = value;
                if (value != null)
                {
                    value.ItemAdded += OnMenuItemAdded;
                    foreach (ToolStripItem item in value.Items)
                    {
                        OnMenuItemAdded(value, new ToolStripItemEventArgs(item));
                    }
                }
                UpdateFace();
            }
        }

        /// <summary>
        /// The current action: a deferred preview item if one is shown, else the item set, else
        /// the checked menu item.
        /// </summary>
        public ToolStripMenuItem FollowDropDownItem
        {
            get { return _previewItem ?? _followItem ?? CheckedItem; }
            set
            {
                _followItem = value;
                UpdateFace();
            }
        }

        /// <summary>
        /// A clicked menu item becomes the follow item and the only checked one.
        /// </summary>
        public bool FollowDropDownClickedItem
        {
            get { return _followClickedItem; }
            set
            {
                _followClickedItem = value;
                DropDownMenu = _dropDownMenu;
            }
        }

        /// <summary>
        /// Show the follow item rather than a deferred preview; setting it drops the preview.
        /// </summary>
        public bool FollowDropDownCheckedItem
        {
            get { return _followCheckedItem; }
            set
            {
                _followCheckedItem = value;
                if (value)
                {
                    _deferTimer.Stop();
                    _previewItem = null;
                    UpdateFace();
                }
            }
        }

        /// <summary>
        /// Postpone a pending switch of the shown item.
        /// </summary>
        public void DeferFollowDropDownItem(int delay)
        {
            if (_deferTimer.Enabled)
            {
                _deferTimer.Stop();
                _deferTimer.Interval = Math.Max(1, delay);
                _deferTimer.Start();
            }
        }

        /// <summary>
        /// Show another item as the current action after a delay (unless deferred again).
        /// </summary>
        public void DeferFollowDropDownItem(ToolStripMenuItem item, int delay)
        {
            _deferredItem = item;
            _deferTimer.Stop();
            _deferTimer.Interval = Math.Max(1, delay);
            _deferTimer.Start();
        }

        private ToolStripMenuItem CheckedItem
        {
            get
            {
                if (_dropDownMenu != null)
                {
                    foreach (ToolStripItem item in _dropDownMenu.Items)
                    {
                        if (item is ToolStripMenuItem menuItem && menuItem.Checked)
                        {
                            return menuItem;
                        }
                    }
                }
                return null;
            }
        }

        private void ApplyDeferredItem()
        {
            _deferTimer.Stop();
            _previewItem = _deferredItem;
            _deferredItem = null;
            UpdateFace();
        }

        private void OnDeferTimerTick(object sender, EventArgs e)
        {
            ApplyDeferredItem();
        }

        private void OnMenuItemAdded(object sender, ToolStripItemEventArgs e)
        {
            e.Item.Click += OnMenuItemClick;
            if (e.Item is ToolStripMenuItem menuItem)
            {
                // a click checks the item before its own Click handlers run (on .NET and Mono alike),
                // so they already see it as the follow item
                menuItem.CheckOnClick = FollowDropDownClickedItem;
                menuItem.CheckedChanged += OnMenuItemCheckedChanged;
            }
        }

        private void OnMenuItemCheckedChanged(object sender, EventArgs e)
        {
            if (((ToolStripMenuItem)sender).Checked) OnMenuItemClick(sender, e);
        }

        private void OnMenuItemClick(object sender, EventArgs e)
        {
            if (FollowDropDownClickedItem && sender is ToolStripMenuItem clicked)
            {
                foreach (ToolStripItem item in _dropDownMenu.Items)
                {
                    if (item is ToolStripMenuItem menuItem)
                    {
                        menuItem.Checked = menuItem == clicked;
                    }
                }
                _previewItem = null;
                _followItem = clicked;
                UpdateFace();
            }
        }

        /// <summary>
        /// The face shows the text and image of the current action.
        /// </summary>
        private void UpdateFace()
        {
            ToolStripMenuItem item = FollowDropDownItem;
            if (item != null)
            {
                Text = item.Text;
                Image = item.Image;
            }
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            UpdateFace();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _skipClick = false;
            if (e.Button == MouseButtons.Left && _dropDownMenu != null && e.X >= Width - ARROW_WIDTH)
            {
                _skipClick = true;
                _dropDownMenu.Show(this, new Point(0, Height));
                return;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _skipClick = false;
        }

        protected override void OnClick(EventArgs e)
        {
            if (_skipClick)
            {
                _skipClick = false;
                return;
            }
            // a key press may come before its deferred preview is shown: it runs the previewed item
            if (_deferTimer.Enabled)
            {
                ApplyDeferredItem();
            }
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x = Width - ARROW_WIDTH;
            using (Pen pen = new Pen(SystemColors.ControlDark))
            {
                e.Graphics.DrawLine(pen, x, 4, x, Height - 5);
            }
            int cx = x + ARROW_WIDTH / 2, cy = Height / 2;
            Brush brush = Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText;
            e.Graphics.FillPolygon(brush, new[] { new Point(cx - 4, cy - 2), new Point(cx + 5, cy - 2), new Point(cx, cy + 3) });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _deferTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
