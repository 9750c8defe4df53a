/*
 * An immutable border line made of a weight, a color name and a line style. It compares by value
 * and has a shared Empty instance that the other style types use as the "no border" default.
 */
using System;

namespace CellReport.Core
{
	[Serializable]
	public class Border
	{


		public Border(float weight, string color, LineStyle style)
		{

			Style = style;
			Color = color;
			Weight = weight;
		}

		public static readonly Border Empty = new Border(0, "Transparent", LineStyle.None);

		public float Weight { get; }
		public string Color { get; }
		public LineStyle Style { get; }

		public bool IsEmpty()
		{
			// This compares references, since the == operator is not overloaded. Only the shared
			// Empty instance counts, and a separately built border with the same values does not.
			return this == Empty;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;

			Border other = obj as Border;

			return other != null && Weight == other.Weight && Color == other.Color && Style == other.Style;
		}

		public override int GetHashCode()
		{
			return this.Color.GetHashCode() + (int)this.Style + System.Convert.ToInt32(this.Weight);
		}
	}
}
