/*
 * Turns a table of imported spreadsheet rows into result rows keyed by good code. The first column
 * of each row must be all digits: eight or more digits are read as a barcode, shorter values as a
 * good code. The following columns are parsed by the types in ValuesTypes into fields named Value,
 * Value1, Value2 and so on. Two queries then resolve barcodes to their owning goods and check that
 * plain codes exist as non-deleted, non-group goods. Rows that are unresolved, missing or repeated
 * are reported to the console and dropped.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace CommonServices.Services
{
	[Service]
	public class ExcelHelper : BaseService
	{
		/// <summary>
		/// Holds one parsed row: Barcode is set for long codes, Good for short ones, and Values
		/// holds the typed cells.
		/// </summary>
		private class ExcelItem
		{
			public int Good { get; set; }
			public string Barcode { get; set; }
			public KDataRow Values { get; set; }
			/// <summary>
			/// Matches the eight-digit split used when parsing, so an item with a barcode never has
			/// Good filled in.
			/// </summary>
			public bool IsBarcode => Barcode != null && Barcode.Length >= 8;
		}

		[ServiceMethod]
		[Param("ExcelData", FieldTypeId.Unknown)]
		[Param("ValuesTypes", FieldTypeId.Unknown)]
		[Param("Items", FieldTypeId.Unknown, IsResult = true)]
		public void GetCodeVaueItems(MethodContext context)
		{
			var objExcelData = context["ExcelData"].GetValue();
			// Accepts either a KDataTable or a plain DataTable. If there is no table, the method
			// returns without setting Items.
			var excelData = (objExcelData as KDataTable) ?? KDataTable.FromDataTable(objExcelData as DataTable);
			if (excelData == null)
			{
				return;
			}
			// When no types are given, one decimal column is read into "Value".
			var typesList = ((IEnumerable<string>)context["ValuesTypes"].GetValue() ?? new string[] { "decimal" }).ToList();
			var list = new List<ExcelItem>();
			// Rows whose first cell is DBNull are skipped before any parsing.
			foreach (var row in excelData.AsEnumerable().Where(r => excelData.GetValue(r, 0) != DBNull.Value))
			{
				var s0 = excelData.GetValue(row, 0).ToString().Trim();
				// Any non-digit character skips the row, so "12a", "-5" and "1.0" are all ignored.
				if (s0.Length <= 0 || s0.Any(c => !char.IsDigit(c)))
				{
					continue;
				}
				var item = new ExcelItem();
				// For example, "4600123456789" stays a string and keeps any leading zeros, while
				// "0042" becomes good code 42.
				if (s0.Length >= 8) //barcode
					item.Barcode = s0;
				else
					item.Good = Convert.ToInt32(s0);
				item.Values = new KDataRow(typesList.Count);
				for (int i = 0; i < typesList.Count; i++)
				{
					var col = i + 1;
					// Columns beyond the table's width read as an empty string instead of failing.
					var v = excelData.Columns.Count <= col ? null : excelData.GetValue(row, col);
					var sValue = excelData.Columns.Count <= col || v == null || v == DBNull.Value ? "" : v.ToString().Trim();
					// For three types, the keys are "Value", "Value1" and "Value2".
					var key = "Value" + (i == 0 ? "" : i.ToString(CultureInfo.InvariantCulture));
					switch (typesList[i])
					{
						case "decimal":
							// The comma is turned into a point, so "12,5" gives 12.5. Text that
							// fails to parse leaves 0.
							decimal.TryParse(sValue.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dValue);
							item.Values[key] = dValue;
							break;
						case "datetime":
							DateTime.TryParse(sValue, out DateTime dtValue);
							// A failed parse yields DateTime.MinValue, which is raised to
							// DateHelper.MinDateTime like any earlier date.
							dtValue = dtValue < DateHelper.MinDateTime ? DateHelper.MinDateTime : dtValue;
							item.Values[key] = dtValue;
							break;
						default:
							item.Values[key] = sValue;
							break;
					}
				}
				list.Add(item);
			}
			// Поиск штрих-кодов в справочнике
			var q0 = QueryHelper.WhereDictNotDeleted(new QueryCriteria("Штрихкоды")
				.Select("Owner")
				.Select("Name")
				.WhereIn("Name", list.Where(i => i.IsBarcode).Select(i => i.Barcode)));
			// Maps each found barcode to the good code in its Owner field.
			var answer = ExecuteQuery(q0).AsEnumerable().Select(r =>
				new
				{
					Good = (int)r["Owner"],
					Barcode = (string)r["Name"]
				}).ToList();
			// Поиск товаров по коду
			q0 = QueryHelper.WhereDictIsNotGroup(QueryHelper.WhereDictNotDeleted(new QueryCriteria("Товары")
						.Select("Code")
						.WhereIn("Code", list.Where(i => !i.IsBarcode).Select(i => i.Good))));
			var allgoods = ExecuteQuery(q0).AsEnumerable().Select(r => (int)r["Code"]).ToList();
			var goodSet = new HashSet<int>(allgoods);
			var idSet = new HashSet<int>();
			var resItems = new List<KDataRow>();
			foreach (var item in list)
			{
				var good = item.Good;
				if (item.IsBarcode)
				{
					// FirstOrDefault gives 0 when the barcode was not found, and that 0 is treated
					// as "not found" below.
					good = answer.Where(b => b.Barcode == item.Barcode).Select(b => b.Good).FirstOrDefault();
					if (good <= 0)
						context.Console.Write($"Штрих-код {item.Barcode} отсутствует в справочнике, либо он помечен на удаление.");
				}
				else
				{
					if (!goodSet.Contains(good))
					{
						context.Console.Write($"Товар с кодом {good} отсутствует в справочнике, либо он помечен на удаление.");
						good = 0;
					}
				}
				if (good <= 0) continue; //не нашли по ШК или список пустой
				// The check runs after codes are resolved, so a barcode and a plain code for the
				// same good also count as a repeat. The first occurrence wins.
				if (idSet.Contains(good))
				{
					context.Console.Write($"Товар с кодом {good} присутствует в файле более одного раза.");
					continue;
				}
				// Each result row holds Code followed by the Value fields, in file order.
				var row = new KDataRow(1 + typesList.Count);
				row["Code"] = good;
				foreach (var field in item.Values.GetFields())
					row[field] = item.Values[field];
				resItems.Add(row);
				idSet.Add(good);
			}
			context["Items"].SetValue(resItems);
		}
	}
}
