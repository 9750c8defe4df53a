/*
 * Implements the core rendering calls on a WPF DrawingContext, which each method receives as an
 * untyped context and casts. Colour strings are parsed into ARGB by BaseStyle.ParseColor; brushes
 * are cached by colour string and frozen, and pens are cached by colour and thickness, with widths
 * rounded away from zero to whole units before the lookup, so 1.5 and 2 share one pen.
 */
using CellReport.Core;
using CellReport.Core.Contents;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CellReport.Presenters.Wpf
{
	public class Renderer : BaseRenderer
	{
		Dictionary<string, Brush> _brushes = new Dictionary<string, Brush>();

		/// <summary>
		/// Nothing is drawn for LineStyle.None; other styles draw the points as one open, unfilled
		/// polyline starting at points[0].
		/// </summary>
		public override void RenderLines(object context, string color, float lineWidth, LineStyle style, Point[] points)
		{
			if (style != LineStyle.None)
			{
				var dc = (DrawingContext)context;

				Geometry g = new StreamGeometry();
				using (var gtx = ((StreamGeometry)g).Open())
				{
					gtx.BeginFigure(new System.Windows.Point(points[0].X, points[0].Y), false, false);
					gtx.PolyLineTo(Array.ConvertAll(points, p => new System.Windows.Point(p.X, p.Y)), true, false);
				}

				// AwayFromZero rounding turns 0.5 into 1 and 2.5 into 3.
				Pen pen = GetPen(color, Math.Round(lineWidth, MidpointRounding.AwayFromZero));

				dc.DrawGeometry(null, pen, g);
			}
		}

		/// <summary>
		/// Fills with a solid brush of the first colour, without an outline.
		/// </summary>
		public override void RenderFillRect(object context, CellReport.Core.Rectangle rect, float angle, params string[] colors)
		{
			((DrawingContext)context).DrawRectangle(GetBrush(colors[0]), null, rect.ToRect());
		}

		public override void RenderRect(object context, CellReport.Core.Rectangle rect, string color, LineStyle style, float lineWidth)
		{
			var dc = (DrawingContext)context;

			dc.DrawRectangle(null, GetPen(color, Math.Round(lineWidth, MidpointRounding.AwayFromZero)), rect.ToRect());
		}

		/// <summary>
		/// Empty data returns before decoding; otherwise the bytes are decoded through BitmapImage
		/// and scaled into cellRect.
		/// </summary>
		public override void RenderImage(object context, CellReport.Core.Rectangle cellRect, byte[] data)
		{
			if (data.Length == 0)
				return;

			var dc = (DrawingContext)context;

			var image = new System.Windows.Media.Imaging.BitmapImage();
			var mem = new System.IO.MemoryStream(data);
			image.BeginInit();
			image.StreamSource = mem;
			image.EndInit();

			dc.DrawImage(image, cellRect.ToRect());
		}

		public override void RenderText(object context,
			CellReport.Core.Rectangle textRect,
			string text,
			string color,
			HorizontalAlignment h,
			VerticalAlignment v,
			float angle,
			string fontFamily,
			float fontSize,
			FontStyle fontStyle,
			Direction direction)
		{
			var dc = (DrawingContext)context;

			FormattedText ft = new FormattedText(text,
				System.Threading.Thread.CurrentThread.CurrentUICulture,
				 System.Windows.FlowDirection.LeftToRight,
				new Typeface(fontFamily),
				Core.UnitsConverter.ConvertValue(fontSize, GraphicsUnit.Point, GraphicsUnit.Pixel), 
				GetBrush(color),
				new NumberSubstitution(),
				TextFormattingMode.Display);


			// Flags are tested separately, so a style with both Bold and Italic gets both.
			if ((fontStyle & FontStyle.Bold) == FontStyle.Bold)
				ft.SetFontWeight(System.Windows.FontWeights.Bold);

			if ((fontStyle & FontStyle.Italic) == FontStyle.Italic)
				ft.SetFontStyle(System.Windows.FontStyles.Italic);

			// Widths at or below 4 and non-positive heights fall back to 0.01 so both limits stay
			// positive.
			ft.MaxTextHeight = textRect.Height > 0 ? textRect.Height : 0.01;
			ft.MaxTextWidth = textRect.Width > 4 ? textRect.Width - 4 : 0.01;

			// Text is inset 2 pixels on each side: a rect at X 10 with width 100 draws from 12
			// with a maximum width of 96.
			var p = new System.Windows.Point(textRect.X + 2, textRect.Y);

			switch (h)
			{
				case HorizontalAlignment.Left:
					ft.TextAlignment = System.Windows.TextAlignment.Left;
					break;
				case HorizontalAlignment.Center:
					ft.TextAlignment = System.Windows.TextAlignment.Center;
					break;
				case HorizontalAlignment.Right: 
					ft.TextAlignment = System.Windows.TextAlignment.Right;
					break;
			}

			switch (v)
			{
				case VerticalAlignment.Center:
					// ft.Height is measured after the width limit, so wrapped lines count: a
					// 30-high rect with 16-high text moves down 7, while Top keeps the rect's Y.
					p.Y += ((textRect.Height - ft.Height) / 2);
					break;
				case VerticalAlignment.Bottom:
					p.Y += (textRect.Height - ft.Height);
					break;
			}

			dc.DrawText(ft, p);
		}

		/// <summary>
		/// Keyed by PenInfo value equality, so a fresh key built on each call still finds an
		/// earlier pen.
		/// </summary>
		Dictionary<PenInfo, Pen> _pens = new Dictionary<PenInfo, Pen>();

		private Color GetColor(string color)
		{
			byte alpha;
			byte red;
			byte green;
			byte blue;
			BaseStyle.ParseColor(color, out alpha, out red, out green, out blue);

			return Color.FromArgb(alpha, red, green, blue);
		}

		private Brush GetBrush(string color)
		{
			Brush o = null;
			// Keys are exact strings, so two spellings of one colour get separate brushes.
			if (_brushes.TryGetValue(color, out o) == false)
			{
				o = new SolidColorBrush(GetColor(color));
				o.Freeze();
				_brushes.Add(color, o);
			}

			return o;
		}

		private Pen GetPen(string color, double thickness)
		{
			PenInfo pi = new PenInfo()
			{
				Color = color,
				Thickness = thickness
			};

			Pen o = null;
			if (_pens.TryGetValue(pi, out o) == false)
			{
				o = new Pen(GetBrush(color), thickness);
				_pens.Add(pi, o);
			}

			return o;
		}

		/// <summary>
		/// Lookup key for pens: equal when thickness and colour string both match, with a hash that
		/// adds the two hashes.
		/// </summary>
		class PenInfo
		{
			public string Color { get; set; }
			public double Thickness { get; set; }

			public override bool Equals(object obj)
			{
				var o = obj as PenInfo;

				return o.Thickness.Equals(Thickness) && o.Color.Equals(Color);
			}
			public override int GetHashCode()
			{
				return Color.GetHashCode() + Thickness.GetHashCode();
			}
		}
	}
}
