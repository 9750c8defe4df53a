/*
 * Four padding distances: left, top, right and bottom. The class compares by value and converts to
 * and from a "Paddings" XML element of "Padding" entries whose text is the distance. Serialize
 * writes one "All" entry when every side is equal, and otherwise writes one entry per non-zero
 * side. Parse reads either form back and fills missing sides with zero.
 */
using System;

namespace CellReport.Core
{
	[Serializable]
	public class Paddings
	{
		public Paddings(float all)
			: this(all, all, all, all)
		{

		}
		public Paddings(float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public float Left { get; }
		public float Top { get; }
		public float Right { get; }
		public float Bottom { get; }

		public bool IsEmpty()
		{
			return this.Top == 0 && this.Left == 0 && this.Right == 0 && this.Bottom == 0;
		}

		public bool IsIdentical()
		{
			return Left == Top && Top == Right && Right == Bottom;
		}
		/// <summary>
		/// The Equals comparison is per side, using float.Equals. It matches GetHashCode, which
		/// sums the four side hashes.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;

			Paddings other = obj as Paddings;

			return other != null && Left.Equals(other.Left) && Top.Equals(other.Top) && Right.Equals(other.Right) &&
				   Bottom.Equals(other.Bottom);
		}

		public override int GetHashCode()
		{
			return this.Left.GetHashCode() + this.Top.GetHashCode() + this.Right.GetHashCode() + this.Bottom.GetHashCode();
		}
		/// <summary>
		/// Each "Padding" element's text is read with millimetres as the default unit. A missing
		/// Position means "All", and unknown positions are ignored. A non-zero All overrides every
		/// per-side value, so All=2 with Top=5 gives 2 on every side. An All of 0 falls back to the
		/// sides, so All=0 with Left=3 gives a left padding of 3. A null element yields zero
		/// padding.
		/// </summary>
		internal static Paddings Parse(System.Xml.Linq.XElement element)
		{
			Paddings paddings = new Paddings(0);
			if (element != null)
			{
				float top = 0;
				float left = 0;
				float right = 0;
				float bottom = 0;
				float all = 0;
				foreach (System.Xml.Linq.XElement item in element.Elements("Padding"))
				{
					string text = "All";
					if (item.Attribute("Position") != null)
					{
						text = item.Attribute("Position").Value;
					}
					switch (text)
					{
						case "All":
							all = UnitsConverter.ParseUnit(item.Value, GraphicsUnit.Millimeter);
							break;
						case "Top":
							top = UnitsConverter.ParseUnit(item.Value, GraphicsUnit.Millimeter);
							break;
						case "Left":
							left = UnitsConverter.ParseUnit(item.Value, GraphicsUnit.Millimeter);
							break;
						case "Right":
							right = UnitsConverter.ParseUnit(item.Value, GraphicsUnit.Millimeter);
							break;
						case "Bottom":
							bottom = UnitsConverter.ParseUnit(item.Value, GraphicsUnit.Millimeter);
							break;
					}
				}
				if (all == 0)
				{
					paddings = new Paddings(left, top, right, bottom);
				}
				else
				{
					paddings = new Paddings(all);
				}
			}
			return paddings;
		}
		/// <summary>
		/// This returns null when all four sides are zero, so the caller can drop the element.
		/// Values are written in invariant culture with no unit suffix.
		/// </summary>
		internal System.Xml.Linq.XElement Serialize()
		{
			if (this.IsEmpty()) return null;
			// This is the same equality test as IsIdentical. Four equal sides collapse into a
			// single "All" entry, which Parse expands back to four sides.
			if (Left == Top && Top == Right && Right == Bottom)
			{
				return new System.Xml.Linq.XElement("Paddings", new System.Xml.Linq.XElement("Padding",
					new System.Xml.Linq.XAttribute("Position", "All"), this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			}
			// Only non-zero sides are written, in the order Top, Left, Right, Bottom. An omitted
			// side reads back as zero.
			System.Xml.Linq.XElement paddings = new System.Xml.Linq.XElement("Paddings");
			if (this.Top != 0)
			{
				paddings.Add(new System.Xml.Linq.XElement("Padding",
					new System.Xml.Linq.XAttribute("Position", "Top"), this.Top.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			}
			if (this.Left != 0)
			{
				paddings.Add(new System.Xml.Linq.XElement("Padding",
					new System.Xml.Linq.XAttribute("Position", "Left"), this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			}
			if (this.Right != 0)
			{
				paddings.Add(new System.Xml.Linq.XElement("Padding",
					new System.Xml.Linq.XAttribute("Position", "Right"), this.Right.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			}
			if (this.Bottom != 0)
			{
				paddings.Add(new System.Xml.Linq.XElement("Padding",
					new System.Xml.Linq.XAttribute("Position", "Bottom"), this.Bottom.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			}
			return paddings;
		}
	}
}
