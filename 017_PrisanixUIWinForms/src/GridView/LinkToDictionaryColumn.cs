/*
 * Shows a dictionary item's text for a cell holding its integer code. It edits through a
 * DictionarySingleSelector placed over the cell and opens the referenced item. Display and Open
 * try FieldName first and fall back to AltFieldName when that yields nothing. A dotted field path
 * starts from the item found through the first part and steps through nested dictionary fields.
 * The selector exists in _selector only between StartEdit and EndEditAndSetData.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.Drawing.Design;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls;
using Prisanix.Licensing;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.GridView
{
	public class LinkToDictionaryColumn : BaseTextColumn
	{
		DictionarySingleSelector _selector;
		string _dictionaryName;

		public DictionarySingleSelector Selector
		{
			get { return _selector; }
		}

		public string DictionaryName
		{
			get { return _dictionaryName; }
			set
			{
				_dictionaryName = value;
				base.BaseDictionaryName = value;
			}
		}

		public string DictionaryFormName { get; set; }

		public DictionaryTypeFilter DictionaryType { get; set; }

		public bool ShowClearButton { get; set; }

		public bool ShowSelectButton { get; set; }

		public bool ShowOpenButton { get; set; }

		public string ViewField { get; set; }

		public override string StateId
		{
			// Appending ViewField gives two columns on the same field with different view fields
			// distinct ids.
			get { return base.StateId + "_" + ViewField; }
		}

		public LinkToDictionaryColumn()
		{
			ShowOpenButton = false;
			ShowSelectButton = true;
			ShowClearButton = true;
			DictionaryType = DictionaryTypeFilter.All;
		}

		public override void Render(Graphics g, RectangleF bounds, int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			string s = ConvertDataToString(row, dataSource);
			DrawString(g, s, bounds);
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
			// A fresh selector is built on every edit and takes its settings from the column's
			// current properties.
			_selector = new DictionarySingleSelector(DictionaryName)
			{
				Font = TextFont,
				DictionaryStatus = DictionaryStatusFilter.NotDeleted,
				ShowClearButton = ShowClearButton,
				ShowOpenButton = ShowOpenButton,
				ShowSelectButton = ShowSelectButton,
				DictionaryType = DictionaryType,
				DictionaryFormName = DictionaryFormName,
			};
			_selector.KeyDown += SelectorKeyDown;
			// Null data leaves the selector with no code chosen.
			if (data != null)
				_selector.SelectedCode = data.ToInt32();
			// Picking a code ends the edit at once, so a selection commits without Enter.
			_selector.SelectedCodeChanged += (e, s) =>
			{
				EndEdit();
			};

			// When the before-edit event refuses, the selector is disposed before it is ever added
			// to the host.
			if (!RaiseBeforeStartEdit())
			{
				_selector.Dispose();
				_selector = null;
				EndEdit();
				return;
			}

			Host.Controls.Add(_selector);
			_selector.Bounds = bounds;
			_selector.BringToFront();
			_selector.Focus();
			// Pending messages run here, and an edit can end during them and clear _selector,
			// which is why the next call uses a null check.
			Application.DoEvents();
			_selector?.StartEdit();
		}

		private void SelectorKeyDown(Object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Only unmodified Enter commits and only unmodified Escape cancels.
			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Enter)
				EndEdit();
			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Escape)
				CancelEdit();
		}

		public override void EndEditAndSetData()
		{
			if (_selector != null)
			{
				// A code of 0 is stored as null, meaning nothing is selected.
				SetData(_selector.SelectedCode == 0 ? null : (Object) _selector.SelectedCode);
				Host.Controls.Remove(_selector);
				_selector.Dispose();
				_selector = null;
			}
		}

		public override string ConvertDataToString(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			Object data = GetData(row, dataSource);
			if (data != null)
			{
				// With ShowRawData set, the stored code is shown instead of the item's text.
				if (ShowRawData)
					return (GetData(row, dataSource) ?? String.Empty).ToString();
				return ConvertDataToString(row, dataSource, data, FieldName);
			}
			// The alternative field is consulted only when the main field holds null.
			if (!String.IsNullOrEmpty(AltFieldName))
			{
				data = GetDataByField(AltFieldName, row, dataSource);
				if (data != null)
				{
					if (ShowRawData)
						return data.ToString();

					return ConvertDataToString(row, dataSource, data, AltFieldName);
				}
			}
			return String.Empty;
		}

		private string ConvertDataToString(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource, Object data, string fieldName)
		{
			string dictName = DictionaryName;
			string[] fn = fieldName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// The column's DictionaryName applies only to its own field. For the alternative
			// field, or when no name is set, the name comes from the data source through the first
			// path part.
			if (String.IsNullOrEmpty(dictName) || FieldName != fieldName)
			{
				dictName = dataSource.TryGetObjectName(fn[0]);
			}
			// With no resolvable dictionary this returns null rather than an empty string.
			if (String.IsNullOrEmpty(dictName))
				return null;
			switch (fn.Length)
			{
				case 0: return String.Empty;
				case 1:
					{
						DictionaryObject dictObject = KApp.Context.Repository.GetDictionaryItem(dictName, data.ToInt32());
						if (dictObject == null)
							return String.Empty;
						if (!String.IsNullOrEmpty(ViewField))
							return (string) dictObject[ViewField];
						return dictObject.ToString();
					}
				default:
					{
						DictionaryObject dictObject = null;
						// For "Client.Region", step 0 loads the item whose code is in the row's
						// "Client" field. If "Region" is a dictionary field, step 1 moves into it;
						// otherwise its value is returned as text.
						for (int i = 0; i < fn.Length; i++)
						{
							if (i == 0)
								dictObject = KApp.Context.Repository.GetDictionaryItem(dictName,
									GetData(row, dataSource, fn[i]).ToInt32());
							else if (dictObject?[fn[i]].Field is Prisanix.Metadata.Fields.DictionaryField)
								dictObject = (DictionaryObject) dictObject[fn[i]];
							else if (dictObject != null)
								return (string) dictObject[fn[i]];
							if (dictObject == null)
								return String.Empty;
						}
						if (dictObject == null)
							return String.Empty;
						if (!String.IsNullOrEmpty(ViewField))
							return (string) dictObject[ViewField];
						return dictObject.ToString();
					}
			}
		}

		public virtual DictionaryObject GetDataAsDict(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource, string fieldName)
		{
			string[] fn = fieldName.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries);
			// The column's dictionary name is used only for its own field; for the alternative
			// field, or if no name is set, it comes from the first path part.
			string dictName = DictionaryName;
			if (String.IsNullOrEmpty(dictName) || FieldName != fieldName)
				dictName = dataSource.TryGetObjectName(fn[0]);
			if (String.IsNullOrEmpty(dictName))
				return null;
			// A custom data handler replaces field lookup entirely: the code comes from the
			// handler, which is given the row object.
			if (HasCustomDataHandler())
				return KApp.Context.Repository.GetDictionaryItem(dictName, RaiseGetCustomData(dataSource.GetRow(row)).ToInt32());
			switch (fn.Length)
			{
				case 0: return null;
				case 1: return KApp.Context.Repository.GetDictionaryItem(dictName, GetData(row, dataSource, fieldName).ToInt32());
				default:
				{
					DictionaryObject dictObject = null;
					for (int i = 0; i < fn.Length; i++)
					{
						if (i == 0)
							dictObject = KApp.Context.Repository.GetDictionaryItem(dictName, GetData(row, dataSource, fn[i]).ToInt32());
						else if (dictObject?[fn[i]].Field is Prisanix.Metadata.Fields.DictionaryField)
							dictObject = (DictionaryObject)dictObject[fn[i]];
						else if (dictObject != null)
							return null;
						if (dictObject == null)
							return null;
					}
					return dictObject;
				}
			}
		}

		public override void Open(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			var form = Host.FindBaseForm();
			var dict = GetDataAsDict(row, dataSource, FieldName);
			if (dict != null)
			{
				// Passes whether the host form is modal, so the item opens in a matching way.
				DictionaryUtils.Open(dict.MetaData.ObjectName, dict.Code, form != null && form.Modal, false, form);
			}
			else
			{
				if (!String.IsNullOrEmpty(AltFieldName))
				{
					dict = GetDataAsDict(row, dataSource, AltFieldName);
					if (dict != null)
					{
						DictionaryUtils.Open(dict.MetaData.ObjectName, dict.Code, form != null && form.Modal, false, form);
					}
				}
			}
		}
	}

}
