/*
 * Immutable text styling: alignment, font, color, rotation angle and direction. Equality and
 * hashing compare these values. Parse reads them from XML attributes and child elements, supplying
 * defaults for any that are missing. OnSerialize writes enums by name, which Enum.Parse reads
 * back.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	/// <summary>
	/// Represents style for <see cref="TextContent" />.
	/// </summary>
	[Serializable]
	public class TextContentStyle : BaseStyle
	{
		#region Static fields and constants

		/// <summary>
		/// Center and Middle here differ from the Left and Top defaults that Parse applies to
		/// missing alignment attributes.
		/// </summary>
		public static readonly TextContentStyle DefaultStyle = 
			new TextContentStyle(HorizontalAlignment.Center, VerticalAlignment.Middle,
				FontInfo.Default, "Black");

		#endregion

		/// <summary>
		/// Initializes a new instance of <see cref="TextContentStyle" />.
		/// </summary>
		/// <param name="h">Horizontal alignment.</param>
		/// <param name="v">Vertical alignment.</param>
		/// <param name="font">Font for text.</param>
		/// <param name="color">Color for text.</param>
		public TextContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color, float angle, Direction direction)
		{
			Direction = direction;
			HAlignment = h;
			VAlignment = v;

			// Font and color are mandatory; a null for either throws ArgumentNullException.
			if(font==null)
				throw new ArgumentNullException("font");
			Font = font;

			if (color == null)
				throw new ArgumentNullException("color");
			Color = color;
			Angle = angle;
		}

		/// <summary>
		/// Shorthand for an unrotated, left-to-right style.
		/// </summary>
		public TextContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color)
			: this(h, v, font, color, 0.0f, Direction.LeftToRight)
		{
		}

		/// <summary>
		/// Gets horizontal alignment.
		/// </summary>
		public HorizontalAlignment HAlignment { get; }

		/// <summary>
		/// Gets vertical alignment.
		/// </summary>
		public VerticalAlignment VAlignment { get; }


		/// <summary>
		/// Gets text direction
		/// </summary>
		public Direction Direction { get; }

		/// <summary>
		/// Gets font for text.
		/// </summary>
		public FontInfo Font { get; }

		/// <summary>
		/// Gets color for text.
		/// </summary>
		public string Color { get; }


		/// <summary>
		/// Gets angle of rotation (0..360 degrees)
		/// </summary>
		public float Angle { get; }

		public override bool Equals(object obj)
		{
			// If base equality already holds, the fields are not compared.
			if (base.Equals(obj))
				return true;

			TextContentStyle style = obj as TextContentStyle;
			// Comparing the angle against float.Epsilon means it must be effectively identical.
			// The GetType check stops a plain TextContentStyle from equalling a subclass instance
			// whose text fields match.
			return style != null && Color == style.Color && Direction==style.Direction &&
				   HAlignment == style.HAlignment && VAlignment == style.VAlignment &&
				   Math.Abs(Angle - style.Angle) < float.Epsilon && Font.Equals(style.Font) && 
				   GetType() == style.GetType();
		}

		public override int GetHashCode()
		{
			// Summing the field hashes gives equal styles equal hash codes.
			return Color.GetHashCode() + HAlignment.GetHashCode() + 
				VAlignment.GetHashCode() + Font.GetHashCode() + Direction.GetHashCode() + Angle.GetHashCode();
		}

		internal static TextContentStyle Parse(XElement element)
		{
			// Missing attributes default to LeftToRight, 0, "Black", Left and Top.
			Direction dir = Direction.LeftToRight;
			if(element.Attribute("Direction")!=null)
				dir = (Direction) Enum.Parse(typeof (Direction), element.Attribute("Direction")?.Value ?? "LeftToRight");
			float angle = 0;
			if (element.Attribute("Angle") != null)
				angle = float.Parse(element.Attribute("Angle")?.Value ?? "0", CultureInfo.InvariantCulture); 
			string color = "Black";
			if (element.Attribute("Color") != null)
				color = element.Attribute("Color")?.Value;

			HorizontalAlignment h = HorizontalAlignment.Left;
			VerticalAlignment v = VerticalAlignment.Top;
			if (element.Element("Alignment") != null)
			{
				if (element.Element("Alignment")?.Attribute("Horizontal") != null)
					h = (HorizontalAlignment)Enum.Parse(typeof(HorizontalAlignment), element.Element("Alignment")?.Attribute("Horizontal")?.Value ?? "");
				if (element.Element("Alignment")?.Attribute("Vertical") != null)
					v = (VerticalAlignment)Enum.Parse(typeof(VerticalAlignment), element.Element("Alignment")?.Attribute("Vertical")?.Value ?? "");
			}

			FontInfo font = FontInfo.Parse(element.Element("Font"));

			return new TextContentStyle(h, v, font, color, angle, dir);
		}

		protected override XElement OnSerialize(string styleName)
		{
			XElement element = base.OnSerialize(styleName ?? "TextContentStyle");
			// Enum values serialize by member name, for example "Center", and the angle as
			// invariant text, which is the form Parse expects.
			element.Add(
				new XAttribute("Color", Color),
				new XAttribute("Direction", Direction),
				new XAttribute("Angle", Angle.ToString(CultureInfo.InvariantCulture)),
				new XElement("Alignment",
					new XAttribute("Horizontal", HAlignment),
					new XAttribute("Vertical", VAlignment)),
				Font.Serialize());

			return element;
		}
			
	}
}
