using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	/// <summary>
	/// Represents style for <see cref="FormatContent" />.
	/// </summary>
	[Serializable]
	public class FormatContentStyle : TextContentStyle
	{
		/// <summary>
		/// Initializes a new instance of <see cref="FormatContentStyle" />.
		/// </summary>
		/// <param name="h">Horizontal alignment.</param>
		/// <param name="v">Vertical alignment.</param>
		/// <param name="font">Font for text.</param>
		/// <param name="color">Color for text.</param>
		/// <param name="format">
		/// Format for converting data. If empty string is specified, string representation
		/// of data is used.
		/// </param>
		/// <param name="culture">
		/// Culture for converting data. If format and culture is a empty strings, string 
		/// representation of data is used.
		/// </param>
		public FormatContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color, float angle, 
			string format, string culture, Direction direction) : base(h, v, font, color, angle, direction)
		{
			Format = format;
			Culture = culture;
		}

		/// <summary>
		/// Gets format for converting data.
		/// </summary>
		public string Format { get; protected set; }

		/// <summary>
		/// Gets culture for converting data.
		/// </summary>
		public string Culture { get; private set; }
		
		/// <summary>
		/// Format and Culture must be non-null. Parse always supplies empty strings at minimum.
		/// </summary>
		public override bool Equals(object obj)
		{
			FormatContentStyle style = obj as FormatContentStyle;
			return style != null && base.Equals(obj) && 
				Format.Equals(style.Format) && Culture.Equals(style.Culture);
		}

		public override int GetHashCode()
		{
			// A hash built as a sum stays consistent with Equals, since equal styles give equal
			// parts.
			return base.GetHashCode() + Format.GetHashCode() + Culture.GetHashCode();
		}

		internal new static FormatContentStyle Parse(XElement element)
		{
			TextContentStyle textStyle = TextContentStyle.Parse(element);

			// A missing Format element or attribute leaves an empty string. Empty means plain
			// current-culture output in the content types.
			string format = string.Empty;
			if (element.Element("Format") != null && element.Element("Format").Attribute("Text") != null)
				format = element.Element("Format").Attribute("Text").Value;

			string culture = string.Empty;
			if (element.Element("Format") != null && element.Element("Format").Attribute("Culture") != null)
				culture = element.Element("Format").Attribute("Culture").Value;

			return new FormatContentStyle(textStyle.HAlignment, textStyle.VAlignment, textStyle.Font,
				textStyle.Color, textStyle.Angle, format, culture, textStyle.Direction);
		}

		protected override XElement OnSerialize(string styleName)
		{
			XElement element = base.OnSerialize(styleName ?? "FormatContentStyle");
			// Both attributes are always written, even when empty, so a round trip restores empty
			// strings rather than nulls.
			element.Add(new XElement("Format", 
				new XAttribute("Text", Format),
				new XAttribute("Culture", Culture)));

			return element;
		}
	}
}
