/*
 * Shows, for one document, the rows of each chosen register that point to it, and rebuilds the
 * grid's columns from that register's metadata whenever a register is selected. The caller sets
 * DocumentCode and RegNames before the form loads. OnLoad fills the combo box and shows the first
 * register, and later selection changes call SetRegister again. The document header is fetched
 * once into _doc, which the codes toggle and the report button then read.
 */
namespace Prisanix.UI.WinForms.Controls.Forms
{
	using System;
	using System.Linq;
	using Prisanix.Metadata.Fields;
	using Prisanix.Query;
	using Prisanix.UI.WinForms.Controls.Localization;
	using Prisanix.UI.WinForms.GridView;
	using Prisanix.Metadata;
	using Prisanix.Objects;

	public partial class DocumentActionsForm : BaseForm
	{
		public DocumentActionsForm()
		{
			InitializeComponent();
			LocalHelper.LocalizeForm(this);
			DpiHelper.AdjustForm(this, false, false);
		}

		/// <summary>
		/// Код документа
		/// </summary>
		public Guid DocumentCode { get; set; }

		/// <summary>
		/// Имена регистров
		/// </summary>
		public string[] RegNames { get; set; }

		private DocumentHeaderObject _doc;

		#region Overrides

		/// <summary>
		/// Событие при отображении формы
		/// </summary>
		/// <param name="e"></param>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			_registersComboBox.Items.AddRange(RegNames);
			// RegNames must hold at least one name, because First() throws on an empty sequence.
			SetRegister(RegNames.First());
			_registersComboBox.SelectedItem = RegNames.First();
			// The handler is attached only after the initial selection is set, so that selection
			// does not run SetRegister a second time.
			_registersComboBox.SelectedIndexChanged += RegistersComboBoxSelectedIndexChanged;
		}

		#endregion

		private void RegistersComboBoxSelectedIndexChanged(object sender, EventArgs e)
		{
			SetRegister(_registersComboBox.SelectedItem.ToString());
		}

		private void SetRegister(string regName)
		{
			// The header is loaded once and reused for every register, since DocumentCode does not
			// change while the form is open.
			if (_doc == null)
				_doc = KApp.Context.Repository.GetDocumentHeader(DocumentCode);

			_gridView.ReadOnly = true;
			_gridView.Columns.Clear();
			this.Text = LocalHelper.GetLocalString("#DocumentActions/Actions") + " \"" + regName + "\"";
			_docTextBox.Text = _doc.ToString();

			var reg = KApp.Context.Metadata.Registers.FirstOrDefault(r => r.ObjectName == regName);
			// If no register matches the name, the grid keeps no columns and its DataSource is not
			// replaced.
			if (reg != null)
			{
				var query = new QueryCriteria(regName);

				// Every field is added to the query, including the document and date fields that
				// get no column.
				foreach (var field in reg.Fields)
				{
					query.Select(field.FieldName);
					if (field.DbFieldName == reg.ActionField)
					{
						// The action field is shown as a narrow icon column built from Plus and
						// Minus images scaled to 16x16.
						var actImages = DpiHelper.AdjustImages(new[] { ControlsHelper.GetImage("Plus"), ControlsHelper.GetImage("Minus") }, 16, 16).ToArray();
						_gridView.Columns.Add(new ImageColumn { FieldName = field.FieldName, Width = 30, HeaderText = string.Empty, Images = actImages, DisposeImages = true });
						continue;
					}

					if (field.DbFieldName == reg.DocumentField || field.DbFieldName == reg.DateTimeField)
						continue;

					switch (field.TypeId)
					{
						case FieldTypeId.Int32:
						case FieldTypeId.Decimal:
							// Width grows by 5 per decimal place: a scale of 2 gives 60 + 10 = 70.
							// Int32 fields are not DecimalField, so they keep scale 0 and width
							// 60.
							var w = 60;
							var scale = 0;
							var dfield = field as DecimalField;
							if (dfield != null)
								scale = dfield.Scale;
							w += scale * 5;
							_gridView.Columns.Add(new DecimalColumn { FieldName = field.FieldName, Width = w, HeaderText = field.FieldName, DecimalScale = scale, CanSort = true });
							break;
						case FieldTypeId.DateTime:
							_gridView.Columns.Add(new DateTimeColumn { FieldName = field.FieldName, Width = 130, HeaderText = field.FieldName, CanSort = true });
							break;
						case FieldTypeId.Boolean:
							_gridView.Columns.Add(new CheckBoxColumn { FieldName = field.FieldName, Width = 35, HeaderText = field.FieldName, CanSort = true });
							break;
						case FieldTypeId.String:
							_gridView.Columns.Add(new TextColumn { FieldName = field.FieldName, HeaderText = field.FieldName, CanSort = true });
							break;
						case FieldTypeId.LinkToDictionary:
							var df = (DictionaryField)field;
							_gridView.Columns.Add(new LinkToDictionaryColumn { FieldName = field.FieldName, HeaderText = field.FieldName, DictionaryName = df.DictionaryName, CanSort = true });
							break;
						case FieldTypeId.Domain:
							var dmf = (DomainField)field;
							_gridView.Columns.Add(new ComboBoxColumn { FieldName = field.FieldName, HeaderText = field.FieldName, DomainName = dmf.DomainName, CanSort = true });
							break;
						case FieldTypeId.LinkToDocument:
						case FieldTypeId.LinkToAnyDocument:
							_gridView.Columns.Add(new LinkToDocumentColumn { FieldName = field.FieldName, HeaderText = field.FieldName, CanSort = true });
							break;
					}
					// Each new column takes the current state of the codes toggle.
					_gridView.Columns.Last().ShowRawData = _showCodesButton.Checked;
				}
				// Only rows whose document field equals this document's code are returned, and the
				// code is passed as the @DocCode parameter.
				query.Where(reg.DocumentField + " = @DocCode", DocumentCode);
				_gridView.DataSource = KApp.Context.Repository.ExecuteQuery(query);
			}
		}

		private void ShowHideCodesButtonClick(object sender, EventArgs e)
		{
			_showCodesButton.Checked = !_showCodesButton.Checked;
			// Image columns are skipped so the action icons stay icons.
			foreach (var c in _gridView.VisibleColumns)
				if (!(c is ImageColumn))
					c.ShowRawData = _showCodesButton.Checked;

			_docTextBox.Text = _showCodesButton.Checked ? _doc.Code.ToString() : _doc.ToString();

			_gridView.RefreshStates();
		}

		private void _reportButton_Click(object sender, EventArgs e)
		{
			// The report uses the text box contents as shown, so it follows the codes toggle, and
			// its title is the form caption with the register name.
			var reportBody = new[] { "Документ: " + _docTextBox.Text };
			var reportDoc = _gridView.ExportToReport(Text, reportBody);
			ReportHelper.ShowReport(reportDoc, this);
		}
	}
}
