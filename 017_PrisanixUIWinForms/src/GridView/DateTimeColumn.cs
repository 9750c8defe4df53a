/*
 * A grid column for date and time values. It renders them through the column's formatting when
 * present, otherwise through Format. It edits them with a DateTimePicker placed over the cell.
 * Enter or focus loss calls EndEdit, Escape calls CancelEdit, and EndEditAndSetData writes the
 * picker's value back and disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
	public class DateTimeColumn : BaseTextColumn
	{
		private DateTimePicker _dateTimePicker;

		public DateTimeColumn()
		{
			// Default pattern is day.month.year with 24-hour time; the same string drives the
			// picker's CustomFormat.
			this.Format = "dd.MM.yyyy HH:mm:ss";
		}

		public string Format { get; set; }

		public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			object value = GetData(row, dataSource);
			// A null value draws no text, only what the base render paints.
			if (value != null)
			{
				DateTime dateValue = DataConverter.ToDateTime(value);
				string str = HasFormatting() ? FormatData(dateValue) : dateValue.ToString(Format);
				DrawString(g, str, bounds);
			}
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
			_dateTimePicker = new DateTimePicker
			{
				Format = DateTimePickerFormat.Custom,
				CustomFormat = Format
			};
			_dateTimePicker.LostFocus += DateTimePickerLostFocus;

			_dateTimePicker.Bounds = bounds;
			_dateTimePicker.Font = new System.Drawing.Font(TextFont.FontFamily, 10F);
			_dateTimePicker.KeyDown += DateTimePickerKeyDown;
			// With null data the picker keeps its initial value, and EndEditAndSetData writes that
			// value back, so ending an edit on an empty cell stores a date.
			if (data != null)
			{
				_dateTimePicker.Value = DataConverter.ToDateTime(data);
			}

			// When vetoed, the picker is disposed before ever being added to Host.
			if (!this.RaiseBeforeStartEdit())
			{
				_dateTimePicker.Dispose();
				_dateTimePicker = null;
				EndEdit();
				return;
			}

			Host.Controls.Add(_dateTimePicker);
			_dateTimePicker.BringToFront();
			_dateTimePicker.Focus();
		}

		private void DateTimePickerKeyDown(object sender, KeyEventArgs e)
		{
			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Return)
				EndEdit();

			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Escape)
				CancelEdit();
		}

		private void DateTimePickerLostFocus(object sender, EventArgs e)
		{
			EndEdit();
		}

		public override void EndEditAndSetData()
		{
			if (_dateTimePicker != null)
			{
				// LostFocus is detached before removal so disposing the picker does not trigger
				// EndEdit again.
				_dateTimePicker.LostFocus -= DateTimePickerLostFocus;
				SetData(_dateTimePicker.Value);

				Host.Controls.Remove(_dateTimePicker);
				_dateTimePicker.Dispose();
				_dateTimePicker = null;
			}
		}
	}
}
