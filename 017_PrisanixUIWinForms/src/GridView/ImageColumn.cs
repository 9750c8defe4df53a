/*
 * Draws one image centred in each cell. The column is read-only and is left out of export. Integer
 * values index into Images, and string values name an image fetched through
 * ControlsHelper.GetImage and cached per column. Dispose releases the cached images, and it
 * releases the Images list too when DisposeImages is set. Clone gives the copy its own empty cache
 * and, when DisposeImages is set, its own image copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Prisanix.UI.WinForms.GridView
{
	public class ImageColumn : BaseColumn
	{
		/// <summary>
		/// Only non-null lookups are cached, so an unknown name is looked up again on every render.
		/// </summary>
		private Dictionary<string, Image> _imageDictionary = new Dictionary<string, Image>();

		public bool DisposeImages { get; set; } = true;

		public ImageColumn()
		{
			ReadOnly = true;
		}

		public override bool ExcludeFromExport => true;

		public IList<Image> Images { get; set; }

		public override void Render(Graphics g, RectangleF bounds, int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			Object value = GetData(row, dataSource);
			if (value == null)
				return;
			Image image = null;
			if (value is Int32 || value is Byte || value is Int16 || value is Int64) // Номер изображения из коллекции
			{
				if (Images != null)
				{
					int ind = Convert.ToInt32(value);
					// An index outside the list draws nothing.
					if (0 <= ind && ind < Images.Count)
						image = Images[ind];
				}
			}
			if (value is String && !_imageDictionary.TryGetValue(value.ToString(), out image)) // Имя ресурсного изображения
			{
				image = Prisanix.UI.WinForms.Controls.ControlsHelper.GetImage(value.ToString());
				if (image != null)
					_imageDictionary.Add(value.ToString(), image);
			}
			// Example: with bounds X=10 and Width=100 and a 40-pixel image, x = max(10, 10+50-20)
			// = 40. An image larger than the cell starts at the cell edge and is clipped to the
			// cell size.
			if (image != null)
				g.DrawImageUnscaledAndClipped(image, new Rectangle(
						Convert.ToInt32(Math.Max(bounds.X, bounds.X + bounds.Width / 2 - image.Width / 2)),
						Convert.ToInt32(Math.Max(bounds.Y, bounds.Y + bounds.Height / 2 - image.Height / 2)),
						Convert.ToInt32(Math.Min(image.Width, bounds.Width)),
						Convert.ToInt32(Math.Min(image.Height, bounds.Height))
					));
		}

		protected override void Dispose(bool disposing)
		{
			if (_imageDictionary != null)
			{
				foreach (string s in _imageDictionary.Keys)
				{
					if (_imageDictionary[s] != null)
						_imageDictionary[s].Dispose();
				}
			}
			if (DisposeImages)
			{
				foreach (Image i in Images ?? new Image[0])
				{
					if (i != null)
						i.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		public override BaseColumn Clone()
		{
			ImageColumn result = (ImageColumn) base.Clone();
			// Images are copied only when the clone will dispose them, so two columns never both
			// dispose the same instances.
			if (Images != null && result.DisposeImages)
				result.Images = Images.Select(i => (Image) i.Clone()).ToList();
			result._imageDictionary = new Dictionary<string, Image>();
			return result;
		}
	}
}
