/*
 * Draws a grid cell's value as text and edits it in place with a multiline TextBox laid over the
 * host control. Enter or focus loss ends the edit, and Escape cancels it. EndEditAndSetData writes
 * the text back and disposes the box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.GridView
{
	public class TextColumn : BaseTextColumn
	{
		private CustomTextBox _textBox;

		public TextColumn()
		{
			// This default of 4096 characters is applied to the editor in StartEdit.
			MaxLength = 4096;
		}

		public int MaxLength { get; set; }

		public override void Render(Graphics g, RectangleF bounds, int row, Abstractions.Grid.GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);
			// In raw mode the value's ToString is drawn, with null as empty; otherwise the
			// column's own conversion is used.
			var text = ShowRawData ? (GetData(row, dataSource) ?? string.Empty).ToString() : ConvertDataToString(row, dataSource);
			DrawString(g, text, bounds);
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
			_textBox = new CustomTextBox();
			_textBox.LostFocus += TextBoxLostFocus;
			_textBox.KeyDown += TextBoxKeyDown;
			_textBox.Bounds = bounds;
			// Multiline together with AutoSize off lets the box take the full cell height from
			// Bounds.
			_textBox.Multiline = true;
			_textBox.MaxLength = MaxLength;
			_textBox.Font = TextFont;
			_textBox.MouseDoubleClick += _textBox_MouseDoubleClick;
			if (data != null)
			{
				_textBox.Text = data.ToString();
			}

			// If a handler vetoes the edit, the box is disposed before it is ever added to the
			// host.
			if (!RaiseBeforeStartEdit())
			{
				_textBox.Dispose();
				_textBox = null;
				EndEdit();
				return;
			}

			Host.Controls.Add(_textBox);
			_textBox.BringToFront();
			_textBox.Focus();
		}

		private void TextBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Only plain Enter and Escape act; keys with modifiers reach the box unchanged.
			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Return)
			{
				EndEdit();
			}

			if (!e.Alt && !e.Control && !e.Shift && e.KeyCode == Keys.Escape)
			{
				CancelEdit();
			}
		}

		private void _textBox_MouseDoubleClick(object sender, MouseEventArgs e)
		{
		}

		private void TextBoxLostFocus(object sender, EventArgs e)
		{
			EndEdit();
		}

		public override void EndEditAndSetData()
		{
			if (_textBox != null)
			{
				// LostFocus is unhooked first so that removing and disposing the focused box
				// cannot call EndEdit again.
				_textBox.LostFocus -= TextBoxLostFocus;
				SetData(_textBox.Text);
				Host.Controls.Remove(_textBox);
				_textBox.Dispose();
				_textBox = null;
			}
		}

		/// <summary> Элемент TextBox с возможностью задания высоты</summary>
		private class CustomTextBox : TextBox
		{
			public CustomTextBox()
			{
				AutoSize = false;
			}

			/// <summary>
			/// Sealed, so the constructor's virtual call cannot reach an override in a subclass.
			/// </summary>
			public sealed override bool AutoSize
			{
				set { base.AutoSize = value; }
				get { return base.AutoSize; }
			}
		}
	}
}
