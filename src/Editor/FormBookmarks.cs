/*
 * A dialog that lists bookmarks in a details ListView and lets the user rename, delete, sort and
 * pick one. Initialize fills the rows and resets HasChanges, SelectedBookmark and
 * RemovedBookmarks. The event handlers then update those three properties for the caller to read
 * once the dialog closes, with OK from Go or Cancel from Close. Each row's Tag holds its Bookmark,
 * and the rename, delete, go and position-sort code read it back from there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
	internal class FormBookmarks :
		Form
	{
			private IContainer components;
			private ListView _listView;
			private ColumnHeader _colHeaderFilePath;
			private ColumnHeader _colHeaderFilePosition;
			private ColumnHeader _colHeaderShortcut;
			private ColumnHeader _colHeaderDescription;
			private Button _buttonDelete;
			private Button _buttonGo;
			private ColumnHeader _colHeaderFileName;
		
		public FormBookmarks()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

			this.Icon = AppContext.GetApplicationIcon();
		}

		
		public bool HasChanges
		{
			get; private set;
		}

		public Bookmark SelectedBookmark
		{
			get; private set;
		}

		public List<Bookmark> RemovedBookmarks
		{
			get;private set;
		}

		/// <summary>
		/// Call this before showing the dialog; bookmarks must not be null because Count is read.
		/// Sub-items are added in the same order as the designer's columns (Description, Shortcut,
		/// Location, File, Position), and the comparers index SubItems by column index, so the two
		/// orders must stay in step.
		/// </summary>
		public void Initialize(List<Bookmark> bookmarks)
		{
			_listView.BeginUpdate();

			try
			{
				this.HasChanges = false;
				this.SelectedBookmark = null;
				this.RemovedBookmarks = null;

				_listView.Items.Clear();
				if (bookmarks.Count > 0)
				{
					foreach (var bookmark in bookmarks)
					{					
						var item = _listView.Items.Add(bookmark.Name);
						item.Tag = bookmark;

						// shortcut
						item.SubItems.Add(bookmark.Shortcut.ToString())
							;

						// directory
						item.SubItems.Add(Path.GetDirectoryName(bookmark.FilePath));

						// filename
						item.SubItems.Add(Path.GetFileName(bookmark.FilePath));

						// position
						item.SubItems.Add(bookmark.Position.ToString());
					}

					_listView.FocusedItem = _listView.Items[0];
					_listView.SelectedIndices.Add(0);
				}

				// A width of -1 sizes each path column to its widest item text.
				_colHeaderFilePath.Width = -1;
				_colHeaderFileName.Width = -1;
			}
			finally
			{
				_listView.EndUpdate();
			}

			// compute minimum width
			int columnWidth = 0;
			// Widths are summed after EndUpdate so the auto-sized widths are the ones counted. The
			// form is only ever widened: if the columns sum to 610 and the client width is 563,
			// the width becomes 610.
			for (int index = _listView.Columns.Count; --index >= 0;)
			{
				columnWidth += _listView.Columns[index].Width;
			}

			var clientSize = this.ClientSize;
			if (clientSize.Width < columnWidth)
			{
				clientSize.Width = columnWidth;
				this.ClientSize = clientSize;
			}
		}

		/// <summary>
		/// Sorts rows by the text of one column. Equals compares only the column index, so the
		/// click handler can tell when the same column is clicked again.
		/// </summary>
		private class ListViewItemComparer:
			IComparer
		{
			private readonly int _column;

			public ListViewItemComparer(int column)
			{
				_column = column;
			}

			// IComparer
			public int Compare(object x, object y)
			{
				return String.Compare(((ListViewItem)x).SubItems[_column].Text, ((ListViewItem)y).SubItems[_column].Text);
			}

			public override bool Equals(object obj)
			{
				if (this == obj)
					return true;

				var comp = obj as ListViewItemComparer;
				return comp != null && (_column == comp._column);
			}

			public override int GetHashCode()
			{
				return _column;
			}
		}

		/// <summary>
		/// Sorts on the Bookmark's Position rather than the cell text, so the order is numeric and
		/// not textual (9 before 10). Any two instances count as equal.
		/// </summary>
		private class ListViewItemPositionComparer:
			IComparer
		{
			public ListViewItemPositionComparer()
			{
			}

			// IComparer
			public int Compare(object x, object y)
			{
				var bookmarkA = (Bookmark)((ListViewItem)x).Tag;
				var bookmarkB = (Bookmark)((ListViewItem)y).Tag;

				return bookmarkA.Position.CompareTo(bookmarkB.Position);
			}

			public override bool Equals(object obj)
			{
				return obj is ListViewItemPositionComparer;
			}

			public override int GetHashCode()
			{
				return typeof(ListViewItemPositionComparer).GetHashCode();
			}
		}

		/// <summary>
		/// Reverses another comparer by swapping its arguments. It keeps the default reference
		/// Equals.
		/// </summary>
		private class ListViewItemInverseComparer :
			IComparer
		{
			private IComparer _comparer;

			public ListViewItemInverseComparer(IComparer comparer)
			{
				_comparer = comparer;
			}

			// IComparer
			public int Compare(object x, object y)
			{
				return _comparer.Compare(y, x);
			}
		}


		private void OnEvent_ListViewColumnClicked(object sender, ColumnClickEventArgs e)
		{
			// sort by the clicked column
			IComparer comparer;
			if (e.Column != _colHeaderFilePosition.Index)
			{
				comparer = new ListViewItemComparer(e.Column);
			}
			else
			{
				comparer = new ListViewItemPositionComparer();
			}

			// First click on a column sorts ascending, and a second click matches the current
			// sorter and sorts descending. On a third click the inverse comparer does not equal
			// the new one, so the order returns to ascending.
			_listView.ListViewItemSorter = comparer.Equals(_listView.ListViewItemSorter) ? new ListViewItemInverseComparer(comparer) : comparer;
		}

		private void OnEvent_ListViewKeyDown(object sender, KeyEventArgs e)
		{
			// Return starts a rename, Space acts like Go and Delete removes the selected rows.
			// Handled keeps the ListView from also processing the key.
			if (e.KeyData == Keys.Return)
			{
				e.Handled = true;

				if (_listView.SelectedItems.Count > 0)
				{
					_listView.SelectedItems[0].BeginEdit();
				}
			}
			else if (e.KeyData == Keys.Space)
			{
				e.Handled = true;

				OnEvent_GoToBookmark(sender, EventArgs.Empty);
			}
			else if (e.KeyData == Keys.Delete)
			{
				e.Handled = true;

				OnEvent_DeleteBookmarks(sender, EventArgs.Empty);
			}
		}

		private void OnEvent_AfterBookmarkLabelEdit(object sender, LabelEditEventArgs e)
		{
			var bookmark = _listView.Items[e.Item].Tag as Bookmark;
			// Label is null when the edit is cancelled. The name is written straight into the
			// shared Bookmark object.
			if (bookmark != null && e.Label != null)
			{
				bookmark.Name = e.Label;

				this.HasChanges = true;
			}
		}

		private void OnEvent_DeleteBookmarks(object sender, EventArgs e)
		{
			int selectionCount = _listView.SelectedIndices.Count;
			if (selectionCount > 0)
			{
				_listView.BeginUpdate();

				try
				{

					if (RemovedBookmarks == null)
					{
						this.RemovedBookmarks = new List<Bookmark>();
					}

					// Goes from the highest selected index down, so each removal leaves the lower
					// indices still to be visited unchanged. RemovedBookmarks gathers rows across
					// deletes until the next Initialize.
					for (int index = selectionCount; --index >= 0;)
					{
						int itemIndex = _listView.SelectedIndices[index];
						var item = _listView.Items[itemIndex];

						_listView.Items.RemoveAt(itemIndex);

						this.RemovedBookmarks.Add(item.Tag as Bookmark);
					}

					this.HasChanges = true;
				}
				finally
				{
					_listView.EndUpdate();
				}

			}
		}

		private void OnEvent_GoToBookmark(object sender, EventArgs e)
		{
			// Go needs exactly one selected row. Setting DialogResult closes the modal dialog.
			if (_listView.SelectedIndices.Count != 1)
				return;

			int index = _listView.SelectedIndices[0];

			SelectedBookmark = _listView.Items[index].Tag as Bookmark;
			if (SelectedBookmark != null)
			{
				DialogResult = DialogResult.OK;
			}
		}


		// IDisposable
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
                this._buttonGo = new System.Windows.Forms.Button();
                this._buttonDelete = new System.Windows.Forms.Button();
                this._listView = new System.Windows.Forms.ListView();
                this._colHeaderDescription = new System.Windows.Forms.ColumnHeader();
                this._colHeaderShortcut = new System.Windows.Forms.ColumnHeader();
                this._colHeaderFilePath = new System.Windows.Forms.ColumnHeader();
                this._colHeaderFileName = new System.Windows.Forms.ColumnHeader();
                this._colHeaderFilePosition = new System.Windows.Forms.ColumnHeader();
                System.Windows.Forms.Panel _panelButtons = new System.Windows.Forms.Panel();
                System.Windows.Forms.Button _buttonClose = new System.Windows.Forms.Button();
                _panelButtons.SuspendLayout();
                this.SuspendLayout();
                // 
                // _panelButtons
                // 
                _panelButtons.Controls.Add(this._buttonGo);
                _panelButtons.Controls.Add(_buttonClose);
                _panelButtons.Controls.Add(this._buttonDelete);
                _panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
                _panelButtons.Location = new System.Drawing.Point(0, 286);
                _panelButtons.Margin = new System.Windows.Forms.Padding(0);
                _panelButtons.Name = "_panelButtons";
                _panelButtons.Size = new System.Drawing.Size(563, 39);
                _panelButtons.TabIndex = 1;
                // 
                // _buttonGo
                // 
                this._buttonGo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                this._buttonGo.Location = new System.Drawing.Point(383, 9);
                this._buttonGo.Margin = new System.Windows.Forms.Padding(7);
                this._buttonGo.Name = "_buttonGo";
                this._buttonGo.Size = new System.Drawing.Size(75, 23);
                this._buttonGo.TabIndex = 1;
                this._buttonGo.Text = "&Go";
                this._buttonGo.UseVisualStyleBackColor = true;
                this._buttonGo.Click += new System.EventHandler(this.OnEvent_GoToBookmark);
                // 
                // _buttonClose
                // 
                _buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                _buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                _buttonClose.Location = new System.Drawing.Point(472, 9);
                _buttonClose.Margin = new System.Windows.Forms.Padding(7);
                _buttonClose.Name = "_buttonClose";
                _buttonClose.Size = new System.Drawing.Size(75, 23);
                _buttonClose.TabIndex = 0;
                _buttonClose.Text = "&Close";
                _buttonClose.UseVisualStyleBackColor = true;
                // 
                // _buttonDelete
                // 
                this._buttonDelete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                this._buttonDelete.Location = new System.Drawing.Point(294, 9);
                this._buttonDelete.Margin = new System.Windows.Forms.Padding(7);
                this._buttonDelete.Name = "_buttonDelete";
                this._buttonDelete.Size = new System.Drawing.Size(75, 23);
                this._buttonDelete.TabIndex = 2;
                this._buttonDelete.Text = "&Delete";
                this._buttonDelete.UseVisualStyleBackColor = true;
                this._buttonDelete.Click += new System.EventHandler(this.OnEvent_DeleteBookmarks);
                // 
                // _listView
                // 
                this._listView.BorderStyle = System.Windows.Forms.BorderStyle.None;
                this._listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._colHeaderDescription,
            this._colHeaderShortcut,
            this._colHeaderFilePath,
            this._colHeaderFileName,
            this._colHeaderFilePosition});
                this._listView.Dock = System.Windows.Forms.DockStyle.Fill;
                this._listView.FullRowSelect = true;
                this._listView.GridLines = true;
                this._listView.HideSelection = false;
                this._listView.LabelEdit = true;
                this._listView.Location = new System.Drawing.Point(0, 0);
                this._listView.Margin = new System.Windows.Forms.Padding(0);
                this._listView.Name = "_listView";
                this._listView.ShowGroups = false;
                this._listView.Size = new System.Drawing.Size(563, 286);
                this._listView.TabIndex = 0;
                this._listView.UseCompatibleStateImageBehavior = false;
                this._listView.View = System.Windows.Forms.View.Details;
                this._listView.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.OnEvent_AfterBookmarkLabelEdit);
                this._listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.OnEvent_ListViewColumnClicked);
                this._listView.DoubleClick += new System.EventHandler(this.OnEvent_GoToBookmark);
                this._listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnEvent_ListViewKeyDown);
                // 
                // _colHeaderDescription
                // 
                this._colHeaderDescription.Text = "Description";
                this._colHeaderDescription.Width = 140;
                // 
                // _colHeaderShortcut
                // 
                this._colHeaderShortcut.Text = "Shortcut";
                this._colHeaderShortcut.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
                // 
                // _colHeaderFilePath
                // 
                this._colHeaderFilePath.Text = "Location";
                this._colHeaderFilePath.Width = 140;
                // 
                // _colHeaderFileName
                // 
                this._colHeaderFileName.Text = "File";
                this._colHeaderFileName.Width = 120;
                // 
                // _colHeaderFilePosition
                // 
                this._colHeaderFilePosition.Text = "Position";
                this._colHeaderFilePosition.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
                this._colHeaderFilePosition.Width = 80;
                // 
                // FormBookmarks
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.CancelButton = _buttonClose;
                this.ClientSize = new System.Drawing.Size(563, 325);
                this.Controls.Add(this._listView);
                this.Controls.Add(_panelButtons);
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Name = "FormBookmarks";
                this.ShowIcon = false;
                this.ShowInTaskbar = false;
                this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                this.Text = "Bookmarks";
                _panelButtons.ResumeLayout(false);
                this.ResumeLayout(false);

		}
		#endregion
	}
}
