/*
 * Shows a decimal number in a report cell and resolves its value the same way the date content
 * does. A string parameter is parsed in the invariant culture; otherwise Convert is used, with the
 * stored Value as the last fallback. GetActualStyle adds "Style.Format", "Style.Culture" and
 * "Style.NegativeColor" overrides on top of the text style overrides. GetColor switches to the
 * negative color for values below zero. FindText ignores group separators so that searches match
 * formatted numbers.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using CellReport.Core.Expressions;

namespace CellReport.Core.Contents
{
	[Serializable]
	public class DecimalContent : TextBasedContent
	{
		#region Static fields and constants

		/// <summary>
		/// Right-aligned by default, with the negative color equal to the normal color.
		/// </summary>
		public static readonly DecimalContentStyle DefaultStyle = 
			new DecimalContentStyle(HorizontalAlignment.Right, VerticalAlignment.Middle,
				FontInfo.Default, "Black", "Black", 0, string.Empty, string.Empty, Direction.LeftToRight);

		#endregion

		public DecimalContent(CellManager manager) :
			base(manager)
		{
		}

		/// <summary>
		/// Zero acts as "unset": OnSerialize omits it and Parse leaves it when the element is
		/// absent.
		/// </summary>
		public decimal Value { get; set; }

		public decimal GetValue()
		{
			object obj = GetParamValueByTarget("Value");
			// NumberStyles.Number accepts a sign, a decimal point and thousands separators, so
			// "-1,234.5" yields -1234.5.
			if (obj is string && decimal.TryParse(obj.ToString(), NumberStyles.Number,
				CultureInfo.InvariantCulture, out decimal value))
				return value;

			try
			{
				// Non-string values go through Convert. A string that failed the invariant parse
				// is retried with Convert.ToDecimal. Any exception gives 0, and a null parameter
				// gives the stored Value.
				return obj != null ? Convert.ToDecimal(obj) : Value;
			}
			catch (Exception) 
			{
				return 0;
			}
		}

		public override BaseStyle GetStyle()
		{
			return GetStyle<DecimalContentStyle>() ?? DefaultStyle;
		}

		public override BaseStyle GetActualStyle()
		{
			DecimalContentStyle style = GetStyle() as DecimalContentStyle;
			TextContentStyle textStyle = base.GetActualStyle() as TextContentStyle;

			string format = GetParamValueByTarget("Style.Format") as string ?? style.Format;
			string culture = GetParamValueByTarget("Style.Culture") as string ?? style.Culture;

			// Takes part in GetColor only; it has no effect on the text.
			string negative = GetParamValueByTarget("Style.NegativeColor") as string ?? style.NegativeColor;
			
			return new DecimalContentStyle(textStyle.HAlignment, textStyle.VAlignment,
				textStyle.Font, textStyle.Color, negative, textStyle.Angle, format, culture, textStyle.Direction);
		}

		public override string GetText()
		{
			DecimalContentStyle style = (DecimalContentStyle)GetActualStyle();

			try
			{
				string result;

				// Same three-way choice as for dates. For example, Format "N2" with Culture
				// "en-US" turns 1234.5 into "1,234.50".
				if (string.IsNullOrEmpty(style.Format))
					result = GetValue().ToString(CultureInfo.CurrentCulture);
				else if (string.IsNullOrEmpty(style.Culture))
					result = GetValue().ToString(style.Format);
				else
					result = GetValue().
						ToString(style.Format, CultureInfo.GetCultureInfo(style.Culture));

				return result;
			}
			catch (FormatException)
			{
				// Only a bad format string reaches this fallback.
				return GetValue().ToString(CultureInfo.CurrentCulture);
			}
		}

		internal override string GetColor()
		{
			DecimalContentStyle style = (DecimalContentStyle) GetActualStyle();
			// Strictly below zero uses NegativeColor, so zero keeps the normal color. The value is
			// resolved again here, separately from GetText.
			if (GetValue() < 0)
				return style.NegativeColor;

			return style.Color;
		}

		internal new static DecimalContent Parse(CellManager manager, XElement element)
		{
			DecimalContent content = new DecimalContent(manager);

			if (element.Element("Value") != null)
			{
				// TryParse failure leaves val at 0, so malformed text gives zero instead of
				// throwing. NumberStyles.Any also accepts currency symbols and exponents.
				decimal.TryParse(element.Element("Value").Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val);
				content.Value = val;
			}

			return content;
		}

		protected override XElement OnSerialize(string contentName)
		{
			XElement element = base.OnSerialize(contentName ?? "DecimalContent");
			// Omitting zero matches the default that Parse produces, so round-tripping keeps the
			// value.
			if (Value != decimal.Zero)
				element.Add(new XElement("Value", Value.ToString(CultureInfo.InvariantCulture)));

			return element;
		}

		public override string ToString()
		{
			return "Число";
		}

		public override bool FindText(string text, bool caseSensetive)
		{
			// Both sides lose the current culture's group separator. For example, "1,234.50"
			// becomes "1234.50", so a search for "1234" still matches.
			text = text.Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, string.Empty);
			string normalText = GetText().Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, string.Empty);
			if (caseSensetive) return normalText.Contains(text);
			// For a case-insensitive search both strings are upper-cased in the current culture.
			return normalText.ToUpper().Contains(text.ToUpper());
		}
	}
}
