/*
 * Shows a pop-up list of every open file view, grouped by the editor window that holds it, and
 * runs commands on the selected rows. Initialize places the dialog and fills the list from
 * FormEditor.EnumOpenViews. Each row keeps its TextFileView in Tag, and every command reads the
 * views from there. The dialog closes itself when it loses focus. Handlers set
 * _disableCloseOnLostFocus while FormEditor calls or prompts may take focus away, and then call
 * Activate to return focus to the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
	internal class FormWindowsControl : Form
	{
		/// <summary>
		/// Support for inverse sorting
		/// </summary>
		private class ListViewItemInverseComparer : ListViewItemComparer, IComparer
		{
			public ListViewItemInverseComparer(int column) : base(column)
			{ }
			public new int Compare(object x, object y)
			{
				return base.Compare(y, x);
			}
		}

		private class ListViewItemComparer : IComparer
		{
			public readonly int Column;
			public ListViewItemComparer(int column)
			{
				this.Column = column;
			}
			public int Compare(object x, object y)
			{
				// Ordinal culture-aware text comparison of one sub-item, so the Position column
				// sorts as text: "10" comes before "9".
				return string.Compare(((ListViewItem)x).SubItems[this.Column].Text, ((ListViewItem)y).SubItems[this.Column].Text);
			}
		}

		/// <summary>
		/// While true, losing focus does not close the dialog; handlers set it around calls that
		/// activate other windows and reset it in finally.
		/// </summary>
		private bool _disableCloseOnLostFocus;

		public FormWindowsControl()
		{
			this.InitializeComponent();

			Icon = AppContext.GetApplicationIcon();
		}
		public void Initialize(Form cform)
		{
			if (cform != null)
			{
				// Half the size difference centres the dialog on cform, clamped at zero; e.g. an
				// 800x600 owner and a 530x280 dialog give an offset of (135,160) in cform's client
				// coordinates.
				var ofs = new Point(cform.Size - Size);
				ofs.X = Math.Max(0, ofs.X / 2);
				ofs.Y = Math.Max(0, ofs.Y / 2);

				Location = cform.PointToScreen(ofs);
			}

			this.RebuildItems();
			
			// Width -2 sizes a column to its header and -1 to its longest item, measured after
			// RebuildItems has filled the rows.
			this._colHeaderFileName.Width = -2;
			this._colHeaderFilePosition.Width = -2;
			this._colHeaderFilePath.Width = -1;
		}


		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);

			if (!this._disableCloseOnLostFocus)
				this.Close();
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				// Set before closing so a deactivation raised while closing does not call Close a
				// second time.
				this._disableCloseOnLostFocus = true;
				Close();
				return true;
			}

			return base.ProcessDialogKey(keyData);
		}

		protected override void WndProc(ref Message m)
		{
			const int WM_ACTIVATEAPP = 0x1C;

			// WM_ACTIVATEAPP with a zero wParam means another application is being activated; this
			// closes the dialog even while _disableCloseOnLostFocus is set.
			if (m.Msg == WM_ACTIVATEAPP && m.WParam == IntPtr.Zero)
			{
				Close();
				return;
			}
			base.WndProc(ref m);
		}


		/// <summary>
		/// Column 0 holds the file name, sub-item 1 the directory and sub-item 2 the caret
		/// position. The designer's DisplayIndex shows Position before Path.
		/// </summary>
		private void RebuildItems()
		{
			this._listViews.BeginUpdate();
			try
			{
				this._listViews.Items.Clear();
				this._listViews.Groups.Clear();
				var groupMap = new Dictionary<Form, ListViewGroup>();

				var allViews = FormEditor.EnumOpenViews();
				while (allViews.MoveNext())
				{
					var view = allViews.Current;

					var path = view.TextFile.FilePath;
					var item = this._listViews.Items.Add(Path.GetFileName(path));
					item.SubItems.Add(Path.GetDirectoryName(path));
					// A negative caret position shows as "?"; otherwise the position has group
					// separators, e.g. 12345 shows as "12,345" in an English culture.
					item.SubItems.Add((view.CaretPosition.Position < 0) ? "?" : view.CaretPosition.Position.ToString("N0"));
					item.Tag = view;

					ListViewGroup grp;
					var form = view.FindForm();
					if (!groupMap.TryGetValue(form, out grp))
					{
						// Groups are numbered by first appearance: views in windows A, B, A give
						// "Window # 1", "Window # 2", with the third row in group 1.
						grp = new ListViewGroup(string.Format("Window # {0}", 1 + groupMap.Count));
						this._listViews.Groups.Add(grp);
						groupMap.Add(form, grp);
					}
					item.Group = grp;
				}
			}
			finally
			{
				this._listViews.EndUpdate();
			}
		}

		/// <summary>
		/// Keeps the rows and only reassigns groups from each view's current form. Rows are walked
		/// from last to first, so numbering starts from the bottom row's window.
		/// </summary>
		private void RebuildGroups()
		{
			this._listViews.BeginUpdate();
			try
			{
				this._listViews.Groups.Clear();
				var groupMap = new Dictionary<Form, ListViewGroup>();
				int ii = this._listViews.Items.Count;
				while (--ii >= 0)
				{
					var item = this._listViews.Items[ii];

					ListViewGroup grp;
					var form = (item.Tag as TextFileView).FindForm();
					if (!groupMap.TryGetValue(form, out grp))
					{
						grp = new ListViewGroup(string.Format("Window # {0}", 1 + groupMap.Count));
						this._listViews.Groups.Add(grp);
						groupMap.Add(form, grp);
					}
					item.Group = grp;
				}
			}
			finally
			{
				this._listViews.EndUpdate();
			}
		}

		private void OnEvent_ListViewColumnClicked(object sender, ColumnClickEventArgs e)
		{
			var cmp = this._listViews.ListViewItemSorter;

			// cycle asc/desc on consecutive clicks on the same header
			if (cmp == null || cmp is ListViewItemInverseComparer || ((ListViewItemComparer)cmp).Column != e.Column)
				cmp = new ListViewItemComparer(e.Column);
			else
				cmp = new ListViewItemInverseComparer(e.Column);

			this._listViews.ListViewItemSorter = cmp;
		}

		private void OnEvent_ListViewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyData == Keys.Return)
			{
				// Enter is marked handled even when no row has focus.
				e.Handled = true;
				var item = this._listViews.FocusedItem;
				if (item != null)
				{
					FormEditor.ActivateView(item.Tag as TextFileView);
					return;
				}
			}
			else if (e.KeyData == Keys.Delete)
			{
				e.Handled = true;
				this.OnEvent_CloseViews(sender, e);
				return;
			}
			else if (e.KeyData == (Keys.Control | Keys.C))
			{
				e.Handled = true;
				this.OnEvent_CopyFilePath(sender, e);
				return;
			}
		}

		/// <summary>
		/// Only rows whose view UngroupView moved to a different form get a new group, numbered
		/// after the existing ones. Emptied groups stay until the groups are rebuilt.
		/// </summary>
		private void OnEvent_UngroupSelectedClick(object sender, EventArgs e)
		{
			int ii = this._listViews.SelectedIndices.Count;
			if (ii > 0)
			{
				this._listViews.BeginUpdate();
				this._disableCloseOnLostFocus = true;
				try
				{
					while (--ii >= 0)
					{
						var item = this._listViews.SelectedItems[ii];

						// If the view was moved to another form, put the item into a new group.
						var view = item.Tag as TextFileView;
						var oldForm = view.FindForm();
						var movedToForm = FormEditor.UngroupView(view);
						if (oldForm != movedToForm)
						{
							var newGrp = new ListViewGroup(string.Format("Window # {0}", 1 + this._listViews.Groups.Count));
							this._listViews.Groups.Add(newGrp);
							item.Group = newGrp;
						}
					}
					// Takes focus back from the window FormEditor may have activated while the
					// flag still blocks closing.
					this.Activate();
				}
				finally
				{
					this._disableCloseOnLostFocus = false;
					this._listViews.EndUpdate();
				} 
			}
		}

		private void OnEvent_GroupSelectedClick(object sender, EventArgs e)
		{
			int ii = this._listViews.SelectedIndices.Count;
			if (ii > 0)
			{
				this._disableCloseOnLostFocus = true;
				try
				{
					// Array slots follow selection order, so GroupViews receives the views as they
					// are selected.
					var targetViews = new TextFileView[ii];
					while (--ii >= 0)
					{
						var item = this._listViews.SelectedItems[ii];
						targetViews[ii] = item.Tag as TextFileView;
					}
					FormEditor.GroupViews(targetViews);

					// regenerate groups
					this.RebuildGroups();
					this.Activate();
				}
				finally
				{
					this._disableCloseOnLostFocus = false;
				}
			}
		}

		private void OnEvent_StoreWorkspace(object sender, EventArgs e)
		{
			int ii = this._listViews.SelectedIndices.Count;
			if (ii > 0)
			{
				this._disableCloseOnLostFocus = true;
				try
				{
					var wname = FormInputDialog.QueryUserInput(this, SystemIcons.Question, "Save workspace", "Please enter a name for the workspace:",
						null, HorizontalAlignment.Left, null, null, FormEditor.EnumStoredWorkspaces());
					// A null or empty name stores nothing.
					if (!string.IsNullOrEmpty(wname))
					{
						var targetViews = new TextFileView[ii];
						while (--ii >= 0)
						{
							var item = this._listViews.SelectedItems[ii];
							targetViews[ii] = item.Tag as TextFileView;
						}
						FormEditor.StoreWorkspace(wname, targetViews);
					}
				}
				finally
				{
					this._disableCloseOnLostFocus = false;
				}
			}
		}

		private void OnEvent_CloseViews(object sender, EventArgs e)
		{
			// Walks selected indices from last to first, so RemoveAt never shifts an index still
			// to be visited.
			int ii = this._listViews.SelectedIndices.Count;
			if (ii > 0)
			{
				this._disableCloseOnLostFocus = true;
				try
				{
					bool closedAll = false;
					while (--ii >= 0)
					{
						int idx = this._listViews.SelectedIndices[ii];
						var item = this._listViews.Items[idx];
						// Only rows whose view CloseView reports closed are removed; the other
						// rows remain selected in the list.
						if (FormEditor.CloseView(item.Tag as TextFileView, true))
						{
							// Records whether a removed row was the last in its group, which
							// leaves an empty group that RebuildGroups clears and renumbers.
							closedAll = closedAll || (item.Group.Items.Count == 1);
							this._listViews.Items.RemoveAt(idx);
						}
					}
					if (this._listViews.Items.Count == 0)
					{
						// An empty list closes the dialog; the finally block still resets the
						// flag.
						Close();
						return;
					}
					if (closedAll)
					{
						this.RebuildGroups();
					}
					this.Activate();
				}
				finally
				{
					this._disableCloseOnLostFocus = false;
				}
			}
		}

		private void OnEvent_CopyFilePath(object sender, EventArgs e)
		{
			int ii = this._listViews.SelectedIndices.Count;
			if (ii > 0)
			{
				this._disableCloseOnLostFocus = true;
				var fps = new StringCollection();
				try
				{
					while (--ii >= 0)
					{
						int idx = this._listViews.SelectedIndices[ii];
						var item = this._listViews.Items[idx];
						var tfile = (item.Tag as TextFileView).TextFile;
						// Temporary files have no path to offer, so they are skipped. If every
						// selected file is temporary, the clipboard is left unchanged.
						if (!tfile.IsTemporaryFile)
						{
							fps.Add(tfile.FilePath);
						}
					}

					if (fps.Count > 0)
						Clipboard.SetFileDropList(fps);
				}
				finally
				{
					this._disableCloseOnLostFocus = false;
				}
			}
		}


		private void OnEvent_ActivateView(object sender, EventArgs e)
		{
			// With several rows selected, only the first selected view is activated.
			if (this._listViews.SelectedItems.Count > 0)
			{
				var item = this._listViews.SelectedItems[0];
				FormEditor.ActivateView(item.Tag as TextFileView);
			}
		}

		private void OnEvent_Exit(object sender, EventArgs e)
		{
			this._disableCloseOnLostFocus = true;
			this.Close();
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

		private System.Windows.Forms.Button _buttonGroup;
		private System.Windows.Forms.Button _buttonStoreWorkspace;
		private System.Windows.Forms.ListView _listViews;
		private System.Windows.Forms.ColumnHeader _colHeaderFilePath;
		private System.Windows.Forms.ColumnHeader _colHeaderFilePosition;
		private System.Windows.Forms.ColumnHeader _colHeaderFileName;
		private System.Windows.Forms.Button _buttonClose;
		private System.Windows.Forms.Button _buttonUngroup;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button _buttonCopyPaths;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._buttonGroup = new System.Windows.Forms.Button();
			this._buttonStoreWorkspace = new System.Windows.Forms.Button();
			this._listViews = new System.Windows.Forms.ListView();
			this._colHeaderFileName = new System.Windows.Forms.ColumnHeader();
			this._colHeaderFilePath = new System.Windows.Forms.ColumnHeader();
			this._colHeaderFilePosition = new System.Windows.Forms.ColumnHeader();
			this._buttonClose = new System.Windows.Forms.Button();
			this._buttonUngroup = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this._buttonCopyPaths = new System.Windows.Forms.Button();
			System.Windows.Forms.Button _buttonExit = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _buttonExit
			// 
			_buttonExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			_buttonExit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_buttonExit.Location = new System.Drawing.Point(9, 211);
			_buttonExit.Margin = new System.Windows.Forms.Padding(7);
			_buttonExit.Name = "_buttonExit";
			_buttonExit.Size = new System.Drawing.Size(122, 23);
			_buttonExit.TabIndex = 5;
			_buttonExit.Text = "E&xit";
			_buttonExit.UseVisualStyleBackColor = true;
			_buttonExit.Click += new System.EventHandler(this.OnEvent_Exit);
			// 
			// _buttonGroup
			// 
			this._buttonGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonGroup.Location = new System.Drawing.Point(9, 67);
			this._buttonGroup.Margin = new System.Windows.Forms.Padding(7);
			this._buttonGroup.Name = "_buttonGroup";
			this._buttonGroup.Size = new System.Drawing.Size(122, 23);
			this._buttonGroup.TabIndex = 1;
			this._buttonGroup.Text = "&Group";
			this._buttonGroup.UseVisualStyleBackColor = true;
			this._buttonGroup.Click += new System.EventHandler(this.OnEvent_GroupSelectedClick);
			// 
			// _buttonStoreWorkspace
			// 
			this._buttonStoreWorkspace.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonStoreWorkspace.Location = new System.Drawing.Point(9, 104);
			this._buttonStoreWorkspace.Margin = new System.Windows.Forms.Padding(7);
			this._buttonStoreWorkspace.Name = "_buttonStoreWorkspace";
			this._buttonStoreWorkspace.Size = new System.Drawing.Size(122, 23);
			this._buttonStoreWorkspace.TabIndex = 2;
			this._buttonStoreWorkspace.Text = "&Store workspace";
			this._buttonStoreWorkspace.UseVisualStyleBackColor = true;
			this._buttonStoreWorkspace.Click += new System.EventHandler(this.OnEvent_StoreWorkspace);
			// 
			// _listViews
			// 
			this._listViews.AllowColumnReorder = true;
			this._listViews.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._listViews.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._colHeaderFileName,
            this._colHeaderFilePath,
            this._colHeaderFilePosition});
			this._listViews.Dock = System.Windows.Forms.DockStyle.Fill;
			this._listViews.FullRowSelect = true;
			this._listViews.HideSelection = false;
			this._listViews.LabelWrap = false;
			this._listViews.Location = new System.Drawing.Point(0, 0);
			this._listViews.Margin = new System.Windows.Forms.Padding(0);
			this._listViews.Name = "_listViews";
			this._listViews.Size = new System.Drawing.Size(379, 241);
			this._listViews.TabIndex = 0;
			this._listViews.UseCompatibleStateImageBehavior = false;
			this._listViews.View = System.Windows.Forms.View.Details;
			this._listViews.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.OnEvent_ListViewColumnClicked);
			this._listViews.DoubleClick += new System.EventHandler(this.OnEvent_ActivateView);
			this._listViews.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnEvent_ListViewKeyDown);
			// 
			// _colHeaderFileName
			// 
			this._colHeaderFileName.Text = "File";
			this._colHeaderFileName.Width = 140;
			// 
			// _colHeaderFilePath
			// 
			this._colHeaderFilePath.DisplayIndex = 2;
			this._colHeaderFilePath.Text = "Path";
			this._colHeaderFilePath.Width = 152;
			// 
			// _colHeaderFilePosition
			// 
			this._colHeaderFilePosition.DisplayIndex = 1;
			this._colHeaderFilePosition.Text = "Position";
			this._colHeaderFilePosition.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._colHeaderFilePosition.Width = 80;
			// 
			// _buttonClose
			// 
			this._buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonClose.Location = new System.Drawing.Point(9, 141);
			this._buttonClose.Margin = new System.Windows.Forms.Padding(7);
			this._buttonClose.Name = "_buttonClose";
			this._buttonClose.Size = new System.Drawing.Size(122, 23);
			this._buttonClose.TabIndex = 3;
			this._buttonClose.Text = "&Close window";
			this._buttonClose.UseVisualStyleBackColor = true;
			this._buttonClose.Click += new System.EventHandler(this.OnEvent_CloseViews);
			// 
			// _buttonUngroup
			// 
			this._buttonUngroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonUngroup.Location = new System.Drawing.Point(9, 30);
			this._buttonUngroup.Margin = new System.Windows.Forms.Padding(7);
			this._buttonUngroup.Name = "_buttonUngroup";
			this._buttonUngroup.Size = new System.Drawing.Size(122, 23);
			this._buttonUngroup.TabIndex = 0;
			this._buttonUngroup.Text = "&Ungroup";
			this._buttonUngroup.UseVisualStyleBackColor = true;
			this._buttonUngroup.Click += new System.EventHandler(this.OnEvent_UngroupSelectedClick);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this._buttonCopyPaths);
			this.panel1.Controls.Add(this._buttonClose);
			this.panel1.Controls.Add(_buttonExit);
			this.panel1.Controls.Add(this._buttonUngroup);
			this.panel1.Controls.Add(this._buttonStoreWorkspace);
			this.panel1.Controls.Add(this._buttonGroup);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel1.Location = new System.Drawing.Point(379, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(138, 241);
			this.panel1.TabIndex = 1;
			// 
			// _buttonCopyPaths
			// 
			this._buttonCopyPaths.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonCopyPaths.Location = new System.Drawing.Point(9, 174);
			this._buttonCopyPaths.Margin = new System.Windows.Forms.Padding(7);
			this._buttonCopyPaths.Name = "_buttonCopyPaths";
			this._buttonCopyPaths.Size = new System.Drawing.Size(122, 23);
			this._buttonCopyPaths.TabIndex = 4;
			this._buttonCopyPaths.Text = "&Copy file path";
			this._buttonCopyPaths.UseVisualStyleBackColor = true;
			this._buttonCopyPaths.Click += new System.EventHandler(this.OnEvent_CopyFilePath);
			// 
			// FormWindowsControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = _buttonExit;
			this.ClientSize = new System.Drawing.Size(517, 241);
			this.Controls.Add(this._listViews);
			this.Controls.Add(this.panel1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(530, 280);
			this.Name = "FormWindowsControl";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Windows";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
