/*
 * Serves a goods-receipt document. It fills the row table from a chosen sale document, the
 * clipboard, a mobile terminal, Excel or a barcode scan, and keeps each row's quantity, price and
 * amount consistent. When the document is registered, it checks the document and writes stock,
 * purchase-price and settlement register actions. The shown paths that add rows go through AddRow,
 * which calls TableValueChanged to derive whichever of price or amount is missing. Bulk and single
 * inserts then call SumTable to merge rows of the same good. The document's operation drives the
 * rules: return mode copies rows from the sale document and allows only quantity edits, purchase
 * needs a contractor, and surpluses clear it.
 */
using CommonBase;
using CommonServices.Services;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using static Prisanix.UI.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonServices.Documents
{
    [Service("Приход товаров")]
    public class IncomeGoodsDoc : BaseService
    {
        /// <summary>
        /// ProcessDocument compares against this name so that events raised for other document
        /// types are ignored.
        /// </summary>
        public const string DocName = "Приход товаров";
        /// <summary>
        /// Intermediate row used by the import paths before rows reach the table; Price and Amount
        /// are settable so AddGoods can fill in a looked-up income price.
        /// </summary>
        private class RowItem
        {
            public int Good { get; private set; }
            public decimal Qnt { get; private set; }
            public decimal Price { get; set; }
            public decimal Amount { get; set; }
            public RowItem(int good, decimal qnt, decimal price, decimal amount)
            {
                Good = good;
                Qnt = qnt;
                Price = price;
                Amount = amount;
            }
        }

        #region Методы сервиса

        [ServiceMethod, Param("EnterOn", FieldTypeId.LinkToDocument)]
        public void EnterOn(MethodContext context)
        {
            // The parameter holds the sale document the new receipt is based on; only retail or
            // wholesale sales are accepted, and anything else is alerted and cancelled before the
            // document is touched.
            DocumentObject saleDoc = (DocumentObject)context["EnterOn"];
            if ((int)saleDoc["Операция"] != (int)Operations.Retail && (int)saleDoc["Операция"] != (int)Operations.Wholesale)
            {
                context.Alert("Приход товаров вводится на основании Продажи в розницу или Продажи оптом.");
                context.Cancel("");
                return;
            }
            DocumentObject doc = context.DocObject;
            doc["Склад"] = saleDoc["Склад"];
            doc["Комментарий"] = "На основании: " + saleDoc;
            // Both retail and wholesale sources set the document to ReturnRetail; ProcessDocument
            // later picks ReturnRetail or ReturnWholesale for the register from the sale
            // document's own operation.
            doc["Операция"] = (int)Operations.ReturnRetail;
            // Copies the contractor and all rows of the sale document through the private overload
            // below.
            SetSaleDoc(saleDoc.Code);
        }

        /// <summary>
        /// Загрузка объекта: возвращает разрешение на работу со сканером.
        /// </summary>
        [ServiceMethod]
        public void LoadObject(out bool streamingScanEnabled)
        {
            // Tells the client that streaming scanner input may be used with this document.
            streamingScanEnabled = true;
        }

        /// <summary>
        /// Операция документа изменилась:
        /// Проверяем, необходимо ли запустить сервис по заполнению документа продажи.
        /// Регулируем доступность редактирования контрагента.
        /// </summary>
        [ServiceMethod]
        public void OperationChanged(out bool contractorEnabled, out bool isSurpluses, out bool isReturn)
        {
            // The three flags are recomputed from the current operation so the form can enable the
            // contractor field and switch modes.
            DocumentObject doc = Context.DocObject;
            contractorEnabled = IsPurchase(doc);
            isSurpluses = IsSurpluses(doc);
            isReturn = IsReturn(doc);
        }

        [ServiceMethod]
        public void FillSaleDocs(DateTime saleDate, out List<KDataRow> saleDocs)
        {
            saleDocs = new List<KDataRow>();
            // Finds the expense documents of one day that posted to the stock register, restricted
            // to operation codes 4 and 5, with GroupBy giving one row per document. The range runs
            // from midnight of saleDate to midnight of the next day.
            QueryCriteria c = new QueryCriteria("Остатки товаров")
                .InnerJoin("Расход товаров", "Документ", "Код")
                .Select("Документ")
                .Where("[ДатаВремя] between @start and @end", saleDate.Date, saleDate.Date.AddDays(1))
                .WhereIn("Операция", new int[] { 4, 5 })
                .GroupBy("Документ");

            QueryResult res = ExecuteQuery(c);
            while (res.Read())
            {
                DocumentObject doc = (DocumentObject)res["Документ"];
                // Six columns, one for each field filled in below.
                KDataRow row = new KDataRow(6);
                row["Code"] = doc.Code;
                row["Date"] = doc.DocDateTime;
                row["Name"] = doc.ToString();
                row["Amount"] = doc.Amount;
                row["Contractor"] = (string)doc["Контрагент"];
                row["Store"] = (string)doc["Склад"];
                saleDocs.Add(row);
            }
            // Newest documents first, for the selection list.
            saleDocs = saleDocs.OrderByDescending(r => (DateTime)r["Date"]).ToList();
        }

        [ServiceMethod]
        public void SetSaleDoc(List<KDataRow> saleDocs, int saleDocIndex)
        {
            // An index of -1, meaning nothing selected, or one past the list is ignored, so the
            // document stays unchanged.
            if (-1 < saleDocIndex && saleDocIndex < saleDocs.Count)
            {
                SetSaleDoc((Guid)saleDocs[saleDocIndex]["Code"]);
            }
        }

        /// <summary>
        /// Links the sale document by its code, then reads the link back as an object to copy its
        /// contractor and rows.
        /// </summary>
        private void SetSaleDoc(Guid saleDocCode)
        {
            DocumentObject doc = Context.DocObject;
            doc["Документ продажи"] = saleDocCode;
            DocumentObject saleDoc = (DocumentObject)doc["Документ продажи"];
            doc["Контрагент"] = saleDoc["Контрагент"];
            // Таблицу очищаем всегда, т.к. тип одного документа не будет
            // отличаться от прежнего выбранного.
            doc.Tables[0].Clear();
            // Rows are copied with price 0 and the sale amount. Because amount > 0, AddRow derives
            // the price: for example quantity 2 and amount 150 give a price of 75.
            DocumentTableIterator iter = saleDoc.Tables[0].CreateIterator();
            while (iter.Read())
            {
                AddRow((int)iter["Товар"], (decimal)iter["Количество"], 0, (decimal)iter["Сумма"]);
            }
            // Recomputes the document total from the Сумма column after the table was rebuilt.
            doc.CalcTotalAmount("Сумма");
        }

        /// <summary>
        /// В случае возврата от покупателя можем добавлять строки
        /// только из чека.
        /// </summary>
        /// <param name="context"></param>
        [ServiceMethod]
        public void CanAddTable(MethodContext context)
        {
            // In return mode, rows may only come from the sale document, so manual adding is
            // refused with both an alert and a cancel message.
            if (IsReturn(context.DocObject))
            {
                const string cantAddTableMsg = "В режиме 'Возврат от покупателя' товары добавляются автоматически при выборе 'Документа продажи'.";
                context.Alert(cantAddTableMsg);
                context.Cancel(cantAddTableMsg);
            }
        }

        #endregion Methods

        #region Методы воспринимающие количества и повторяющейся выборки товаров.

        /// <summary>
        /// Обработка выбора товара в первое добавляемой строке.
        /// Установка в поля стартового количества товара и продажной цены,
        /// соответствующих установленному товару.
        /// </summary>
        [ServiceMethod]
        [Param("GoodTbl", FieldTypeId.LinkToDictionary, ObjectName = "Товары")]
        [Param("QntTbl", FieldTypeId.Decimal, Scale = 3)]
        [Param("PriceTbl", FieldTypeId.Decimal, IsResult = true, Scale = 2)]
        [Param("AmountTbl", FieldTypeId.Decimal, IsResult = true, Scale = 2)]
        [Param("Scale", FieldTypeId.Int32, IsResult = true)]
        public void SetStartAmount(MethodContext context)
        {
            // Looks up the income price of the chosen good and multiplies it by the entered
            // quantity: a price of 12.50 and quantity 4 give an amount of 50.00.
            decimal price = AppContext.Services.GetService<IPrices>().GetIncomePrice(null, (int)context["GoodTbl"]);
            context["PriceTbl"] = price;
            context["AmountTbl"] = price * (decimal)context["QntTbl"];
            // Returns the precision of the good's unit of measure so the form can limit the
            // decimal places of the quantity.
            context["Scale"] = context["GoodTbl"]["Единица измерения"]["Точность"];
        }

        /// <summary>
        /// Adds a manually entered row with price 0, so the price comes from the amount when one
        /// was given. SumTable then merges it with an existing row of the same good.
        /// </summary>
        [ServiceMethod]
        public void TableInsert(int goodTbl,
                                [Scale(3)] decimal qntTbl,
                                [Scale(2)] decimal amountTbl)
        {
            AddRow(goodTbl, qntTbl, 0, amountTbl);
            SumTable();
        }

        /// <summary>
        /// Добавление строки. Цена заполняется 0 - изменение цен на экран подготовит событие по умолчанию.
        /// </summary>
        private void AddRow(int good, decimal qnt, decimal price, decimal amount)
        {
            // The field assignments after Add write into the table's current row.
            var table = Context.DocObject.Tables[0];
            table.Add();
            table["Товар"] = good;
            table["Количество"] = qnt;
            // A positive amount wins: the price is derived from it. Otherwise the given price is
            // stored and the amount is computed from quantity × price. With quantity ≤ 0,
            // TableValueChanged changes nothing in either branch.
            if (amount > 0)
            {
                table["Сумма"] = amount;
                TableValueChanged(table, "Сумма");
            }
            else
            {
                table["Цена"] = price;
                TableValueChanged(table, "Цена");
            }
        }

        /// <summary>
        /// Суммируем количества у одинаковых товаров. Если строк несколько -
        /// отображаем результат на экране.
        /// </summary>
        private void SumTable()
        {
            DocumentTableObject localTable = Context.DocObject.Tables[0];
            // Merges rows that share a good, summing quantity and amount. For every returned row
            // index, the row is selected and its price re-derived from the summed amount: rows 2 ×
            // 10 and 3 × 10 become 5 with amount 50 and price 10.
            int[] rows = localTable.SumBy(new string[] { "Товар" }, new string[] { "Количество", "Сумма" });
            foreach (int i in rows)
            {
                localTable.SelectedIndex = i;
                TableValueChanged(localTable, "Сумма");
            }
        }
        #endregion Номенклатура

        #region Импорт из буфера, мобильного терминала и Excel

        /// <summary>
        /// Импортируем выбранный из буфера список кодов номенклатуры.
        /// </summary>
        [ServiceMethod]
        [Param("ClipData", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
        public void TableAddFromClipboard(MethodContext context)
        {
            // The clipboard holds good codes. Duplicates are dropped and each code becomes a row
            // with zero quantity, price and amount, so AddGoods fills in the income price.
            var goodCodes = (IEnumerable<int>)context["ClipData"].GetValue();
            if (!goodCodes.IsNullOrEmpty())
                AddGoods(goodCodes.Distinct().Select(c => new RowItem(c, 0, 0, 0)).ToList());
        }

        /// <summary>
        /// Импорт из мобильного терминала.
        /// </summary>
        /// <param name="sessionId">Идентификатор сессии</param>
        [ServiceMethod]
        public void AddFromTerminal(string sessionId)
        {
            // The terminal returns pairs of good code and counted quantity for the session. An
            // empty result raises a localized alert, and no rows are added.
            var terminalService = AppContext.Services.GetService<IMobileTerminalService>();
            var result = terminalService.GetSetOfGoods(sessionId);

            if (result.Count == 0)
            {
                Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable"));
                return;
            }

            // Duplicate codes from the terminal are kept here; SumTable merges them after
            // insertion.
            AddGoods(result.Select(g => new RowItem(g.Item1, g.Item2, 0, 0)));
        }

        private void AddGoods(IEnumerable<RowItem> rowItems)
        {
            // An empty or null set adds nothing and skips the price lookup.
            if (rowItems.IsNullOrEmpty()) return;
            // One bulk lookup of income prices for all codes instead of one query per row.
            Dictionary<int, decimal> incomePrices = AppContext.Services.GetService<IPrices>().GetIncomePrices(null, rowItems.Select(r => r.Good).ToList());
            DocumentTableObject localTable = Context.DocObject.Tables[0];
            // SumTable runs only if at least one row was actually added.
            int oldCount = localTable.Count;
            foreach (var row in rowItems)
            {
                DictionaryObject good = AppContext.Repository.GetDictionaryItem("Товары", row.Good);
                // Codes that resolve to no good, to a group or to a deleted item are skipped
                // silently.
                if (good == null || good.IsGroup || good.IsDeleted) continue;
                decimal price = row.Price;
                // The looked-up price is used only when the source gave neither price nor amount.
                // A code absent from the lookup gets price 0 from TryGetValue.
                if (price <= 0 && row.Amount <= 0)
                {
                    incomePrices.TryGetValue(good.Code, out price);
                    row.Price = price;
                }
                AddRow(good.Code, row.Qnt, row.Price, row.Amount);
            }
            if (oldCount != localTable.Count) SumTable();
        }

        /// <summary>
        /// Импорт прайс-листа из Excel-файла.
        /// </summary>
        [ServiceMethod]
        [Param("ExcelData", FieldTypeId.Unknown)]
        public void TableLoadFromExcel(MethodContext context)
        {
            // Asks the ExcelHelper service to read code/value items with three decimal value
            // columns, and forwards its console messages to this call's console.
            MethodContext getValFromExcelResult = AppContext.Services["ExcelHelper"].Invoke("GetCodeVaueItems",
                                                              new { ExcelData = context["ExcelData"].GetValue(), ValuesTypes = new string[] { "decimal", "decimal", "decimal" } });
            foreach (var msg in getValFromExcelResult.Console.GetMessages()) context.Console.AddMessage(msg);
            // Value maps to quantity, Value1 to price and Value2 to amount; a positive amount
            // overrides the price in AddRow.
            List<RowItem> items = ((IEnumerable<KDataRow>)getValFromExcelResult["Items"].GetValue()).Select(r => new RowItem((int)r["Code"], (decimal)r["Value"], (decimal)r["Value1"], (decimal)r["Value2"])).ToList();
            AddGoods(items);
        }

        #endregion Методы ввода из других объектов

        #region Обработка действий над таблицей

        [ServiceMethod]
        public void CanEditTable(string currentTableField)
        {
            var doc = Context.DocObject;
            // In return mode, only the quantity cell may be edited; every other field is cancelled
            // with a message naming the current operation.
            if (IsReturn(doc) && currentTableField != "Количество")
            {
                Context.Cancel(string.Format("В режиме '{0}' можно уменьшать количество и удалять строки.", doc["Операция"]));
            }
        }

        [ServiceMethod]
        public void TableEndEdit(string currentTableField)
        {
            var doc = Context.DocObject;
            var table = doc.Tables[0];
            // Recalculates price or amount first. For a quantity edit, the value is then checked
            // against the good's unit precision, and a problem is only written to the console with
            // the row number, not cancelled.
            TableValueChanged(table, currentTableField);

            if (currentTableField == "Количество")
            {
                string errorMsg = AppContext.Services.GetService<IGoodsDict>()
                                    .CheckQntScale((DictionaryObject)table["Товар"], (decimal)table[currentTableField]);

                if (!string.IsNullOrEmpty(errorMsg))
                    Context.Console.Write(string.Format("Строка №{0}: {1}", table.Number, errorMsg));
            }
        }

        /// <summary>
        /// Пересчитываем поля Сумма, Цена: кто-то из них неизвестен.
        /// </summary>
        private static void TableValueChanged(DocumentTableObject table, string field)
        {
            // Rows with no positive quantity are left as they are, which also avoids dividing by
            // zero below.
            decimal qnt = (decimal)table["Количество"];
            if (qnt <= 0)
                return;
            switch (field)
            {
                // A quantity or price edit recomputes the amount as quantity × price; the final
                // division then restores the same price.
                case "Количество":
                case "Цена":
                    table["Сумма"] = qnt * (decimal)table["Цена"];
                    break;
                // An amount edit leaves the amount and only re-derives the price: amount 100 and
                // quantity 3 give a price of 33.333…, with no rounding applied here.
                case "Сумма":
                    break;
                // Other fields do not affect price or amount.
                default: return;
            }
            table["Цена"] = (decimal)table["Сумма"] / qnt;
        }
        #endregion Обработка изменения полей в таблице

        #region Сервис для сканера

        /// <summary>
        /// Получение кода номенклатуры и количества товара из сканированной штриход-кодовой бумаги.
        /// Если с одним ШК найдено больше одной позиции - результат будет отображен в сетке.
        /// </summary>
        [ServiceMethod]
        [Param("ScanerData", FieldTypeId.String)]
        [Param("ScaneredGoods", FieldTypeId.Unknown, IsResult = true)]
        [Param("GoodTbl", FieldTypeId.LinkToDictionary, IsResult = true, ObjectName = "Товары")]
        public void ScanerRead(MethodContext context)
        {
            // Both outputs are cleared first so a failed or empty scan leaves no stale good or
            // candidate table behind.
            context["ScaneredGoods"].SetValue(null); context["GoodTbl"].SetValue(null);
            string barCode = (string)context["ScanerData"];
            if (string.IsNullOrEmpty(barCode)) return;
            // Finds the owners of non-deleted barcode entries whose name equals the scanned code,
            // without repeats.
            QueryCriteria c = new QueryCriteria("Штрихкоды").Distinct().Select("Owner").Where("Name = @name", barCode).WhereDictNotDeleted();
            List<DictionaryObject> goods = ExecuteQuery(c).AsEnumerable().Select(r => (DictionaryObject)r["Owner"]).ToList();
            // No match cancels with a localized message; exactly one match sets the good directly.
            if (goods.Count == 0)
            {
                context.Cancel(string.Format(GetLocalString("#Common/GoodWithBarCodeNotFound"), barCode));
                return;
            }
            if (goods.Count == 1)
            {
                context["GoodTbl"] = goods[0].Code;
                return;
            }
            // Several goods share the barcode: a Code/Name/Unit table is returned for the user to
            // choose from, and the choice comes back to CheckScaneredGoods.
            KDataTable gt = new KDataTable();
            gt.Columns.Add("Code", typeof(int)); gt.Columns.Add("Name", typeof(string)); gt.Columns.Add("Unit", typeof(string));
            foreach (var good in goods)
            {
                var row = gt.NewRow();
                row["Code"] = good.Code; row["Name"] = good.Name; row["Unit"] = (string)good["Единица измерения"];
                gt.Rows.Add(row);
            }
            context["ScaneredGoods"].SetValue(gt);
        }

        /// <summary>
        /// Выбор товара из найденных при сканировании ШК.
        /// Обработка выбора товара в первое добавляемой строке.
        /// Установка в поля стартового количества товара и продажной цены,
        /// соответствующих установленному товару.
        /// </summary>
        [ServiceMethod]
        [Param("ScaneredGoods", FieldTypeId.Unknown)]
        [Param("ScaneredIndex", FieldTypeId.Int32)]
        [Param("GoodTbl", FieldTypeId.LinkToDictionary, IsResult = true, ObjectName = "Товары")]
        [Param("QntTbl", FieldTypeId.Decimal, Scale = 3)]
        [Param("PriceTbl", FieldTypeId.Decimal, IsResult = true, Scale = 2)]
        [Param("AmountTbl", FieldTypeId.Decimal, IsResult = true, Scale = 2)]
        [Param("Scale", FieldTypeId.Int32, IsResult = true)]
        public void CheckScaneredGoods(MethodContext context)
        {
            // The chosen row's code replaces the good only when a candidate table exists and an
            // index > -1 was picked. Otherwise, the good set by ScanerRead is kept.
            KDataTable gt = context["ScaneredGoods"].GetValue() as KDataTable;
            if (gt != null && gt.Rows.Count > 0)
            {
                int idx = (int)context["ScaneredIndex"];
                if (idx > -1) context["GoodTbl"] = (int)gt.Rows[idx]["Code"];
            }
            // Fills in price, amount and scale for whichever good is now selected.
            SetStartAmount(context);
        }
        #endregion Сканер

        /// <summary>
        /// Проверяет является ли документ приходом товаров.
        /// </summary>
        private static bool IsPurchase(DocumentObject doc)
        {
            return (int)doc["Операция"] == (int)Operations.Purchase;
        }

        /// <summary>
        /// Проверяет является ли документ оприходованием излишков.
        /// </summary>
        private static bool IsSurpluses(DocumentObject doc)
        {
            return (int)doc["Операция"] == (int)Operations.Surpluses;
        }

        /// <summary>
        /// Проверяет является ли документ возвратом от покупателя.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private static bool IsReturn(DocumentObject doc)
        {
            return (int)doc["Операция"] == (int)Operations.ReturnRetail;
        }

        [Event("ProcessDocument"), ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            // Handles only the processing event of this document type.
            ProcessDocumentEventData data = context.EventData as ProcessDocumentEventData;
            if (data == null || data.Document.ObjectName != DocName) return;
            DocumentObject doc = data.Document;
            // Checks and register writes run only on the transition into Registered status; other
            // status changes pass through untouched.
            if (doc.Status != DocumentStatus.Registered && data.ToStatus == DocumentStatus.Registered)
            {
                StringBuilder sb = new StringBuilder();
                // Errors are collected in sb so that all problems are reported in one cancel
                // message.
                if (doc["Склад"].IsNull()) sb.AppendLine("Необходимо указать склад.");
                // Проверки полей документа.
                bool isPurchase = IsPurchase(doc);
                Property contractor = doc["Контрагент"];
                if (isPurchase && contractor.IsNull())
                    sb.AppendLine("Необходимо указать поставщика.");
                bool isReturn = IsReturn(doc);
                DocumentObject saleDoc = (DocumentObject)doc["Документ продажи"];
                // A return needs a registered sale document; an empty contractor is taken from
                // that sale.
                if (isReturn)
                {
                    if (saleDoc == null)
                        sb.AppendLine("Необходимо указать документ продажи.");
                    else
                    {
                        if (saleDoc.Status != DocumentStatus.Registered)
                            sb.AppendLine("Документ продажи должен быть проведен.");
                        if (contractor.IsNull())
                            doc["Контрагент"] = saleDoc["Контрагент"];
                    }
                }
                else if (saleDoc != null)
                {
                    // Non-return operations drop any leftover link to a sale document.
                    doc["Документ продажи"].SetValue(null);
                }
                if (IsSurpluses(doc) && !contractor.IsNull())
                {
                    // Surpluses have no contractor, so one that was set is cleared.
                    doc["Контрагент"].SetValue(null);
                }
                // Read again because the steps above may have set or cleared the contractor, and
                // the registers below need the final value.
                contractor = doc["Контрагент"];
                if (doc.Tables[0].Count == 0) sb.AppendLine("Необходимо добавить строки в документ.");
                // Если есть ошибки проведения выводим информацию о них.
                if (sb.Length > 0)
                {
                    // Header errors stop registration before any register actions are created.
                    context.Cancel(sb.ToString());
                    return;
                }
                RegisterObject reg, regPr;

                reg = AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
                reg["Склад"] = doc["Склад"];
                reg["Контрагент"] = contractor;
                // Non-returns post their own operation. A return posts ReturnRetail if the sale
                // was retail and ReturnWholesale otherwise.
                reg["Операция"] = !isReturn ? (int)doc["Операция"]
                                                : (int)saleDoc["Операция"] == (int)Operations.Retail ? (int)Operations.ReturnRetail : (int)Operations.ReturnWholesale;

                regPr = AppContext.Repository.CreateRegisterActions("Цены закупки", doc);
                // Only a purchase records the supplier with the purchase price.
                if (isPurchase) regPr["Контрагент"] = contractor;

                Dictionary<int, decimal> soldQntDict = new Dictionary<int, decimal>();
                Dictionary<int, decimal> saleAmountDict = new Dictionary<int, decimal>();
                if (isReturn)
                {
                    // Sold quantity per good from the sale document's table. ToDictionary throws
                    // if that table lists the same good on two rows.
                    soldQntDict = saleDoc.Tables[0].CreateIterator().AsEnumerable().ToDictionary(t => (int)t["Товар"], t => (decimal)t["Количество"]);
                    // Per-good sale amounts, used to value returned quantities.
                    saleAmountDict = OutcomeGoodsDoc.GetGoodsAmounts(saleDoc, AppContext);
                }
                // Проверки полей таблицы, установка полей.
                DocumentTableIterator iter = doc.Tables[0].CreateIterator();
                while (iter.Read())
                {
                    // Row numbers in messages are 1-based.
                    string rowInfo = string.Format("Строка №{0}: ", iter.Position + 1);

                    // A good whose type is 1 is treated as a service; services may be received
                    // only by purchase.
                    bool isService = ((int)iter["Товар"]["Тип товара"] == 1);
                    if (!isPurchase && isService) sb.AppendLine(rowInfo + "Нельзя приходовать услуги излишками и возвратом от покупателя.");

                    decimal soldQnt = 0;
                    decimal qnt = (decimal)iter["Количество"];
                    if (qnt <= 0) sb.AppendLine(rowInfo + "Необходимо указать количество.");
                    else
                    {
                        if (isReturn)
                        {
                            soldQntDict.TryGetValue((int)iter["Товар"], out soldQnt);
                            // A return may not exceed the quantity sold of that good; a good
                            // absent from the sale has a sold quantity of 0, so any return of it
                            // is an error.
                            if (qnt > soldQnt) sb.AppendLine(string.Format("{0}При возврате количество НЕ должно превышать проданное ({1}).", rowInfo, soldQnt));
                        }
                        string errMsg = AppContext.Services.GetService<IGoodsDict>().CheckQntScale(((DictionaryObject)iter["Товар"]), qnt);
                        if (!string.IsNullOrEmpty(errMsg)) context.Console.Write(rowInfo + errMsg);
                    }
                    // A non-positive amount is only a warning and does not block registration.
                    if ((decimal)iter["Сумма"] <= 0) context.Console.Write(rowInfo + "Возможно следует указать сумму.");
                    // After the first error, the remaining rows are still checked but produce no
                    // register actions.
                    if (sb.Length > 0) { continue; }
                    if (!isService) // услугами не торгуем
                    {
                        decimal amount = (decimal)iter["Сумма"];
                        decimal saleAmount = amount;
                        if (isReturn)
                        {
                            saleAmountDict.TryGetValue((int)iter["Товар"], out saleAmount);
                            // A partial return is valued proportionally to the sale amount and
                            // rounded to 2 places: sold 4 for 100, returning 1 gives 100 / 4 × 1 =
                            // 25.00. A full return takes the whole sale amount.
                            saleAmount = qnt == soldQnt ? saleAmount : decimal.Round(saleAmount / soldQnt * qnt, 2, MidpointRounding.AwayFromZero);
                            // The return's row amount is posted as a negative sale amount.
                            reg["Сумма продажи"] = -amount;
                        }
                        reg["Товар"] = iter["Товар"]; reg["Количество"] = qnt; reg["Сумма"] = saleAmount;
                        reg.AddAction(RegisterAction.Income);
                    }
                    // Регистр цен закупки 
                    if (!isReturn)
                    {
                        regPr["Товар"] = iter["Товар"];
                        regPr["Цена"] = iter["Цена"];
                        regPr.AddAction(RegisterAction.Income);
                    }
                }
                if (!contractor.IsNull())
                {
                    // With a contractor, the document total is posted as the firm's debt under the
                    // same operation as the stock register.
                    RegisterObject regRs = AppContext.Repository.CreateRegisterActions("Взаиморасчеты", doc);
                    regRs["Контрагент"] = contractor;
                    regRs["Долг фирмы"] = doc.Amount;
                    regRs["Операция"] = reg["Операция"]; regRs.AddAction(RegisterAction.Income);
                }
                // Row errors found in the loop cancel registration with the collected message.
                if (sb.Length > 0) context.Cancel(sb.ToString());
            }
        }
    }
}
