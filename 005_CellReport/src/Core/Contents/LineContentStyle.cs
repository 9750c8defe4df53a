using System;
using System.Xml.Linq;
using System.Globalization;

namespace CellReport.Core.Contents
{
	/// <summary>
	/// Represents style for <see cref="LineContent" />.
	/// </summary>
	[Serializable]
	public class LineContentStyle : BaseStyle
	{
		/// <summary>
		/// Initializes a new instance of <see cref="LineContentStyle" />.
		/// </summary>
		/// <param name="color">Color for line.</param>
		/// <param name="width">Width for line.</param>
		public LineContentStyle(string color, float width)
		{
			// Width is not range-checked. Only colour is required.
			if (color == null)
				throw new ArgumentNullException("color");

			Color = color;
			Width = width;
		}

		/// <summary>
		/// Gets color for line.
		/// </summary>
		public string Color { get; private set; }

		/// <summary>
		/// Gets width for line.
		/// </summary>
		public float Width { get; private set; }
		
		public override bool Equals(object obj)
		{
			if (base.Equals(obj))
				return true;

			LineContentStyle style = obj as LineContentStyle;
			return style != null && Color.Equals(style.Color) && Width.Equals(style.Width);
		}

		public override int GetHashCode()
		{
			// The hash ignores base state while Equals may return true through base. Equal styles
			// still hash the same when built from the same colour and width.
			return Color.GetHashCode() + Width.GetHashCode();
		}

		internal new static LineContentStyle Parse(XElement element)
		{
			// Color and Width attributes are required. A missing one throws a
			// NullReferenceException.
			float width = UnitsConverter.ParseUnit(element.Attribute("Width").Value, GraphicsUnit.Millimeter);
			return new LineContentStyle(element.Attribute("Color").Value, width);
		}

		protected override XElement OnSerialize(string styleName)
		{
			XElement element = base.OnSerialize(styleName ?? "LineContentStyle");
			element.Add(
				new XAttribute("Color", Color),
				new XAttribute("Width", Width.ToString(CultureInfo.InvariantCulture)));

			return element;
		}
	}
}
