/*
 * Extends the format style with a separate color for negative numbers. Equality and hashing
 * include that color. Parse builds on FormatContentStyle.Parse and re-reads the horizontal
 * alignment so that it defaults to Right instead of the text-style default of Left. OnSerialize
 * always writes the NegativeColor attribute, which Parse reads back.
 */
using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	[Serializable]
	public class DecimalContentStyle : FormatContentStyle
	{
		public DecimalContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color, 
			string negativeColor, float angle, string format, string culture, Direction direction) : base(h, v, font, color, angle, format, culture, direction)
		{
			NegativeColor = negativeColor;
		}

		public string NegativeColor { get; private set; }

		public override bool Equals(object obj)
		{
			DecimalContentStyle style = obj as DecimalContentStyle;
			// Requires the base fields to be equal (the text-style check also compares exact
			// runtime types) and an equal NegativeColor.
			return style != null && base.Equals(obj) && NegativeColor.Equals(style.NegativeColor);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() + NegativeColor.GetHashCode();
		}

		internal new static DecimalContentStyle Parse(XElement element)
		{
			FormatContentStyle formatStyle = FormatContentStyle.Parse(element);

			// TextContentStyle.Parse defaults to Left, so the attribute is read again here to give
			// numbers a Right default. An explicit "Horizontal" attribute still wins.
			HorizontalAlignment v = HorizontalAlignment.Right;
			if (element.Element("Alignment") != null && element.Element("Alignment").Attribute("Horizontal") != null)
				v = (HorizontalAlignment)Enum.Parse(typeof(HorizontalAlignment), element.Element("Alignment").Attribute("Horizontal").Value);

			// Without the attribute, negative values use the normal text color.
			string negativeColor = formatStyle.Color;
			if (element.Attribute("NegativeColor") != null)
				negativeColor = element.Attribute("NegativeColor").Value;

			return new DecimalContentStyle(v, formatStyle.VAlignment, formatStyle.Font, 
				formatStyle.Color, negativeColor, formatStyle.Angle, formatStyle.Format, formatStyle.Culture, 
				formatStyle.Direction);
		}

		protected override XElement OnSerialize(string styleName)
		{
			XElement element = base.OnSerialize(styleName ?? "DecimalContentStyle");
			// Written unconditionally, so a serialized style always carries its own negative
			// color.
			element.Add(new XAttribute("NegativeColor", NegativeColor));
			return element;
		}
	}
}
