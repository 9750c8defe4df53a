/*
 * Holds the four sides of a cell border as Border values, each required to be non-null. It groups
 * equal neighbouring sides into chains, which are bit masks built from the side flags. The type
 * converts to and from a "Borders" XML element. Parse and Serialize round-trip with each other:
 * four equal non-empty sides are written as one "All" entry and read back as a uniform border.
 * GetChains computes its result once and caches it. This is sound only because the sides and
 * Border values cannot change after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CellReport.Core
{
	[Serializable]
	public class Borders
	{
		[Serializable]
		public enum BordersChain
		{
			None = 0,
			LeftTopRightBottom = Left | Top | Right | Bottom,
			LeftTopRight = Left | Top | Right,
			TopRightBottom = Top | Right | Bottom,
			RightBottomLeft = Right | Bottom | Left,
			BottomLeftTop = Bottom | Left | Top,
			LeftTop = Left | Top,
			TopRight = Top | Right,
			RightBottom = Right | Bottom,
			LeftBotom = Left | Bottom,
			Left = 8,
			Top = 4,
			Right = 2,
			Bottom = 1
		}

		/// <summary>
		/// This caches the result of GetChains. It stays null until the first call and is never
		/// reset.
		/// </summary>
		private Borders.BordersChain[] _chains;

		public Borders(Border all)
			: this(all, all, all, all)
		{

		}
		/// <summary>
		/// The parameter order is top, left, right, bottom, which differs from the order of the
		/// property declarations.
		/// </summary>
		public Borders(Border top, Border left, Border right, Border bottom)
		{
			if (top == null)
			{
				throw new ArgumentNullException(nameof(top));
			}

			if (left == null)
			{
				throw new ArgumentNullException(nameof(left));
			}

			if (right == null)
			{
				throw new ArgumentNullException(nameof(right));
			}

			if (bottom == null)
			{
				throw new ArgumentNullException(nameof(bottom));
			}
			Top = top;
			Left = left;
			Right = right;
			Bottom = bottom;
		}

		public Border Top { get; }
		public Border Left { get; }
		public Border Right { get; }
		public Border Bottom { get; }

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;

			Borders other = obj as Borders;

			return other != null && Left.Equals(other.Left) && Top.Equals(other.Top) && Right.Equals(other.Right) &&
				   Bottom.Equals(other.Bottom);
		}

		public override int GetHashCode()
		{
			return this.Left.GetHashCode() + this.Top.GetHashCode() + this.Right.GetHashCode() + this.Bottom.GetHashCode();
		}

		/// <summary>
		/// This tests each side by value against Border.Empty. A side built with weight 0,
		/// "Transparent" and None therefore also counts as empty here.
		/// </summary>
		public bool IsEmpty()
		{
			return this.Left.Equals(Border.Empty) && this.Top.Equals(Border.Empty) && this.Right.Equals(Border.Empty) &&
				   this.Bottom.Equals(Border.Empty);
		}

		/// <summary>
		/// This is true when all four sides are equal by value, including the case where all four
		/// are empty.
		/// </summary>
		public bool IsRectangle()
		{
			return Left.Equals(Top) && Top.Equals(Right) && Right.Equals(Bottom);
		}

		/// <summary>
		/// This checks the side bits in the fixed order Left, Top, Right, Bottom and returns the
		/// first side that is present. For example, TopRightBottom (7) has no Left bit, so Top is
		/// returned. None returns Border.Empty.
		/// </summary>
		public Border GetFirstInChain(Borders.BordersChain chain)
		{
			if ((chain & BordersChain.Left) == BordersChain.Left)
			{
				return Left;
			}

			if ((chain & BordersChain.Top) == BordersChain.Top)
			{
				return Top;
			}

			if ((chain & BordersChain.Right) == BordersChain.Right)
			{
				return Right;
			}

			if ((chain & BordersChain.Bottom) == BordersChain.Bottom)
			{
				return Bottom;
			}
			return Border.Empty;
		}

		/// <summary>
		/// This groups sides that share the same Border into chains, preferring the largest group
		/// first: all four sides, then any three in sequence, then adjacent pairs. Each remaining
		/// non-empty side that no chain covers is appended as a single-side chain. For example,
		/// with Top, Right and Bottom thin black and Left thick red, the result is [TopRightBottom,
		/// Left]. A fully empty Borders yields an empty array.
		/// </summary>
		public Borders.BordersChain[] GetChains()
		{
			if (_chains == null)
			{
				var chains = new List<BordersChain>(4);
				if (!IsEmpty())
				{

					// Reaching this branch means not every side is empty by value, so the four
					// equal sides form one closed outline.
					if (IsRectangle())
					{
						chains.Add(BordersChain.LeftTopRightBottom);
					}
					else if (Left.Equals(Top) && Top.Equals(Right) && !Left.IsEmpty())
					{
						chains.Add(BordersChain.LeftTopRight);
						chains.Add(BordersChain.Bottom);
					}
					else if (Top.Equals(Right) && Right.Equals(Bottom) && !Top.IsEmpty())
					{
						chains.Add(BordersChain.TopRightBottom);
						chains.Add(BordersChain.Left);
					}
					else if (Right.Equals(Bottom) && Bottom.Equals(Left) && !Right.IsEmpty())
					{
						chains.Add(BordersChain.RightBottomLeft);
						chains.Add(BordersChain.Top);
					}
					else if (Bottom.Equals(Left) && Left.Equals(Top) && !Bottom.IsEmpty())
					{
						chains.Add(BordersChain.BottomLeftTop);
						chains.Add(BordersChain.Right);
					}
					else
					{
						// No three sides in a row match, so equal adjacent pairs are collected.
						// More than one pair can be added, for example LeftTop together with
						// RightBottom.
						if (Left.Equals(Top) && !Left.IsEmpty())
						{
							chains.Add(BordersChain.LeftTop);
						}

						if (Top.Equals(Right) && !Top.IsEmpty())
						{
							chains.Add(BordersChain.TopRight);
						}

						if (Right.Equals(Bottom) && !Right.IsEmpty())
						{
							chains.Add(BordersChain.RightBottom);
						}

						if (Left.Equals(Bottom) && !Left.IsEmpty())
						{
							chains.Add(BordersChain.LeftBotom);
						}
					}
					// This sweep adds every non-empty side not yet covered by any chain bit, so
					// each visible side ends up in at least one chain.
					if (!Left.IsEmpty())
					{
						if (!chains.Any(c => (c & BordersChain.Left) == BordersChain.Left))
						{
							chains.Add(BordersChain.Left);
						}
					}
					if (!Top.IsEmpty())
					{
						if (!chains.Any(c => (c & BordersChain.Top) == BordersChain.Top))
						{
							chains.Add(BordersChain.Top);
						}
					}
					if (!Right.IsEmpty())
					{
						if (!chains.Any(c => (c & BordersChain.Right) == BordersChain.Right))
						{
							chains.Add(BordersChain.Right);
						}
					}
					if (!Bottom.IsEmpty())
					{
						if (!chains.Any(c => (c & BordersChain.Bottom) == BordersChain.Bottom))
						{
							chains.Add(BordersChain.Bottom);
						}
					}
				}
				_chains = chains.ToArray();
			}
			return _chains;
		}
		/// <summary>
		/// This reads child "Border" elements. Entries without a Position attribute are skipped,
		/// and unknown positions are ignored. The Weight and Color attributes are read without a
		/// null check. Style defaults to Solid, and a name that is not a LineStyle makes Enum.Parse
		/// throw. A later entry for the same position replaces an earlier one. A null element gives
		/// all sides empty.
		/// </summary>
		internal static Borders Parse(System.Xml.Linq.XElement element)
		{
			Borders borders = new Borders(Border.Empty);
			if (element != null)
			{
				Border top = Border.Empty;
				Border left = Border.Empty;
				Border right = Border.Empty;
				Border bottom = Border.Empty;
				Border all = Border.Empty;
				foreach (System.Xml.Linq.XElement item in element.Elements("Border"))
				{
					if (item.Attribute("Position") != null)
					{
						LineStyle lineStyle = LineStyle.Solid;
						if (item.Attribute("Style") != null)
						{
							lineStyle = (LineStyle)System.Enum.Parse(typeof(LineStyle), item.Attribute("Style").Value);
						}
						Border border = new Border(UnitsConverter.ParseUnit(item.Attribute("Weight").Value, GraphicsUnit.Millimeter), item.Attribute("Color").Value, lineStyle);
						string value = item.Attribute("Position").Value;
						switch (value)
						{
							case "All":
								all = border;
								break;
							case "Top":
								top = border;
								break;
							case "Left":
								left = border;
								break;
							case "Right":
								right = border;
								break;
							case "Bottom":
								bottom = border;
								break;
						}
					}
				}
				// An "All" entry that differs from Empty overrides every per-side entry. For
				// example, All plus Top yields four copies of All.
				if (all.Equals(Border.Empty))
				{
					borders = new Borders(top, left, right, bottom);
				}
				else
				{
					borders = new Borders(all);
				}
			}
			return borders;
		}
		/// <summary>
		/// This returns null when every side is empty, so the caller can omit the element. The
		/// Style enum is written by name, which Parse accepts, and the weight uses invariant
		/// culture so the decimal separator stays fixed.
		/// </summary>
		internal System.Xml.Linq.XElement Serialize()
		{
			if (this.IsEmpty()) return null;

			if (!IsEmpty() && IsRectangle())
			{
				return new System.Xml.Linq.XElement("Borders", new System.Xml.Linq.XElement("Border",
					new System.Xml.Linq.XAttribute("Position", "All"),
					new System.Xml.Linq.XAttribute("Style", this.Top.Style),
					new System.Xml.Linq.XAttribute("Color", this.Top.Color),
					new System.Xml.Linq.XAttribute("Weight", Top.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture))));
			}
			// When the sides are not all equal, each non-empty side is written in the order Top,
			// Left, Right, Bottom. Empty sides are left out and Parse restores them as
			// Border.Empty.
			System.Xml.Linq.XElement borders = new System.Xml.Linq.XElement("Borders");
			if (!this.Top.IsEmpty())
			{
				borders.Add(new System.Xml.Linq.XElement("Border",
					new System.Xml.Linq.XAttribute("Position", "Top"),
					new System.Xml.Linq.XAttribute("Style", Top.Style),
					new System.Xml.Linq.XAttribute("Color", Top.Color),
					new System.Xml.Linq.XAttribute("Weight", Top.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture))));
			}
			if (!this.Left.IsEmpty())
			{
				borders.Add(new System.Xml.Linq.XElement("Border",
					new System.Xml.Linq.XAttribute("Position", "Left"),
					new System.Xml.Linq.XAttribute("Style", Left.Style),
					new System.Xml.Linq.XAttribute("Color", Left.Color),
					new System.Xml.Linq.XAttribute("Weight", Left.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture))));
			}
			if (!this.Right.IsEmpty())
			{
				borders.Add(new System.Xml.Linq.XElement("Border",
					new System.Xml.Linq.XAttribute("Position", "Right"),
					new System.Xml.Linq.XAttribute("Style", Right.Style),
					new System.Xml.Linq.XAttribute("Color", Right.Color),
					new System.Xml.Linq.XAttribute("Weight", Right.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture))));
			}
			if (!this.Bottom.IsEmpty())
			{
				borders.Add(new System.Xml.Linq.XElement("Border",
					new System.Xml.Linq.XAttribute("Position", "Bottom"),
					new System.Xml.Linq.XAttribute("Style", Bottom.Style),
					new System.Xml.Linq.XAttribute("Color", Bottom.Color),
					new System.Xml.Linq.XAttribute("Weight", Bottom.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture))));
			}
			return borders;
		}
	}
}
