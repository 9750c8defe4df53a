/*
 * Decides which fields of a document table part can receive imported values and whether each one
 * links to a dictionary. Fields are styled first. Fields hidden by the current user's markers and
 * fields with dotted names are then dropped. Same-named fields are reduced to one, with link types
 * preferred. BuildLookup indexes the result by case-insensitive name for the applier.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Users;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
	internal static class ExcelImportFields
	{
		public static IReadOnlyList<DocTablePartField> GetImportableFields(DocTablePartMetadata tablePart)
		{
			if (tablePart?.Fields == null)
				return Array.Empty<DocTablePartField>();
			return tablePart.Fields
				.Select(f => ApplyStyles(f))
				.Where(f => f != null
					&& !string.IsNullOrEmpty(f.Name)
					&& !IsHiddenByMarkers(f)
					&& f.Name.IndexOf('.') < 0)
				.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
				.Select(PreferForImport)
				.ToList();
		}

		public static IReadOnlyDictionary<string, DocTablePartField> BuildLookup(DocTablePartMetadata tablePart)
			=> GetImportableFields(tablePart).ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

		public static string ResolveDictionaryName(DocTablePartField fieldMeta, DocumentTableObject table)
		{
			// A non-empty ObjectName on the field wins; otherwise the dictionary comes from the
			// same-named dictionary field in the table metadata.
			if (!string.IsNullOrEmpty(fieldMeta?.ObjectName))
				return fieldMeta.ObjectName;
			if (table?.MetaData == null || fieldMeta == null)
				return null;
			return (table.MetaData.GetFieldByName(fieldMeta.Name) as DictionaryField)?.DictionaryName;
		}

		public static bool IsDictionaryField(DocTablePartField fieldMeta, DocumentTableObject table)
		{
			if (fieldMeta == null)
				return false;
			if (fieldMeta.Type == FieldTypeId.LinkToDictionary)
				return true;
			return table?.MetaData?.GetFieldByName(fieldMeta.Name) is DictionaryField;
		}

		static DocTablePartField ApplyStyles(DocTablePartField field)
			=> ControlsHelper.ApplyStyles<DocTablePartField, GridViewColumnStyleMetadata>(field) ?? field;

		/// <summary>
		/// Hidden when the user holds the hide marker, or when a view marker is set that the user
		/// lacks; with no current user nothing is hidden.
		/// </summary>
		static bool IsHiddenByMarkers(GridViewColumnStyleMetadata columnMetadata)
		{
			if (columnMetadata == null || KApp.Context?.Users?.CurrentUser == null)
				return false;
			var markers = KApp.Context.Users.CurrentUser.GetAllMarkers();
			if (columnMetadata.HaveParam(p => p.MarkerForHide) && markers.Any(m => m.Name == columnMetadata.MarkerForHide))
				return true;
			if (columnMetadata.HaveParam(p => p.MarkerForView) && markers.All(m => m.Name != columnMetadata.MarkerForView))
				return true;
			return false;
		}

		/// <summary>
		/// For duplicate names, picks a dictionary link, then a document link, then any-document
		/// link, then any non-integer field, else the first one; an Int32 column and a
		/// LinkToDictionary column of one name yield the link.
		/// </summary>
		static DocTablePartField PreferForImport(IGrouping<string, DocTablePartField> group)
			=> group.FirstOrDefault(f => f.Type == FieldTypeId.LinkToDictionary)
				?? group.FirstOrDefault(f => f.Type == FieldTypeId.LinkToDocument)
				?? group.FirstOrDefault(f => f.Type == FieldTypeId.LinkToAnyDocument)
				?? group.FirstOrDefault(f => f.Type != FieldTypeId.Int32 && f.Type != FieldTypeId.Int64
					&& f.Type != FieldTypeId.Int16 && f.Type != FieldTypeId.Byte)
				?? group.First();
	}
}
