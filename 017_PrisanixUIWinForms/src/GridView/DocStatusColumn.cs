/*
 * An icon column that uses a document status number directly as an index into six DPI-scaled
 * images. ConvertDataToString maps the same number to a DocumentStatus and returns a short symbol.
 * Without an application context, the cell draws the first image and its text is empty. The column
 * owns its images and disposes them, and Clone gives the copy its own.
 */
using System;
using Prisanix.UI.WinForms.Controls;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.GridView
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
	public class DocStatusColumn : BaseColumn
	{
		public DocStatusColumn()
		{
			ReadOnly = true;

			Images = DpiHelper.AdjustImages(new List<Image>
			{
				Resources.document_flat, Resources.document_flat_delete2, Resources.document_flat_check, Resources.document_flat_mail, Resources.document_flat_mail_delete2, Resources.document_flat_mail_check
			}, 16, 16).ToList();
		}

		public IList<Image> Images { get; set; }

		public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			int val = 0;
			// Without an application context the data is not read and index 0 is drawn.
			if (Prisanix.KApp.Context != null)
				val = DataConverter.ToInt32(GetData(row, dataSource));

			// A status outside the image list draws nothing.
			if (0 <= val && val < Images.Count)
			{
				Image img = Images[val];
				g.DrawImageUnscaledAndClipped(img,
					new Rectangle(Convert.ToInt32(Math.Max(bounds.X, bounds.X + bounds.Width / 2.0 - img.Width / 2)),
						Convert.ToInt32(Math.Max(bounds.Y, bounds.Y + bounds.Height / 2.0 - img.Height / 2)),
						Convert.ToInt32(Math.Min(img.Width, bounds.Width)),
						Convert.ToInt32(Math.Min(img.Width, bounds.Height))));
			}
		}

		public override string ConvertDataToString(int row, GridDataSourceBase dataSource)
		{
			if (Prisanix.KApp.Context != null)
			{
				DocumentStatus value = (DocumentStatus)DataConverter.ToInt32(GetData(row, dataSource));

				// Only these three statuses produce text; a registered document gets a check mark,
				// and every other value gives an empty string.
				switch (value)
				{
					case DocumentStatus.Unregistered:
						return "";
					case DocumentStatus.Deleted:
						return "X";
					case DocumentStatus.Registered:
						return "\u2713";
				}
			}
			return "";
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Images are disposed with the column; clones hold their own copies, so this does not
			// affect them.
			foreach (Image image in Images)
			{
				image?.Dispose();
			}
		}

		public override BaseColumn Clone()
		{
			var col = (DocStatusColumn)base.Clone();
			col.Images = Images.Select(i => (Image)i.Clone()).ToList();
			return col;
		}
	}
}
