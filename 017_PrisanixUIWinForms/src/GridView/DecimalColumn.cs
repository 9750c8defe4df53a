/*
 * A numeric grid column that rounds values to a display scale, formats them with group separators,
 * and draws non-positive results in NegativeColor. Editing uses a Calculator control whose scale
 * can come from a context expression. Accepting or losing focus calls EndEdit and cancelling calls
 * CancelEdit; EndEditAndSetData then writes the value back. In row-number mode the cell shows the
 * 1-based row index instead of data.
 */
using System;
using System.Drawing;
using System.Runtime;
using System.Windows.Forms;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.GridView
{
	public class DecimalColumn : BaseTextColumn
	{
		/// <summary>
		/// Default scale of 2; ViewDecimalScale, when set, overrides it for display only, while the
		/// editor starts from DecimalScale.
		/// </summary>
		private int _decimalScale = 2;
		private string _decimalScaleFromContext = null;
		private int? _viewDecimalScale = null;

		private Calculator _calc;
		private Color _negativeColor = Color.Red;
		private string _format;

		public DecimalColumn()
		{
			ContentAlignment = ContentAlignment.MiddleRight;
		}

		public bool IsRowNumber { get; set; }

		/// <summary>
		/// Row-number columns opt out of numeric sorting and report no export scale.
		/// </summary>
		public override bool PreferNumericSort => !IsRowNumber;

		public override int? ExportDecimalScale => IsRowNumber ? null : (int?)DecimalScale;

		public Color NegativeColor
		{
			get { return _negativeColor; }
			set { if (_negativeColor != value) { _negativeColor = value; OnPropertyChanged("NegativeColor"); } }
		}
		
		public int DecimalScale
		{
			get { return _decimalScale; }
			set
			{
				if (_decimalScale != value)
				{
					_decimalScale = value;
					OnPropertyChanged("DecimalScale");
				}
			}
		}

		public string DecimalScaleFromContext
		{
			get { return _decimalScaleFromContext; }
			set
			{
				if (_decimalScaleFromContext != value)
				{
					_decimalScaleFromContext = value;
					OnPropertyChanged("DecimalScaleFromContext");
				}
			}
		}

		public int? ViewDecimalScale
		{
			get { return _viewDecimalScale; }
			set
			{
				if (_viewDecimalScale != value)
				{
					_viewDecimalScale = value;
					OnPropertyChanged("ViewDecimalScale");
				}
			}
		}

		public string Format
		{
			get { return _format; }
			set
			{
				if (_format != value)
				{
					_format = value;
					OnPropertyChanged("Format");
				}
			}
		}

		public string GetFormat()
		{
			// Pads the pattern with zeros to the scale, e.g. scale 2 gives "#,##0.00"; with the
			// sections added the result is "#,##0.00;-#,##0.00;-", which shows zero as "-". An
			// explicit Format replaces all of this.
			string format = "#,##0.".PadRight("#,##0.".Length + (ViewDecimalScale ?? DecimalScale), '0');
			format = format + ";-" + format + ";-";
			return Format ?? format;
		}

		public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			decimal value = DataConverter.ToDecimal(GetData(row, dataSource));

			// A zero value falls back to AltFieldName when one is configured.
			if (value == decimal.Zero && !string.IsNullOrEmpty(AltFieldName))
			{
				value = DataConverter.ToDecimal(GetDataByField(AltFieldName, row, dataSource));
			}

			// Rounds half away from zero: at scale 2, 2.345 becomes 2.35 and -2.345 becomes -2.35.
			decimal val = decimal.Round(value, ViewDecimalScale ?? DecimalScale,
				MidpointRounding.AwayFromZero);

			string str = HasFormatting() ? FormatData(val) : val.ToString(GetFormat());

			// Only values above zero use Color; zero and negatives use NegativeColor.
			DrawString(g, str, bounds, val > decimal.Zero ? Color : NegativeColor);
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
			// A calculator left from an earlier edit is removed and disposed before a new one is
			// made.
			if (_calc != null)
			{
				Host.Controls.Remove(_calc);
				_calc.Dispose();
			}

			var calc = new Calculator
			{
				AcceptEnter = true
			};
			calc.LostFocus += CalcOnLostFocus;
			calc.ValueAccepted += CalcOnValueAccepted;
			calc.ValueCanceled += CalcOnValueCanceled;
			calc.Font = TextFont;
			calc.DecimalScale = DecimalScale;
			if (data != null)
			{
				calc.Value = DataConverter.ToDecimal(data);
			}

			// When vetoed, the new calculator is disposed without being added to Host.
			if (!RaiseBeforeStartEdit())
			{
				calc.Dispose();
				EndEdit();
				return;
			}

			// The context expression is evaluated against the host's adapter and overrides
			// DecimalScale for this edit only.
			if (!string.IsNullOrEmpty(DecimalScaleFromContext))
			{
				var wg = Host.Tag as BaseControlAdapter;
				if (wg != null)
				{
					calc.DecimalScale = DataConverter.ToInt32(wg.GetValueOrRunExpression(DecimalScaleFromContext));
				}
			}

			// Value is assigned again after the scale may have changed, so the calculator holds it
			// under the final scale.
			if (data != null)
			{
				calc.Value = DataConverter.ToDecimal(data);
			}

			Host.Controls.Add(calc);
			// The calculator's button is shown only when the cell is at least 80 pixels wide.
			calc.ShowButton = bounds.Width >= 80;
			calc.Bounds = bounds;
			calc.BringToFront();
			calc.Focus();

			// Stored only once the calculator is shown, so EndEditAndSetData sees just a placed
			// editor.
			_calc = calc;
		}

		private void CalcOnLostFocus(object sender, EventArgs eventArgs)
		{
			EndEdit();
		}

		private void CalcOnValueCanceled(object sender, EventArgs eventArgs)
		{
			// LostFocus is detached first so focus leaving the closing calculator does not also
			// call EndEdit.
			if (_calc != null)
				_calc.LostFocus -= CalcOnLostFocus;
			CancelEdit();
		}

		private void CalcOnValueAccepted(object sender, EventArgs eventArgs)
		{
			if (_calc != null)
				_calc.LostFocus -= CalcOnLostFocus;
			EndEdit();
		}

		public override void EndEditAndSetData()
		{
			// Commits only a calculator that still has a parent; the value is read before removal
			// and disposal.
			if (_calc?.Parent != null)
			{
				decimal val = _calc.Value;
				Host?.Controls.Remove(_calc);
				SetData(val);

				if (_calc != null)
				{
					_calc.Dispose();
					_calc = null;
				}
			}
		}

		public override object GetData(int row, GridDataSourceBase dataSource)
		{
			// Row 0 shows 1, row 1 shows 2, and so on.
			if (IsRowNumber)
				return row + 1;
			else
				return base.GetData(row, dataSource);
		}
	}
}
