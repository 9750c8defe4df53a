/*
 * A grid column that stores a code and shows it as display text, editing it with a drop-down list.
 * Items come from an assigned DataSource, read through ValueMember and DisplayMember. Without one,
 * they come from a named dictionary queried through the repository or from a named metadata
 * domain, loaded once into a cached list. ConvertDataToString fills a value-to-text map on first
 * use and reuses it until DataSource is set again. StartEdit places a combo box over the cell.
 * Enter or focus loss calls EndEdit, Escape calls CancelEdit, and EndEditAndSetData writes the
 * selection back and disposes the combo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Query;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.GridView
{
	public class ComboBoxColumn : BaseTextColumn
	{
		private ComboBox _selector;
		private object _dataSource;

		/// <summary>
		/// Lookup from stored value to display text, filled lazily by ConvertDataToString; replaced
		/// with an empty map whenever DataSource is set, so labels from an earlier source are not
		/// reused.
		/// </summary>
		private Dictionary<object, object> _valueDisplayDict = new Dictionary<object, object>();
		/// <summary>
		/// Null until CheckDictList runs; after that it is never reloaded, even if DictionaryName
		/// or DomainName change.
		/// </summary>
		private List<Item> _dictList;

		public string ValueMember { get; set; }

		public string DisplayMember { get; set; }

		public string DictionaryName { get; set; }

		public string DomainName { get; set; }

		public object DataSource
		{
			get { return _dataSource; }
			set
			{
				_dataSource = value;
				_valueDisplayDict = new Dictionary<object, object>();
			}
		}

		/// <summary>
		/// Loads the dictionary or domain items once. DictionaryName takes precedence over
		/// DomainName, and if neither is set the list is empty, so later calls skip the load.
		/// </summary>
		private void CheckDictList()
		{
			if (_dictList == null)
			{
				if (!string.IsNullOrEmpty(DictionaryName))
				{
					// Each row's Code is unboxed to int and Name cast to string, so columns of
					// other types throw here.
					_dictList =
						Prisanix.KApp.Context.Repository.ExecuteQuery(new DictCodeNameTemplate(DictionaryName, Prisanix.KApp.Context)).AsEnumerable().
							Select(r => new Item { Code = (int)r["Code"], Name = (string)r["Name"] }).ToList();
				}
				else if (!string.IsNullOrEmpty(DomainName))
				{
					// First throws if no metadata domain has the given name; names are localized,
					// codes kept as stored.
					_dictList =
						new List<Item>(
							Prisanix.KApp.Context.Metadata.Domains.First(d => d.ObjectName == DomainName).Values.Select(
								v => new Item { Code = v.Code, Name = LocalHelper.LocalizeText(v.Name) }));
				}
				else
				{
					_dictList = new List<Item>();
				}
			}
		}

		public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			string text = ConvertDataToString(row, dataSource);
			DrawString(g, text, bounds);
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
			// Two ways to preselect: by index into the dictionary list, or by value for a bound
			// DataSource.
			int selectedIndex = -1;
			object selectedValue = null;
			_selector = new ComboBox
			{
				Font = new System.Drawing.Font(TextFont.FontFamily, 10F),
				DropDownStyle = ComboBoxStyle.DropDownList,
				DataSource = DataSource
			};

			// Narrow columns get a 75-pixel drop-down so entries are not cut to the cell width.
			if (ActualWidth < 75.0)
			{
				_selector.DropDownWidth = 75;
			}

			if (_selector.DataSource != null)
			{
				_selector.ValueMember = ValueMember;
				_selector.DisplayMember = DisplayMember;

				// Only an int value is preselected; other types leave the selection unset.
				if (data is Int32)
				{
					int code = Convert.ToInt32(data);
					selectedValue = code;
				}
			}
			else if (!string.IsNullOrEmpty(DictionaryName) || !string.IsNullOrEmpty(DomainName))
			{
				CheckDictList();
				_selector.ValueMember = "Code";
				_selector.DisplayMember = "Name";

				if (_dictList != null)
				{
					_selector.DataSource = _dictList;
					// IndexOf relies on Item.Equals, which compares Code only, so a probe without
					// a Name finds the entry; for data 5 it returns the index of the item with
					// Code 5, or -1, which leaves nothing selected.
					selectedIndex = _dictList.IndexOf(new Item { Code = DataConverter.ToInt32(data) });
				}
			}
			else
				throw new PrisanixException("");

			// Handlers are attached before the veto check; on veto the combo is disposed along
			// with them.
			_selector.KeyDown += SelectorKeyDown;
			_selector.LostFocus += SelectorLostFocus;

			// When vetoed, the combo is disposed without ever being added to Host, and the edit is
			// ended.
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
			// Selection is applied only after the combo is parented to Host and focused, so its
			// binding to the data source is in place when SelectedIndex or SelectedValue is set.
			if (selectedIndex >= 0)
				_selector.SelectedIndex = selectedIndex;
			if (selectedValue != null)
				_selector.SelectedValue = selectedValue;
		}

		private void SelectorLostFocus(object sender, EventArgs e)
		{
			EndEdit();
		}

		private void SelectorKeyDown(object sender, KeyEventArgs e)
		{
			// Only unmodified Enter and Escape are handled; other keys go to the combo as usual.
			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Return)
				EndEdit();

			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Escape)
				CancelEdit();
		}

		public override void EndEditAndSetData()
		{
			if (_selector != null)
			{
				// LostFocus is detached first so that removing and disposing the combo does not
				// call EndEdit again.
				_selector.LostFocus -= SelectorLostFocus;

				// With nothing selected the cell keeps its old value.
				if (_selector.SelectedValue != null)
					SetData(_selector.SelectedValue);

				Host.Controls.Remove(_selector);
				_selector.Dispose();
				_selector = null;
			}
		}

		public override string ConvertDataToString(int row, GridDataSourceBase dataSource)
		{
			object data = GetData(row, dataSource);

			// Values wrapped in a Property are unwrapped before formatting or lookup.
			Property property = data as Property;
			if (property != null)
				data = property.GetValue();

			string result = string.Empty;

			// Column formatting takes precedence; the value-to-text map is then not used.
			if (HasFormatting())
			{
				result = FormatData(data);
			}
			else
			{
				// The map is built once; if the source yields no pairs it stays empty and is
				// rebuilt on every call.
				if (_valueDisplayDict.Count == 0)
				{
					if (_dataSource != null)
					{
						var dataSourceEnumerable = DataSource as System.Collections.IEnumerable;
						if (dataSourceEnumerable != null)
						{
							foreach (object value in dataSourceEnumerable)
							{
								// KDataRow items are read by column name. Reflection below also
								// runs on them, and if it finds matching properties that pair
								// overwrites the first.
								KDataRow dataRow = value as KDataRow;
								if (dataRow != null)
								{
									_valueDisplayDict[dataRow[ValueMember]] = dataRow[DisplayMember];
								}
								if (value != null)
								{
									// Items lacking either named property are skipped.
									PropertyInfo valueMemberProperty = value.GetType().GetProperty(ValueMember);
									PropertyInfo displayMemberProperty = value.GetType().GetProperty(DisplayMember);

									if (displayMemberProperty != null && valueMemberProperty != null)
									{
										_valueDisplayDict[valueMemberProperty.GetValue(value, null)] = displayMemberProperty.GetValue(value, null);
									}
								}
							}
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(DictionaryName) || !string.IsNullOrEmpty(DomainName))
						{
							CheckDictList();
							if (_dictList != null)
								foreach (var item in _dictList)
								{
									_valueDisplayDict[item.Code] = item.Name;
								}
						}
					}
				}

				if (data != null)
				{
					// Dictionary and domain keys are boxed int codes, and a boxed value of another
					// numeric type would not match them, so the value is converted first.
					if (!string.IsNullOrEmpty(DictionaryName) || !string.IsNullOrEmpty(DomainName))
					{
						data = DataConverter.ToInt32(data);
					}

					object obj;
					// A value missing from the map, or mapped to null, renders as an empty string.
					if (_valueDisplayDict.TryGetValue(data, out obj))
					{
						if (obj != null)
							result = obj.ToString();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Equality and hash both rest on Code alone, so items with equal codes count as the same
		/// for IndexOf and hashing.
		/// </summary>
		private class Item
		{
			public int Code { get; set; }

			public string Name { get; set; }

			public override bool Equals(object obj)
			{
				var x = obj as Item;
				// A non-Item or null argument makes x?.Code null, and comparing an int with null
				// yields false.
				return this.Code == x?.Code;
			}

			public override int GetHashCode()
			{
				return Code;
			}
		}
}
}
