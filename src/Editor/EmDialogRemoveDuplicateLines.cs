/*
 * A panel that searches for or removes duplicate lines in the affected view, comparing lines by a
 * key-column definition, a field delimiter and a case toggle. LoadState restores the recent key
 * definitions, delimiter and case flag from the current user's registry and fills the combo box,
 * and SaveState writes them back. Each of the six menu items calls TakeAction with a direction and
 * a mode. TakeAction records an edited key definition as most recent, builds a
 * CompareKeysDefinition and posts commands to the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using RALRAREX.Common;
using RALRAREX.WinForms;

namespace RALRAREX.Editor
{
	internal class EmDialogRemoveDuplicateLines : EmDialog
	{
		private IContainer components;
		private CheckBox _cbCaseSensitive;
		private ComboBox _textBoxKeyColumns;
		private TextBox _textBoxDelimiter;

		/// <summary>
		/// Holds up to 30 recent key definitions. It is created only in LoadState, so LoadState
		/// must run before TakeAction or SaveState use it.
		/// </summary>
		private MRUStringStore _recentKeyDefinition;

		private const string REGKEY_REMOVE_DUPLICATE = "RemoveDuplicate";
		private const string REGKEY_VALUE_DELIMITER = "delimiter";
		private const string REGKEY_VALUE_CASE_SENSITIVE = "key_sensitive";

		/// <summary>
		/// Set by edits to the key combo or the delimiter box. TakeAction clears it, so an
		/// unchanged definition is not re-added on every click.
		/// </summary>
		private bool _textKeyDefinitionModified;

		public EmDialogRemoveDuplicateLines()
			: base()
		{
			InitializeComponent();
		}

		public override void LoadState()
		{
			base.LoadState();

			_recentKeyDefinition = new MRUStringStore(30);
			using (var registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppContext.GetRegistryKey(REGKEY_REMOVE_DUPLICATE), Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey))
			{
				// When the key is absent, the controls keep their designer values and the recent
				// list stays empty.
				if (registryKey != null)
				{
					_recentKeyDefinition.Reload(registryKey);
					// A missing delimiter value falls back to the UI culture's list separator, and
					// a missing case value falls back to 1, which means case-sensitive.
					FieldDelimiters = Convert.ToString(registryKey.GetValue(REGKEY_VALUE_DELIMITER, System.Globalization.CultureInfo.CurrentUICulture.TextInfo.ListSeparator));
					IsCaseSensitive = Convert.ToInt32(registryKey.GetValue(REGKEY_VALUE_CASE_SENSITIVE, 1)) > 0;
				}
			}
			_textBoxKeyColumns.Items.Clear();
			foreach (string item in _recentKeyDefinition)
			{
				_textBoxKeyColumns.Items.Add(item);
			}
		}

		public override void SaveState()
		{
			base.SaveState();

			// CreateSubKey opens the key for writing, or creates it if it does not exist.
			using (var registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppContext.GetRegistryKey(REGKEY_REMOVE_DUPLICATE), Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				_recentKeyDefinition.Save(registryKey);
				registryKey.SetValue(REGKEY_VALUE_DELIMITER, FieldDelimiters);
				registryKey.SetValue(REGKEY_VALUE_CASE_SENSITIVE, IsCaseSensitive ? 1 : 0);
			}
		}

		public string KeyColumns
		{
			get { return _textBoxKeyColumns.Text; }
			set { _textBoxKeyColumns.Text = value; }
		}

		public string FieldDelimiters
		{
			get { return _textBoxDelimiter.Text; }
			set { _textBoxDelimiter.Text = value; }
		}

		public bool IsCaseSensitive
		{
			get { return _cbCaseSensitive.Checked; }
			set { _cbCaseSensitive.Checked = value; }
		}

		private void OnTextBoxKeyDefinitionUpdated(object sender, EventArgs e)
		{
			_textKeyDefinitionModified = true;
		}

		/// <summary>
		/// Passes the click to the split button's followed drop-down item, if there is one, so the
		/// button runs one of the six menu actions.
		/// </summary>
		private void OnButtonApplyClicked(object sender, EventArgs e)
		{
			(sender as SplitButton)?.FollowDropDownItem?.PerformClick();
		}

		private void OnSearchForward(object sender, EventArgs e)
		{
			TakeAction(sender, false, false, false);
		}

		private void OnSearchBackward(object sender, EventArgs e)
		{
			TakeAction(sender, true, false, false);
		}

		private void OnRemoveForwards(object sender, EventArgs e)
		{
			TakeAction(sender, false, true, false);
		}

		private void OnRemoveBackward(object sender, EventArgs e)
		{
			TakeAction(sender, true, true, false);
		}

		private void OnRemoveAllForward(object sender, EventArgs e)
		{
			TakeAction(sender, false, false, true);
		}

		private void OnRemoveAllBackward(object sender, EventArgs e)
		{
			TakeAction(sender, true, false, true);
		}

		/// <summary>
		/// reverse selects the backward commands. removeOnce posts one removal ahead of the search.
		/// processAll posts a remove-all instead and ignores removeOnce.
		/// </summary>
		private void TakeAction(object sender, bool reverse, bool removeOnce, bool processAll)
		{
			if (_textKeyDefinitionModified)
			{
				_textKeyDefinitionModified = false;
				var recentText = _textBoxKeyColumns.Text;
				if (!string.IsNullOrWhiteSpace(recentText))
				{
					_recentKeyDefinition.Add(recentText);

					// Removing and then inserting at index 0 keeps the combo list
					// most-recent-first with no duplicate entry.
					_textBoxKeyColumns.Items.Remove(recentText);
					_textBoxKeyColumns.Items.Insert(0, recentText);
					_textBoxKeyColumns.SelectedIndex = 0;
				}
			}

			var view = AffectedView;
			if (view == null)
				return;

			try
			{
				string keycolumns = KeyColumns;
				// Case sensitivity reaches CompareKeysDefinition only through the casing of the
				// key text. An empty key becomes "p1-*" or "P1-*", and with case off "p1-20"
				// becomes "P1-20".
				if (string.IsNullOrWhiteSpace(keycolumns))
					keycolumns = IsCaseSensitive ? "p1-*" : "P1-*";
				else if (!IsCaseSensitive)
					keycolumns = keycolumns.ToUpperInvariant();

				var def = new CompareKeysDefinition(keycolumns, FieldDelimiters);
				if (processAll)
				{
					view.Post(reverse ? TextFileView.CmdRemoveAllDuplicateLinesBackward(def) : TextFileView.CmdRemoveAllDuplicateLinesForward(def));
				}
				else
				{
					// The removal is posted before the search in the chosen direction.
					if (removeOnce)
					{
						view.Post(TextFileView.CmdRemoveDuplicateLine(def));
					}

					view.Post(reverse ? TextFileView.CmdSearchDuplicateLineBackward(def) : TextFileView.CmdSearchDuplicateLineForward(def));
				}
				// Gives focus back to the view once the commands are posted.
				view.Select();
			}
			catch (Exception ex)
			{
				// Exceptions from building the definition or posting commands are reported rather
				// than thrown, using the sender's ToString.
				ShowException(sender.ToString(), ex);
			}
		}

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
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
			this.components = new System.ComponentModel.Container();
			this._cbCaseSensitive = new System.Windows.Forms.CheckBox();
			this._textBoxKeyColumns = new System.Windows.Forms.ComboBox();
			this._textBoxDelimiter = new System.Windows.Forms.TextBox();
			System.Windows.Forms.Label _lbKeyColumns;
			var _buttonApply = new RALRAREX.WinForms.SplitButton();
			System.Windows.Forms.ContextMenuStrip _actionMenuStrip;
			var _itemSearchForward = new System.Windows.Forms.ToolStripMenuItem();
			var _itemSearchBackward = new System.Windows.Forms.ToolStripMenuItem();
			var _itemRemoveForward = new System.Windows.Forms.ToolStripMenuItem();
			var _itemRemoveBackward = new System.Windows.Forms.ToolStripMenuItem();
			var _itemRemoveAllForward = new System.Windows.Forms.ToolStripMenuItem();
			var _itemRemoveAllBackward = new System.Windows.Forms.ToolStripMenuItem();
			System.Windows.Forms.Label _lbDelim;
			_lbKeyColumns = new System.Windows.Forms.Label();
			_actionMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			_lbDelim = new System.Windows.Forms.Label();
			_actionMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// _lbKeyColumns
			// 
			_lbKeyColumns.Location = new System.Drawing.Point(3, 3);
			_lbKeyColumns.Margin = new System.Windows.Forms.Padding(0);
			_lbKeyColumns.Name = "lbKeyColumns";
			_lbKeyColumns.Size = new System.Drawing.Size(167, 20);
			_lbKeyColumns.TabIndex = 1;
			_lbKeyColumns.Text = "Remove duplicate lines by &keys";
			_lbKeyColumns.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _buttonApply
			// 
			_buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			_buttonApply.AutoSize = true;
			_buttonApply.DropDownMenu = _actionMenuStrip;
			_buttonApply.FollowDropDownClickedItem = true;
			_buttonApply.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			_buttonApply.Location = new System.Drawing.Point(410, 3);
			_buttonApply.Margin = new System.Windows.Forms.Padding(9, 3, 9, 3);
			_buttonApply.Name = "buttonApply";
			_buttonApply.Size = new System.Drawing.Size(160, 23);
			_buttonApply.TabIndex = 99;
			_buttonApply.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			_buttonApply.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			_buttonApply.UseVisualStyleBackColor = true;
			_buttonApply.Click += new System.EventHandler(this.OnButtonApplyClicked);
			// 
			// _actionMenuStrip
			// 
			_actionMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			_itemSearchForward,
			_itemSearchBackward,
			_itemRemoveForward,
			_itemRemoveBackward,
			_itemRemoveAllForward,
			_itemRemoveAllBackward});
			_actionMenuStrip.Name = "actionMenuStrip";
			_actionMenuStrip.Size = new System.Drawing.Size(187, 136);
			// 
			// _itemSearchForward
			// 
			_itemSearchForward.Checked = true;
			_itemSearchForward.CheckState = System.Windows.Forms.CheckState.Checked;
			_itemSearchForward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_4;
			_itemSearchForward.Name = "itemSearchForward";
			_itemSearchForward.Size = new System.Drawing.Size(186, 22);
			_itemSearchForward.Text = "Search forward";
			_itemSearchForward.Click += new System.EventHandler(this.OnSearchForward);
			// 
			// _itemSearchBackward
			// 
			_itemSearchBackward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_6;
			_itemSearchBackward.Name = "itemSearchBackward";
			_itemSearchBackward.Size = new System.Drawing.Size(186, 22);
			_itemSearchBackward.Text = "Search backward";
			_itemSearchBackward.Click += new System.EventHandler(this.OnSearchBackward);
			// 
			// _itemRemoveForward
			// 
			_itemRemoveForward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Wipe_1;
			_itemRemoveForward.Name = "itemRemoveForward";
			_itemRemoveForward.Size = new System.Drawing.Size(186, 22);
			_itemRemoveForward.Text = "Remove forward";
			_itemRemoveForward.Click += new System.EventHandler(this.OnRemoveForwards);
			// 
			// _itemRemoveBackward
			// 
			_itemRemoveBackward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Wipe_2;
			_itemRemoveBackward.Name = "itemRemoveBackward";
			_itemRemoveBackward.Size = new System.Drawing.Size(186, 22);
			_itemRemoveBackward.Text = "Remove backward";
			_itemRemoveBackward.Click += new System.EventHandler(this.OnRemoveBackward);
			// 
			// _itemRemoveAllForward
			// 
			_itemRemoveAllForward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Wipe_3;
			_itemRemoveAllForward.Name = "itemRemoveAllForward";
			_itemRemoveAllForward.Size = new System.Drawing.Size(186, 22);
			_itemRemoveAllForward.Text = "Remove all forward";
			_itemRemoveAllForward.Click += new System.EventHandler(this.OnRemoveAllForward);
			// 
			// _itemRemoveAllBackward
			// 
			_itemRemoveAllBackward.Image = global::RALRAREX.Editor.Properties.Resources.Image16Wipe_4;
			_itemRemoveAllBackward.Name = "itemRemoveAllBackward";
			_itemRemoveAllBackward.Size = new System.Drawing.Size(186, 22);
			_itemRemoveAllBackward.Text = "Remove all backward";
			_itemRemoveAllBackward.Click += new System.EventHandler(this.OnRemoveAllBackward);
			// 
			// _lbDelim
			// 
			_lbDelim.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			_lbDelim.Location = new System.Drawing.Point(274, 4);
			_lbDelim.Margin = new System.Windows.Forms.Padding(0);
			_lbDelim.Name = "lbDelim";
			_lbDelim.Size = new System.Drawing.Size(61, 20);
			_lbDelim.TabIndex = 3;
			_lbDelim.Text = "Delimiter";
			_lbDelim.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// _cbCaseSensitive
			// 
			this._cbCaseSensitive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._cbCaseSensitive.Appearance = System.Windows.Forms.Appearance.Button;
			this._cbCaseSensitive.AutoSize = true;
			this._cbCaseSensitive.Image = global::RALRAREX.Editor.Properties.Resources.Image16Search_1;
			this._cbCaseSensitive.Location = new System.Drawing.Point(376, 3);
			this._cbCaseSensitive.Name = "_cbCaseSensitive";
			this._cbCaseSensitive.Size = new System.Drawing.Size(22, 22);
			this._cbCaseSensitive.TabIndex = 40;
			this.toolTip.SetToolTip(this._cbCaseSensitive, "Case-sensitive");
			this._cbCaseSensitive.UseMnemonic = false;
			this._cbCaseSensitive.UseVisualStyleBackColor = true;
			// 
			// _textBoxKeyColumns
			// 
			this._textBoxKeyColumns.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this._textBoxKeyColumns.Location = new System.Drawing.Point(173, 3);
			this._textBoxKeyColumns.Name = "_textBoxKeyColumns";
			this._textBoxKeyColumns.Size = new System.Drawing.Size(98, 21);
			this._textBoxKeyColumns.TabIndex = 2;
			this.toolTip.SetToolTip(this._textBoxKeyColumns, "column definition like \"P1-20, C25-35\" ");
			this._textBoxKeyColumns.SelectionChangeCommitted += new System.EventHandler(this.OnTextBoxKeyDefinitionUpdated);
			this._textBoxKeyColumns.TextUpdate += new System.EventHandler(this.OnTextBoxKeyDefinitionUpdated);
			// 
			// _textBoxDelimiter
			// 
			this._textBoxDelimiter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this._textBoxDelimiter.Location = new System.Drawing.Point(338, 4);
			this._textBoxDelimiter.MaxLength = 4;
			this._textBoxDelimiter.Name = "_textBoxDelimiter";
			this._textBoxDelimiter.Size = new System.Drawing.Size(32, 20);
			this._textBoxDelimiter.TabIndex = 4;
			this._textBoxDelimiter.TextChanged += new System.EventHandler(this.OnTextBoxKeyDefinitionUpdated);
			// 
			// EmDialogRemoveDuplicateLines
			// 
			this.Controls.Add(_lbDelim);
			this.Controls.Add(this._textBoxDelimiter);
			this.Controls.Add(_buttonApply);
			this.Controls.Add(_lbKeyColumns);
			this.Controls.Add(this._textBoxKeyColumns);
			this.Controls.Add(this._cbCaseSensitive);
			this.DefaultButton = _buttonApply;
			this.DefaultShiftModifier = true;
			this.Name = "EmDialogRemoveDuplicateLines";
			this.Size = new System.Drawing.Size(600, 32);
			_actionMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
