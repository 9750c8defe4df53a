/*
 * An icon column that shows whether a dictionary row is an element or a group and whether it is
 * deleted. It reads two flag fields, or a custom data handler's value, and turns them into an
 * index into six DPI-scaled images. ConvertDataToString gives the same state as letters. The
 * column owns its images: Dispose releases them and Clone gives the copy its own.
 */
using System;
using Prisanix.UI.WinForms.Controls;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.GridView
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
	public class DictStatusColumn : BaseColumn
	{
		/// <summary>
		/// Values compared with the deleted and group flag fields; any other value counts as not
		/// deleted or as an element.
		/// </summary>
		private const int NotDeleted = 0;
		private const int Deleted = 1;

		private const int Element = 0;
		private const int Group = 1;

		public DictStatusColumn()
		{
			ReadOnly = true;
			Width = 30;
			ReadOnly = true;
			// Index order: 0 element, 1 deleted element, 2 group, 3 deleted group, then two
			// open-folder images that only a custom handler's value can select.
			Images =
				DpiHelper.AdjustImages(new List<Image>
				{
					Resources.document_flat, Resources.document_flat_delete2, Resources.folder, Resources.folder_delete2,
					Resources.folder_open, Resources.folder_open_delete2
				}, 16, 16).ToList();
		}

		public IList<Image> Images { get; set; }

		public string IsGroupFieldName { get; set; }

		public string DeletedFieldName { get; set; }

		public override void Render(Graphics g, RectangleF bounds, int row, GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			int res = 0;

			// A custom handler's value is used directly as the image index.
			if (HasCustomDataHandler())
			{
				res = DataConverter.ToInt32(GetData(row, dataSource));
			}
			else
			{
				// A null field name falls back to the default field names in DictionaryMetadata.
				int isGroup = DataConverter.ToInt32(GetDataByField(IsGroupFieldName ?? DictionaryMetadata.IsGroupFieldName, row, dataSource));
				int isDeleted = DataConverter.ToInt32(GetDataByField(DeletedFieldName ?? DictionaryMetadata.DeletedFieldName, row, dataSource));

				// E.g. isGroup 1 with isDeleted 1 gives index 3; isGroup 0 with isDeleted 0 leaves
				// index 0.
				if (isGroup != Group)
				{
					if (isDeleted == Deleted)
						res = 1;
				}
				else
				{
					if (isDeleted != Deleted)
						res = 2;
					else
						res = 3;
				}
			}

			
			// An out-of-range index draws nothing.
			if (0 <= res && res < Images.Count)
			{
				Image img = Images[res];
				// Centers the image in the cell; Math.Max keeps it from starting left of or above
				// the cell, and the size is clipped to the cell.
				g.DrawImageUnscaledAndClipped(img,
					new Rectangle(Convert.ToInt32(Math.Max(bounds.X, bounds.X + bounds.Width / 2.0 - img.Width / 2)),
						Convert.ToInt32(Math.Max(bounds.Y, bounds.Y + bounds.Height / 2.0 - img.Height / 2)),
						Convert.ToInt32(Math.Min(img.Width, bounds.Width)),
						Convert.ToInt32(Math.Min(img.Width, bounds.Height))));
			}
		}

		public override string ConvertDataToString(int row, GridDataSourceBase dataSource)
		{
			// Text form reads IsGroupFieldName and DeletedFieldName, falling back to the default
			// metadata fields when not set.
			int isGroup = DataConverter.ToInt32(GetData(row, dataSource, IsGroupFieldName ?? DictionaryMetadata.IsGroupFieldName));
			int isDeleted = DataConverter.ToInt32(GetData(row, dataSource, DeletedFieldName ?? DictionaryMetadata.DeletedFieldName));

			// E for element, X for deleted element, G for group, GX for deleted group.
			return isGroup != Group
				? (isDeleted != Deleted ? "E" : "X")
				: (isDeleted != Deleted ? "G" : "GX");
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Each column disposes its own images; Clone copies them so that disposing one column
			// leaves the other's intact.
			foreach (Image image in Images)
			{
				image?.Dispose();
			}
		}

		public override BaseColumn Clone()
		{
			var col = (DictStatusColumn)base.Clone();
			col.Images = Images.Select(i => (Image)i.Clone()).ToList();
			return col;
		}
	}
}
