/*
 * Maintains a stock-count document whose first table lists goods with a counted quantity, a book
 * quantity and their difference. Rows come from manual entry, whole groups, a mobile terminal, the
 * clipboard, barcode scans or goods stocked in a recent period, and most paths go through AddRow
 * and then SumTable. On registration, ProcessDocument reads book stock for the warehouse at the
 * document time and fills the book and difference columns. It posts surpluses as income and
 * shortages as outcome in "Остатки товаров" and sets the document amount to the net value. Leaving
 * Registered clears these computed values, and Print renders the table with a store amount per
 * good.
 */
using CellReport;
using CommonBase;
using Collections = System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Data;
using System.Linq;
using System.Text;
using CommonServices.Services;

namespace CommonServices.Documents
{
    [Service("Инвентаризация")]
    public class InventoryDoc : BaseService
    {
        #region private

        private const string DocName = "Инвентаризация";

        /// <summary>
        /// Every table operation in this class works on the first table of the document in the
        /// current service context.
        /// </summary>
        private DocumentTableObject DocTable => base.Context.DocObject.Tables[0];

        #endregion // private

        #region service methods

        [ServiceMethod]
        public void CreateAsCopy(MethodContext context)
        {
            // A copy must not keep computed results, so book quantity, difference and amount are
            // reset; ProcessDocument recomputes them on registration.
            DocumentTableIterator iter = DocTable.CreateIterator();
            while (iter.Read())
            {
                iter["Книжное"] = 0;
                iter["Разница"] = 0;
            }
            context.DocObject.Amount = (0);
        }

        [ServiceMethod]
        public void LoadObject(out bool streamingScanEnabled)
        {
            // Streaming scanning is always turned on when the document loads.
            streamingScanEnabled = true;
        }

        [ServiceMethod]
        public void CheckSelectedGood([ObjectName("Товары")] DictionaryObject goodTbl, out bool skipQnt, out int scale)
        {
            // Groups skip the quantity prompt because TableInsert expands them; the scale is the
            // precision of the good's unit.
            skipQnt = goodTbl.IsGroup;
            scale = GetGoodScale(goodTbl);
        }

        private int GetGoodScale(DictionaryObject goodTbl)
        {
            // Reads the "Точность" value of the good's unit of measure.
            return (int)goodTbl["Единица измерения"]["Точность"];
        }

        [ServiceMethod]
        public void TableInsert([ObjectName("Товары")] DictionaryObject goodTbl, decimal qntTbl)
        {
            // A group becomes the non-group, non-deleted codes QueryHelper.GetAllCodes returns for
            // it, ordered by name and each added with zero quantity; the entered quantity is not
            // used for groups.
            if (goodTbl.IsGroup)
            {
                QueryCriteria queryCondition = QueryHelper.GetAllCodes(base.AppContext, "Товары", new[] { goodTbl.Code })
                        .Select("Code")
                        .WhereDictIsNotGroup()
                        .WhereDictNotDeleted()
                        .OrderBy("Name");
                Collections.Dictionary<int, decimal> goodCodes = base.ExecuteQuery(queryCondition).AsEnumerable().ToDictionary(r => (int)r["Code"], r => 0m);
                // AddGoods reloads each code through the repository and skips deleted items, then
                // a console line names the group.
                AddGoods(goodCodes, false);
                base.Context.Console.Write(string.Format(base.GetLocalString("#Documents/Inventory/GoodsByGroupAdded"), goodTbl.Name));
            }
            else
            {
                AddRow(goodTbl.Code, qntTbl);
            }

            // Only a single-good insert moves the selection to the last merged row; a group
            // expansion leaves the selection as it was.
            SumTable(DocTable, !goodTbl.IsGroup);
        }

        [ServiceMethod]
        public void AddFromTerminal(string sessionId)
        {
            // Each tuple is a good code and a quantity from the terminal session; an empty set
            // alerts and adds nothing.
            Collections.List<Tuple<int, decimal>> goods = base.AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);
            if (goods.Count == 0)
            {
                base.Context.Alert(base.GetLocalString("#Common/DataFromTerminalIsUnavailable"));
                return;
            }

            foreach (Tuple<int, decimal> row in goods)
            {
                // Terminal rows bypass the existence, group and deletion checks of AddGoods before
                // being merged.
                AddRow(row.Item1, row.Item2);
            }

            SumTable(DocTable);
        }

        private void AddRow(int goodCode, decimal qnt)
        {
            // Creates a row that the next two assignments fill; callers merge duplicates
            // afterwards through SumTable.
            DocTable.Add();

            DocTable["Товар"] = goodCode;
            DocTable["Количество"] = qnt;
        }

        private static void SumTable(DocumentTableObject table, bool setLastPosition = false)
        {
            // SumBy is called with "Товар" as the key column and "Количество" as the summed
            // column; when requested, the last returned index becomes the selected row, and an
            // empty result leaves the selection unchanged.
            int[] rows = table.SumBy(new string[] { "Товар" }, new string[] { "Количество" });
            if (setLastPosition && rows.Length > 0)
                table.SelectedIndex = rows[rows.Length - 1];
        }

        #endregion // service methods

        #region Other service methods

        [ServiceMethod]
        public void TableAddByPeriod(int days)
        {
            // Periods shorter than 10 days alert, cancel and add nothing.
            if (days < 10)
            {
                base.Context.Alert("Период не может быть меньше 10-ти дней.");
                base.Context.Cancel("Период не может быть меньше 10-ти дней.");

                return;
            }

            // Goods with stock in the period before the document time are added with zero
            // quantity, and deleted goods are allowed on this path.
            Collections.Dictionary<int, decimal> goodCodes = GetActualGoods(base.Context.DocObject, days).ToDictionary(c => c, c => 0m);
            AddGoods(goodCodes, true);
        }

        private Collections.IEnumerable<int> GetActualGoods(DocumentObject doc, int days)
        {
            // Queries stock at the document's warehouse between DocDateTime minus days and
            // DocDateTime, so days 30 covers the thirty days up to the document time.
            TwoDatesRestQueryTemplate queryCondition = base.CreateTwoDatesRestQuery("Остатки товаров")
                .Select("Товар")
                .Sum("Количество")
                .Where("[Склад] = @store", (int)doc["Склад"])
                .OnDates(doc.DocDateTime.AddDays(-days), doc.DocDateTime);

            return base.ExecuteQuery(queryCondition).AsEnumerable()
                .OrderBy(r => (string)r["Товар"])
                .Select(r => (int)r["Товар"]).ToList();
        }

        [ServiceMethod]
        [Param("ClipData", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
        public void TableAddFromClipboard(MethodContext context)
        {
            // The clipboard value is cast to a sequence of dictionary codes; a null or empty one
            // is ignored, and duplicates are dropped before adding them with zero quantity.
            Collections.IEnumerable<int> goodCodes = (Collections.IEnumerable<int>)context["ClipData"].GetValue();
            if (goodCodes?.Any()??false)
            {
                AddGoods(goodCodes.Distinct().ToDictionary(c => c, c => 0m), false);
            }
        }

        /// <summary>
        /// Keys are good codes and values the quantities to write. Missing items and groups are
        /// skipped, and deleted items pass only when addDeleted is true.
        /// </summary>
        private void AddGoods(Collections.Dictionary<int, decimal> goodsQnts, bool addDeleted)
        {
            if (goodsQnts.IsNullOrEmpty())
                return;

            int goodCount = DocTable.Count;

            foreach (var goodQnt in goodsQnts)
            {
                DictionaryObject good = base.AppContext.Repository.GetDictionaryItem("Товары", goodQnt.Key);
                if (good != null && !good.IsGroup && (!good.IsDeleted || addDeleted))
                    AddRow(goodQnt.Key, goodQnt.Value);
            }

            // Rows are merged only when something was added, detected by comparing the row count
            // before and after.
            if (goodCount != DocTable.Count)
                SumTable(DocTable);
        }

        [ServiceMethod]
        public void TableEndEdit(string currentTableField)
        {
            // Only quantity edits are checked, and a scale mismatch is written to the console with
            // the row number while the value is kept.
            switch (currentTableField)
            {
                case "Количество":
                    string error = base.AppContext.Services.GetService<IGoodsDict>().CheckQntScale((DictionaryObject)DocTable["Товар"], (decimal)DocTable[currentTableField]);
                    if (!string.IsNullOrEmpty(error))
                        base.Context.Console.Write($"Строка №{DocTable.Number}: {error}");
                    break;
            }
        }

        #endregion // Other service methods

        #region DataDictScaneredGood service methods

        [ServiceMethod]
        public void ScanerRead(string scanerData, out Collections.List<KDataRow> scaneredGoods,
            out int goodTbl, out decimal qntTbl, out bool skipQnt)
        {
            // These defaults mean no good was found, with quantity 1 and the quantity prompt still
            // shown.
            scaneredGoods = null;
            goodTbl = 0;
            qntTbl = 1;
            skipQnt = false;

            BarcodeSearch barcodeSearch = BarcodeSearch.FindGoods(base.AppContext, scanerData, true);
            // A null search result leaves the defaults in place.
            if (barcodeSearch == null)
                return;

            // An error cancels with the search's reason. A single match returns its code, taking
            // the barcode quantity when positive and then skipping the prompt. Otherwise the
            // candidate table is returned for choosing.
            if (barcodeSearch.Error)
                base.Context.Cancel(barcodeSearch.ErrorReason);
            else if (barcodeSearch.Good != null)
            {
                goodTbl = barcodeSearch.Good.Code;
                qntTbl = barcodeSearch.Qnt > 0 ? barcodeSearch.Qnt : qntTbl;
                skipQnt = barcodeSearch.Qnt > 0;
            }
            else
                scaneredGoods = barcodeSearch.Table;
        }

        [ServiceMethod]
        public void CheckScaneredGoods(Collections.List<KDataRow> scaneredGoods, int scaneredIndex,
            [ObjectName("Товары")] ref DictionaryObject goodTbl, out int scale)
        {
            // When a candidate was chosen (non-empty list and an index of 0 or more), the good is
            // reloaded by that row's code; otherwise goodTbl stays as passed, and the scale comes
            // from whichever good results.
            if (scaneredGoods?.Count > 0 && scaneredIndex > -1)
            {
                int goodCode = (int)scaneredGoods[scaneredIndex]["Code"];
                goodTbl = base.AppContext.Repository.GetDictionaryItem("Товары", goodCode);
            }

            scale = GetGoodScale(goodTbl);
        }

        #endregion // DataDictScaneredGood service methods

        #region Print

        [ServiceMethod]
        public void Print(bool sortByQnt, bool sortByAmount)
        {
            DocumentObject doc = base.Context.DocObject;

            DocumentTableObject table = doc.Tables[0];
            // The amount column exists only as a virtual property, added once per table with
            // precision 10 and scale 2.
            if (!table.HaveVirtualProperty("Сумма"))
            {
                DecimalField sumField = new DecimalField("Сумма", "Сумма", 10, 2);
                table.AddVirtualProperty(sumField);
            }

            // Amounts per good come from OutcomeGoodsDoc.GetGoodsAmounts; goods absent from it get
            // 0, and each value is stored negated.
            Collections.Dictionary<int,decimal> goodsInStoreAmounts = OutcomeGoodsDoc.GetGoodsAmounts(doc, base.AppContext);

            DocumentTableIterator iter = table.CreateIterator();
            while (iter.Read())
            {
                goodsInStoreAmounts.TryGetValue((int)iter["Товар"], out decimal sum);
                iter["Сумма"] = -sum;
            }

            Collections.List<DocumentTableItem> rows = iter.AsEnumerable().ToList();
            // The quantity sort wins when both flags are set, and either sort is ascending.
            if (sortByQnt)
                rows = rows.OrderBy(t => (decimal)t["Разница"]).ToList();
            else if (sortByAmount)
                rows = rows.OrderBy(t => (decimal)t["Сумма"]).ToList();

            // Sections are emitted in this order: a header bound to the document, the table
            // header, one row per item, and a footer bound to the document.
            ReportDocument report = (base.CreateReport("Инвентаризация.tcr"));

            report.AddSection("Header");
            report.SetSectionObject(doc);

            report.AddSection("TableHeader");
            foreach (DocumentTableItem item in rows)
            {
                report.AddSection("TableRow");
                report.SetSectionObject(item);

                decimal sum = (decimal)item["Сумма"];
                decimal qnt = (decimal)item["Разница"];
                // Rows with a nonzero difference also get quantity and amount parameters prefixed
                // "-|" for a shortage or "+|" for a surplus; zero-difference rows get neither.
                if (qnt != 0)
                {
                    string prefix = qnt < 0 ? "-|" : "+|";
                    report.SetParameter(prefix + "Количество", qnt);
                    report.SetParameter(prefix + "Сумма", sum);
                }
            }

            report.AddSection("Footer");
            report.SetSectionObject(doc);
        }

        #endregion // Print

        #region #Events

        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            ProcessDocumentEventData data = context.EventData as ProcessDocumentEventData;
            if (data == null || data.Document.ObjectName != DocName)
                return;

            DocumentObject doc = data.Document;
            // Entering Registered validates, posts and fills the computed columns, while leaving
            // Registered clears them.
            if (doc.Status != DocumentStatus.Registered && data.ToStatus == DocumentStatus.Registered)
            {
                StringBuilder error = new StringBuilder();
                Property storeTbl = doc["Склад"];

                if (storeTbl.IsNull())
                    error.AppendLine("Необходимо указать склад.");

                var iter = doc.Tables[0].CreateIterator();
                if (iter.Count == 0)
                    error.AppendLine("Необходимо добавить строки в документ.");

                // Header and empty-table errors cancel before any stock query runs.
                if (error.Length > 0)
                {
                    context.Cancel(error.ToString());
                    return;
                }

                // Fetches book quantity and amount for the listed goods at the chosen warehouse as
                // of the document time.
                RestQueryTemplate queryCondition = base.CreateRestQuery("Остатки товаров")
                    .Select("Товар")
                    .Sum("Количество")
                    .Sum("Сумма")
                    .WhereIn("Товар", iter.AsEnumerable().Select(t => (int)t["Товар"]))
                    .WhereIn("Склад", new[] { (int)storeTbl })
                    .OrderBy("Товар")
                    .OnDate(doc.DocDateTime);
                QueryResult queryResult = base.ExecuteQuery(queryCondition);

                // ToDictionary throws on a repeated key, so the query must return one row per
                // good.
                var goodsQntAmounts = queryResult.AsEnumerable().ToDictionary(r => (int)r["Товар"],
                    r => new QntAmount((decimal)r["Количество"], (decimal)r["Сумма"]));

                RegisterObject regAction = base.AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
                regAction["Склад"] = storeTbl;
                decimal totalDiffAmount = 0;

                // Starts the posting pass from the first row.
                iter.ToBegin();
                while (iter.Read())
                {
                    string rowPrefix = $"Строка №{iter.Position + 1}: ";
                    // Rows whose good has type 1 are rejected with the services message and skip
                    // the remaining checks.
                    if ((int)iter["Товар"]["Тип товара"] == 1)
                    {
                        error.AppendLine(rowPrefix + "Нельзя инвентаризировать услуги.");
                        continue;
                    }

                    // количество
                    decimal factQnt = (decimal)iter["Количество"];
                    // A negative count is an error, while a scale mismatch is only a console
                    // warning.
                    if (factQnt < 0)
                        error.AppendLine(rowPrefix + "Необходимо указать неотрицательное фактическое количество.");
                    else
                    {
                        string qntError = base.AppContext.Services.GetService<IGoodsDict>().CheckQntScale((DictionaryObject)iter["Товар"], factQnt);
                        if (!string.IsNullOrEmpty(qntError))
                            context.Console.Write(rowPrefix + qntError);
                    }

                    // After any error, later rows are still validated but nothing more is posted.
                    if (error.Length > 0)
                        continue;

                    int goodCode = (int)iter["Товар"];
                    // A good without stock gets the default QntAmount, with zero quantity and zero
                    // amount.
                    goodsQntAmounts.TryGetValue(goodCode, out QntAmount goodQntAmount);

                    decimal diffQnt = factQnt - goodQntAmount.Qnt;

                    iter["Книжное"] = goodQntAmount.Qnt;
                    iter["Разница"] = diffQnt;

                    // регистр
                    regAction["Товар"] = goodCode;
                    // A surplus is valued at the average book price: a book quantity of 4 worth
                    // 100 and a count of 6 give a difference of 2 and an amount of 100 / 4 * 2 =
                    // 50. When the difference equals the book quantity, or the book quantity is
                    // zero, the book amount is used unchanged.
                    if (diffQnt > 0)
                    { // приходим
                        // Если количество от книжного не отличается, то должно указываться и книжная сумма
                        decimal amount = diffQnt != goodQntAmount.Qnt && goodQntAmount.Qnt != 0 ?
                            Math.Round(goodQntAmount.Amount / goodQntAmount.Qnt * diffQnt, 2, MidpointRounding.AwayFromZero) :
                            goodQntAmount.Amount;

                        // A zero or negative value falls back to the income price at the document
                        // time: a difference of 3 at a price of 12.50 gives 37.50.
                        if (amount <= 0)
                        {
                            decimal incomePrice = base.AppContext.Services.GetService<IPrices>().GetIncomePrice(doc.DocDateTime, goodCode);
                            amount = Math.Round(diffQnt * incomePrice, 2, MidpointRounding.AwayFromZero);
                        }

                        regAction["Количество"] = diffQnt;
                        regAction["Сумма"] = amount;
                        // The warehouse and good are already set on the register object before the
                        // action is added.
                        regAction["Операция"] = (int)Operations.InventSurpluses;
                        regAction.AddAction(RegisterAction.Income);

                        totalDiffAmount += amount;
                    }
                    else if (diffQnt < 0)
                    { // уходим
                        // A shortage is handled as a positive number. A partial one uses the
                        // average price, so a book quantity of 4 worth 100 with a count of 3 gives
                        // 25. A shortage reaching the book quantity takes the whole book amount,
                        // so a count of 0 writes off 100.
                        diffQnt = -diffQnt;

                        decimal amount = diffQnt < goodQntAmount.Qnt && goodQntAmount.Qnt != 0 ?
                            Math.Round(goodQntAmount.Amount / goodQntAmount.Qnt * diffQnt, 2, MidpointRounding.AwayFromZero) :
                            goodQntAmount.Amount;

                        regAction["Количество"] = diffQnt;
                        regAction["Сумма"] = amount;
                        regAction["Операция"] = (int)Operations.InventWriteOff;
                        regAction.AddAction(RegisterAction.Outcome);

                        // The running total is surplus value minus write-off value.
                        totalDiffAmount -= amount;
                    }
                }

                // Row errors cancel the change; otherwise the document amount becomes the net
                // difference.
                if (error.Length > 0)
                    context.Cancel(error.ToString());
                else
                    doc.Amount = totalDiffAmount;
            }
            else if (doc.Status == DocumentStatus.Registered && data.ToStatus != DocumentStatus.Registered)
            { // Перепроведение
                // Unregistering clears the computed columns and the amount so a later registration
                // recomputes them.
                var iter = doc.Tables[0].CreateIterator();
                while (iter.Read())
                {
                    iter["Книжное"] = 0;
                    iter["Разница"] = 0;
                }

                doc.Amount = 0;
            }
        }
        #endregion // #Events

        /// <summary>
        /// Holds the book quantity and amount of one good; its default value is zero for both.
        /// </summary>
        private struct QntAmount
        {
            public QntAmount(decimal qnt, decimal amount)
            {
                this.Qnt = qnt;
                this.Amount = amount;
            }

            public decimal Qnt;
            public decimal Amount;
        }
    }
}
