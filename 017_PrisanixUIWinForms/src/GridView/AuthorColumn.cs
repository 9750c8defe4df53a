/*
 * Draws and edits a grid cell that holds a user's Guid code, showing the user's name instead.
 * Render and ConvertDataToString map the code to a name through a dictionary. That dictionary is
 * filled once from the application's users, sorted by name. StartEdit overlays the cell with a
 * drop-down list bound to that same sorted list. Plain Enter or losing focus calls EndEdit, and
 * plain Escape calls CancelEdit. EndEditAndSetData writes the selected user's Code back through
 * SetData, then removes and disposes the combo.
 */
using Prisanix.Database;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.GridView
{
	/// <summary>Колонка с автором</summary>
	public class AuthorColumn : BaseTextColumn
	{
		public override void Render(System.Drawing.Graphics g, System.Drawing.RectangleF bounds, int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			string displayText;
			if (HasFormatting())
			{
				//Если формат есть, то выводим данные в формате
				displayText = FormatData(GetData(row, dataSource));
			}
			else
			{
				Guid code = DataConverter.ToGuid(GetData(row, dataSource));
				FillList();
				// A code with no matching user leaves displayText null, so nothing readable is
				// drawn.
				_valueDisplayDict.TryGetValue(code, out displayText);
			}
			Color = Color.Black;
			DrawString(g, displayText, bounds, null);

		}

		ComboBox _selector;

		List<Prisanix.Users.User> _usersList;

		private readonly Dictionary<Guid, string> _valueDisplayDict = new Dictionary<Guid, string>();

		private void FillList()
		{
			// The list and dictionary are built only on the first call; every later call reuses
			// them as they were then.
			if (_usersList == null)
			{
				_usersList = Prisanix.KApp.Context.Users.Users.OrderBy(u => u.Name).ToList();
				foreach (var user in _usersList)
				{
					_valueDisplayDict[user.Code] = user.Name;
				}
			}
		}

		public override void StartEdit(System.Drawing.Rectangle bounds, object data)
		{
			_selector = new ComboBox { Font = new Font(TextFont.FontFamily, 10), DropDownStyle = ComboBoxStyle.DropDownList };
			// A column narrower than 75 still gets a drop-down list 75 wide.
			if (ActualWidth < 75)
			{
				_selector.DropDownWidth = 75;
			}

			FillList();

			_selector.ValueMember = "Code";
			_selector.DisplayMember = "Name";
			_selector.DataSource = _usersList;
			Prisanix.Users.User u = new Prisanix.Users.User(Prisanix.KApp.Context.Metadata.Users.ObjectName, Prisanix.KApp.Context.Name);
			u.Code = DataConverter.ToGuid(data);
			// ind is -1 when no list entry equals u, and then no item is preselected.
			int ind = _usersList.IndexOf(u);

			_selector.KeyDown += SelectorKeyDown;
			_selector.LostFocus += SelectorLostFocus;
			Host.Controls.Add(_selector);
			_selector.Bounds = bounds;
			_selector.BringToFront();
			_selector.Focus();
			if (ind >= 0)
			{
				_selector.SelectedIndex = ind;
			}
		}

		private void SelectorLostFocus(object sender, EventArgs e)
		{
			EndEdit();
		}

		void SelectorKeyDown(object sender, KeyEventArgs e)
		{
			// Only Enter or Escape with no modifier keys react.
			if (e.Alt == false && e.Control == false && e.Shift == false && e.KeyCode == Keys.Return)
			{
				EndEdit();
			}
			if (e.Alt == false && e.Control == false && e.Shift == false && e.KeyCode == Keys.Escape)
			{
				CancelEdit();
			}
		}

		public override void EndEditAndSetData()
		{
			if (_selector != null)
			{
				// LostFocus is detached first so removing and disposing the focused combo does not
				// call EndEdit again.
				_selector.LostFocus -= SelectorLostFocus;
				SetData(_selector.SelectedValue);
				Host.Controls.Remove(_selector);
				_selector.Dispose();
				_selector = null;
			}
		}

		/// <summary>Конвертирует данные ячейки в строку</summary>
		/// <param name="row">Строка данных</param>
		/// <param name="dataSource">Источник данных</param>
		/// <returns>Данные ячейки в строковом представлении</returns>
		public override string ConvertDataToString(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			Guid code = DataConverter.ToGuid(GetData(row, dataSource));
			FillList();
			string display;
			// Returns null for a code that matches no user.
			_valueDisplayDict.TryGetValue(code, out display);
			return display;
		}
	}
}
