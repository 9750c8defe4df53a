/*
 * Backs two start-wizard steps. Step 1 loads firm details from the constants and saves edited
 * values back in a single SaveChanges, filling in defaults. Step 2 offers the unit names from a
 * built-in table and creates each selected unit that does not exist yet, using the precision and
 * tag listed for it.
 */
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Wizards
{
	[Service]
	public class StartWizardService: BaseService
	{
		/// <summary>
		/// Maps a unit name to the values written into "Точность" (Item1) and "Тег в ККМ" (Item2).
		/// For example, "кг" gives 3 and 11.
		/// </summary>
		readonly Dictionary<string, (int, int)> _unitsScales = new Dictionary<string, (int, int)>()
		{
			{ "шт", (0, 0) },
			{ "метр", (1, 22) },
			{ "кг", (3, 11) },
			{ "бут", (0, 0) },
			{ "ед", (0, 0) },
			{ "л", (3, 41) },
			{ "упак", (0, 0) },
			{ "компл", (0, 0) }
		};

		[ServiceMethod]
		public void OnStep1Load(out string firmName, out string shortFirmName, out string firmInn, out string firmKpp, out string firmAddress, out string firmAddress2)
		{
			var constants = AppContext.Repository.GetConstants();
			firmName = (string)constants["Фирма"];
			shortFirmName = (string)constants["Фирма кратко"];
			firmInn = (string)constants["ИНН"];
			firmKpp = (string)constants["КПП"];
			firmAddress = (string)constants["Адрес"];
			firmAddress2 = (string)constants["Юридический адрес"];
		}

		[ServiceMethod]
		public void OnStep1Close(string firmName, string shortFirmName, string firmInn, string firmKpp, string firmAddress, string firmAddress2)
		{
			var constants = AppContext.Repository.GetConstants();
			constants["Фирма"] = firmName;
			// The short name and legal address fall back to the full name and address only when
			// null, not when empty.
			constants["Фирма кратко"] = shortFirmName ?? firmName;
			constants["ИНН"] = firmInn;
			constants["КПП"] = firmKpp;
			constants["Адрес"] = firmAddress;
			constants["Юридический адрес"] = firmAddress2 ?? firmAddress;
			// The barcode prefix is set to "21" only if empty, so an existing prefix is kept.
			if (string.IsNullOrEmpty((string)constants["Префикс внутренних штрихкодов"]))
			{
				constants["Префикс внутренних штрихкодов"] = "21";
			}
			AppContext.Repository.SaveChanges(constants);
		}

		[ServiceMethod]
		public void OnStep2Load(out string[] allUnits)
		{
			// The list offered to the user is exactly the table keys, in dictionary enumeration
			// order.
			allUnits = _unitsScales.Keys.ToArray();
		}

		[ServiceMethod]
		public void OnStep2Close(string[] selectedUnits)
		{
			// A null selection is treated as no units selected.
			selectedUnits = selectedUnits ?? new string[0];
			foreach (var unitName in selectedUnits)
			{
				// Units are matched by Name. A unit that already exists is left unchanged, keeping
				// its precision and tag.
				var q0 = CreateQueryCriteria("Единицы измерения").Where("Name = @name", unitName);
				var result0 = ExecuteQuery(q0);
				if (result0.Count == 0)
				{
					var item = AppContext.Repository.CreateDictionaryItem("Единицы измерения");
					item.Name = unitName;
					// The name is looked up directly with the indexer, so it must be one of the
					// table's keys.
					item["Точность"] = _unitsScales[unitName].Item1;
					item["Тег в ККМ"] = _unitsScales[unitName].Item2;
					AppContext.Repository.SaveChanges(item);
				}
			}
		}
	}
}
