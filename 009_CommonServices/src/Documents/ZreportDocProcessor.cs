/*
 * Posts a Z-report to the goods-rest and sales registers when the report is registered.
 * ProcessDocument first makes or refreshes the linked production document and validates the
 * header. It then runs ProcessSales once per distinct store in the sales table and keeps each
 * store's cost rows, keyed by store. ProcessReturns reuses those in-memory rows for returns of
 * receipts from the same shift. Other returns are costed from the sale's own Z-report or through
 * IncomeGoodsSvc. The rests and sales register objects are shared and filled field by field, so a
 * value set for one action carries into later actions unless it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using CommonBase;
using CommonServices.Services;

namespace CommonServices.Documents
{
    [Service("Z-отчетProcessor")]
    public class ZreportDocProcessor : BaseService
    {
        /// <summary>
        /// Acts only when a Z-report moves from a non-registered status to Registered, so re-saving
        /// a registered report or unregistering it posts nothing here.
        /// </summary>
        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            ProcessDocumentEventData ed = context.EventData as ProcessDocumentEventData; //данные события
            if (ed?.Document.ObjectName != "Z-отчет") return; //проверка того вида документа который нам нужен
            DocumentObject doc = ed.Document; //первичный документ
            if ((doc.Status == DocumentStatus.Registered) || (ed.ToStatus != DocumentStatus.Registered)) return; //обрабатываем только проведение

            //создаем документ производства в случае необходимости
            string message = TryCreateProduction(doc);
            // A non-empty message means the production document could not be unregistered or
            // registered, so registration is cancelled before any register action is built.
            if (!String.IsNullOrEmpty(message))
            {
                context.Cancel(GetLocalString("#Documents/Zreport/CouldNotCreateLinkedDoc") + message);
                return;
            }

            // Header errors are only collected here; ProcessSales reports them together with its
            // row errors when it cancels.
            StringBuilder errors = new StringBuilder();
            //проверка реквизитов
            if (doc["ККМ"].IsNull()) errors.AppendLine(GetLocalString("#Common/NeedSelectPOS"));
            int store = (int)doc["Склад"];
            if (store <= 0) errors.AppendLine(GetLocalString("#Common/NeedSelectStore"));
            if ((int)doc["Смена"] <= 0) errors.AppendLine(GetLocalString("#Documents/Zreport/NeedSelectShift"));
            //готовим регистры
            RegisterObject restsActions = AppContext.Repository.CreateRegisterActions("Остатки товаров", doc);
            RegisterObject salesActions = AppContext.Repository.CreateRegisterActions("Продажи", doc);
            salesActions["ККМ"] = doc["ККМ"];
            salesActions["Смена"] = doc["Смена"];
            //проверка табличной части
            Dictionary<int, List<KDataRow>> banksConsumptionActions = new Dictionary<int, List<KDataRow>>();
            // Stores from the table rows, where zero falls back to the header store. Each distinct
            // store is processed separately.
            HashSet<int> stores = new HashSet<int>(doc.Tables[0].GetValues("Склад").Select(s => s > 0 ? s : store));
            // For each store group the register store is set first, so every action ProcessSales
            // adds carries it; a false result means the event was already cancelled.
            foreach (var storeID in stores)
            {
                int st = storeID > 0 ? storeID : store;
                restsActions["Склад"] = st;
                salesActions["Склад"] = st;

                List<KDataRow> restsSalesActions;
                if (!ProcessSales(doc, storeID, restsActions, salesActions, errors, out restsSalesActions)) return;
                // Add throws on a duplicate key, but the keys come from a set of already mapped
                // stores, so each appears once.
                banksConsumptionActions.Add(st, restsSalesActions);
            }
            // Returns run after every store's sales, so the same-shift branch can look up any
            // store's outcome rows in banksConsumptionActions.
            ProcessReturns(doc, restsActions, salesActions, banksConsumptionActions);
        }

        /// <summary>
        /// Handles one store group in two passes over table 0. The first pass checks quantities,
        /// posts type-1 goods at once and rolls other goods up by good; OutcomeGoodsSvc then checks
        /// stock and computes cost. The second pass writes one outcome per row with its share of
        /// that cost. Returns false after cancelling the context; on success restsActions holds the
        /// cost rows ProcessReturns reuses.
        /// </summary>
        private bool ProcessSales(DocumentObject doc, int store, RegisterObject rests, RegisterObject sales, StringBuilder errors,
            out List<KDataRow> restsActions)
        {
            restsActions = null;
            //оформляем продажи
            Dictionary<int, RowItem> goodsItems = new Dictionary<int, RowItem>();
            DocumentTableIterator i = doc.Tables[0].CreateIterator();
            while (i.Read())
            {
                if (((int)i["Склад"] > 0 ? (int)i["Склад"] : (int)doc["Склад"]) != store) continue; //обходим только входящие в обрабатываемую группу, остальные обработаем независимо
                RowItem rowItem = new RowItem(i.Position, (int)i["Товар"], (decimal)i["Количество"], (decimal)i["Сумма"]);
                string errorPrefix = String.Format(GetLocalString("#Common/RowNumPrefix"), i.Position + 1);
                if (rowItem.Qnt <= 0) errors.AppendLine(errorPrefix + GetLocalString("#Common/NeedEnterQuantity"));
                // Once any error exists, later rows are only checked and not posted or rolled up,
                // so every row's quantity message is gathered before cancelling.
                if (errors.Length > 0) continue; //накапливаем сообщения об ошибках

                if ((int)i["Товар"]["Тип товара"] == 1) //товар - услуга, приход и сразу расход
                {
                    // The income is written with a null counterparty and operation 0; the row's
                    // counterparty, sale amount and retail operation are set only for the matching
                    // outcome.
                    rests["Товар"] = rowItem.Good;
                    rests["Контрагент"].SetValue(null);
                    rests["Количество"] = rowItem.Qnt;
                    rests["Сумма продажи"] = 0;
                    rests["Операция"] = 0;
                    rests.AddAction(RegisterAction.Income);
                    rests["Контрагент"] = i["Контрагент"];
                    rests["Количество"] = rowItem.Qnt;
                    rests["Сумма продажи"] = rowItem.Amount;
                    rests["Операция"] = (int)Operations.Retail;
                    rests.AddAction(RegisterAction.Outcome);
                }
                else
                {
                    RowItem rowItem2;
                    // Rows of the same good are merged into the first row's RowItem, so shortage
                    // messages point at that first row.
                    if (goodsItems.TryGetValue(rowItem.Good, out rowItem2))
                        rowItem2.SumValues(rowItem);
                    else
                        goodsItems.Add(rowItem.Good, rowItem);
                }
            }
            if (errors.Length > 0)
            {
                Context.Cancel(errors.ToString());
                return false;
            }

            //проверяем наличие и считаем себестоимость в одном месте, далее используем полученные данные
            restsActions = OutcomeGoodsSvc.OutcomeGoods(goodsItems, doc.DocDateTime, (int)rests["Склад"], AppContext);
            //проверим, что товара хватает
            foreach (RowItem t in goodsItems.Values.OrderBy(item => item.Row))
            {
                // Any RowItem still in goodsItems after OutcomeGoods is reported as a shortage;
                // ordering by row keeps messages in table order, and the iterator is moved to that
                // row to name its good and unit.
                i.Position = t.Row;
                string errorPrefix = String.Format(GetLocalString("#Common/RowNumPrefix"), t.Row + 1);
                errors.AppendLine(errorPrefix + String.Format(GetLocalString("#Common/InStoreNotRest"), t.Qnt, i["Товар"]["Единица измерения"], i["Товар"], t.Good));
            }
            if (errors.Length > 0)
            {
                Context.Cancel(errors.ToString());
                return false;
            }

            //меняем операцию регистров
            rests["Операция"] = (int)Operations.Retail;
            sales["Операция"] = (int)Operations.Retail;
            //аггрегируем выбытие по товарам склада
            Dictionary<int, KDataRow> goodSales = OutcomeGoodsSvc.CloneRestsActionsRollUpByGoods(restsActions);
            // The shortage loop moved the iterator, so it is rewound before the second pass.
            i.ToBegin();
            while (i.Read())
            {
                if (((int)i["Склад"] > 0 ? (int)i["Склад"] : (int)doc["Склад"]) != store) continue; //обходим только входящие в обрабатываемую группу, остальные обработаем независимо
                if ((int)i["Товар"]["Тип товара"] == 1) continue; //не учитываем услуги

                // Position 0 is irrelevant here; only the good, quantity and amount are used.
                RowItem ri = new RowItem(0, (int)i["Товар"], (decimal)i["Количество"], (decimal)i["Сумма"]);

                // Each non-service good of this store must be present in the roll-up, otherwise
                // the indexer throws KeyNotFoundException.
                KDataRow r = goodSales[ri.Good];
                decimal sSum = (decimal)r["Количество"]; //остаток выбытия
                // Rows that arrive after the good's roll-up quantity is used up get no register
                // actions at all.
                if (sSum <= 0) continue;
                //себестоимость - пропорционально количеству либо весь остаток
                decimal purAmount = ri.Qnt < sSum ?
                    Math.Round((decimal)r["Сумма"] / sSum * ri.Qnt, 2, MidpointRounding.AwayFromZero) :
                    (decimal)r["Сумма"];

                // Cost example: the roll-up holds 10 units costing 55.00, and a row of 3 gets
                // 55.00 / 10 * 3 = 16.50, leaving 7 units and 38.50. A following row of 7 or more
                // takes the whole 38.50, so rounding leftovers land on the last row.
                rests["Товар"] = ri.Good;
                rests["Контрагент"] = i["Контрагент"];
                rests["Количество"] = ri.Qnt;
                rests["Сумма"] = purAmount;
                rests["Сумма продажи"] = ri.Amount;
                rests.AddAction(RegisterAction.Outcome);

                // The sales action copies the good and counterparty from rests and adds the cost;
                // sales gets an income where rests gets an outcome.
                sales["Товар"] = rests["Товар"];
                sales["Покупатель"] = rests["Контрагент"];
                sales["Себестоимость"] = purAmount;
                sales.AddAction(RegisterAction.Income);

                // Draining the roll-up row makes the next row of the same good split only what is
                // left.
                r["Количество"] = sSum - ri.Qnt;
                r["Сумма"] = (decimal)r["Сумма"] - purAmount;
            }
            return true;
        }

        /// <summary>
        /// Posts table 5 grouped by sale receipt, with three cost sources. Receipts from this shift
        /// use the in-memory outcome rows of ProcessSales. Found receipts from other shifts are
        /// costed by IncomeGoods from their own Z-report. Receipts that cannot be loaded are costed
        /// by IncomeGoodsSvc per store at this report's date.
        /// </summary>
        private void ProcessReturns(DocumentObject doc, RegisterObject rests, RegisterObject sales, Dictionary<int, List<KDataRow>> storesIncActions)
        {
            var pos = doc.Tables[5].CreateIterator(); //табчасть возвратов
            //обходим возвращаемые чеки
            foreach (var g in pos.AsEnumerable().GroupBy(t => (Guid)t["Чек продажи"]))
            {
                // When the receipt cannot be loaded, returnDoc is null, the counterparty becomes
                // null and the group falls to the not-found branch.
                DocumentObject returnDoc = AppContext.Repository.GetDocument(g.Key);
                //реквизиты контрагента в движения регистров товаров и продаж
                rests["Контрагент"].SetValue(returnDoc?["Контрагент"].GetValue());
                sales["Покупатель"] = rests["Контрагент"];
                //определяем в какой склад вернули товар
                int groupStore = (int)g.First()["Склад"];
                rests["Склад"] = groupStore > 0 ? groupStore : (int)doc["Склад"];
                sales["Склад"] = rests["Склад"];

                // Same shift means the same shift number and a receipt time between this report's
                // opening date and its document date, both ends included.
                if ((returnDoc != null) && ((int)returnDoc["Смена"] == (int)doc["Смена"]) &&
                    (((DateTime)doc["Дата открытия"] <= returnDoc.DocDateTime) && (returnDoc.DocDateTime <= doc.DocDateTime)))
                {
                    //смена та же и чек пробит в эту смену

                    //расчет стоимости возвратов мы произвели с транзакцией которого нет в базе, поэтому не берем себестоимость из регистра
                    List<KDataRow> incActions;
                    // The lookup uses the receipt's own store field; a store without sales gives
                    // an empty list, so its goods return at zero cost.
                    if (!storesIncActions.TryGetValue((int)returnDoc["Склад"], out incActions)) //не было продаж для этого склада
                        incActions = new List<KDataRow>();

                    //свертка позиций чека, если по одному товару несколько строк такие придут
                    Dictionary<int, RowItem> goodsItems = g.Select(t => new RowItem((int)t["Номер"], (int)t["Товар"],
                        (decimal)t["Количество"], (decimal)t["Сумма"])).GroupBy(i => i.Good).
                        Select(i => new RowItem(i.Select(r => r.Row).First(), i.Select(r => r.Good).First(),
                            i.Sum(x => x.Qnt), i.Sum(x => x.Amount))).ToDictionary(t => t.Good, t => t);

                    // Rows of one good are merged with summed quantity and amount, keeping the
                    // first row's number. Cost example: the outflow row holds 4 units for 20.00
                    // and 1 unit is returned, so the amount is 20.00 / 4 * 1 = 5.00, unrounded
                    // unlike the sales side. An equal quantity takes the sum as is.
                    foreach (var ri in goodsItems.Values)
                    {
                        rests["Товар"] = ri.Good;
                        // Type-1 goods get zero cost and, after the return income, an equal
                        // outcome with operation 0, so they leave no rest.
                        bool noRest = (int)rests["Товар"]["Тип товара"] == 1;
                        decimal amount = 0;
                        if (!noRest)
                        {
                            KDataRow r = incActions.FirstOrDefault(a => (int)a["Товар"] == ri.Good);
                            if (r != null)
                            {
                                //если количество равно, берем как есть, иначе пропорция на количество чека
                                amount = (decimal)r["Количество"] == ri.Qnt ? (decimal)r["Сумма"] :
                                    (decimal)r["Сумма"] / (decimal)r["Количество"] * ri.Qnt;
                            }
                        }

                        rests["Количество"] = ri.Qnt;
                        rests["Сумма"] = amount;
                        // The sale amount is stored negated on the return income.
                        rests["Сумма продажи"] = -ri.Amount;
                        rests["Операция"] = (int)Operations.ReturnRetail;
                        rests.AddAction(RegisterAction.Income);

                        if (noRest)
                        {
                            rests["Количество"] = ri.Qnt;
                            rests["Сумма"] = amount;
                            rests["Сумма продажи"] = 0;
                            rests["Операция"] = 0;
                            rests.AddAction(RegisterAction.Outcome);
                        }

                        // The sales register gets an outcome carrying the cost, the reverse of the
                        // income written for a sale.
                        sales["Товар"] = rests["Товар"];
                        sales["Себестоимость"] = amount;
                        sales["Операция"] = (int)Operations.ReturnRetail;
                        sales.AddAction(RegisterAction.Outcome);
                    }
                }
                else
                {
                    //чек вне смены: себестоимость берем из Z-отчета продажи либо по текущим остаткам
                    if (returnDoc != null) //известен документ продажи
                    {
                        // Rows of one goods item (e.g. returns of the receipt by two customers) are
                        // rolled up into one, as in the same-shift branch.
                        Dictionary<int, RowItem> goodsItems = g.GroupBy(t => (int)t["Товар"]).ToDictionary(i => i.Key,
                            i => new RowItem((int)i.First()["Номер"], i.Key, i.Sum(t => (decimal)t["Количество"]), i.Sum(t => (decimal)t["Сумма"])));

                        // IncomeGoods empties goodsItems while it works, so only the returned rows
                        // are used afterwards.
                        List<KDataRow> incomeActions = IncomeGoods(goodsItems, returnDoc);

                        WriteIncomeActionsReturn(rests, sales, incomeActions);
                    }
                    else //документ продажи не найден, приходуем по складам
                    {
                        // Rows are split by their own store value, and each group is costed and
                        // posted to that store, where zero means the header store.
                        HashSet<int> retPointsStores = new HashSet<int>(g.Select(t => (int)t["Склад"]));
                        foreach (int store in retPointsStores)
                        {
                            rests["Склад"] = store > 0 ? store : (int)doc["Склад"];
                            sales["Склад"] = rests["Склад"];

                            // The filter compares raw row stores, so rows with store 0 form their
                            // own group and post to the header store.
                            Dictionary<int, RowItem> goodsItems = g.Where(t => (int)t["Склад"] == store).GroupBy(t => (int)t["Товар"]).
                                ToDictionary(i => i.Key, i => new RowItem((int)i.First()["Номер"], i.Key,
                                i.Sum(t => (decimal)t["Количество"]), i.Sum(t => (decimal)t["Сумма"])));

                            List<KDataRow> incomeActions = 
                                CommonServices.Services.IncomeGoodsSvc.IncomeGoods(goodsItems, doc.DocDateTime, (int)rests["Склад"], AppContext);
                            WriteIncomeActionsReturn(rests, sales, incomeActions);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes return actions from income rows that hold good, quantity, cost and sale amount.
        /// Store, counterparty and buyer must already be set on rests and sales by the caller.
        /// </summary>
        private void WriteIncomeActionsReturn(RegisterObject rests, RegisterObject sales, List<KDataRow> incomeActions)
        {
            foreach (KDataRow ia in incomeActions)
            {
                rests["Товар"] = (int)ia["Товар"];
                rests["Количество"] = (decimal)ia["Количество"];
                rests["Сумма"] = (decimal)ia["Сумма"];
                rests["Сумма продажи"] = -(decimal)ia["Сумма продажи"];
                rests["Операция"] = (int)Operations.ReturnRetail;
                rests.AddAction(RegisterAction.Income);

                // Type-1 goods get a matching outcome with zero sale amount and operation 0, so
                // they leave no rest.
                if ((int)rests["Товар"]["Тип товара"] == 1)
                {
                    rests["Количество"] = (decimal)ia["Количество"];
                    rests["Сумма"] = (decimal)ia["Сумма"];
                    rests["Сумма продажи"] = 0;
                    rests["Операция"] = 0;
                    rests.AddAction(RegisterAction.Outcome);
                }

                sales["Товар"] = rests["Товар"];
                sales["Себестоимость"] = (decimal)ia["Сумма"];
                sales["Операция"] = (int)Operations.ReturnRetail;
                sales.AddAction(RegisterAction.Outcome);
            }
        }

        /// <summary>
        /// Finds the production document whose basis equals this report's code, or creates one, has
        /// the production service fill it through EnterOn, and registers it. Returns null on
        /// success or when nothing needs producing; otherwise it returns a localized message the
        /// caller uses to cancel.
        /// </summary>
        private string TryCreateProduction(DocumentObject doc)
        {
            QueryTemplate qt = new DocumentsQueryTemplate(AppContext).AddDocument("Производство").
                Where("Основание", WhereOperation.Equal, doc.Code);

            QueryResult qr = ExecuteQuery(qt);
            BaseService svc = AppContext.Services["Производство"];
            MethodContext ctx = svc.CreateContext("EnterOn", new { enterOn = doc.Code });
            if (qr.Read())
                ctx.DocObject = (DocumentObject)qr.GetCurrent();
            else
                ctx.DocObject = AppContext.Repository.CreateDocument("Производство");

            // A registered production document is unregistered before it is refilled; a refused
            // unregistration returns its cancel reason.
            if (ctx.DocObject.Status == DocumentStatus.Registered)
            {
                EventResult er = AppContext.Repository.ProcessDocumentTo(ctx.DocObject, DocumentStatus.Unregistered);
                if (er.Canceled)
                {
                    return GetLocalString("#Documents/Zreport/FailedUnregister") + String.Format(" {0}:\n{1}", ctx.DocObject, er.CancelReason);
                }
            }

            // Clearing table 0 makes EnterOn build the rows from scratch instead of adding to old
            // ones.
            ctx.DocObject.Tables[0].Clear();
            ctx = svc.Invoke(ctx);

            // An empty table means nothing to produce, so the method returns null without saving
            // or registering, and a document unregistered above stays unregistered.
            if (ctx.DocObject.Tables[0].Count == 0) return null;

            string prefix = ctx.DocObject.MetaData.NumberPatterns[0].Prefix;
            // A number lacking the first number pattern's prefix is replaced by that prefix plus
            // the numerator's next value for it.
            if (!ctx.DocObject.Number.StartsWith(prefix))
                ctx.DocObject.Number = prefix + AppContext.Numerator.Next(prefix).ToString();
            // Dating it ten seconds before the report puts its time ahead of the Z-report's.
            ctx.DocObject.DocDateTime = doc.DocDateTime.AddSeconds(-10);
            AppContext.Repository.SaveChanges(ctx.DocObject);
            EventResult er2 = AppContext.Repository.ProcessDocumentTo(ctx.DocObject, DocumentStatus.Registered);
            if (er2.Canceled)
            {
                return GetLocalString("#Documents/Zreport/FailedRegister") + String.Format(" {0}:\n{1}", ctx.DocObject, er2.CancelReason);
            }
            Context.Console.Write(GetLocalString("#Documents/Zreport/CreatedLinkedDoc") + String.Format(" {0}.", ctx.DocObject));

            return null;
        }

        //оприходование возвратов по чеку вне смены
        private List<KDataRow> IncomeGoods(Dictionary<int, RowItem> goodsItems, DocumentObject receipt)
        {
            // Costs out-of-shift returns from the outcome actions that the sale's Z-report wrote
            // to the goods-rest register, summed per good.
            List<KDataRow> res = new List<KDataRow>();
            Guid outcomeZreport = FindZreport(receipt);

            QueryCriteria qi = new QueryCriteria("Остатки товаров").Select("Товар").SumAsNegative("Количество", "Количество")
                .SumAsNegative("Сумма", "Сумма").WhereIn("Товар", goodsItems.Keys).Where("[Документ] = @zCode", outcomeZreport)
                .Where("[Действие] = @outcome", RegisterAction.Outcome).GroupBy("Товар");
            QueryResult qr = ExecuteQuery(qi);
            while (qr.Read())
            {
                int good = (int)qr["Товар"];
                decimal qnt = (decimal)qr["Количество"];
                decimal amount = (decimal)qr["Сумма"];
                RowItem ri = goodsItems[good];
                decimal restQnt, rqAmount, sqAmount;
                // Example: the Z-report moved out 5 units costing 12.00 and 2 are returned, so the
                // cost is 12.00 / 5 * 2 = 4.80 with the full sale amount, and the item is done. If
                // 6 units for 30.00 are returned against 4 costing 10.00, the cost is 10.00 and
                // the sale amount 30.00 / 6 * 4 = 20.00. The remaining 2 units and 10.00 stay for
                // the zero-cost loop.
                if (ri.Qnt < qnt) //в чеке меньше, режем сумму прихода
                {
                    restQnt = ri.Qnt;
                    rqAmount = Math.Round(amount / qnt * ri.Qnt, 2, MidpointRounding.AwayFromZero);
                    sqAmount = ri.Amount;
                    ri.Qnt = 0;
                }
                else
                {
                    restQnt = qnt;
                    rqAmount = amount;
                    sqAmount = Math.Round(ri.Amount / ri.Qnt * qnt, 2, MidpointRounding.AwayFromZero);
                    ri.Qnt -= restQnt;
                    ri.Amount -= sqAmount;
                }
                KDataRow rr = CreateRow(ri.Good, restQnt, rqAmount, sqAmount);
                res.Add(rr);
                //достаточно
                if (ri.Qnt == 0) goodsItems.Remove(ri.Good);
            }

            //осталось не найденное в Z, приходуем без себестоимости
            foreach (RowItem ri in goodsItems.Values)
            {
                // The remainder includes goods the query returned no rows for.
                KDataRow rr = CreateRow(ri.Good, ri.Qnt, 0, ri.Amount);
                res.Add(rr);
            }

            // The caller's dictionary is left empty when this returns.
            goodsItems.Clear();

            return res;
        }

        //ищем проведенный Z-отчет смены продажи, чтобы узнать себестоимость
        private Guid FindZreport(DocumentObject receipt)
        {
            // Matches a registered Z-report of the receipt's POS and shift, dated at or after the
            // receipt; the first row read is used, and Guid.Empty is returned when none is found.
            QueryTemplate qt = new DocumentsQueryTemplate(AppContext).AddDocument("Z-отчет").Select("Код").
                Where("ККМ", WhereOperation.Equal, (int)receipt["ККМ"]).Where("Смена", WhereOperation.Equal, (int)receipt["Смена"]).
                Where("Дата", WhereOperation.GreatOrEqual, receipt.DocDateTime).Where("Статус", WhereOperation.Equal, DocumentStatus.Registered);

            QueryResult qr = ExecuteQuery(qt);
            return qr.Read() ? (Guid)qr["Код"] : Guid.Empty;
        }

        private KDataRow CreateRow(int good, decimal qnt, decimal amount, decimal salesAmount)
        {
            // These four fields are the ones WriteIncomeActionsReturn reads; salesAmount is stored
            // positive and negated there.
            KDataRow r = new KDataRow(4);
            r["Товар"] = good;
            r["Количество"] = qnt;
            r["Сумма"] = amount;
            r["Сумма продажи"] = salesAmount;
            return r;
        }
    }
}
