/*
 * Serves the goods dictionary: checks on creating entries and marking them deleted, barcode lookup
 * and generation, price and rest queries, and data for the list, card and search views. Barcodes
 * are kept in a separate dictionary whose items link back to a good through Owner. FindBarcodes
 * and the check-digit routine support both the scanner flow and internal barcode generation. The
 * System service builds the list and search data first; GetGoodsListData then adds rest and price
 * columns, loaded in parallel, and filters and sorts on those columns itself. Rests are summed
 * from the "Остатки товаров" register: per good in GetRest and the list, and per warehouse in
 * GetRestsByGood.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using System.Linq;

using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Localization;
using Prisanix.Log;
using Prisanix.Objects;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.Services;
using CommonBase;
using Prisanix.Events;
using Prisanix.UI;

namespace CommonServices.Dictionaries
{
    /// <summary>
    /// Сервис работы со справочником "Товары"
    /// </summary>
    [Service("Товары")]
    public class GoodsDict : BaseService
    {
        /// <summary>
        /// Name of the goods dictionary. BeforeSave compares event objects against it, and the
        /// list, group and rest queries use it as their source.
        /// </summary>
        public const string DictName = "Товары";

        /// <summary>
        /// Dictionary of barcodes. Each item stores the barcode text in Name and its good's code in
        /// Owner, and every lookup and insert here links them that way.
        /// </summary>
        public const string BarcodesDict = "Штрихкоды";
        private const string NeedSaveGoodMsg = "Необходимо выполнить сохранение товара.";

        /// <summary>
        /// Runs when a goods entry is created. A plain item must sit under a parent, so an item
        /// without one is cancelled; groups may be created at the top level.
        /// </summary>
        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            var dictionary = context.DictObject;

            if (!dictionary.IsGroup && dictionary.Parent == null)
            {
                context.Cancel("Элементы следует создавать в группах.");
                return;
            }

            // The new entry inherits both "Единица измерения" and "Маркированный товар" from its
            // parent only when the unit is still empty and a parent exists. A unit set beforehand
            // therefore also stops the marking flag from being copied.
            if (dictionary["Единица измерения"].IsNull() && dictionary.Parent != null)
            {
                foreach (var field in new string[] { "Единица измерения", "Маркированный товар" })
                {
                    dictionary[field] = dictionary.Parent[field];
                }
            }
        }

        /// <summary>
        /// Получить основной штрих-код товара
        /// </summary>
        [ServiceMethod]
        public string GetBarCode(int code)
        {
            // Deleted barcodes are filtered out. No sort order is set, so the result is whichever
            // matching row the query returns first, or null when the good has none.
            QueryCriteria query = QueryHelper.WhereDictNotDeleted(new QueryCriteria(BarcodesDict)
                .Select("Name"))
                .Where("Owner=@Owner", code);

            return ExecuteQuery(query).AsEnumerable().Select(r => (string)r["Name"]).FirstOrDefault();
        }

        /// <summary>
        /// Получить штрих-коды товара(список с разделителем "," в одну строку )
        /// </summary>
        [ServiceMethod]
        public string GetBarCodes(int code)
        {
            QueryCriteria query = QueryHelper.WhereDictNotDeleted(new QueryCriteria(BarcodesDict)
                .Select("Name"))
                .Where("Owner=@Owner", code);

            // String.Join gives an empty string when no barcode matches, and "a, b" for two
            // matches.
            var codes = ExecuteQuery(query).AsEnumerable().Select(r => (string)r["Name"]).ToArray();

            return String.Join(", ", codes);
        }

        /// <summary>
        /// Получить цену продажи
        /// </summary>
        [ServiceMethod]
        public decimal GetSalePrice(int code)
        {
            // Delegates to the IPrices service and passes the two null arguments through
            // unchanged.
            return AppContext.Services.GetService<IPrices>().GetSalePrice(null, code, null);
        }

        /// <summary>
        /// Получить предыдущую цену продажи
        /// </summary>
        [ServiceMethod]
        public decimal GetPrevSalePrice(int code)
        {
            return AppContext.Services.GetService<IPrices>().GetPrevSalePrice(code);
        }

        /// <summary>
        /// Получить остаток
        /// </summary>
        [ServiceMethod]
        public decimal GetRest(int code)
        {
            // Sums Количество over every warehouse for this one good. Grouping by Товар leaves at
            // most one row, and no row means no stock, which is reported as zero.
            var query = new QueryCriteria("Остатки товаров", true)
                .Select("Товар")
                .Sum("Количество")
                .GroupBy("Товар")
                .Where("[Товар] = @good", code);
            var result = ExecuteQuery(query);
            if (result.Read())
                return (decimal)result["Количество"];
            else
                return decimal.Zero;
        }

        /// <summary>
        /// Checks a scanned code before it is offered for adding to the current good. The ref
        /// parameter returns the normalized code to the caller, and the out message is the
        /// confirmation text to show.
        /// </summary>
        [ServiceMethod]
        public void ScanerRead(ref string scanerData, out string scanerMessage)
        {
            scanerMessage = "";
            if (!Context.DictObject.IsNew)
            {
                // A scan that parses as a valid marking is reduced to its EAN, so the barcode that
                // is stored and compared is the product code and not the whole marking string.
                var m = Marking.Create(scanerData);
                scanerData = m.IsValidMarking ? m.EAN : scanerData;

                scanerMessage = "Добавить штрих-код '" + scanerData + "' для товара?";

                // FindBarcodes does not filter out deleted items, so a barcode marked for deletion
                // still counts as a duplicate; the cancel text then asks the user to remove the
                // deletion mark.
                var barcodes = FindBarcodes(scanerData, Context.DictObject.Code);
                if (barcodes.Count > 0)
                {
                    string deletedTag = barcodes[0].IsDeleted ? " Снимите пометку на удаление." : "";
                    Context.Cancel("Штрих-код '" + scanerData + "' уже добавлен для товара." + deletedTag);
                }
            }
            else
            {
                // An unsaved good has no code that could own a barcode yet, so the user is told to
                // save first and the action is cancelled with empty text.
                Context.Alert(NeedSaveGoodMsg);
                Context.Cancel("");
            }
        }

        [ServiceMethod]
        public void AddBarcode(string scanerData)
        {
            // Requires the Edit flag on the barcode dictionary for the current user's role.
            // Without it only a console warning is written and nothing is saved.
            if (AppContext.Users.CurrentUser.Role.GetPermissionTypeForDictionary(BarcodesDict).HasFlag(Prisanix.Users.DictionaryPermission.PermissionType.Edit))
            {
                // No duplicate check is done here; the new item simply gets the scanned text as
                // Name and the current good's code as Owner.
                var barcode = AppContext.Repository.CreateDictionaryItem(BarcodesDict);
                barcode.Name = scanerData;
                barcode["Owner"] = Context.DictObject.Code;
                AppContext.Repository.SaveChanges(barcode);
            }
            else
                Context.Console.WriteWarning(GetLocalString("#Dictionary/Barcode/Forbidden"));
        }

        /// <summary>
        /// Создание последовательного внутреннего штриход для товара в виде группы или элемента
        /// </summary>
        [ServiceMethod]
        [Param("Current", FieldTypeId.Int32)]
        public void CreateInternalBarcodeInList(MethodContext context)
        {
            // Nothing is selected in the list, so there is nothing to do.
            if (context["Current"].IsNull())
                return;

            if (AppContext.Users.CurrentUser.Role.GetPermissionTypeForDictionary(BarcodesDict).HasFlag(Prisanix.Users.DictionaryPermission.PermissionType.Edit))
            {
                // Shared by the single-item and group paths. Passing false suppresses the
                // missing-prefix warning so it is not repeated for every good in a group. A null
                // result means the good already owns its internal barcode, and only a warning is
                // written.
                var fillBarCode = new Action<DictionaryObject>(owner =>
                {
                    var internalBarCode = GetInternalBarcode(owner.Code, false);

                    if (string.IsNullOrEmpty(internalBarCode))
                    {
                        context.Console.WriteWarning(string.Format(GetLocalString("#Dictionary/Barcodes/AlreadyExists"), owner.Code, owner.Name));
                    }
                    else
                    {
                        var barcode = AppContext.Repository.CreateDictionaryItem(BarcodesDict);
                        barcode.Name = internalBarCode;
                        barcode["Owner"] = owner.Code;
                        AppContext.Repository.SaveChanges(barcode);
                    }
                });

                var goodItemCode = (int)context["Current"];
                var dictItem = AppContext.Repository.GetDictionaryItem(DictName, goodItemCode);

                if (dictItem.IsGroup)
                {
                    // For a group, a barcode goes to each non-deleted, non-group good among the
                    // codes QueryHelper.GetAllCodes returns for it. Each good is reloaded by code
                    // so that fillBarCode receives a full DictionaryObject.
                    var query = QueryHelper.WhereDictIsNotGroup(
                        QueryHelper.WhereDictNotDeleted(
                            new QueryCriteria(DictName)
                                .Select("Code")));

                    query.WhereIn("Code", QueryHelper.GetAllCodes(AppContext, DictName, new[] { goodItemCode }));

                    var owners = AppContext.Repository.ExecuteQuery(query).AsEnumerable().Select(r => (int)r["Code"]);

                    foreach (var owner in owners)
                    {
                        dictItem = AppContext.Repository.GetDictionaryItem(DictName, owner);
                        fillBarCode(dictItem);
                    }

                }
                else
                {
                    fillBarCode(dictItem);
                }
            }
            else
                Context.Console.WriteWarning(GetLocalString("#Dictionary/Barcode/Forbidden"));
        }

        /// <summary>
        /// Card-level counterpart of CreateInternalBarcodeInList for the open good. It keeps the
        /// missing-prefix warning and reports an existing internal barcode as an alert.
        /// </summary>
        [ServiceMethod]
        public void CreateInternalBarcode(MethodContext context)
        {
            var owner = context.DictObject;
            if (owner.IsNew)
            {
                context.Alert(NeedSaveGoodMsg);
                context.Cancel("");
                return;
            }

            if (AppContext.Users.CurrentUser.Role.GetPermissionTypeForDictionary(BarcodesDict).HasFlag(Prisanix.Users.DictionaryPermission.PermissionType.Edit))
            {
                var internalBarCode = GetInternalBarcode(owner.Code);

                if (string.IsNullOrEmpty(internalBarCode))
                {
                    context.Alert(string.Format(GetLocalString("#Dictionary/Barcodes/AlreadyExists"), owner.Code, owner.Name));
                }
                else
                {
                    var barcode = AppContext.Repository.CreateDictionaryItem(BarcodesDict);
                    barcode.Name = internalBarCode;
                    barcode["Owner"] = owner.Code;
                    AppContext.Repository.SaveChanges(barcode);
                }
            }
            else
                Context.Console.WriteWarning(GetLocalString("#Dictionary/Barcode/Forbidden"));
        }

        /// <summary>
        /// Builds a 13-digit internal barcode for a good, or returns null when the good already
        /// owns the candidate. Callers must save the result themselves.
        /// </summary>
        string GetInternalBarcode(int good, bool showWarning = true)
        {
            string internalPrefix = (string)AppContext.Repository.GetConstants()["Префикс внутренних штрихкодов"];

            // The constant must be exactly two digits. A null value also fails the length test,
            // because null?.Length is null and not 2. Any other value falls back to "21".
            if (internalPrefix?.Length != 2 || !internalPrefix.All(char.IsDigit))
            {
                internalPrefix = "21";
                if (showWarning)
                    Context.Console.WriteWarning("Не определена константа 'Префикс внутренних штрихкодов'. Используется префикс по умолчанию (21).");
            }

            // The interpolated string inserts the prefix and turns the doubled braces into a
            // format item, so Format then pads the code to ten digits. Prefix 21 and code 42 give
            // "210000000042", and check digit 5 makes "2100000000425".
            var barcode = string.Format($"{internalPrefix}{{0:0000000000}}", good);
            barcode += GetBarсodeCheckDigit(barcode).ToString();

            // Owner 0 searches across all goods. If another good already holds the first
            // candidate, a second one is tried with a 9 after the prefix and nine padded digits:
            // code 42 gives "219000000042", plus check digit 6.
            var ed = FindBarcodes(barcode, 0);
            if (ed.Any(b => (int)b["Owner"] == good)) //Штрих-код уже принадлежит товару
            {
                return null;
            }
            if (ed.Count > 0)
            {
                barcode = string.Format($"{internalPrefix}9{{0:000000000}}", good);
                barcode += GetBarсodeCheckDigit(barcode).ToString();

                ed = FindBarcodes(barcode, 0);
                if (ed.Any(b => (int)b["Owner"] == good)) //Штрих-код уже принадлежит товару
                {
                    return null;
                }
            }
            return barcode;
        }

        /// <summary>
        /// Finds barcode items whose Name equals the text, including ones marked for deletion. A
        /// good above zero restricts the search to that owner, while zero matches any owner.
        /// </summary>
        List<DictionaryObject> FindBarcodes(string barcode, int good)
        {
            var barcodesCriteria = new QueryCriteria(BarcodesDict).Where("Name = @barcode", barcode);
            if (good > 0) QueryHelper.WhereDictOwnerIs(barcodesCriteria, good);
            return ExecuteQuery(barcodesCriteria).AsEnumerable().Select(r => (DictionaryObject)r.GetCurrent()).ToList();
        }

        /// <summary>
        /// Computes an EAN-13 style check digit over the first 12 characters, which must all be
        /// digits or int.Parse throws. Digits at even indices weigh 1 and those at odd indices
        /// weigh 3. For "210000000042" the even sum is 6 and the odd sum is 3, so 3*3+6 = 15 and 10
        /// - 5 = 5.
        /// </summary>
        internal static int GetBarсodeCheckDigit(string barcode)
        {
            int bDigit = 0, cDigit = 0, checkDigit;
            for (int i = 0; i <= 5; i++)
            {
                bDigit += int.Parse(barcode[2 * i].ToString());
                cDigit += int.Parse(barcode[2 * i + 1].ToString());
            }
            checkDigit = 10 - (3 * cDigit + bDigit) % 10;
            // A remainder of 0 would give 10, which becomes 0 so the result stays a single digit.
            return checkDigit == 10 ? 0 : checkDigit;
        }

        [ServiceMethod]
        public void BeforeSaveObject()
        {
        }

        /// <summary>
        /// Handles the FullBeforeSaveObject event, which also arrives for other objects. Only goods
        /// entries are checked, and event data of another type ends the method at the null check.
        /// </summary>
        [ServiceMethod]
        [Event("FullBeforeSaveObject")]
        public void BeforeSave(MethodContext context)
        {
            FullObjectEventData od = context.EventData as FullObjectEventData;
            if (od?.Object.ObjectName != DictName)
                return;

            DictionaryObject good = od.Object as DictionaryObject;
            if (good?.IsDeleted == true) //Если товар помечают на удаление
            {
                // Runs whenever the saved good has IsDeleted set. Quantities below 0.002 and
                // negative rests pass the threshold: a rest of 0.001 allows the deletion mark,
                // while 0.5 cancels the save with an alert.
                if (GetRest(good.Code) >= 0.002M) //Если остаток > 0 то выводим сообщение и отменяем действие
                {
                    string msg = GetLocalString("#Dictionary/Goods/NotDeleteGoodWithRest"); //Товар с остатком не может быть помечен к удалению
                    context.Alert(msg);
                    context.Cancel(msg);
                }
            }
        }

        [ServiceMethod]
        public List<int> GetProducedGoods(IEnumerable<int> goods)
        {
            // Returns the non-deleted items of product type 2 among the goods passed in.
            if (goods == null || !goods.Any())
                return new List<int>();

            // Group entries are excluded as well, and passed codes that match nothing are simply
            // absent from the returned list.
            var query = QueryHelper.WhereDictIsNotGroup(
                        QueryHelper.WhereDictNotDeleted(
                                new QueryCriteria(DictName)
                                    .Select("Code")
                                    .Where("[Тип товара] = @setOfGoods", 2)
                                    .WhereIn("Code", goods)));

            return ExecuteQuery(query).AsEnumerable().Select(r => (int)r["Code"]).ToList();
        }

        /// <summary>
        /// Получить данные для справочника "Товары"
        /// </summary>
        [ServiceMethod]
        [Param("DictionaryListControl", FieldTypeId.Unknown)]
        [Param("VisibleColumns", FieldTypeId.Unknown)]
        [Param("UseGrouping", FieldTypeId.Boolean, Default = true)]
        [Param("Parent", FieldTypeId.LinkToDictionary)]
        [Param("SortBy", FieldTypeId.String)]
        [Param("SortAsc", FieldTypeId.Boolean, Default = true)]
        [Param("Filter", FieldTypeId.Unknown)]
        [Param("UserFilter", FieldTypeId.Unknown)]
        [Param("Result", FieldTypeId.Unknown, IsResult = true)]
        [Param("TreeResult", FieldTypeId.Unknown, IsResult = true)]
        [Param("Store", FieldTypeId.LinkToDictionary, ObjectName = "Склады")]
        public void GetGoodsListData(MethodContext context)
        {
            // UseGrouping, VisibleColumns and Store drive the extra columns. A null VisibleColumns
            // turns all three columns off.
            var useGrouping = (bool)context["UseGrouping"];
            string[] columns = context["VisibleColumns"].GetValue() as string[];
            int store = (int)context["Store"];

            bool showInPrices = columns?.Any(f => f == "Цена закупки") == true;
            bool showOutPrices = columns?.Any(f => f == "Цена продажи") == true;
            bool showRests = columns?.Any(f => f == "Остаток") == true;

            var sortField = (string)context["SortBy"];
            var sortAsc = (bool)context["SortAsc"];

            IEnumerable filtering = (IEnumerable)context["UserFilter"].GetValue() ?? Array.Empty<object>();

            // The System service's GetDictionaryListData builds the base list from a copy of this
            // context. This method adds rest and price columns to the QueryResult it returns and
            // copies the sub-context back at the end.
            var service = AppContext.Services.GetService("System");
            var subContext = service.CreateContext("GetDictionaryListData");
            context.CopyTo(subContext);

            var dictMetadata = AppContext.Metadata.GetDictionary(DictName);
            // Without goods metadata the method returns before any list is built and leaves the
            // result parameters untouched.
            if (dictMetadata == null)
                return;

            subContext = service.Invoke(subContext);
            var result = subContext["Result"].GetValue() as QueryResult;
            if (result == null) return;

            List<int> goods = null;

            // With grouping on, the codes of every row, groups included, limit the price and rest
            // loads. With grouping off, goods stays null and the rest query is not limited to
            // listed goods.
            if (useGrouping)
            {
                result.ToBegin();
                goods = result.AsEnumerable().Select(r => (int)r[DictionaryMetadata.CodeFieldName]).ToList();
            }

            var outPrices = new Dictionary<int, decimal>();
            var inPrices = new Dictionary<int, decimal>();
            var restsGoods = new Dictionary<int, decimal>();

            // The three loads run together under Parallel.Invoke, which returns only after all of
            // them finish. Each lambda writes a different captured dictionary, and a column that
            // is not shown leaves its dictionary empty.
            var actionOutPrices = new Action(() =>
            {
                if (showOutPrices)
                    outPrices = AppContext.Services.GetService<IPrices>()
                        .GetSalePrices(null, goods, null);
            });

            var actionInPrices = new Action(() =>
            {
                if (showInPrices)
                    inPrices = AppContext.Services.GetService<IPrices>()
                        .GetIncomePrices(null, goods);
            });

            var actionRest = new Action(() =>
           {
               if (!showRests)
                   return;

               var query = new QueryCriteria("Остатки товаров", true)
                   .Select("Товар")
                   .Sum("Количество")
                   .GroupBy("Товар");
               // A Store of 0 or below sums rests over all warehouses; a positive value limits
               // them to that warehouse.
               if (useGrouping)
                   query.WhereIn("Товар", goods);
               if (store > 0)
                   query.Where("[Склад] = @store", store);

               var res = ExecuteQuery(query);
               while (res.Read())
                   restsGoods[(int)res["Товар"]] = (decimal)res["Количество"];
           });

            Parallel.Invoke(actionOutPrices, actionInPrices, actionRest);

            // Rest gets three decimal places and prices get two. Columns are added only when
            // shown, so the fill loop and filters can test the same flags.
            if (showRests)
                result.AddField(new DecimalField("Остаток", "Остаток", 15, 3));

            if (showInPrices)
                result.AddField(new DecimalField("Цена закупки", "Цена закупки", 15, 2));

            if (showOutPrices)
                result.AddField(new DecimalField("Цена продажи", "Цена продажи", 15, 2));

            result.ToBegin();
            // Counts group rows, but only when grouping is on; the count is passed to SortBy
            // together with the direction.
            int groups = 0;
            while (result.Read())
            {
                var isGroup = (bool)result[DictionaryMetadata.IsGroupFieldName];

                if (isGroup && useGrouping)
                    groups++;

                var code = (int)result[DictionaryMetadata.CodeFieldName];

                decimal val;
                // Rows with no loaded value keep the column's default.
                if (showRests && restsGoods.TryGetValue(code, out val))
                    result["Остаток"] = val;

                if (showInPrices && inPrices.TryGetValue(code, out val))
                    result["Цена закупки"] = val;

                if (showOutPrices && outPrices.TryGetValue(code, out val))
                    result["Цена продажи"] = val;
            }

            // Only user filters on the added columns are applied here, and only when those columns
            // are shown. Filters on other fields match no case and are left alone.
            foreach (DictionaryListFilterField userFieldFilter in filtering)
            {
                switch (userFieldFilter.FieldName)
                {
                    case "Остаток" when showRests:
                    case "Цена закупки" when showInPrices:
                    case "Цена продажи" when showOutPrices:
                        FilterBy(result, userFieldFilter.FieldName, userFieldFilter.Operation, userFieldFilter.Value, useGrouping);
                        break;
                }
            }

            // Likewise, only sorting by one of the added columns is done here; for any other sort
            // field the order stays as the base list returned it.
            switch (sortField)
            {
                case "Остаток":
                case "Цена закупки":
                case "Цена продажи":
                    result.SortBy(sortField, sortAsc, false, groups);
                    break;
            }

            subContext.CopyTo(context);
        }

        /// <summary>
        /// Walks every row and removes those that fail the condition. Group rows are kept when
        /// grouping is on, and a field that is not a DecimalField is skipped.
        /// </summary>
        void FilterBy(QueryResult result, string fieldName, WhereOperation operation, object filterValue, bool useGrouping)
        {
            result.ToBegin();
            while (result.Read())
            {
                var isGroup = (bool)result[DictionaryMetadata.IsGroupFieldName];

                if (isGroup && useGrouping)
                    continue;

                if (!(result[fieldName].Field is DecimalField))
                    continue;

                var value = (decimal)result[fieldName];
                // The filter value is converted on every row, so every row compares against the
                // same decimal.
                var val = DataConverter.ToDecimal(filterValue);

                if (WhereOperationFault(operation, value, val))
                {
                    result.RemoveRow(result.Position);
                }
            }
        }

        /// <summary>
        /// Returns true when the row fails the filter and must be removed.
        /// An unlisted operation keeps them all.
        /// </summary>
        bool WhereOperationFault(WhereOperation operation, IComparable value, IComparable filterValue)
        {
            // Each case returns the opposite of the condition that keeps a row. For LessOrEqual
            // with a row value of 5 and a filter of 3, CompareTo is positive, so true is returned
            // and FilterBy removes the row.
            switch (operation)
            {
                case WhereOperation.Equal:
                    return value.CompareTo(filterValue) != 0;
                case WhereOperation.NotEqual:
                    return value.CompareTo(filterValue) == 0;
                case WhereOperation.LessOrEqual:
                    return value.CompareTo(filterValue) > 0;
                case WhereOperation.Less:
                    return value.CompareTo(filterValue) >= 0;
                case WhereOperation.GreatOrEqual:
                    return value.CompareTo(filterValue) < 0;
                case WhereOperation.Great:
                    return value.CompareTo(filterValue) <= 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Получить данные для карточки товара
        /// </summary>
        [ServiceMethod]
        [Param("Current", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("Result", FieldTypeId.Unknown, IsResult = true)]
        public void GetGoodsDetails(MethodContext context)
        {
            var item = (DictionaryObject)context["Current"];

            // Groups have no detail, so Result is set to null. An item gets its rests per
            // warehouse plus a totals row.
            if (item.IsGroup)
            {
                context["Result"].SetValue(null);
            }
            else
            {
                var res = GetRestsByGood(item.Code);
                context["Result"].SetValue(res);
            }
        }

        /// <summary>
        /// Returns rests per warehouse for the codes QueryHelper.GetAllCodes returns for the good;
        /// the having clause drops warehouses whose quantity sums to zero. Цена starts as a stub
        /// column and is filled below.
        /// </summary>
        QueryResult GetRestsByGood(int good, bool addTotals = true)
        {
            QueryCriteria query = new QueryCriteria("Остатки товаров", true)
                                    .Select("Склад")
                                    .Sum("Количество", "Остаток")
                                    .Sum("Сумма")
                                    .SelectSumStub("Цена")
                                    .WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, DictName, new[] { good }))
                                    .GroupBy("Склад")
                                    .HavingSumNotEqualsZero("Количество");

            QueryResult result = ExecuteQuery(query);
            decimal totalQnt = decimal.Zero;
            decimal totalValue = decimal.Zero;

            while (result.Read())
            {
                decimal qnt = (decimal)result["Остаток"];
                // Average price per warehouse is Сумма divided by quantity, so 300 over 4 gives
                // 75. A zero quantity gives zero instead of a division error.
                result["Цена"] = qnt != decimal.Zero ? (decimal)(result["Сумма"]) / qnt : decimal.Zero;

                totalQnt += qnt;
                totalValue += (decimal)(result["Сумма"]);
            }

            if (addTotals)
            {
                // The appended totals row holds only the total quantity and the weighted price:
                // rows of 4 at 300 and 6 at 300 give 10 and 600 / 10 = 60. Pass false to get only
                // the per-warehouse rows.
                result.AddRow();
                result["Остаток"] = totalQnt;
                result["Цена"] = totalQnt != decimal.Zero ? totalValue / totalQnt : decimal.Zero;
            }

            return result;
        }

        /// <summary>
        /// Поиск товаров по строке поиска и возможно используя штрих-код
        /// </summary>
        [ServiceMethod]
        [Param("HideDeleted", FieldTypeId.Boolean)]
        [Param("DictionaryName", FieldTypeId.String)]
        [Param("SearchString", FieldTypeId.String)]
        [Param("Filter", FieldTypeId.Unknown)]
        [Param("UserFilter", FieldTypeId.Unknown)]
        [Param("Result", FieldTypeId.Unknown, IsResult = true)]
        public void SearchGoods(MethodContext context)
        {
            var searchString = (string)context["SearchString"];
            var hideDeleted = (bool)context["HideDeleted"];
            IEnumerable filtering = (IEnumerable)context["UserFilter"].GetValue() ?? Array.Empty<object>();

            // A valid marking in the search text is reduced to its EAN before the barcode lookup.
            var marking = CommonBase.Marking.Create(searchString);
            if (marking.IsValidMarking)
                searchString = marking.EAN;

            var codes = new List<int>();
            // A single matched good or a table of matches becomes the IncludeCodes list passed to
            // the System service's SearchInDictionaryList. With no barcode match that parameter is
            // not set.
            var bs = BarcodeSearch.FindGoods(AppContext, searchString, hideDeleted);
            if (bs?.Good != null)
            {
                codes.Add(bs.Good.Code);
            }

            else if (bs?.Table != null)
            {
                codes.AddRange(bs.Table.Select(r => (int)r["Code"]));
            }

            var service = AppContext.Services.GetService("System");
            var subContext = service.CreateContext("SearchInDictionaryList");
            context.CopyTo(subContext);

            if (codes.Count > 0)
                subContext["IncludeCodes"].SetValue(codes);

            subContext = service.Invoke(subContext);
            var result = (QueryResult)subContext["Result"].GetValue();

            context["Result"].SetValue(result);

            // A notice is written only when a marking search finds nothing.
            if (marking.IsValidMarking && result.Count == 0)
                context.Console.Write(string.Format(GetLocalString("#Common/GoodWithBarCodeNotFound"), searchString));
        }

        /// <summary>
        /// Проверка точности количества по единице измерения
        /// </summary>
        /// <param name="good">Товар</param>
        /// <param name="qnt">Количество</param>
        /// <returns>Сообщение об ошибке или пустая строка</returns>
        [ServiceMethod]
        public string CheckQntScale(DictionaryObject good, decimal qnt)
        {
            var goodUnit = good["Единица измерения"];
            // The unit's Точность gives the allowed number of decimal places, or zero when the
            // good has no unit. decimal.Round accepts only 0 to 28 places.
            int scale = goodUnit.IsNull() ? 0 : (int)goodUnit["Точность"];

            // A quantity passes when rounding it to the scale changes nothing. With scale 2, 1.25
            // passes, while 1.234 rounds to 1.23 and so the error message is built.
            if (decimal.Round(qnt, scale, MidpointRounding.AwayFromZero) == qnt)
                return "";

            // Picks the localized word form by scale: 1 uses SymbolOne, 2 to 4 use SymbolTwo, and
            // 0 or 5 and above use SymbolFive.
            string symbolId = scale == 1 ? "SymbolOne" : 2 <= scale && scale < 5 ? "SymbolTwo" : "SymbolFive";
            string dimension = GetLocalString("#Dictionary/Goods/" + symbolId);
            string msg = string.Format(GetLocalString("#Dictionary/Goods/QuantityScaleError"), scale, dimension);

            return msg;
        }

        /// <summary>
        /// Reads into Scale the precision of the unit of the good in the first table of the open
        /// document. Without a document, Scale is left unset.
        /// </summary>
        [ServiceMethod]
        [Param("Scale", FieldTypeId.Int32, IsResult = true)]
        public void GetGoodScale(MethodContext context)
        {
            if (context.DocObject != null)
            {
                context["Scale"] = context.DocObject.Tables[0]["Товар"]["Единица измерения"]["Точность"];
            }
        }
    }
}
