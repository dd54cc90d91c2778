using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RALRAREX.WinForms
{
    /// <summary>
    /// A pop-up "type to filter" list: the items whose text matches the typed pattern are listed,
    /// the highlighted item is previewed (SelectItem), Enter or a double click commits it, Escape
    /// cancels and Delete removes an item. Subclasses supply the items.
    /// </summary>
    public abstract class LookupWindow
    {
        private Form _form;
        private Form _owner;
        private Label _prompt;
        private TextBox _input;
        private ListBox _list;
        private ToolTip _toolTip;
        private readonly List<int> _matches = new List<int>();
        private bool _closing;

        public Size MaxSize { get; set; } = new Size(400, 300);

        /// <summary>Least width of the list, in characters.</summary>
        public int ListViewMinLength { get; set; }

        /// <summary>Least height of the list, in lines.</summary>
        public int ListViewMinLines { get; set; }

        /// <summary>Handle of the pop-up window, IntPtr.Zero while it is not shown.</summary>
        public IntPtr Handle { get { return _form != null ? _form.Handle : IntPtr.Zero; } }

        public bool IsHandleCreated { get { return _form != null; } }

        #region Template members

        /// <summary>Which edges of the window are placed at ScreenAnchorPoint; None centres it there.</summary>
        protected abstract AnchorStyles Anchor { get; }
        protected abstract Point ScreenAnchorPoint { get; }
        protected abstract string GetItemText(int index);
        protected abstract string GetItemToolTip(int index);
        protected abstract Icon GetIcon();
        /// <summary>Matched parts of the text as pairs of start and length, or null.</summary>
        protected abstract int[] GetPatternMatchingStrips(string text, string pattern);
        protected abstract void HideToolTip();
        /// <summary>Next item after nextIndex (-1 to start) that matches the pattern, or -1.</summary>
        protected abstract int SearchNextMatch(int nextIndex, string pattern);

        /// <summary>Commit a listed item; true closes the window.</summary>
        protected virtual bool CommitSelection(int index)
        {
            return true;
        }

        /// <summary>Commit a typed text that no item matches; true closes the window.</summary>
        protected virtual bool Commit(string name)
        {
            return false;
        }

        /// <summary>Remove an item; true when it is gone.</summary>
        protected virtual bool RemoveItem(int index)
        {
            return false;
        }

        /// <summary>Whether the first match is highlighted without the user picking it.</summary>
        protected virtual bool AutoSelectItem(int index)
        {
            return true;
        }

        /// <summary>Preview of the highlighted item.</summary>
        protected virtual void SelectItem(int index)
        {
        }

        /// <summary>Undo the preview of the highlighted item (index -1 for none).</summary>
        protected virtual void CancelSelection(int index)
        {
        }

        #endregion

        #region Pattern matching

        /// <summary>
        /// Match the pattern's characters, in order and ignoring case, to the earliest possible
        /// characters of the text. Returns the matched parts as pairs of start and length, or
        /// null when the text does not hold the pattern.
        /// </summary>
        public static int[] MatchToPatternForwards(string text, string pattern)
        {
            if (text == null || pattern == null)
            {
                return null;
            }
            List<int> strips = new List<int>();
            int t = 0;
            foreach (char c in pattern)
            {
                while (t < text.Length && char.ToUpperInvariant(text[t]) != char.ToUpperInvariant(c))
                {
                    t++;
                }
                if (t == text.Length)
                {
                    return null;
                }
                AddToStrips(strips, t++);
            }
            return strips.ToArray();
        }

        /// <summary>
        /// As MatchToPatternForwards, but the characters are matched to the latest possible
        /// characters of the text (so a file name is preferred to its directory).
        /// </summary>
        public static int[] MatchToPatternBackwards(string text, string pattern)
        {
            if (text == null || pattern == null)
            {
                return null;
            }
            int[] positions = new int[pattern.Length];
            int t = text.Length - 1;
            for (int p = pattern.Length - 1; p >= 0; p--)
            {
                while (t >= 0 && char.ToUpperInvariant(text[t]) != char.ToUpperInvariant(pattern[p]))
                {
                    t--;
                }
                if (t < 0)
                {
                    return null;
                }
                positions[p] = t--;
            }
            List<int> strips = new List<int>();
            foreach (int position in positions)
            {
                AddToStrips(strips, position);
            }
            return strips.ToArray();
        }

        public static bool IsPatternMatch(string text, string pattern)
        {
            return MatchToPatternForwards(text, pattern) != null;
        }

        private static void AddToStrips(List<int> strips, int position)
        {
            int n = strips.Count;
            if (n > 0 && strips[n - 2] + strips[n - 1] == position)
            {
                strips[n - 1]++;
            }
            else
            {
                strips.Add(position);
                strips.Add(1);
            }
        }

        #endregion

        #region Window

        /// <summary>
        /// Show the window owned by the parent window, with a title and a prompt for the input.
        /// </summary>
        public void CreateHandle(IntPtr parent, string title, string prompt)
        {
            if (_form != null)
            {
                DestroyHandle();
            }
            _form = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                KeyPreview = true,
                TopMost = true,
                Text = title,
                Icon = GetIcon(),
                ShowIcon = GetIcon() != null,
            };
            _prompt = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 18, Text = prompt, TextAlign = ContentAlignment.MiddleLeft };
            _input = new TextBox { Dock = DockStyle.Top };
            _list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, TabStop = false };
            _toolTip = new ToolTip();
            _form.Controls.Add(_list);
            _form.Controls.Add(_input);
            _form.Controls.Add(_prompt);

            _input.TextChanged += (s, e) => Refill();
            _list.DrawItem += OnDrawItem;
            _list.SelectedIndexChanged += OnSelectedIndexChanged;
            _list.DoubleClick += (s, e) => CommitCurrent();
            _form.KeyDown += OnKeyDown;
            _form.Deactivate += (s, e) => Cancel(false);
            _form.FormClosed += (s, e) => { if (!_closing) Cancel(false); };

            Refill();
            Place();
            _owner = Control.FromHandle(parent) as Form;
            if (_owner != null)
            {
                _form.Show(_owner);
            }
            else
            {
                _form.Show();
            }
            _form.Activate();
            _input.Focus();
        }

        /// <summary>
        /// Close the window.
        /// </summary>
        public virtual void DestroyHandle()
        {
            Form form = _form;
            if (form == null)
            {
                return;
            }
            _form = null;
            _closing = true;
            try
            {
                HideToolTip();
                _toolTip.Dispose();
                form.Close();
                form.Dispose();
            }
            finally
            {
                _closing = false;
            }
        }

        private int CurrentItem
        {
            get { return _list.SelectedIndex >= 0 ? _matches[_list.SelectedIndex] : -1; }
        }

        private void Refill()
        {
            string pattern = _input.Text;
            _matches.Clear();
            for (int index = SearchNextMatch(-1, pattern); index >= 0; index = SearchNextMatch(index, pattern))
            {
                _matches.Add(index);
            }
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (int index in _matches)
            {
                _list.Items.Add(GetItemText(index) ?? string.Empty);
            }
            _list.EndUpdate();
            if (_matches.Count > 0 && AutoSelectItem(_matches[0]))
            {
                _list.SelectedIndex = 0;
            }
        }

        private void Place()
        {
            Size cell = TextRenderer.MeasureText("M", _list.Font);
            int width = Math.Max(ListViewMinLength, 8) * cell.Width;
            foreach (object item in _list.Items)
            {
                width = Math.Max(width, TextRenderer.MeasureText((string)item, _list.Font).Width + 24);
            }
            int lines = Math.Max(ListViewMinLines, Math.Min(_list.Items.Count, 30));
            _list.ItemHeight = cell.Height + 2;
            _form.ClientSize = new Size(width, _prompt.Height + _input.Height + lines * _list.ItemHeight + 4);
            Size size = _form.Size;
            if (MaxSize.Width > 0)
            {
                size.Width = Math.Min(size.Width, MaxSize.Width);
            }
            if (MaxSize.Height > 0)
            {
                size.Height = Math.Min(size.Height, MaxSize.Height);
            }
            _form.Size = size;

            Point anchor = ScreenAnchorPoint;
            AnchorStyles styles = Anchor;
            int x = anchor.X - size.Width / 2, y = anchor.Y - size.Height / 2;
            if ((styles & AnchorStyles.Left) != 0) x = anchor.X;
            else if ((styles & AnchorStyles.Right) != 0) x = anchor.X - size.Width;
            if ((styles & AnchorStyles.Top) != 0) y = anchor.Y;
            else if ((styles & AnchorStyles.Bottom) != 0) y = anchor.Y - size.Height;
            _form.Location = new Point(x, y);
        }

        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0 || e.Index >= _list.Items.Count)
            {
                return;
            }
            string text = (string)_list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Brush fore = selected ? SystemBrushes.HighlightText : SystemBrushes.WindowText;
            int[] strips = GetPatternMatchingStrips(text, _input.Text) ?? new int[0];
            float x = e.Bounds.Left + 2;
            int pos = 0, strip = 0;
            using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
            using (Font bold = new Font(e.Font, FontStyle.Bold | FontStyle.Underline))
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                float y = e.Bounds.Top + (e.Bounds.Height - e.Font.GetHeight(e.Graphics)) / 2;
                while (pos < text.Length && x < e.Bounds.Right)
                {
                    // the matched parts are drawn bold
                    bool match = strip < strips.Length && strips[strip] == pos;
                    int end = match ? pos + strips[strip + 1] : (strip < strips.Length ? strips[strip] : text.Length);
                    string part = text.Substring(pos, end - pos);
                    Font font = match ? bold : e.Font;
                    e.Graphics.DrawString(part, font, fore, x, y, format);
                    x += e.Graphics.MeasureString(part, font, PointF.Empty, format).Width;
                    if (match)
                    {
                        strip += 2;
                    }
                    pos = end;
                }
            }
        }

        private void OnSelectedIndexChanged(object sender, EventArgs e)
        {
            int index = CurrentItem;
            if (index >= 0)
            {
                _toolTip.SetToolTip(_list, GetItemToolTip(index));
                SelectItem(index);
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyData)
            {
                case Keys.Up:
                case Keys.Down:
                    int count = _list.Items.Count;
                    if (count > 0)
                    {
                        int step = e.KeyData == Keys.Up ? count - 1 : 1;
                        _list.SelectedIndex = _list.SelectedIndex < 0 ? 0 : (_list.SelectedIndex + step) % count;
                    }
                    break;
                case Keys.Enter:
                case Keys.Control | Keys.Enter:
                    CommitCurrent();
                    break;
                case Keys.Escape:
                    Cancel(true);
                    break;
                case Keys.Delete:
                    // Delete edits the input, unless the caret is at its end.
                    if (_input.SelectionStart < _input.TextLength || _input.SelectionLength > 0 || CurrentItem < 0)
                    {
                        return;
                    }
                    if (RemoveItem(CurrentItem))
                    {
                        Refill();
                    }
                    break;
                default:
                    return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void CommitCurrent()
        {
            int index = CurrentItem;
            // activating another window while committing must not cancel
            _closing = true;
            bool close;
            try
            {
                close = index >= 0 ? CommitSelection(index) : Commit(_input.Text);
            }
            finally
            {
                _closing = false;
            }
            if (close)
            {
                // the owner takes the focus back, unless committing moved it to another window
                Close(_form.ContainsFocus);
            }
        }

        /// <summary>Close the window; the focus goes back to the owner once the popup is gone.</summary>
        private void Close(bool focusOwner)
        {
            DestroyHandle();
            if (focusOwner)
            {
                _owner?.Activate();
                // Mono moves the focus to the owner's control only through Focus
                _owner?.ActiveControl?.Focus();
            }
        }

        private void Cancel(bool activateOwner)
        {
            if (_form == null || _closing)
            {
                return;
            }
            if (CurrentItem >= 0)
            {
                CancelSelection(CurrentItem);
            }
            Close(activateOwner);
        }

        #endregion
    }
}
