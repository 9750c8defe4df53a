/*
 * Shows the text of a document header for a cell holding a document Guid, and opens the referenced
 * document. StartEdit and EndEditAndSetData do nothing, so the column offers no in-place editor.
 * Open tries FieldName and then AltFieldName, and a dotted path steps through nested document
 * fields.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.Drawing.Design;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls;
using Prisanix.Licensing;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.GridView
{
	public class LinkToDocumentColumn : BaseTextColumn
	{
		public LinkToDocumentColumn()
		{
		}

		public override void Render(Graphics g, RectangleF bounds, int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			base.Render(g, bounds, row, dataSource);

			string s = ConvertDataToString(row, dataSource);
			DrawString(g, s, bounds);
		}

		public override void StartEdit(Rectangle bounds, object data)
		{
		}

		public override void EndEditAndSetData()
		{
		}
		/// <summary>
		/// Display reads only FieldName and loads just the header, with no alternative-field
		/// fallback.
		/// </summary>
		public override string ConvertDataToString(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			Object data = GetData(row, dataSource);
			if (data != null)
			{
				if (ShowRawData)
					return (GetData(row, dataSource) ?? String.Empty).ToString();
				// A Guid with no matching header shows as an empty string.
				Prisanix.Objects.DocumentHeaderObject docObject = KApp.Context.Repository.GetDocumentHeader(data.ToGuid());
				if (docObject != null)
					return docObject.ToString();
			}
			return String.Empty;
		}

		public virtual DocumentObject GetDataAsDoc(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource, string fieldName)
		{
			string[] fn = fieldName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// A custom data handler, when present, supplies the Guid from the row object in place
			// of the field value.
			if (HasCustomDataHandler())
				return KApp.Context.Repository.GetDocument(RaiseGetCustomData(dataSource.GetRow(row)).ToGuid());
			switch (fn.Length)
			{
				case 0: return null;
				case 1: return KApp.Context.Repository.GetDocument(GetData(row, dataSource, fieldName).ToGuid());
				default:
					{
						DocumentObject docObject = null;
						for (int i = 0; i < fn.Length; i++)
						{
							if (i == 0)
								docObject = KApp.Context.Repository.GetDocument(GetData(row, dataSource, fn[i]).ToGuid());
							else if (docObject?[fn[i]].Field is Prisanix.Metadata.Fields.DocumentField)
								docObject = (DocumentObject)docObject[fn[i]];
							else if (docObject != null)
								return null;
							if (docObject == null)
								return null;
						}
						return docObject;
					}
			}
		}

		public override void Open(int row, Prisanix.UI.Abstractions.Grid.GridDataSourceBase dataSource)
		{
			var form = Host.FindBaseForm();
			var doc = GetDataAsDoc(row, dataSource, FieldName);
			if (doc != null)
			{
				DocumentUtils.Open(doc.Code, form);
			}
			else
			{
				// The alternative field is tried only when the main field resolves to no document.
				if (!String.IsNullOrEmpty(AltFieldName))
				{
					doc = GetDataAsDoc(row, dataSource, AltFieldName);
					if (doc != null)
					{
						DocumentUtils.Open(doc.Code, form);
					}
				}
			}
		}
	}

}
