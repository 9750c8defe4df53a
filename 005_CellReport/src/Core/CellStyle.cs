/*
 * A cell style holding a background color name, Borders and Paddings. Construction rejects null
 * for any of the three. The class is read from and written to XML through Parse and OnSerialize.
 * OnSerialize delegates the nested parts to Paddings.Serialize and Borders.Serialize. Defaults on
 * the parse side match what serialization omits, so a transparent, unbordered and unpadded style
 * round-trips to the same values.
 */
using System;
using System.Xml.Linq;

namespace CellReport.Core
{
	[Serializable]
	public class CellStyle : BaseStyle
	{
		public CellStyle(string color)
			: this(color, new Borders(Border.Empty), new Paddings(0))
		{

		}
		public CellStyle(string color, Borders borders, Paddings paddings)
		{
			if (color == null)
			{
				throw new ArgumentNullException(nameof(color));
			}

			if (borders == null)
			{
				throw new ArgumentNullException(nameof(borders));
			}

			if (paddings == null)
			{
				throw new ArgumentNullException(nameof(paddings));
			}

			Color = color;
			Borders = borders;
			Paddings = paddings;
		}
		/// <summary>
		/// This returns true when the base comparison succeeds. Otherwise it compares Color and
		/// Borders only, so two styles that differ only in Paddings are equal. GetHashCode uses the
		/// same two members, which keeps it consistent with this method.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (base.Equals(obj)) return true;

			CellStyle other = obj as CellStyle;

			return other != null
				&& Color == other.Color
				&& Borders.Equals(other.Borders);
		}

		public override int GetHashCode()
		{
			return (Color != null ? Color.GetHashCode() : 0) + Borders.GetHashCode();
		}

		public string Color { get; }
		public Borders Borders { get; }
		public Paddings Paddings { get; }
		public bool HasColor => !string.IsNullOrEmpty(Color) && Color != "Transparent";
		/// <summary>
		/// This is more lenient than Borders.Parse. A Border entry with no Position counts as
		/// "All", a missing Color means "Black", and a missing Weight means 0.3 taken as-is without
		/// unit parsing. A missing Color on the style element means "Transparent", which matches
		/// HasColor being false.
		/// </summary>
		internal static CellStyle Parse(XElement element)
		{
			Paddings paddings = Paddings.Parse(element.Element("Paddings"));
			XElement el6 = element.Element("Borders");
			Borders borders = new Borders(Border.Empty);
			if (el6 != null)
			{
				Border border = Border.Empty;
				Border border2 = Border.Empty;
				Border border3 = Border.Empty;
				Border border4 = Border.Empty;
				Border border5 = Border.Empty;
				foreach (XElement item in el6.Elements("Border"))
				{
					string text = "All";
					if (item.Attribute("Position") != null)
					{
						text = item.Attribute("Position").Value;
					}
					LineStyle lineStyle = LineStyle.Solid;
					if (item.Attribute("Style") != null)
					{
						lineStyle = (LineStyle)System.Enum.Parse(typeof(LineStyle), item.Attribute("Style").Value);
					}
					string color = "Black";
					if (item.Attribute("Color") != null)
					{
						color = item.Attribute("Color").Value;
					}
					float weight = 0.3f;
					if (item.Attribute("Weight") != null)
					{
						weight = UnitsConverter.ParseUnit(item.Attribute("Weight").Value, GraphicsUnit.Millimeter);
					}
					Border border6 = new Border(weight, color, lineStyle);
					switch (text)
					{
						case "All":
							border5 = border6;
							break;
						case "Top":
							border = border6;
							break;
						case "Left":
							border2 = border6;
							break;
						case "Right":
							border3 = border6;
							break;
						case "Bottom":
							border4 = border6;
							break;
					}
				}
				if (border5.Equals(Border.Empty))
				{
					borders = new Borders(border, border2, border3, border4);
				}
				else
				{
					borders = new Borders(border5);
				}
			}
			string color2 = "Transparent";
			if (element.Attribute("Color") != null)
			{
				color2 = element.Attribute("Color").Value;
			}
			return new CellStyle(color2, borders, paddings);
		}
		/// <summary>
		/// When no style name is given, "CellStyle" is passed to the base. The Color attribute is
		/// omitted for null, empty or "Transparent" colors. The padding and border parts contribute
		/// nothing when empty, because their Serialize methods return null and XElement.Add skips
		/// null content.
		/// </summary>
		protected override XElement OnSerialize(string styleName)
		{
			var ce = base.OnSerialize(styleName ?? nameof(CellStyle));
			ce.Add(HasColor ? new XAttribute("Color", Color) : null,
				Paddings.Serialize(),
				Borders.Serialize());
			return ce;
		}
	}
}
