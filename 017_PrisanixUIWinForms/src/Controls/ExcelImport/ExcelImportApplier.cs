/*
 * Imports the rows of a spreadsheet region into a document table part, turning dictionary-linked
 * columns into item codes. CollectCreatePlans makes a read-only pass over the rows. For each
 * dictionary it lists the cell names that no existing item matches and records whether the current
 * user may create items there. Apply then walks the rows again: it converts scalar cells and
 * resolves dictionary cells through ResolveDictionary, which can create and save new items from a
 * caller-supplied template for each dictionary. Both passes match items by exact case-insensitive
 * name through the "System" service search. Both check create permission through the current
 * user's role.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Localization;
using Prisanix.Users;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
	internal static class ExcelImportApplier
	{
		/// <summary>
		/// Returns an empty list on null or empty input, or when no mapping targets an importable
		/// dictionary field whose dictionary name can be resolved.
		/// </summary>
		public static IReadOnlyList<ExcelImportCreatePlan> CollectCreatePlans(
			DocumentTableObject table, DocTablePartMetadata tablePart,
			ExcelDataRegion region, IReadOnlyList<ExcelColumnMapping> mappings)
		{
			var plans = new List<ExcelImportCreatePlan>();
			if (table == null || region == null || mappings == null || mappings.Count == 0)
				return plans;
			var fieldsByName = ExcelImportFields.BuildLookup(tablePart);
			// Keeps only mappings whose target is an importable dictionary field, and pairs each
			// with its dictionary name so the row loop does not resolve it again.
			var dictMappings = mappings
				.Where(m => !string.IsNullOrEmpty(m.TargetFieldName) && fieldsByName.TryGetValue(m.TargetFieldName, out var fm)
					&& ExcelImportFields.IsDictionaryField(fm, table))
				.Select(m =>
				{
					fieldsByName.TryGetValue(m.TargetFieldName, out var f);
					return new { Map = m, DictName = ExcelImportFields.ResolveDictionaryName(f, table) };
				})
				.Where(x => !string.IsNullOrEmpty(x.DictName))
				.ToList();
			if (dictMappings.Count == 0)
				return plans;
			// Keys and names compare case-insensitively, so "Red" and "red" in two rows collapse
			// into one planned name, in line with the case-insensitive match in FindExactByName.
			var newByDict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (var row in region.Rows)
			{
				foreach (var dm in dictMappings)
				{
					if (dm.Map.SourceColumnIndex < 0 || dm.Map.SourceColumnIndex >= row.Count)
						continue;
					var cell = row[dm.Map.SourceColumnIndex];
					// Cells that look like integer codes are treated as codes, not names, so they
					// are never planned for creation; Apply looks them up by code instead.
					if (cell == null || cell.Kind == ExcelCellValueKind.Empty || cell.LooksLikeIntegerCode)
						continue;
					var name = cell.DisplayText?.Trim();
					if (string.IsNullOrEmpty(name))
						continue;
					// Runs one service search per cell, even for a name already in the set.
					if (FindExactByName(dm.DictName, name) != null)
						continue;
					if (!newByDict.TryGetValue(dm.DictName, out var set))
					{
						set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
						newByDict[dm.DictName] = set;
					}
					set.Add(name);
				}
			}
			// Names are sorted case-insensitively for display, and permission is checked once per
			// dictionary.
			foreach (var pair in newByDict.Where(p => p.Value.Count > 0))
				plans.Add(new ExcelImportCreatePlan
				{
					DictionaryName = pair.Key,
					NewNames = pair.Value.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
					CanCreate = CanCreateDictionary(pair.Key)
				});
			return plans;
		}

		/// <summary>
		/// Each row becomes one new table line unless a dictionary cell fails or no mapped field
		/// yields a value; either case adds to Skipped. Templates are keyed by dictionary name.
		/// When none are given, an empty case-insensitive map is used, so any name not found fails
		/// with the TemplateRequired message.
		/// </summary>
		public static ExcelImportApplyResult Apply(
			DocumentTableObject table, DocTablePartMetadata tablePart,
			ExcelDataRegion region, IReadOnlyList<ExcelColumnMapping> mappings,
			IReadOnlyDictionary<string, DictionaryObject> templates = null)
		{
			var result = new ExcelImportApplyResult();
			if (table == null || region == null || mappings == null || mappings.Count == 0)
				return result;
			var activeMappings = mappings.Where(m => !string.IsNullOrEmpty(m.TargetFieldName)).ToList();
			if (activeMappings.Count == 0)
				return result;
			var fieldsByName = ExcelImportFields.BuildLookup(tablePart);
			var createdByName = new Dictionary<(string dict, string name), int>(
				new DictNameKeyComparer());
			templates = templates ?? new Dictionary<string, DictionaryObject>(StringComparer.OrdinalIgnoreCase);
			for (int r = 0; r < region.Rows.Count; r++)
			{
				var row = region.Rows[r];
				// Gives the sheet row number used in messages; for example StartRow 2 with a
				// header row and r = 0 gives 2 + 1 + 0 + 1 = 4.
				int excelRowNumber = region.StartRow + (region.FirstRowIsHeader ? 1 : 0) + r + 1;
				var propValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				bool rowFailed = false;
				foreach (var map in activeMappings)
				{
					if (map.SourceColumnIndex < 0 || map.SourceColumnIndex >= row.Count
						|| !fieldsByName.TryGetValue(map.TargetFieldName, out var fieldMeta))
						continue;
					var cell = row[map.SourceColumnIndex];
					if (ExcelImportFields.IsDictionaryField(fieldMeta, table))
					{
						var code = ResolveDictionary(fieldMeta, table, cell, excelRowNumber, result,
							templates, createdByName, out var created);
						if (code == null)
						{
							rowFailed = true;
							// The first failing dictionary cell abandons the row, but items
							// already created for earlier columns of that row stay saved and
							// counted.
							break;
						}
						if (created)
							result.CreatedDictionaryItems++;
						propValues[map.TargetFieldName] = code.Value;
					}
					else
					{
						propValues[map.TargetFieldName] = ConvertScalar(fieldMeta.Type, cell);
					}
				}
				if (rowFailed)
				{
					result.Skipped++;
					continue;
				}
				if (propValues.Count == 0)
				{
					result.Skipped++;
					continue;
				}
				// The line is added only after every value resolved, so a failed row leaves no
				// partial line; keys that are not properties of the table are dropped.
				table.Add();
				foreach (var kv in propValues)
				{
					if (table.HaveProperty(kv.Key))
						table[kv.Key].SetValue(kv.Value);
				}
				result.Inserted++;
			}
			return result;
		}

		/// <summary>
		/// Order of checks: an empty cell fails; an integer-looking cell must already exist by code
		/// and is never created; text is looked up first in this run's created items, then by exact
		/// name search, and only then created. Any failure adds a localized message and returns
		/// null. created is true only when a new item was saved.
		/// </summary>
		static int? ResolveDictionary(DocTablePartField fieldMeta, DocumentTableObject table,
			ExcelCellValue cell, int excelRowNumber, ExcelImportApplyResult result,
			IReadOnlyDictionary<string, DictionaryObject> templates,
			IDictionary<(string, string), int> createdByName, out bool created)
		{
			created = false;
			var dictName = ExcelImportFields.ResolveDictionaryName(fieldMeta, table);
			if (string.IsNullOrEmpty(dictName) || cell == null || cell.Kind == ExcelCellValueKind.Empty)
			{
				result.Messages.Add(UiLocalizer.Format("#ExcelImport/EmptyDictCell", excelRowNumber, fieldMeta.Name));
				return null;
			}
			if (cell.LooksLikeIntegerCode)
			{
				var code = cell.AsIntegerCode.Value;
				// A missing context or repository makes exists null, so it is reported as a code
				// not found.
				var exists = KApp.Context?.Repository?.GetDictionaryItem(dictName, code);
				if (exists == null)
				{
					result.Messages.Add(UiLocalizer.Format("#ExcelImport/CodeNotFound", excelRowNumber, code, dictName));
					return null;
				}
				return exists.Code;
			}
			var name = cell.DisplayText?.Trim();
			if (string.IsNullOrEmpty(name))
			{
				result.Messages.Add(UiLocalizer.Format("#ExcelImport/EmptyDictCell", excelRowNumber, fieldMeta.Name));
				return null;
			}
			// Checked before the search, so later rows with the same name reuse the code created
			// earlier in this run.
			if (createdByName.TryGetValue((dictName, name), out var newCode))
				return newCode;
			var existingCode = FindExactByName(dictName, name);
			if (existingCode != null)
				return existingCode;
			if (!CanCreateDictionary(dictName))
			{
				result.Messages.Add(UiLocalizer.Format("#ExcelImport/NoCreatePermission", excelRowNumber, name, dictName));
				return null;
			}
			if (!templates.TryGetValue(dictName, out var template) || template == null)
			{
				result.Messages.Add(UiLocalizer.Format("#ExcelImport/TemplateRequired", excelRowNumber, name, dictName));
				return null;
			}
			var newItem = CreateFromTemplate(dictName, template, name);
			if (newItem == null)
			{
				result.Messages.Add(UiLocalizer.Format("#ExcelImport/NoCreatePermission", excelRowNumber, name, dictName));
				return null;
			}
			var saveResult = KApp.Context.Repository.SaveChanges(newItem);
			// A null save result counts as success; a cancel uses its own reason when one is
			// given.
			if (saveResult != null && saveResult.Canceled)
			{
				result.Messages.Add(saveResult.CancelReason
					?? UiLocalizer.Format("#ExcelImport/CreateFailed", excelRowNumber, name, dictName));
				return null;
			}
			created = true;
			createdByName[(dictName, name)] = newItem.Code;
			result.Messages.Add(UiLocalizer.Format("#ExcelImport/CreatedItem", excelRowNumber, name, dictName, newItem.Code));
			return newItem.Code;
		}

		/// <summary>
		/// Copies every field from the template except code and last-update, sets the name, and
		/// clears the deleted and group flags. The item is not saved here. Returns null when the
		/// template or name is missing, or when permission-checked element creation yields nothing
		/// or has no metadata.
		/// </summary>
		internal static DictionaryObject CreateFromTemplate(string dictName, DictionaryObject template, string name)
		{
			if (template == null || string.IsNullOrEmpty(name))
				return null;
			var newItem = DictionaryUtils.CreateElementWithPermissions(dictName, null);
			if (newItem == null)
				return null;
			var md = newItem.MetaData;
			if (md == null)
				return null;
			foreach (Field field in md.Fields)
			{
				if (field.LikeIs(DictionaryMetadata.CodeFieldName) || field.LikeIs(DictionaryMetadata.LastUpdateFieldName))
					continue;
				if (field.LikeIs(DictionaryMetadata.NameFieldName))
					newItem.Name = name;
				else if (field.LikeIs(DictionaryMetadata.DeletedFieldName))
					newItem.IsDeleted = false;
				else if (field.LikeIs(DictionaryMetadata.IsGroupFieldName))
					newItem.IsGroup = false;
				else
					newItem[field.FieldName].SetValue(template[field.FieldName].GetValue());
			}
			return newItem;
		}

		/// <summary>
		/// The search may return looser matches, so rows are read until the first whose name equals
		/// the input case-insensitively. Returns null when the service, the result or an exact
		/// match is missing.
		/// </summary>
		static int? FindExactByName(string dictName, string name)
		{
			var service = KApp.Context?.Services?.GetService("System");
			if (service == null)
				return null;
			var ctx = service.CreateContext("SearchInDictionaryList");
			ctx["SearchString"] = name;
			ctx["DictionaryName"] = dictName;
			var res = service.Invoke(ctx)?["Result"].GetValue() as Query.QueryResult;
			if (res == null)
				return null;
			while (res.Read())
			{
				if (string.Equals(res[DictionaryMetadata.NameFieldName]?.ToString(), name, StringComparison.OrdinalIgnoreCase))
					return DataConverter.ToInt32(res[DictionaryMetadata.CodeFieldName]);
			}
			return null;
		}

		static bool CanCreateDictionary(string dictName)
		{
			var user = KApp.Context?.Users?.CurrentUser;
			// A missing context, user list or current user gives false.
			return user?.Role.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Create)
				.Contains(dictName) == true;
		}

		/// <summary>
		/// Empty cells give null. Unparsable text falls back to a default instead of failing: 0 for
		/// numbers, DateHelper.MinDateTime for dates.
		/// </summary>
		static object ConvertScalar(Prisanix.Metadata.Fields.FieldTypeId type, ExcelCellValue cell)
		{
			if (cell == null || cell.Kind == ExcelCellValueKind.Empty)
				return null;
			switch (type)
			{
				case Prisanix.Metadata.Fields.FieldTypeId.Decimal:
					if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue)
						return cell.Number.Value;
					// A comma decimal separator is turned into a dot, so "1,5" parses as 1.5 under
					// the invariant culture.
					return decimal.TryParse(cell.DisplayText?.Replace(',', '.'), NumberStyles.Any,
						CultureInfo.InvariantCulture, out var d) ? d : 0m;
				case Prisanix.Metadata.Fields.FieldTypeId.DateTime:
					if (cell.Kind == ExcelCellValueKind.DateTime && cell.DateTime.HasValue)
						return cell.DateTime.Value;
					return DateTime.TryParse(cell.DisplayText, out var dt) ? dt : DateHelper.MinDateTime;
				case Prisanix.Metadata.Fields.FieldTypeId.Boolean:
					if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue)
						return cell.Number.Value != 0;
					return DataConverter.ToBoolean(cell.DisplayText);
				case Prisanix.Metadata.Fields.FieldTypeId.Int32:
				case Prisanix.Metadata.Fields.FieldTypeId.Int64:
				case Prisanix.Metadata.Fields.FieldTypeId.Int16:
				case Prisanix.Metadata.Fields.FieldTypeId.Byte:
					// Numeric cells round to the nearest integer, halves to even, so 2.5 becomes
					// 2; Int64 targets also pass through Int32.
					if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue)
						return Convert.ToInt32(cell.Number.Value);
					return int.TryParse(cell.DisplayText?.Trim(), out var code) ? code : 0;
				default:
					// Other field types receive the cell's display text unchanged.
					return cell.DisplayText;
			}
		}

		/// <summary>
		/// Matches dictionary and item name case-insensitively; the hash lowercases both parts so
		/// equal keys hash alike.
		/// </summary>
		sealed class DictNameKeyComparer : IEqualityComparer<(string, string)>
		{
			public bool Equals((string, string) x, (string, string) y)
				=> string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

			public int GetHashCode((string, string) obj)
				=> HashCode.Combine(obj.Item1?.ToLowerInvariant(), obj.Item2?.ToLowerInvariant());
		}
	}

	/// <summary>
	/// One plan per dictionary that has names to create, with those names sorted and the current
	/// user's create permission.
	/// </summary>
	internal sealed class ExcelImportCreatePlan
	{
		public string DictionaryName { get; set; }
		public IReadOnlyList<string> NewNames { get; set; } = Array.Empty<string>();
		public bool CanCreate { get; set; }
	}
}
