/*
 * Modal dialog that lists rows in a read-only grid and returns the one chosen. The caller sets
 * Fields, which builds the columns, then Rows and Message, shows the form and reads SelectedIndex
 * afterwards. The OK button, the Enter key (via AcceptButton) and a double-click all go through
 * Ok. Ok closes with DialogResult.OK only when a row is selected, while Cancel closes with
 * DialogResult.Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.Dialogs
{
	public class SelectFromTableForm : Form
	{
        private System.ComponentModel.IContainer components;
        private IList<Field> _fields;

        public SelectFromTableForm()
		{
			InitializeComponent();
		    
			// Registers OkUpdate and Ok with the command manager for the OK button; Ok repeats the
			// same OkUpdate test before closing.
			_commandManager.Commands.Add(new Command(OkUpdate, Ok, _okButton));
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Run on load so the grid reflects the Rows and Fields set before the form was shown.
			_gridView.RefreshStates();
            
            LocalHelper.LocalizeForm(this);
		}

        public string Message
        {
            get { return _messageLabel.Text; }
            set { _messageLabel.Text = value; }
        }

        public int SelectedIndex
        {
            get { return _gridView.SelectedRow; }
            set { _gridView.SelectedRow = value; }
        }

        /// <summary>
        /// Setting this clears all grid columns and adds one text column per field, with the header
        /// from FieldName and the binding from DbFieldName.
        /// </summary>
        public IList<Field> Fields
        {
            get { return _fields; }
            set
            {
                _fields = value;
                _gridView.Columns.Clear();
                foreach (var @field in _fields)
                {
                    _gridView.Columns.Add(new TextColumn() { HeaderText = @field.FieldName, FieldName = @field.DbFieldName});
                }
            }
        }
       
        public int SelectedColumn
        {
            get { return _gridView.SelectedColumn; }
            set { _gridView.SelectedColumn = value; }
        }

        public ColumnsCollection Columns
        {
            get { return _gridView.Columns; }
        }

        public GridView.GridView GridView
        {
            get { return _gridView;  }
        }

        public IList<KDataRow> Rows
        {
            get { return (IList<KDataRow>)_gridView.DataSource; }
            set { _gridView.DataSource = value; }
        }


        private bool OkUpdate()
        {
            // Requires data, at least one row and a selection; SelectedRow starts at -1, so
            // nothing counts as chosen until the user picks a row.
            return _gridView.DataSource != null && (_gridView.GetCount() > 0 && SelectedIndex >= 0);
        }

        private void Ok()
        {
            if (OkUpdate())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// A double-click confirms exactly like the OK button, including the selection check.
        /// </summary>
        private void GridViewDoubleClick(object sender, EventArgs e)
		{
			Ok();
		}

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
			this.components = new System.ComponentModel.Container();
			this._messageLabel = new System.Windows.Forms.Label();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._gridView = new GridView.GridView();

			this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
			
			this.SuspendLayout();

			this._messageLabel.AutoSize = true;
			this._messageLabel.Location = new System.Drawing.Point(15, 12);
			this._messageLabel.Name = "_messageLabel";
			this._messageLabel.Size = new System.Drawing.Size(0, 13);
			this._messageLabel.TabIndex = 0;

			this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._okButton.Location = new System.Drawing.Point(457, 323);
			this._okButton.Name = "_okButton";
			this._okButton.Size = new System.Drawing.Size(100, 30);
			this._okButton.TabIndex = 2;
			this._okButton.Text = "#Select";
			this._okButton.UseVisualStyleBackColor = true;
			// 
			// _cancelButton
			// 
			this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelButton.Location = new System.Drawing.Point(563, 323);
			this._cancelButton.Name = "_cancelButton";
			this._cancelButton.Size = new System.Drawing.Size(75, 30);
			this._cancelButton.TabIndex = 3;
			this._cancelButton.Text = "#Cancel";
			this._cancelButton.UseVisualStyleBackColor = true;
			// 
			// _gridView
			// 
			this._gridView.AllowAutoColumns = false;
			this._gridView.AllowColumnsHide = false;
			this._gridView.AllowDelete = false;
			this._gridView.AllowMultiSelect = false;
			this._gridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this._gridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._gridView.CustomSort = false;
			this._gridView.DataSource = null;
			this._gridView.Location = new System.Drawing.Point(3, 41);
			this._gridView.Name = "_gridView";
			this._gridView.ParamForState = null;
			this._gridView.ReadOnly = true;
			this._gridView.SelectedColumn = 0;
			this._gridView.SelectedRow = -1;
			this._gridView.SelectedRowItem = null;
			this._gridView.Selector = null;
			this._gridView.ShowFooter = false;
			this._gridView.ShowHeader = true;
			this._gridView.Size = new System.Drawing.Size(642, 276);
			this._gridView.TabIndex = 1;

			this._gridView.DoubleClick += new EventHandler(this.GridViewDoubleClick);
			// 
			// SelectFromTableForm
			// 
			this.AcceptButton = this._okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancelButton;
			this.ClientSize = new System.Drawing.Size(650, 358);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._gridView);
			this.Controls.Add(this._messageLabel);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectFromTableForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "#Dialogs/SelectFromtableTitle";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private Label _messageLabel;
		private Prisanix.UI.WinForms.GridView.GridView _gridView;
		private Button _okButton;
		private Button _cancelButton;
		private CommandManager _commandManager;
    }
}
