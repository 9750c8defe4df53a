/*
 * Shows a date-time value in a report cell. GetValue takes the value from the parameter targeted
 * at "Value" when there is one, and otherwise from the stored Value property. GetActualStyle
 * starts from the text style overrides of the base class and then applies "Style.Format" and
 * "Style.Culture" overrides. GetText formats the resolved value with that combined style. Parse
 * and OnSerialize round-trip Value as invariant-culture XML, with DateTime.MinValue treated as
 * "unset".
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	[Serializable]
	public class DateTimeContent : TextBasedContent
	{
		#region Static fields and constants

		/// <summary>
		/// Used when no DateTimeContentStyle is assigned. Its empty format and culture make GetText
		/// fall back to the current culture's default date text.
		/// </summary>
		public static readonly DateTimeContentStyle DefaultStyle = 
			new DateTimeContentStyle(HorizontalAlignment.Center, VerticalAlignment.Middle,
				FontInfo.Default, "Black", 0, string.Empty, string.Empty, Direction.LeftToRight);

		/// <summary>
		/// Fixed placeholder returned by GetValue when no value is set or a conversion fails, so
		/// the cell always has a concrete date to show.
		/// </summary>
		private static readonly DateTime DefaultDateTimeForView =
			new DateTime(1999, 12, 31, 23, 59, 59);

		#endregion

		public DateTimeContent(CellManager manager) :
			base(manager)
		{
		}

		public override BaseStyle GetStyle()
		{
			// When the typed style lookup yields null, the shared DefaultStyle is used.
			return GetStyle<DateTimeContentStyle>() ?? DefaultStyle;
		}

		public override BaseStyle GetActualStyle()
		{
			DateTimeContentStyle style = GetStyle() as DateTimeContentStyle;
			// The base call applies the color, font, alignment, angle and direction overrides;
			// only format and culture are added here.
			TextContentStyle textStyle = base.GetActualStyle() as TextContentStyle;

			// An override counts only when the parameter value is a string; any other type falls
			// back to the style's own value.
			string format = GetParamValueByTarget("Style.Format") as string ?? style.Format;
			string culture = GetParamValueByTarget("Style.Culture") as string ?? style.Culture;

			return new DateTimeContentStyle(textStyle.HAlignment, textStyle.VAlignment,
				textStyle.Font, textStyle.Color, textStyle.Angle, format, culture, textStyle.Direction);
		}

		public override string GetText()
		{
			DateTimeContentStyle style = (DateTimeContentStyle)GetActualStyle();

			try
			{
				string result;

				// Three cases. With no format, the current culture's default text is used. With a
				// format but no culture, for example "dd.MM.yyyy", the format is applied in the
				// current culture. With both, the named culture is used.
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
				// An invalid format string ends up here and falls back to unformatted
				// current-culture text.
				return GetValue().ToString(CultureInfo.CurrentCulture);
			}
		}

		public DateTime GetValue()
		{
			object obj = GetParamValueByTarget("Value");
			if (obj is string)
			{
				// A string parameter is first parsed exactly with the style's Format in the
				// invariant culture. If that fails, including when Format is empty, it falls
				// through to Convert.ToDateTime below.
				if (DateTime.TryParseExact(obj as string, ((DateTimeContentStyle)GetActualStyle()).Format,
					CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
				{
					return parsedDate;
				}
			}

			try
			{
				// With no parameter the stored Value is used. MinValue means "not set" and is
				// replaced by the placeholder.
				return obj != null ? Convert.ToDateTime(obj) : 
					Value == DateTime.MinValue ? DefaultDateTimeForView : Value;
			}
			catch (FormatException)
			{
				return DefaultDateTimeForView;
			}
			catch (InvalidCastException)
			{
				return DefaultDateTimeForView;
			}
		}

		#region Parameters

		/// <summary>
		/// MinValue is the unset marker: OnSerialize omits it and a missing "Value" element leaves
		/// it in place.
		/// </summary>
		private DateTime _value = DateTime.MinValue;
		public DateTime Value
		{
			get { return _value; }
			set { _value = value; }
		}

		#endregion

		/// <summary>
		/// A "Value" element must hold invariant-culture date text; DateTime.Parse throws on
		/// malformed text.
		/// </summary>
		internal new static DateTimeContent Parse(CellManager manager, XElement element)
		{
			DateTimeContent content = new DateTimeContent(manager);

			if (element.Element("Value") != null)
				content.Value = DateTime.Parse(element.Element("Value").Value, CultureInfo.InvariantCulture);

			return content;
		}

		protected override XElement OnSerialize(string contentName)
		{
			XElement element = base.OnSerialize(contentName ?? "DateTimeContent");
			// Skipping MinValue keeps the output symmetric with Parse, which leaves the default
			// when the element is absent.
			if (Value != DateTime.MinValue)
				element.Add(new XElement("Value", Value.ToString(CultureInfo.InvariantCulture)));

			return element;
		}

		public override string ToString()
		{
			// A fixed display label, the same for every value.
			return "Дата и время";
		}
	}
}
