/*
 * Draws a straight line between two points within a cell. The color and width come from the
 * assigned LineContentStyle, falling back to black at 0.25. Parse reads the four endpoint
 * coordinates from XML attributes, and OnSerialize writes them back as invariant-culture numbers.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
	[Serializable]
	public class LineContent : BaseContent
	{
		#region Static fields and constants

		/// <summary>
		/// Used when no LineContentStyle is assigned.
		/// </summary>
		public static readonly LineContentStyle DefaultStyle = 
			new LineContentStyle("Black", 0.25f);

		#endregion

		public LineContent(CellManager manager) : 
			base(manager)
		{
		}

		/// <summary>
		/// StartX, StartY, EndX and EndY are plain floats and are not converted here; the units
		/// come from how Parse reads them.
		/// </summary>
		public float StartX { get; set; }

		public float StartY { get; set; }

		public float EndX { get; set; }

		public float EndY { get; set; }

		public override BaseStyle GetStyle()
		{
			return GetStyle<LineContentStyle>() ?? DefaultStyle;
		}

		/// <summary>
		/// All four coordinates are required and read in millimetres; OnSerialize writes them.
		/// </summary>
		internal new static LineContent Parse(CellManager manager, XElement element)
		{
			// If an attribute is absent, Attribute(...) returns null and reading .Value throws, so
			// a partial element fails instead of defaulting to zero.
			return new LineContent(manager)
			{
				StartX = UnitsConverter.ParseUnit(element.Attribute("StartX").Value, GraphicsUnit.Millimeter),
				StartY = UnitsConverter.ParseUnit(element.Attribute("StartY").Value, GraphicsUnit.Millimeter),
				EndX = UnitsConverter.ParseUnit(element.Attribute("EndX").Value, GraphicsUnit.Millimeter),
				EndY = UnitsConverter.ParseUnit(element.Attribute("EndY").Value, GraphicsUnit.Millimeter)
			};
		}

		protected override XElement OnSerialize(string contentName)
		{
			XElement element = base.OnSerialize(contentName ?? "LineContent");
			// The invariant culture keeps a '.' decimal point whatever the machine culture is. For
			// example, 12.5 is written as "12.5".
			element.Add(
				new XAttribute("StartX", StartX.ToString(CultureInfo.InvariantCulture)),
				new XAttribute("StartY", StartY.ToString(CultureInfo.InvariantCulture)),
				new XAttribute("EndX", EndX.ToString(CultureInfo.InvariantCulture)),
				new XAttribute("EndY", EndY.ToString(CultureInfo.InvariantCulture)));
			return element;
		}
	}
}
