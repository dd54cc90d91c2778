/*
 * A dialog that shows each parameter name with an editable value in a grid. Each row is a wrapper
 * that reads and writes straight into the caller's dictionary. Nothing here copies or restores
 * that dictionary, so the DialogResult is the only sign of Accept or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
	public class FormConfigParameters : Form
	{
		Dictionary<string, string> _parameters;

		public FormConfigParameters()
			: base()
		{
			InitializeComponent();

			Icon = AppContext.GetApplicationIcon();
		}

		/// <summary>
		/// The grid binds its columns to the Parameter and Value property names. Value indexes the
		/// dictionary, so the key must exist.
		/// </summary>
		private class ParameterValue
		{
			readonly Dictionary<string, string> _dict;
			readonly string _parameter;

			public ParameterValue(Dictionary<string, string> dict, string parameter)
			{
				_dict = dict;
				_parameter = parameter;
			}
			public string Parameter { get { return _parameter; } }
			public string Value { get { return _dict[_parameter]; } set { _dict[_parameter] = value; } }
		}

		/// <summary>
		/// Must be called before the form is shown. Turning off AutoGenerateColumns keeps only the
		/// two designed columns. ToArray finishes enumerating the keys before any value is written.
		/// </summary>
		public void Initialize(Dictionary<string, string> parameters)
		{
			_parameters = parameters;
			_dataGridParameters.AutoGenerateColumns = false;
			_colName.DataPropertyName = "Parameter";
			_colValue.DataPropertyName = "Value";
			_dataGridParameters.DataSource = (from t in parameters select new ParameterValue(parameters, t.Key)).ToArray();
		}

		#region Windows Form Designer generated code

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button _buttonAccept;
		private System.Windows.Forms.DataGridView _dataGridParameters;
		private System.Windows.Forms.DataGridViewTextBoxColumn _colName;
		private System.Windows.Forms.DataGridViewTextBoxColumn _colValue;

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
			this._buttonAccept = new System.Windows.Forms.Button();
			this._dataGridParameters = new System.Windows.Forms.DataGridView();
			this._colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this._colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
			System.Windows.Forms.Button _buttonCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this._dataGridParameters)).BeginInit();
			this.SuspendLayout();
			// 
			// _buttonCancel
			// 
			_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			_buttonCancel.CausesValidation = false;
			_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			_buttonCancel.Location = new System.Drawing.Point(362, 143);
			_buttonCancel.Margin = new System.Windows.Forms.Padding(5);
			_buttonCancel.Name = "_buttonCancel";
			_buttonCancel.Size = new System.Drawing.Size(60, 24);
			_buttonCancel.TabIndex = 2;
			_buttonCancel.Text = "&Cancel";
			_buttonCancel.UseVisualStyleBackColor = true;
			// 
			// _buttonAccept
			// 
			this._buttonAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._buttonAccept.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._buttonAccept.Location = new System.Drawing.Point(292, 143);
			this._buttonAccept.Margin = new System.Windows.Forms.Padding(5);
			this._buttonAccept.Name = "_buttonAccept";
			this._buttonAccept.Size = new System.Drawing.Size(60, 24);
			this._buttonAccept.TabIndex = 1;
			this._buttonAccept.Text = "&Accept";
			this._buttonAccept.UseVisualStyleBackColor = true;
			// 
			// _dataGridParameters
			// 
			this._dataGridParameters.AllowUserToAddRows = false;
			this._dataGridParameters.AllowUserToDeleteRows = false;
			this._dataGridParameters.AllowUserToResizeRows = false;
			this._dataGridParameters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this._dataGridParameters.BackgroundColor = System.Drawing.SystemColors.Control;
			this._dataGridParameters.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._dataGridParameters.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this._colName,
			this._colValue});
			this._dataGridParameters.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
			this._dataGridParameters.Location = new System.Drawing.Point(13, 13);
			this._dataGridParameters.MultiSelect = false;
			this._dataGridParameters.Name = "_dataGridParameters";
			this._dataGridParameters.RowHeadersVisible = false;
			this._dataGridParameters.Size = new System.Drawing.Size(409, 122);
			this._dataGridParameters.TabIndex = 0;
			// 
			// _colName
			// 
			this._colName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
			this._colName.Frozen = true;
			this._colName.HeaderText = "Parameter";
			this._colName.Name = "_colName";
			this._colName.ReadOnly = true;
			this._colName.Width = 80;
			// 
			// _colValue
			// 
			this._colValue.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this._colValue.HeaderText = "Value";
			this._colValue.Name = "_colValue";
			this._colValue.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// FormConfigParameters
			// 
			this.AcceptButton = this._buttonAccept;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = _buttonCancel;
			this.ClientSize = new System.Drawing.Size(434, 181);
			this.Controls.Add(this._dataGridParameters);
			this.Controls.Add(_buttonCancel);
			this.Controls.Add(this._buttonAccept);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormConfigParameters";
			this.Padding = new System.Windows.Forms.Padding(9);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Parameters";
			((System.ComponentModel.ISupportInitialize)(this._dataGridParameters)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
