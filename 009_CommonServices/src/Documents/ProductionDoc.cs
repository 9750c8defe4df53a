/*
 * Service behind the "Производство" document, whose rows name sets with quantities. When a
 * document moves into Registered, the ProcessDocument event runs Register, which checks the rows
 * and compares each set with its stock. It then writes outcome of the set elements and income of
 * the sets into "Остатки товаров", plus a price into "Цены закупки". Leaving Registered, copying
 * the document or creating it as a copy runs UnRegister, which clears the computed row columns and
 * Amount. The remaining service methods fill rows (from a basis document, terminal, clipboard or
 * scanner), print the document from register totals, and list the elements written off for the
 * selected row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Prisanix;
using Prisanix.Objects;
using Prisanix.Core;
using Prisanix.Services;
using Prisanix.Query;
using Prisanix.Events;

using CellReport;

using CommonServices.Services;
using CommonBase;

namespace CommonServices.Documents
{
    [Service("Производство")]
    public class ProductionDoc : BaseService
    {
        /// <summary>
        /// Used both as the document type in the duplicate-basis query and as the filter in
        /// ProcessDocument, so it must match the document's object name.
        /// </summary>
        public const string DocName = "Производство";

        //при копировании документа
        [ServiceMethodAttribute]
        public void CreateAsCopy(DocumentObject copyFrom)
        {
            // The copy keeps no link to a basis, no comment and none of the computed row values or
            // Amount, so it starts unregistered-looking.
            DocumentObject doc = Context.DocObject;

            doc["Основание"].SetValue(null);

            doc["Комментарий"] = "";

            UnRegister(doc);
        }

        //при создании на основании
        [ServiceMethodAttribute]
        public void ExistByBasis(DocumentObject enterOn)
        {
            // Finds any "Производство" document whose "Основание" equals the basis code; the
            // current document is not excluded from the query.
            DocumentsQueryTemplate template = new DocumentsQueryTemplate(AppContext)
                .AddDocument(DocName)
                .Where("Основание", WhereOperation.Equal, enterOn.Code);
            QueryResult result = ExecuteQuery(template);

            // One matching row is enough to cancel, so a basis can back only one production
            // document.
            if (result.Read())
                Context.Cancel(string.Format(
                    GetLocalString("#Common/BasedAlreadyExists"),
                    enterOn, Context.DocObject));
        }

        [ServiceMethodAttribute]
        public void EnterOn(DocumentObject enterOn)
        {
            DocumentObject doc = Context.DocObject;
            doc["Основание"] = enterOn.Code;
            doc["Склад"] = enterOn["Склад"];
            // The comment is built from the basis number and date-time.
            doc["Комментарий"] = string.Format("Наборы из: {0} ({1})", enterOn.Number, enterOn.DocDateTime);
            // Takes only "Товар" and "Количество" from the basis's first table; AddGoods then
            // keeps only goods that GetProducedGoods returns.
            List<Tuple<int, decimal>> tbl = enterOn.Tables[0].CreateIterator().AsEnumerable().Select(t =>
                Tuple.Create<int, decimal>((int)t["Товар"], (decimal)t["Количество"])).ToList();
            AddGoods(tbl);
            SumTable();
            // Selecting the first row makes RefreshIngredients and the grid start on that row.
            doc.Tables[0].SelectedIndex = 0;
        }

        [ServiceMethodAttribute]
        public void LoadObject(out QueryResult allIngredients, out List<KDataRow> ingredients)
        {
            DocumentObject doc = Context.DocObject;
            // Selecting row 0 first means RefreshIngredients filters by the first row's set.
            doc.Tables[0].SelectedIndex = 0;

            allIngredients = GetAllIngredients();
            RefreshIngredients(allIngredients, out ingredients);
        }

        private QueryResult GetAllIngredients()
        {
            DocumentObject doc = Context.DocObject;
            // Ingredients exist only as register actions, so an unregistered document yields null,
            // which RefreshIngredients treats as an empty list.
            if (doc.Status != DocumentStatus.Registered)
                return null;

            // Outcome actions of this document grouped by set and element, so RefreshIngredients
            // can pick one set's elements. Quantities and sums use SumAsNegative here, whereas
            // GetRegisterGoodsAmounts uses Sum and PrintWriteOffGoods negates the result itself.
            QueryCriteria register = new QueryCriteria("Остатки товаров")
                .Select("Набор")
                .Select("Товар")
                .SumAsNegative("Количество", "Количество")
                .SumAsNegative("Сумма", "Сумма")
                .Where("[Документ] = @doc and [Действие] = @outcome",
                    doc.Code, RegisterAction.Outcome)
                .GroupBy("Набор")
                .GroupBy("Товар");

            return ExecuteQuery(register);
        }

        [ServiceMethodAttribute]
        public void Print(MethodContext context)
        {
            DocumentObject doc = Context.DocObject;

            ReportDocument rep = CreateReport("Производство.tcr");

            // Section order matters: header, produced sets table, written-off goods table, then
            // the footer.
            rep.AddSection("Шапка");
            rep.SetParameter("Номер", doc.Number);
            rep.SetParameter("Дата", doc.DocDateTime.ToShortDateString());
            rep.SetParameter("Фирма", (string)AppContext.Repository.GetConstants()["Фирма"]);
            rep.SetParameter("Склад", (string)doc["Склад"]);
            rep.SetParameter("Комментарий", (string)doc["Комментарий"]);

            PrintProductionSets(rep);
            PrintWriteOffGoods(rep);

            rep.AddSection("Подвал");
        }

        private void PrintProductionSets(ReportDocument rep)
        {
            // Income sums per good from this document's register actions; a set missing here gets
            // a sum of 0 through TryGetValue below.
            Dictionary<int, decimal> goodsSums = GetRegisterGoodsAmounts(RegisterAction.Income)
                .AsEnumerable().ToDictionary(r => (int)r["Товар"], r => (decimal)r["Сумма"]);

            rep.AddSection("Таблица");
            rep.SetParameter("Раздел", "Произведенные наборы");
            rep.JoinSection("ТаблицаСумма");

            DocumentObject doc = Context.DocObject;

            // Mirrors Register: with "По плану" set the whole "Количество" was produced, otherwise
            // only the shortfall in "Требуется".
            string qntField = (bool)doc["По плану"] ? "Количество" : "Требуется";

            decimal qntFinalTotal = 0;
            var iterator = doc.Tables[0].CreateIterator();
            while (iterator.Read())
            {
                int good = (int)iterator["Товар"];
                decimal goodQnt = (decimal)iterator[qntField];

                qntFinalTotal += goodQnt;

                rep.AddSection("Строка");
                rep.SetParameter("НомСтр", (int)iterator["Номер"]);
                rep.SetParameter("Код", good);
                rep.SetParameter("Наим", (string)iterator["Товар"]);
                rep.SetParameter("Единица", (string)iterator["Товар"]["Единица измерения"]);
                rep.SetParameter("Кол", goodQnt);
                rep.JoinSection("СтрокаСумма");

                decimal goodSum;
                goodsSums.TryGetValue(good, out goodSum);

                // Price and sum are filled only for positive quantities, which also keeps the
                // division away from zero.
                if (goodQnt > 0)
                {
                    rep.SetParameter("Цена", goodSum / goodQnt);
                    rep.SetParameter("Сум", goodSum);
                }
            }

            rep.AddSection("ПодвалТаблица");
            rep.SetParameter("Раздел", "произведенных наборов");
            rep.SetParameter("Кол", qntFinalTotal);
            rep.JoinSection("ПодвалТаблицаСумма");
            // Amount is the total of the produced sets' sums as accumulated in Register.
            rep.SetParameter("Сум", doc.Amount);
        }

        private void PrintWriteOffGoods(ReportDocument rep)
        {
            rep.AddSection("Таблица");
            rep.SetParameter("Раздел", "Списанные товары");
            rep.JoinSection("ТаблицаСумма");

            decimal qntTotal = 0;
            QueryResult result = GetRegisterGoodsAmounts(RegisterAction.Outcome);
            while (result.Read())
            {
                // Values are negated to print outcome quantities and sums as positive numbers.
                decimal goodQnt = -(decimal)result["Количество"];

                qntTotal += goodQnt;

                rep.AddSection("Строка");
                // Position is zero-based, so 1 is added for the printed row number.
                rep.SetParameter("НомСтр", result.Position + 1);
                rep.SetParameter("Код", (int)result["Товар"]);
                rep.SetParameter("Наим", (string)result["Товар"]);
                rep.SetParameter("Единица", (string)result["Товар"]["Единица измерения"]);
                rep.SetParameter("Кол", goodQnt);
                rep.JoinSection("СтрокаСумма");

                decimal goodSum = -(decimal)result["Сумма"];

                if (goodQnt > 0)
                {
                    rep.SetParameter("Цена", goodSum / goodQnt);
                    rep.SetParameter("Сум", goodSum);
                }
            }

            rep.AddSection("ПодвалТаблица");
            rep.SetParameter("Раздел", "списанных товаров");
            rep.SetParameter("Кол", qntTotal);
            rep.JoinSection("ПодвалТаблицаСумма");
            // Register adds each element's written-off sum into Amount, so the same Amount is the
            // write-off total as well.
            rep.SetParameter("Сум", Context.DocObject.Amount);
        }
        
        /// <summary>
        /// One row per good with summed quantity and sum for the given action, ordered by good
        /// code.
        /// </summary>
        private QueryResult GetRegisterGoodsAmounts(RegisterAction action)
        {
            QueryCriteria reg = new QueryCriteria("Остатки товаров")
                .Select("Товар")
                .Sum("Количество")
                .Sum("Сумма")
                .Where("[Документ] = @doc and [Действие] = @action",
                    Context.DocObject.Code, action)
                .GroupBy("Товар")
                .OrderBy("Товар");
            return ExecuteQuery(reg);
        }
        
        [ServiceMethodAttribute]
        public void CheckSelectedGood([ObjectName("Товары")]DictionaryObject goodTbl, out int scale)
        {
            // The scale comes from the unit's "Точность" and is returned even when the check below
            // cancels.
            scale = (int)goodTbl["Единица измерения"]["Точность"];

            // Any "Тип товара" other than 2 cancels the selection with the "not a set" message.
            if ((int)goodTbl["Тип товара"] != 2)
                Context.Cancel(string.Format(
                    GetLocalString("#Dictionary/GoodsOfSet/GoodIsNotSet"),
                    goodTbl.Name, goodTbl.Code));
        }

        [ServiceMethodAttribute]
        public void TableInsert(int goodTbl, [Scale(3)]decimal qntTbl)
        {
            // Every new row goes through SumTable, which takes "Товар" as the key column and
            // "Количество" as the summed column.
            AddRow(goodTbl, qntTbl);
            SumTable();
        }
        
        private void AddRow(int goodCode, decimal qnt)
        {
            DocumentTableObject table = Context.DocObject.Tables[0];
            table.Add();
            table["Товар"] = goodCode;
            table["Количество"] = qnt;
        }

        private void SumTable()
        {
            Context.DocObject.Tables[0].SumBy(new string[] { "Товар" }, new string[] { "Количество" });
        }

        [ServiceMethodAttribute]
        public void TableAddFromTerminal(string sessionId)
        {
            List<Tuple<int, decimal>> goodsQnts = AppContext.Services.GetService<IMobileTerminalService>().GetSetOfGoods(sessionId);
            // An empty result from the terminal only alerts; nothing is added.
            if (goodsQnts.Count > 0)
                AddGoods(goodsQnts);
            else
                Context.Alert(GetLocalString("#Common/DataFromTerminalIsUnavailable"));
        }

        [ServiceMethodAttribute]
        public void TableAddFromClipboard(IEnumerable<int> clipData)
        {
            // Clipboard data carries codes only; duplicates are removed and each code is added
            // with quantity 0.
            if (clipData != null && clipData.Any())
                AddGoods(clipData.Distinct().Select(c => Tuple.Create<int, decimal>(c, 0)).ToList());
        }

        private void AddGoods(IEnumerable<Tuple<int, decimal>> goodsQnts)
        {
            if (goodsQnts == null || !goodsQnts.Any())
                return;

            // Row count is kept so SumTable runs only when at least one row was actually added.
            int rowCountBefore = Context.DocObject.Tables[0].Count;

            List<int> goodsWithStockOutOfSets = AppContext.Services.GetService<IGoodsDict>().GetProducedGoods(
                goodsQnts.Select(t => t.Item1));

            foreach (var goodQnt in goodsQnts)
            {
                // Only goods returned by GetProducedGoods get a row. Others produce a warning when
                // they exist and are neither a group nor deleted; unknown, group or deleted codes
                // are dropped silently.
                if (goodsWithStockOutOfSets.Contains(goodQnt.Item1))
                    AddRow(goodQnt.Item1, goodQnt.Item2);
                else
                {
                    DictionaryObject good = AppContext.Repository.GetDictionaryItem("Товары", goodQnt.Item1);
                    if (good != null && !good.IsGroup && !good.IsDeleted)
                        Context.Console.WriteWarning(string.Format(
                            GetLocalString("#Dictionary/GoodsOfSet/GoodIsNotSet"),
                            good.Name, good.Code));
                }
            }

            if (rowCountBefore != Context.DocObject.Tables[0].Count)
                SumTable();
        }

        [ServiceMethodAttribute]
        public void ScanerRead(string scanerData, out List<KDataRow> scaneredGoods, out int goodTbl)
        {
            // Outputs start empty, so a failed search leaves both unset for the caller.
            scaneredGoods = null;
            goodTbl = 0;

            BarcodeSearch barcodeSearch = BarcodeSearch.FindGoods(AppContext, scanerData, true);

            if (barcodeSearch == null)
                return;

            // Three outcomes: an error cancels, a single good returns its code, otherwise the
            // candidate table goes back for the user to pick from via CheckScaneredGoods.
            if (barcodeSearch.Error)
                Context.Cancel(barcodeSearch.ErrorReason);
            else if (barcodeSearch.Good != null)
                goodTbl = barcodeSearch.Good.Code;
            else
                scaneredGoods = barcodeSearch.Table;
        }

        [ServiceMethodAttribute]
        public void CheckScaneredGoods(List<KDataRow> scaneredGoods, int scaneredIndex, ref int goodTbl)
        {
            // With a null or empty list or index -1, goodTbl keeps the value passed in.
            if (scaneredGoods?.Count > 0 && scaneredIndex > -1)
                goodTbl = (int)scaneredGoods[scaneredIndex]["Code"];
        }

        [ServiceMethodAttribute]
        public void TableEndEdit()
        {
            DocumentTableObject tbl = Context.DocObject.Tables[0];
            // A scale problem is only written to the console; the edit is not cancelled.
            string errorReason = AppContext.Services.GetService<IGoodsDict>().CheckQntScale(
                (DictionaryObject)tbl["Товар"], (decimal)tbl["Количество"]);
            if (!string.IsNullOrEmpty(errorReason))
                Context.Console.Write(string.Format(GetLocalString("#Common/RowNumPrefix"), 
                    tbl.Number) + errorReason);
        }

        [ServiceMethodAttribute]
        public void RefreshIngredients(QueryResult allIngredients, out List<KDataRow> ingredients)
        {
            ingredients = new List<KDataRow>();

            DocumentObject doc = Context.DocObject;
            if (allIngredients == null || doc.Status != DocumentStatus.Registered)
                return;

            DocumentTableObject table = doc.Tables[0];
            // Needs a selected row, because the filter below compares each ingredient's "Набор"
            // with the current row's "Товар".
            if(table.Count > 0 && table.SelectedIndex > -1)
            {
                foreach (QueryResultItem item in allIngredients.AsEnumerable()
                    .Where(r => (int)r["Набор"] == (int)table["Товар"]))
                {
                    // Each row holds four columns: good, unit, written quantity and amount.
                    KDataRow row = new KDataRow(4);
                    row["Good"] = (int)item["Товар"];
                    row["Unit"] = (string)item["Товар"]["Единица измерения"];
                    row["WritedQnt"] = (decimal)item["Количество"];
                    row["Amount"] = (decimal)item["Сумма"];
                    ingredients.Add(row);
                }
            }
        }

        [ServiceMethodAttribute]
        public void AfterProcessDoc(out QueryResult allIngredients, out List<KDataRow> ingredients)
        {
            // Re-reads the register after a status change; for an unregistered document this
            // yields null and an empty list.
            allIngredients = GetAllIngredients();
            RefreshIngredients(allIngredients, out ingredients);
        }

        [EventAttribute("ProcessDocument")]
        [ServiceMethodAttribute]
        public void ProcessDocument(MethodContext context)
        {
            // The handler receives ProcessDocument events for any document; a missing payload or
            // another document type is ignored by the null-conditional check.
            ProcessDocumentEventData eventdata = context.EventData as ProcessDocumentEventData;
            if (eventdata?.Document.ObjectName != DocName)
                return;

            DocumentObject doc = eventdata.Document;

            // Registered to non-registered clears the computed values; non-registered to
            // Registered runs Register. Registered to Registered does nothing.
            if (doc.Status == DocumentStatus.Registered)
            {
                if (eventdata.ToStatus != DocumentStatus.Registered)
                    UnRegister(doc);
            }
            else if (eventdata.ToStatus == DocumentStatus.Registered)
            {
                string dontRegister = Register(doc); //регистрация движений
                // Any text from Register is an error report and cancels the status change.
                if (!string.IsNullOrEmpty(dontRegister))
                    context.Cancel(dontRegister);
            }
        }

        private string Register(DocumentObject doc)
        {
            StringBuilder rep = new StringBuilder();

            Property store = doc["Склад"];
            if (store.IsNull())
                rep.AppendLine(GetLocalString("#Common/NeedSelectStore"));

            // Store and row checks return at once, so row checks never run on an empty or
            // storeless document.
            if (doc.Tables[0].Count == 0)
                rep.AppendLine(GetLocalString("#Common/NeedAddRowsToDoc"));

            if (rep.Length > 0)
                return rep.ToString();

            IGoodsOfSetDict goodsOfSetService = AppContext.Services.GetService<IGoodsOfSetDict>();

            Dictionary<int, Dictionary<int, decimal>> setsElements = new Dictionary<int, Dictionary<int, decimal>>();

            // Stock of each set at the store on the document date; a set with no stock is absent
            // and reads as 0 below.
            Dictionary<int, decimal> remainders = GetRemaindersOfSets(doc);
            Dictionary<int, RowItem> goodsForOutcome = new Dictionary<int, RowItem>();

            var docStrIterator = doc.Tables[0].CreateIterator();
            while (docStrIterator.Read())
            {
                string rowErrorReport = string.Format(GetLocalString("#Common/RowNumPrefix"), docStrIterator.Position + 1);

                int setCode = (int)docStrIterator["Товар"];

                Dictionary<int, decimal> setElements = goodsOfSetService.GetElementsOfSet(setCode);

                // Errors accumulate per row with a row number prefix; scale problems go only to
                // the console and do not stop registration.
                if (setElements.Count == 0)
                    rep.AppendLine(rowErrorReport + GetLocalString("#Documents/Production/NotElementsOfSet"));

                decimal planQnt = (decimal)docStrIterator["Количество"];

                if (planQnt <= 0)
                {
                    rep.AppendLine(rowErrorReport + GetLocalString("#Documents/Production/NeedEnterPlanQnt"));
                }
                else
                {
                    string errorReason = AppContext.Services.GetService<IGoodsDict>().CheckQntScale(
                        (DictionaryObject)docStrIterator["Товар"], planQnt);
                    if (!string.IsNullOrEmpty(errorReason))
                        Context.Console.Write(rowErrorReport + errorReason);
                }

                // Once any error is reported, later rows are still validated but no longer
                // computed.
                if (rep.Length == 0)
                {
                    decimal remainderSet;
                    remainders.TryGetValue(setCode, out remainderSet);
                    // Shortfall is the plan above stock, never negative: plan 5 with stock 2 gives
                    // 3, with stock 7 gives 0.
                    decimal notEnough = planQnt - remainderSet > 0 ? planQnt - remainderSet : 0;
                    docStrIterator["Остаток"] = remainderSet;
                    docStrIterator["Требуется"] = notEnough;
                    // Rows with nothing to make are skipped, so setsElements holds exactly the
                    // sets the second pass reads, because that pass skips the same zero
                    // quantities.
                    decimal makingQnt = (bool)doc["По плану"] ? planQnt : notEnough;
                    if (makingQnt <= 0)
                        continue;

                    // The same set may appear on two rows; its elements are the same, so the
                    // entry is simply overwritten.
                    setsElements[setCode] = setElements;
                    foreach (var elementGood in setElements)
                    {
                        // Element quantity per row is the per-set amount times the quantity made,
                        // rounded. Equal elements across rows are merged into one RowItem keyed by
                        // good.
                        RowItem em = new RowItem(docStrIterator.Position, elementGood.Key,
                            CommonMethods.RoundQnt(elementGood.Value * makingQnt), 0);
                        RowItem exists;
                        if (goodsForOutcome.TryGetValue(em.Good, out exists))
                            exists.SumValues(em);
                        else
                            goodsForOutcome.Add(em.Good, em);
                    }
                }

            }

            if (rep.Length > 0)
                return rep.ToString();
            
            // OutcomeGoods works on goodsForOutcome; any entries left in it afterwards are
            // reported below as shortages in the store.
            List<KDataRow> outcomeActions = CommonServices.Services.OutcomeGoodsSvc.OutcomeGoods(goodsForOutcome, doc.DocDateTime, (int)store, AppContext);

            foreach (var nenough in goodsForOutcome.Values.OrderBy(i => i.Row))
            {
                DictionaryObject good = AppContext.Repository.GetDictionaryItem("Товары", nenough.Good);
                rep.AppendLine(string.Format(
                    GetLocalString("#Common/InStoreNotRest"),
                    nenough.Qnt, good["Единица измерения"], good.Name, good.Code));
            }

            if (rep.Length > 0)
                return rep.ToString();

            // Amount is rebuilt from zero as the sum of all produced sets.
            doc.Amount = 0;

            RegisterObject resPeak = AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
            // "Склад" is set once; each following action sets only the other fields before
            // AddAction.
            resPeak["Склад"] = store;

            RegisterObject goodsSum = AppContext.Repository.CreateRegisterActions("Цены закупки", doc);

            // Available quantity and sum per element good; the loop below subtracts from these
            // rows so later document rows take what is left.
            Dictionary<int, KDataRow> outcomeActionsDict = CommonServices.Services.OutcomeGoodsSvc.CloneRestsActionsRollUpByGoods(outcomeActions);

            docStrIterator.ToBegin();
            while (docStrIterator.Read())
            {
                // Same quantity choice as the first pass, so rows skipped there are skipped here
                // and the setsElements lookup finds its entry.
                decimal planQnt = (bool)doc["По плану"] ? (decimal)docStrIterator["Количество"] : (decimal)docStrIterator["Требуется"];
                if (planQnt <= 0) continue;

                int setGood = (int)docStrIterator["Товар"];

                decimal sumProduced = 0;

                Dictionary<int, decimal> setElements = setsElements[setGood];

                foreach (var elementGood in setElements)
                {
                    RowItem em = new RowItem(0, elementGood.Key,
                        CommonMethods.RoundQnt(elementGood.Value * planQnt), 0);
                    KDataRow gf = outcomeActionsDict[em.Good];
                    decimal gfqnt = (decimal)gf["Количество"];
                    //расход элементов наборов
                    if (gfqnt <= 0) continue;

                    // Takes a proportional part of the remaining sum, or all of it when the need
                    // reaches the remainder. Example: 10 units worth 50, need 4 gives 20 and
                    // leaves 6 worth 30; a later need of 6 takes all 30, so no rounding residue is
                    // left.
                    decimal sumr = em.Qnt < gfqnt ? CommonMethods.RoundSum((decimal)gf["Сумма"] / gfqnt * em.Qnt) : (decimal)gf["Сумма"];
                    resPeak["Товар"] = em.Good;
                    resPeak["Количество"] = em.Qnt;
                    resPeak["Сумма"] = sumr;
                    resPeak["Операция"] = 16;
                    resPeak["Набор"] = setGood;
                    resPeak.AddAction(RegisterAction.Outcome);

                    gf["Количество"] = gfqnt - em.Qnt;
                    gf["Сумма"] = (decimal)gf["Сумма"] - sumr;
                    sumProduced += sumr;
                }
                //производство наборов = приход
                resPeak["Товар"] = setGood;
                resPeak["Количество"] = planQnt;
                resPeak["Сумма"] = sumProduced;
                resPeak["Операция"] = 17;
                resPeak["Набор"] = setGood;
                resPeak.AddAction(RegisterAction.Income);

                // A price is recorded only for a positive cost; planQnt is positive here because
                // of the earlier skip.
                if (sumProduced > 0)
                {
                    goodsSum["Товар"] = setGood;
                    goodsSum["Цена"] = sumProduced / planQnt;
                    goodsSum.AddAction(RegisterAction.Income);
                }

                doc.Amount += sumProduced;
            }

            // Reaching this point the report is empty, which ProcessDocument reads as success.
            return rep.ToString();
        }
        
        private Dictionary<int, decimal> GetRemaindersOfSets(DocumentObject doc)
        {
            // Rest query limited to the document's goods and store, taken on the document date.
            RestQueryTemplate tbl = CreateRestQuery("Остатки товаров")
                .Select("Товар")
                .Sum("Количество")
                .WhereIn("Товар", CommonMethods.GetValues(doc.Tables[0], "Товар"))
                .WhereIn("Склад", new int[] { (int)doc["Склад"] })
                .OnDate(doc.DocDateTime);

            QueryResult result = ExecuteQuery(tbl);

            return result.AsEnumerable().ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);
        }

        /// <summary>
        /// Static and independent of Context, so CreateAsCopy and ProcessDocument can both use it
        /// on the document they hold.
        /// </summary>
        private static void UnRegister(DocumentObject doc)
        {
            var iterator = doc.Tables[0].CreateIterator();
            while (iterator.Read())
            {
                iterator["Остаток"] = 0;
                iterator["Требуется"] = 0;
            }
            doc.Amount = 0;
        }

    }
}
