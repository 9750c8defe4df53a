/*
 * Runs a pricing document whose table holds one row per good, with purchase price, cost from stock
 * balances, markup percent, new sale price and old sale price. Rows come from a source document,
 * the clipboard, or a picked good or group, and go through AddGoods or AddRow. Those methods fill
 * the prices and call TableValueChanged so that markup, price and change percent agree. The
 * document's cost flag chooses which base price markups apply to. On registration, each row's sale
 * price is written to the sale prices register under the document's price type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonBase;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace CommonServices.Documents
{
    [Service("Ценообразование")]
    public class PricingDoc : BaseService
    {
        #region Constants: Public
        public const string DocName = "Ценообразование";
        #endregion Constants

        #region Constants: private
        /// <summary>
        /// Column names of the two possible base prices; GetBasePriceField picks one from the
        /// document's cost flag.
        /// </summary>
        private const string PriceInField = "Цена закупки";
        private const string PriceByRestField = "Себестоимость";
        #endregion Constants

        #region Service methods: public

        /// <summary>
        /// Sets the document's price type to the dictionary default only when that default code is
        /// positive; otherwise the field keeps its value.
        /// </summary>
        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            var pTypeCode = AppContext.Services.GetService<IPricesTypesDict>().GetDefaultObject();
            if (pTypeCode > 0)
                context.DocObject["Тип цен"] = pTypeCode;
        }

        /// <summary>
        /// Fills a new pricing document from another document. CreateObject runs first because
        /// AddGoods reads the price type. AddVirtualColumns runs before rows are added because
        /// AddRow writes the income quantity column.
        /// </summary>
        [ServiceMethod]
        [Param("EnterOn", FieldTypeId.LinkToDocument)]
        public void EnterOn(MethodContext context)
        {
            CreateObject(context);
            AddVirtualColumns();

            var doc1 = (DocumentObject)context["EnterOn"];
            var doc2 = context.DocObject;
            var goods = doc1.Tables[0].GetValues("Товар");
            Dictionary<int, decimal> goodsPrices;
            // A receipt supplies its own row prices as purchase prices; any other source document
            // falls back to the current income prices of its goods.
            if (doc1.ObjectName == "Приход товаров")
            {
                doc2["Комментарий"] = $"На товары от: {doc1["Контрагент"]}, {doc1.Number} ({doc1.DocDateTime})";
                // A good listed on several receipt rows takes the price of its first row.
                goodsPrices = doc1.Tables[0].CreateIterator().AsEnumerable().GroupBy(t => (int)t["Товар"]).ToDictionary(g => g.Key, g => (decimal)g.First()["Цена"]);
            }
            else
            {
                doc2["Комментарий"] = $"На товары из: {doc1.Number} ({doc1.DocDateTime})";
                goodsPrices = AppContext.Services.GetService<IPrices>().GetIncomePrices(null, goods);
            }
            // All new prices are zero, so AddRow starts each row from the old sale price, or from
            // the purchase price when there is none. Repeated goods in the source table collapse
            // to one row each.
            AddGoods(goods.Distinct().ToDictionary(c => c, c => decimal.Zero), goodsPrices, null);
        }

        /// <summary>
        /// Virtual columns are computed only when this call had to add them; if they already exist,
        /// AddVirtualColumns returns false and nothing is recalculated. docLoaded is always set to
        /// true.
        /// </summary>
        [ServiceMethod]
        public void LoadObject(out bool docLoaded)
        {
            if (AddVirtualColumns())
                RefreshVirtualColumns();
            docLoaded = true;
        }

        /// <summary>
        /// Adds the change percent column (one decimal) and the income quantity column (three
        /// decimals). Only the change percent column is checked: it returns false without adding
        /// anything when that column exists, and true after adding both.
        /// </summary>
        private bool AddVirtualColumns()
        {
            var table = Context.DocObject.Tables[0];
            var fieldName = "% изменения";
            if (table.HaveVirtualProperty(fieldName))
                return false;

            table.AddVirtualProperty(new DecimalField(fieldName, fieldName, 10, 1));
            fieldName = "Кол-во прихода";
            table.AddVirtualProperty(new DecimalField(fieldName, fieldName, 10, 3));
            return true;
        }

        /// <summary>
        /// Fills both virtual columns for every existing row. Change percent compares old and new
        /// sale price, and income quantity is 0 for goods with no receipts on the document's day.
        /// </summary>
        private void RefreshVirtualColumns()
        {
            if (Context.DocObject.Tables[0].Count == 0)
                return;
            var goods = Context.DocObject.Tables[0].GetValues("Товар");
            var incomesQnt = GetIncomesQnt(goods);
            var iter = Context.DocObject.Tables[0].CreateIterator();
            while (iter.Read())
            {
                iter["% изменения"] = CommonMethods.GetPercent((decimal)iter["Старая цена"], (decimal)iter["Цена продажи"]);
                incomesQnt.TryGetValue((int)iter["Товар"], out var qnt);
                iter["Кол-во прихода"] = qnt;
            }
        }

        /// <summary>
        /// Resets every row's old and new sale price to the new type's sale price, or to 0 when the
        /// good has none. Rows with a positive stored markup for that type get the markup and a
        /// price rebuilt from the base price. Other rows only have markup and change percent
        /// recomputed. Does nothing before load or on an empty table.
        /// </summary>
        [ServiceMethod]
        public void PricesTypeChanged(bool docLoaded)
        {
            if (!docLoaded)
                return;
            DocumentObject doc = Context.DocObject;
            var goods = doc.Tables[0].GetValues("Товар");
            if (goods.Any())
            {
                var prices = AppContext.Services.GetService<IPrices>().GetSalePrices(null, goods, (int)doc["Тип цен"]);
                var markups = GetGoodsMarkups(goods, (int)doc["Тип цен"]);

                var iter = doc.Tables[0].CreateIterator();
                while (iter.Read())
                {
                    prices.TryGetValue((int)iter["Товар"], out var salePrice);
                    markups.TryGetValue((int)iter["Товар"], out var markup);

                    iter["Старая цена"] = salePrice;
                    iter["Цена продажи"] = salePrice;

                    string calcField = "Цена продажи";
                    if (markup > decimal.Zero)
                    {
                        iter["Процент наценки"] = markup;
                        calcField = "Процент наценки";
                    }
                    TableValueChanged(iter, calcField);
                }
                // The message depends on whether the markup service returned any markups at all,
                // not on how many rows used one.
                var msgSuffix = markups.Count > 0 ?
                    "MarkupsAndPricesChangedToPriceTypeSpecific"
                    :
                    "PricesAndOldPricesChangedToPriceTypeSpecific";
                Context.Console.Write(GetLocalString("#Documents/Pricing/" + msgSuffix));
            }
        }

        /// <summary>
        /// Reapplies the calculation to all rows with the base price the document now selects. When
        /// the markups service says to calculate from markup, prices are rebuilt from each row's
        /// markup; otherwise markups are rebuilt from the current prices.
        /// </summary>
        [ServiceMethod]
        public void MarkupTypeChanged(bool docLoaded)
        {
            if (!docLoaded)
                return;

            string calcField = CalcFromMarkup() ? "Процент наценки" : "Цена продажи";
            var iter = Context.DocObject.Tables[0].CreateIterator();
            while (iter.Read())
            {
                TableValueChanged(iter, calcField);
            }
            if (iter.Count > 0)
            {
                var msgSuffix = calcField == "Процент наценки" ?
                    "SalePricesRecalculated"
                    :
                    "MarkupPercentsRecalculated";
                Context.Console.Write(GetLocalString("#Documents/Pricing/" + msgSuffix));
            }
        }

        /// <summary>
        /// SkipQuestion is true for an ordinary good and false for a group.
        /// </summary>
        [ServiceMethod]
        [Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("SkipQuestion", FieldTypeId.Boolean, IsResult = true)]
        public void CheckSelectedGood(MethodContext context)
        {
            var good = (DictionaryObject)context["ТоварТаб"];
            context["SkipQuestion"] = !good.IsGroup;
        }

        /// <summary>
        /// Adds the picked good. For a group it adds every non-group, not deleted good in the
        /// group's code list, priced from current income prices.
        /// </summary>
        [ServiceMethod]
        [Param("ТоварТаб", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        public void TableInsert(MethodContext context)
        {
            var prices =  AppContext.Services.GetService<IPrices>();

            var good = (DictionaryObject)context["ТоварТаб"];
            if (good.IsGroup)
            {
                var query = QueryHelper.WhereDictNotDeleted(QueryHelper.WhereDictIsNotGroup(
                        QueryHelper.GetAllCodes(AppContext, "Товары", new[] { good.Code })))
                    .OrderBy("Name");
                var goods = ExecuteQuery(query).AsEnumerable().ToDictionary(r => (int)r["Code"], r => decimal.Zero);
                var incomePricesByGoodsGroup = prices.GetIncomePrices(null, goods.Keys);
                AddGoods(goods, incomePricesByGoodsGroup, null);
            }
            else
            {
                // Looks for a row that already holds this good; if one is found, only a message
                // with its row number is written.
                var existRow = context.DocObject.Tables[0].CreateIterator().AsEnumerable().Select(t => new { 
                    Number = (int)t["Номер"], 
                    Good = (int)t["Товар"] 
                }).FirstOrDefault(ng => ng.Good == good.Code);
                if (existRow == null)
                {
                    var inPrice = prices.GetIncomePrice(null, good.Code);
                    var priceByRest = GetPriceByRest(good.Code);

                    var salePrice = prices.GetSalePrice(null, good.Code, (int)context.DocObject["Тип цен"]);
                    var markup = GetGoodMarkup(good.Code, (int)context.DocObject["Тип цен"]);

                    // A new price of zero lets AddRow use the old sale price or the purchase
                    // price, and a null income quantity makes AddRow query it.
                    AddRow(good.Code, inPrice, priceByRest, markup, decimal.Zero, salePrice, null);
                }
                else
                {
                    WriteGoodAddedMsg(existRow.Number, good);
                }
            }
        }
        #endregion

        #region Service methods: private

        /// <summary>
        /// Computes an average cost per good as total amount divided by total quantity in stock
        /// balances; for example, 100 over 4 units gives 25. Goods with zero quantity or a
        /// non-positive result are left out, so callers read them as 0. A null or empty list
        /// queries every good.
        /// </summary>
        private Dictionary<int, decimal> GetPricesByRests(IEnumerable<int> goods)
        {
            QueryCriteria query = new QueryCriteria("Остатки товаров", true)
                .Select("Товар").Sum("Количество").Sum("Сумма")
                .GroupBy("Товар");
            if (goods?.Any() == true)
                query.WhereIn("Товар", goods);
            var executedQuery = ExecuteQuery(query);
            var res = new Dictionary<int, decimal>();
            while (executedQuery.Read())
            {
                var qnt = (decimal)executedQuery["Количество"];
                var price = qnt != decimal.Zero ? ((decimal)executedQuery["Сумма"] / qnt) : decimal.Zero;
                if (price > decimal.Zero)
                    res.Add((int)executedQuery["Товар"], price);
            }
            return res;
        }

        private decimal GetPriceByRest(int good)
        {
            GetPricesByRests(new[] { good }).TryGetValue(good, out var res);
            return res;
        }

        /// <summary>
        /// A true cost flag bases markups on the cost column and a false one on the purchase price
        /// column. This is read again on every call.
        /// </summary>
        private string GetBasePriceField() => (bool)Context.DocObject["Наценка к себестоимости"] ? PriceByRestField : PriceInField;

        private bool CalcFromMarkup() => AppContext.Services.GetService<IPricingGoodsMarkups>().CalcFromMarkup();

        /// <summary>
        /// Turns the service's (good, markup) pairs into a lookup; a good with no markup for the
        /// price type is absent.
        /// </summary>
        private Dictionary<int, decimal> GetGoodsMarkups(IEnumerable<int> goods, int pricesType) =>
            AppContext.Services.GetService<IPricingGoodsMarkups>().GetGoodsMarkups(goods, pricesType)
                .ToDictionary(i => i.Item1, i => i.Item2);

        private decimal GetGoodMarkup(int good, int pricesType)
        {
            GetGoodsMarkups(new[] { good }, pricesType).TryGetValue(good, out decimal res);
            return res;
        }

        private void WriteGoodAddedMsg(int strNo, DictionaryObject good)
        {
            Context.Console.Write(string.Format(GetLocalString("#Common/GoodAlreadyAdded"), good.Name, good.Code, strNo));
        }

        /// <summary>
        /// Appends one row and recalculates it. A positive new price is kept and drives the markup.
        /// With no new price, the row starts from the old sale price, or from the purchase price
        /// when there is no old price. A positive markup then replaces that price with base price
        /// plus markup.
        /// </summary>
        private void AddRow(int good, decimal inPrice, decimal priceByRest, decimal markup, decimal newPrice, decimal oldPrice, decimal? incomeQnt)
        {
            string fieldName = "Цена продажи";
            if (newPrice <= decimal.Zero)
            {
                newPrice = oldPrice > decimal.Zero ? oldPrice : inPrice;
                if (markup > decimal.Zero)
                    fieldName = "Процент наценки";
            }

           var table = Context.DocObject.Tables[0];
            table.Add();
            table["Товар"] = good;
            table[PriceInField] = inPrice;
            table[PriceByRestField] = priceByRest;
            table["Процент наценки"] = markup;
            table["Цена продажи"] = newPrice;
            table["Старая цена"] = oldPrice;

            // Only a null income quantity triggers a query for this good; AddGoods always passes a
            // value, so bulk adds avoid one query per row.
            incomeQnt ??= GetIncomesQnt(new[] { good }).Select(p => p.Value).FirstOrDefault();
            table["Кол-во прихода"] = incomeQnt.Value;

            TableValueChanged(table, fieldName);
        }

        /// <summary>
        /// Adds rows for goods given as a map of code to new price, with purchase prices taken from
        /// goodsInPrices. Every other value is fetched once for the whole set before the loop, and
        /// a missing value counts as 0.
        /// </summary>
        private void AddGoods(Dictionary<int, decimal> goodsNewPrices, Dictionary<int, decimal> goodsInPrices, Dictionary<int, decimal> incomesQnt)
        {
            Context.WriteStatus(GetLocalString("#Documents/Pricing/AddingGoods"));

            var doc = Context.DocObject;
            var goodsCodes = goodsNewPrices.Keys.ToList();
            incomesQnt = incomesQnt ?? GetIncomesQnt(goodsCodes);
            var restQntsAmounts = GetPricesByRests(goodsCodes);
            var goodsMarkups = GetGoodsMarkups(goodsCodes, (int)doc["Тип цен"]);
            var salePrices = AppContext.Services.GetService<IPrices>().GetSalePrices(null, goodsCodes, (int)doc["Тип цен"]);
            // Goods already in the table are captured before anything is added. They are skipped
            // and reported with their row number instead of being duplicated.
            var addedGoods = doc.Tables[0].CreateIterator().AsEnumerable().ToDictionary(t => (int)t["Товар"], t => new { Number = (int)t["Номер"], Good = (DictionaryObject)t["Товар"] });
            // Codes that do not resolve to a dictionary item, groups and deleted goods are skipped
            // without a message.
            foreach (DictionaryObject good in goodsCodes.Where(c => !addedGoods.ContainsKey(c)).Select(c => AppContext.Repository.GetDictionaryItem("Товары", c)).Where(g => g?.IsGroup == false && !g.IsDeleted))
            {
                goodsInPrices.TryGetValue(good.Code, out var inPrice);
                restQntsAmounts.TryGetValue(good.Code, out var priceByRest);
                salePrices.TryGetValue(good.Code, out var oldPrice);
                goodsNewPrices.TryGetValue(good.Code, out var newPrice);
                incomesQnt.TryGetValue(good.Code, out var qty);
                goodsMarkups.TryGetValue(good.Code, out var markup);
                this.AddRow(good.Code, inPrice, priceByRest, markup, newPrice, oldPrice, qty);
            }
            foreach (int c in goodsCodes.Where(addedGoods.ContainsKey))
            {
                var ng = addedGoods[c];
                WriteGoodAddedMsg(ng.Number, ng.Good);
            }
            doc.Tables[0].SelectedIndex = 0;
        }

        /// <summary>
        /// Sums stock balance quantities per good for the document's calendar day, from its
        /// midnight to the next midnight, for the listed operation codes. Goods without such
        /// records are absent.
        /// </summary>
        private Dictionary<int, decimal> GetIncomesQnt(IEnumerable<int> goods)
        {
            var start = Context.DocObject.DocDateTime.Date;
            var query = new QueryCriteria("Остатки товаров")
                .Select("Товар").Sum("Количество")
                .Where("[ДатаВремя] between @start and @end", start, start.AddDays(1))
                .WhereIn("Товар", goods)
                .WhereIn("Операция", new[] { 1, 2, 8, 17 }) //Операции прихода
                .GroupBy("Товар");
            return ExecuteQuery(query).AsEnumerable().ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);
        }
        #endregion

        #region Service methods: table

        [ServiceMethod]
        [Param("ClipData", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
        public void TableAddFromClipboard(MethodContext context)
        {
            // Each distinct good is added once, starting from its current income price; an empty
            // selection does nothing.
            var goods = (IEnumerable<int>)context["ClipData"].GetValue();
            if (!goods.IsNullOrEmpty())
            {
                var goodIncomePrices = AppContext.Services.GetService<IPrices>().GetIncomePrices(null, goods);
                AddGoods(goods.Distinct().ToDictionary(c => c, c => decimal.Zero), goodIncomePrices, null);
            }
        }

        /// <summary>
        /// Recalculates the edited row, then warns without blocking when its sale price is below
        /// the base price. The row number in the message is SelectedIndex plus one, so the first
        /// row reads 1.
        /// </summary>
        [ServiceMethod]
        public void TableEndEdit(string currentTableField)
        {
            var table = Context.DocObject.Tables[0];
            TableValueChanged(table, currentTableField);
            var basePriceField = GetBasePriceField();
            if ((decimal)table["Цена продажи"] < (decimal)table[basePriceField])
            {
                string basePri = GetBasePriceFieldLocal();
                Context.Console.WriteWarning(string.Format(GetLocalString("#Documents/Pricing/SalePriceLessThanBasePriceMayBeError"), basePri, (table.SelectedIndex + 1)));
            }
        }

        private string GetBasePriceFieldLocal()
        {
            var vocResKey = (bool)Context.DocObject["Наценка к себестоимости"] ? "#Common/CostPrice" : "#Common/PurchasePrice";
            return GetLocalString(vocResKey);
        }

        /// <summary>
        /// Keeps markup, sale price and change percent in step. A markup edit rebuilds the price
        /// from it, then recomputes markup and change percent from that price. A price edit
        /// recomputes only those two. Any other field changes nothing.
        /// </summary>
        private void TableValueChanged(IPropertyObject table, string field)
        {
            var basePriceField = GetBasePriceField();
            switch (field)
            {
                case "Процент наценки":
                    SetOutcomePrice(table, basePriceField);
                    SetPercentMarkupAndChange(table, basePriceField);
                    break;
                case "Цена продажи":
                    SetPercentMarkupAndChange(table, basePriceField);
                    break;
            }
        }

        /// <summary>
        /// Example: a base of 80 with a markup of 25 gives 80 * 1.25 = 100.
        /// </summary>
        private static void SetOutcomePrice(IPropertyObject table, string basePriceField)
        {
            var outcomePrice = (decimal)table[basePriceField] * (1 + (decimal)table["Процент наценки"] / 100);
            table["Цена продажи"] = outcomePrice;
        }

        /// <summary>
        /// Markup is measured against the base price and change percent against the old sale price,
        /// both through CommonMethods.GetPercent.
        /// </summary>
        private static void SetPercentMarkupAndChange(IPropertyObject table, string basePriceField)
        {
            var salePrice = (decimal)table["Цена продажи"];
            table["Процент наценки"] = CommonMethods.GetPercent((decimal)table[basePriceField], salePrice);
            table["% изменения"] = CommonMethods.GetPercent((decimal)table["Старая цена"], salePrice);
        }

        /// <summary>
        /// Sets one markup on the selected rows, or on all rows when the selection is empty, and
        /// rebuilds their prices. selectedRows holds zero-based positions in table order, matched
        /// against a counter that advances for every row.
        /// </summary>
        [ServiceMethod]
        public void SetMarkup(decimal commonMarkup, int[] selectedRows)
        {
            var index = 0;
            var iter = Context.DocObject.Tables[0].CreateIterator();
            while (iter.Read())
            {
                if (selectedRows.IsNullOrEmpty() || selectedRows.Contains(index))
                {
                    iter["Процент наценки"] = commonMarkup;
                    TableValueChanged(iter, "Процент наценки");
                }
                index++;
            }
        }

        [ServiceMethod]
        public void RoundPrices(decimal roundValue, int[] selectedRows)
        {
            // A zero or negative step is ignored, which also keeps RoundPrice from dividing by
            // zero.
            if (roundValue <= decimal.Zero)
                return;
            var index = 0;
            var iter = Context.DocObject.Tables[0].CreateIterator();
            while (iter.Read())
            {
                if (selectedRows.IsNullOrEmpty() || selectedRows.Contains(index))
                {
                    iter["Цена продажи"] = RoundPrice((decimal)iter["Цена продажи"], roundValue);
                    TableValueChanged(iter, "Цена продажи");
                }
                index++;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of roundValue, with halves rounded away from zero. For
        /// example, 123.40 with step 5 gives 24.68, which rounds to 25, so the result is 125.
        /// Adding 0.00m gives the result at least two decimal places.
        /// </summary>
        private decimal RoundPrice(decimal price, decimal roundValue)
        {
            var roundedCount = (int)decimal.Round(price / roundValue, 0, MidpointRounding.AwayFromZero);
            return roundedCount * roundValue + 0.00m;
        }

        #endregion

        #region Scaner read

        /// <summary>
        /// Resolves scanned data through BarcodeSearch. No result leaves both outputs empty, an
        /// error cancels with its reason, and a single match returns its code in товарТаб.
        /// Otherwise the candidate rows are returned so one can be chosen.
        /// </summary>
        [ServiceMethod]
        public void ScanerRead(string scanerData, out List<KDataRow> scaneredGoods, out int товарТаб)
        {
            scaneredGoods = null;
            товарТаб = 0;
            BarcodeSearch searchResult = BarcodeSearch.FindGoods(AppContext, scanerData, true);
            if (searchResult == null)
                return;
            if (searchResult.Error)
            {
                Context.Cancel(searchResult.ErrorReason);
                return;
            }
            if (searchResult.Good != null)
                товарТаб = searchResult.Good.Code;
            else
                scaneredGoods = searchResult.Table;
        }

        /// <summary>
        /// Takes the code of the chosen candidate; a negative index or an empty list leaves
        /// товарТаб unchanged.
        /// </summary>
        [ServiceMethod]
        public void CheckScaneredGoods(List<KDataRow> scaneredGoods, int scaneredIndex, ref int товарТаб)
        {
            if (scaneredGoods?.Count > 0 && scaneredIndex > -1)
                товарТаб = (int)scaneredGoods[scaneredIndex]["Code"];
        }
        #endregion

        #region Service methods: print

        /// <summary>
        /// Returns the localized name of the base price that markups use, following the cost flag.
        /// </summary>
        [ServiceMethod]
        public string PrintGetMarkupType()
        {
            var df = (bool)Context.DocObject["Наценка к себестоимости"] ? "MarkupToPriceByRest" : "MarkupToPriceIncome";
            return GetLocalString("#Documents/Pricing/" + df);
        }
        #endregion

        #region Service methods: events

        /// <summary>
        /// Handles the shared document processing event, but only for pricing documents moving into
        /// Registered from another status. Each row becomes an income in the sale prices register,
        /// with its good and sale price under the document's price type. An empty table cancels
        /// with a message.
        /// </summary>
        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            if (!(context.EventData is ProcessDocumentEventData dataArg) || dataArg.Document.ObjectName != DocName)
                return;
            var doc = dataArg.Document;
            if (doc.Status != DocumentStatus.Registered && dataArg.ToStatus == DocumentStatus.Registered)
            {
                // The price type is set once on the register actions; for each row, only the good
                // and price change before AddAction.
                var ra = AppContext.Repository.CreateRegisterActions("Цены продажи", doc);
                ra["Тип цен"] = doc["Тип цен"];
                var iter = doc.Tables[0].CreateIterator();
                if (iter.Count == 0)
                {
                    context.Cancel(GetLocalString("#Common/NeedAddRowsToDoc"));
                    return;
                }
                while (iter.Read())
                {
                    ra["Товар"] = iter["Товар"];
                    ra["Цена"] = iter["Цена продажи"];
                    ra.AddAction(RegisterAction.Income);
                }
            }
        }
        #endregion
    }
}
