/*
 * Holds the service logic for the cash receipt document. Form-side helpers fill in the POS and
 * shift, add goods, discount and payment rows, resolve scanned barcodes and compute totals, while
 * Print builds the receipt report from section templates. BeforeProcessDocument adds a cash
 * payment for the full amount when there is none. On registration, ReceiptDoc.ProcessReceipt posts
 * customer settlements and bonus-card movements, and ReceiptDocProcessor.ProcessDocument validates
 * the receipt and posts sales, cash-desk money and applied discounts. Both handlers listen to the
 * generic ProcessDocument event, filter by the document name, and cancel with the error text they
 * collected.
 */
using CommonBase;
using CommonServices.Dictionaries;
using CommonServices.Services;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CellReport;

namespace CommonServices.Documents
{
    /// <summary>
    /// Товарный чек (Кассовый документ)
    /// </summary>
    [Service("Чек")]
    public class ReceiptDoc : BaseService
    {
        /// <summary>
        /// Both services use this name to pick receipt documents out of ProcessDocument events, and
        /// it also fills the copy-refusal message.
        /// </summary>
        public const string DocName = "Чек";

        /// <summary>
        /// Вызывается при создании нового объекта
        /// </summary>
        [ServiceMethod]
        public void CreateObject()
        {
            //При создании нового документа пробуем получить по имени компьютера объект учета "Торговых точек" и 
            //заполнить реквизит "ККМ" при его наличии     
            var pos = PosesDict.GetPosesByMachineName(AppContext, Context.ClientMachineName).FirstOrDefault();
            // When no POS is bound to this machine name, the ККМ field is left as it was.
            if (pos != null)
                Context.DocObject["ККМ"] = pos.Code;

            Context.Console.Write(GetLocalString("#Documents/Receipt/DocIsAutomaticCreate"));
        }

        [ServiceMethod]
        public void CreateAsCopy()
        {
            // Copying is always refused, with a message naming the document, so a receipt can only
            // be entered fresh.
            Context.Cancel(string.Format(GetLocalString("#Documents/CanNotCopyDoc"), DocName));
        }

        [ServiceMethod]
        public void TrySetShiftNo()
        {
            //При вводе нового чека нужно проверить, не закрыта ли текущая смена, если уже закрылась - то сделать
            //её номер на единицу больше
            int posCode = (int)Context.DocObject["ККМ"];
            // Without a POS there is no shift to look up, so Смена stays untouched.
            if (posCode <= 0)
                return;

            int shiftNo;
            DateTime shiftDate;
            bool shiftClosed;
            decimal cash, cashEq;
            // Only the shift number and the closed flag are used below; the date and cash outputs
            // are not read.
            AppContext.Services.GetService<ICashiersWorkplaceAdmin>().GetCurrentShift(posCode, out shiftNo, out shiftDate, out shiftClosed, out cash, out cashEq);

            if (shiftClosed)
            {
                Context.Console.Write(string.Format(GetLocalString("#Documents/Receipt/ShiftClosed"), Context.DocObject["ККМ"]));
                // Example: if shift 12 is already closed, the receipt goes into shift 13.
                shiftNo++;
            }

            Context.DocObject["Смена"] = shiftNo;
        }

        [ServiceMethod]
        public void CalcTotalDiscounts(out decimal totalDiscounts)
        {
            // The discounts table is read by index, not by name. Bonuses are cast to int, so any
            // fractional part is dropped before the discount rows' sums are added.
            totalDiscounts = (int)Context.DocObject["Бонусы"] + Context.DocObject.Tables[(int)D4_Receipt.TableName.GoodsDiscounts].CreateIterator().AsEnumerable().Sum(t => (decimal)t["Сумма"]);
        }

        [ServiceMethod]
        public void TableInsert(int goodTbl)
        {
            // The sale price is looked up for the good alone, with null passed for the other
            // arguments.
            decimal prices = AppContext.Services.GetService<IPrices>().GetSalePrice(null, goodTbl, null);

            var tbl = Context.DocObject.Tables[(int)D4_Receipt.TableName.Goods];
            tbl.Add();
            tbl["Товар"] = goodTbl;
            tbl["Количество"] = 1m;
            tbl["Цена"] = prices;
            tbl["Сумма без скидки"] = prices;
            tbl["Сумма"] = prices;

            // SumBy groups rows by Товар, totals Количество and returns row positions. Each
            // position is repriced as quantity times the price just fetched, so quantity 3 at 120
            // sets both Сумма and Сумма без скидки to 360 and overwrites any earlier per-row
            // discount on that good.
            int[] positions = tbl.SumBy(new string[] { "Товар" }, new string[] { "Количество" });
            foreach (var pos in positions)
            {
                tbl.SelectedIndex = pos;
                tbl["Сумма"] = (decimal)tbl["Количество"] * prices;
                tbl["Сумма без скидки"] = tbl["Сумма"];
            }
        }

        [ServiceMethod]
        public void ScanerRead(string scanerData, out List<KDataRow> scaneredGoods, out int goodTbl)
        {
            // Outputs are reset first so the caller can tell which branch ran: a non-zero goodTbl
            // means one good was found, and a non-null list means several packagings were found.
            scaneredGoods = null;
            goodTbl = 0;
            if (string.IsNullOrEmpty(scanerData))
                return;

            var tbl = BarcodeSearch.FindGoods(AppContext, scanerData, true);
            // A single-good match takes precedence over a packaging table.
            if (tbl.Good != null)
            {
                goodTbl = tbl.Good.Code;
                return;
            }
            if (tbl.Table != null)
            {
                scaneredGoods = tbl.Table.ToList(); //Заполняем список найденных упаковок для обработки формой
                return;
            }
            
            // This is reached only when the barcode matched neither a good nor a packaging list.
            Context.Cancel(string.Format(GetLocalString("#Common/GoodWithBarCodeNotFound"), scanerData));
        }

        [ServiceMethod]
        public void CheckScaneredGoods(List<KDataRow> scaneredGoods, int scaneredIndex, ref int goodTbl)
        {
            // Nothing changes when the list is null or empty or when the index is -1; otherwise
            // goodTbl becomes the Code of the chosen row.
            if (scaneredGoods?.Count > 0 && scaneredIndex > -1)
            {
                goodTbl = (int)scaneredGoods[scaneredIndex]["Code"];
            }
        }

        [ServiceMethod]
        public void TableInsertDiscount(int discountTbl)
        {
            var tbl = Context.DocObject.Tables[(int)D4_Receipt.TableName.GoodsDiscounts];
            tbl.Add();
            tbl["Скидка"] = discountTbl;
            // A new discount row starts with an empty promo code, and its sum is not set here.
            tbl["Промо-код"] = "";
        }

        [ServiceMethod]
        public void CalcPaySum(out decimal paySum)
        {
            // The remaining amount to pay is the receipt amount minus all payment rows. For
            // example, amount 950 with payments 500 and 300 gives 150, and overpayment gives a
            // negative value.
            paySum = Context.DocObject.Amount - Context.DocObject.Tables[(int)D4_Receipt.TableName.Payments].CreateIterator().AsEnumerable().Sum(t => (decimal)t["Сумма"]);
        }

        [ServiceMethod]
        public void TableInsertPayment(decimal paySum)
        {
            var tbl = Context.DocObject.Tables[(int)D4_Receipt.TableName.Payments];
            tbl.Add();
            // A sum entered here is always booked as cash.
            tbl["Тип оплаты"] = (int)PayTypes.Cash;
            tbl["Сумма"] = paySum;
            // A negative remainder means overpayment, and it is booked as a second cash row with
            // that negative sum. For example, amount 950 paid with 1000 adds a -50 row, so the
            // payments total the receipt amount again.
            CalcPaySum(out decimal difSum);
            if (difSum < 0)
            {
                tbl.Add();
                tbl["Тип оплаты"] = (int)PayTypes.Cash;
                tbl["Сумма"] = difSum;
            }
        }

        [ServiceMethod]
        public void Print(MethodContext context)
        {
            //Получаем текущий чек
            var doc = context.DocObject;
            // Without a current document nothing is printed.
            if (doc == null)
                return;

            var rep = CreateReport("ТоварныйЧек.tcr");

            // Sections are appended in this order: header, table header, one row per good,
            // optional discount lines, footer. Each section gets its data object right after it is
            // added.
            CommonMethods.AddAnySection(rep, "Header", "Шапка");
            rep.SetSectionObject(doc);
            //Если чек возвратный, то печатаем это в шапке чека
            rep.SetParameter("Возврат", (int)doc["Тип чека"] == 1 ? $"{doc["Тип чека"].ToString()}" : "");

            CommonMethods.AddAnySection(rep, "TableHeader", "Таблица");
            rep.SetSectionObject(doc);

            var iterator = doc.Tables[(int)D4_Receipt.TableName.Goods].CreateIterator();
            // Rows with zero quantity are neither printed nor counted in the discount below.
            foreach (var row in iterator.AsEnumerable().Where(t => (decimal)t["Количество"] != 0))
            {
                CommonMethods.AddAnySection(rep, "TableRow", "Строка");
                rep.SetSectionObject(row);
            }

            // The total discount is the gap between the undiscounted and discounted sums, so rows
            // totalling 1000 and 850 give 150, printed as -150.
            decimal discount = iterator.AsEnumerable().Where(t => (decimal)t["Количество"] != 0).Sum(t => (decimal)t["Сумма без скидки"] - (decimal)t["Сумма"]);
            if (discount > 0) //Получаем информацию об общей скидке
            {
                CommonMethods.AddAnySection(rep, "Discount", "Скидка");
                rep.SetSectionObject(doc);
                rep.SetParameter("Сумма", -discount);

                //Обрабатываем бонусы
                int bonusDiscount = (int)doc["Бонусы"];
                if (bonusDiscount > 0)
                {
                    CommonMethods.AddAnySection(rep, "Discount", "Скидка");
                    rep.SetSectionObject(doc);
                    rep.SetParameter("Скидка", $"{GetLocalString("#Documents/Receipt/IncludingBonuses")}:");
                    rep.SetParameter("Сумма", -bonusDiscount);
                }
            }

            CommonMethods.AddAnySection(rep, "Footer", "Подвал");
            rep.SetSectionObject(doc);
        }

        [ServiceMethod]
        public void BeforeProcessDocument() //Если не указаны способы оплаты, то проводим по наличным
        {
            var doc = Context.DocObject;
            // Registered receipts are left untouched, so processing one again adds no payment.
            if (doc.Status == DocumentStatus.Registered)
                return;
            // With no payment rows, the whole amount is posted as cash.
            if (doc.Tables[(int)D4_Receipt.TableName.Payments].Count == 0)
            {
                doc.Tables[(int)D4_Receipt.TableName.Payments].Add();
                doc.Tables[(int)D4_Receipt.TableName.Payments]["Тип оплаты"] = (int)PayTypes.Cash;
                doc.Tables[(int)D4_Receipt.TableName.Payments]["Сумма"] = doc.Amount;
            }
        }

        [Event(DefaultEvents.ProcessDocument)]
        [ServiceMethod]
        public void ProcessReceipt(MethodContext context)
        {
            // The handler fires for every processed document. A payload of another type gives null
            // here and ends the handler, as does any document not named Чек.
            var eventData = context.EventData as ProcessDocumentEventData;
            if (eventData?.Document.ObjectName != DocName)
                return;

            var newTransDoc = eventData.Document;
            // Postings happen only on a move into Registered from another status.
            if (newTransDoc.Status != DocumentStatus.Registered && eventData.ToStatus == DocumentStatus.Registered)
            {
                var errors = new StringBuilder();

                bool isReceipt = (int)newTransDoc["Тип чека"] == (int)ReceiptTypes.Sale;
                int customer = (int)newTransDoc["Контрагент"];
                // Payment rows and goods rows both write into this Взаиморасчеты register, and
                // each AddAction records the field values set just before it.
                var register = AppContext.Repository.CreateRegisterActions("Взаиморасчеты", newTransDoc);

                decimal paySum = 0;
                var debtTypeIterator = newTransDoc.Tables[(int)D4_Receipt.TableName.Payments].CreateIterator();
                while (debtTypeIterator.Read())
                {
                    paySum += (decimal)debtTypeIterator["Сумма"];
                    PayTypes payType = (PayTypes)(int)debtTypeIterator["Тип оплаты"];
                    // Prepaid and credit payments change the customer's balance: outcome on a
                    // sale, income on a return. Every payment type still counts towards paySum.
                    if (payType == PayTypes.Prepaid || payType == PayTypes.Credit)
                    {
                        if (customer > 0)
                        {
                            register["Контрагент"] = customer;
                            register["Долг фирмы"] = debtTypeIterator["Сумма"];
                            register["Операция"] = isReceipt ? (int)Operations.Retail : (int)Operations.ReturnRetail;
                            register.AddAction(isReceipt ? RegisterAction.Outcome : RegisterAction.Income);
                        }
                        else
                            errors.AppendLine(GetLocalString("#Documents/Receipt/NeedSelectClientIfCredit"));
                    }
                }
                // Payments must add up exactly to the receipt amount; for example, amount 950 with
                // payments totalling 900 is an error.
                if (paySum != newTransDoc.Amount)
                    errors.AppendLine(string.Format(GetLocalString("#Documents/Receipt/PaysSumCanBeEqualReceiptSum"), newTransDoc.Amount));

                //Строим долговую историю
                var constants = AppContext.Repository.GetConstants();
                int advGood = (int)constants["Авансовый платеж"];
                int credGood = (int)constants["Оплата кредита"];

                var gis = newTransDoc.Tables[(int)D4_Receipt.TableName.Goods].CreateIterator();
                while (gis.Read())
                {
                    int code = (int)gis["Товар"];
                    // Goods set in the constants as an advance payment or credit repayment move
                    // the balance the opposite way to prepaid or credit payments: income on a
                    // sale, outcome on a return.
                    if (code == advGood || code == credGood)
                    {
                        if (customer > 0)
                        {
                            register["Контрагент"] = customer;
                            register["Долг фирмы"] = gis["Сумма"];
                            register["Операция"] = isReceipt ? (int)Operations.Retail : (int)Operations.ReturnRetail;
                            register.AddAction(isReceipt ? RegisterAction.Income : RegisterAction.Outcome);
                        }
                        else
                            errors.AppendLine(GetLocalString("#Documents/Receipt/NeedSelectClientIfLoanPayment"));
                    }
                }

                if (errors.Length > 0)//Если есть ошибки -выходим с этой формой, чтобы не делать лишних запросов на сервер
                {
                    context.Cancel(errors.ToString());
                    return;
                }

                //Обработка бонусных карт
                if (customer <= 0 || newTransDoc.Tables[(int)D4_Receipt.TableName.Goods].Count == 0)
                    return;

                // Bonus-card movements need a customer and at least one goods row. Customer and
                // operation set here carry into every action of this register below.
                var regCards = AppContext.Repository.CreateRegisterActions("Бонусы", newTransDoc);
                regCards["Покупатель"] = customer;
                regCards["Операция"] = isReceipt ? (int)Operations.Retail : (int)Operations.ReturnRetail;

                // The receipt-level rule is the highest minimum amount not above the total. For
                // example, rules from 1000 and 5000 with a 3000 receipt pick the 1000 rule. With
                // no such rule, no Бонусы value is set here.
                var bonusRule = GetReceiptBonusRule(newTransDoc.Amount);
                if (bonusRule != null)
                    regCards["Бонусы"] = CalcBonusValue(bonusRule, newTransDoc.Amount, 1);

                // The purchase total is signed, positive for sales and negative for returns, and
                // the same action carries the receipt-level bonus accrual.
                regCards["Сумма покупок"] = (isReceipt ? 1 : -1) * newTransDoc.Amount;
                regCards.AddAction(isReceipt ? RegisterAction.Income : RegisterAction.Outcome);

                // Returns stop here, so bonus spending, applied-discount records and per-good
                // bonuses are posted only for sales.
                if (!isReceipt)
                    return;

                // This is reset so the later per-good bonus actions do not add the purchase total
                // again.
                regCards["Сумма покупок"] = 0;
                var regPromo = AppContext.Repository.CreateRegisterActions("Примененные скидки", newTransDoc);
                regPromo["Склад"] = newTransDoc["Склад"];
                regPromo["ККМ"] = newTransDoc["ККМ"];
                regPromo["Смена"] = newTransDoc["Смена"];
                regPromo["Операция"] = regCards["Операция"];
                regPromo["Покупатель"] = newTransDoc["Контрагент"];

                // Rules are keyed by good, and when a good is linked to several rules the last row
                // read decides.
                var goodsBonusRules = GetGoodsBonusRules(CommonMethods.GetValues(newTransDoc.Tables[(int)D4_Receipt.TableName.Goods], "Товар"));

                // The goods iterator was read to the end by the debt loop above and must be
                // rewound before this second pass.
                gis.ToBegin();
                while (gis.Read())
                {
                    int good = (int)gis["Товар"];
                    decimal bonusPaid = (decimal)gis["Бонусы"];
                    // Bonuses paid on a row are recorded twice: as an applied discount and as an
                    // outcome from the bonus card.
                    if (bonusPaid > 0)
                    {
                        regPromo["Товар"] = good;
                        regPromo["Сумма"] = bonusPaid;
                        regPromo.AddAction(RegisterAction.Income);
                        regCards["Товар"] = good;
                        regCards["Бонусы"] = bonusPaid;
                        regCards.AddAction(RegisterAction.Outcome);
                    }

                    decimal qnt = (decimal)gis["Количество"];
                    // Rows with a non-positive quantity, or with no rule for their good, earn no
                    // per-good bonus.
                    if (qnt <= 0 || !goodsBonusRules.TryGetValue(good, out DictionaryObject goodBonusRule)) continue;

                    // Accrual uses the row's discounted Сумма for percentage rules and its
                    // quantity for fixed-amount rules.
                    int bonusValue = CalcBonusValue(goodBonusRule, (decimal)gis["Сумма"], qnt);
                    if (bonusValue <= 0) continue;

                    regCards["Бонусы"] = bonusValue;
                    regCards["Товар"] = good;
                    regCards.AddAction(RegisterAction.Income);
                }
            }
        }

        DictionaryObject GetReceiptBonusRule(decimal receiptAmount)
        {
            // Rules that have entries in Товары правил бонусов are per-good rules, so they are
            // left out of the receipt-level choice.
            var excludedGoodGroupsQuery = new QueryCriteria("Товары правил бонусов").Select("Owner").WhereDictNotDeleted();

            var criteria = new QueryCriteria("Правила бонусов")
               .WhereDictIsNotGroup()
               .WhereDictNotDeleted()
               .WhereNotIn("Code", excludedGoodGroupsQuery)
               .Where("[Минимальная сумма чека] <= @amount", receiptAmount)
               .OrderByDesc("Минимальная сумма чека");

            var result = ExecuteQuery(criteria);
            // Sorting by minimum amount, highest first, makes the first row the highest threshold
            // reached; the result is null when no rule qualifies.
            return result.AsEnumerable().Select(r => (DictionaryObject)r.GetCurrent()).FirstOrDefault();
        }

        int CalcBonusValue(DictionaryObject bonusRule, decimal amount, decimal quantity)//По сумме строки или чека насчитываем бонусы
        {
            int result = 0;
            // Percentage rules give amount × Процент / 100, so 2000 at 5 gives 100. Fixed rules
            // give quantity × Сумма, so 3 × 10 gives 30. Both are rounded to whole bonuses by
            // CommonMethods.Round, and any other type yields 0.
            if ((DiscountTypes)(int)bonusRule["Тип бонусов"] == DiscountTypes.Percentage)
            {
                result = Convert.ToInt32(CommonMethods.Round(amount * (decimal)bonusRule["Процент"] / 100, 0));
            }
            else if ((DiscountTypes)(int)bonusRule["Тип бонусов"] == DiscountTypes.Amounted)
            {
                result = Convert.ToInt32(CommonMethods.Round(quantity * (decimal)bonusRule["Сумма"], 0));
            }
            return result;
        }

        Dictionary<int, DictionaryObject> GetGoodsBonusRules(IEnumerable<int> goods)
        {
            var criteria = new QueryCriteria("Товары правил бонусов")
                .Select("Owner")
                .Select("Товар")
                .WhereIn("Товар", goods)
                .WhereDictNotDeleted();

            var result = ExecuteQuery(criteria);

            var goodsBonusRules = new Dictionary<int, DictionaryObject>();
            while (result.Read())
                goodsBonusRules[(int)result["Товар"]] = (DictionaryObject)result["Owner"];

            return goodsBonusRules;
        }
    }

    /// <summary>
    /// Validates a receipt when it is registered and posts it to the Продажи, Деньги ККМ and
    /// Примененные скидки registers. Errors are collected across all checks and cancel processing
    /// at the end.
    /// </summary>
    [Service("ЧекProcessor")]
    public class ReceiptDocProcessor : BaseService
    {
        [ServiceMethod]
        [Event(DefaultEvents.ProcessDocument)]
        public void ProcessDocument(MethodContext context)
        {
            var eventData = context.EventData as ProcessDocumentEventData;
            if (eventData?.Document.ObjectName != ReceiptDoc.DocName)
                return;

            var newTransDoc = eventData.Document;
            if (newTransDoc.Status != DocumentStatus.Registered && eventData.ToStatus == DocumentStatus.Registered)
            {
                var tc = newTransDoc.Tables[(int)D4_Receipt.TableName.Goods];

                //Проверяем заполнение табличных частей и заполненность наиболее важных полей
                var errors = new StringBuilder();

                // A missing POS or store, no goods rows, or a positive amount without payment rows
                // is each reported as an error.
                if (newTransDoc["ККМ"].IsNull())
                    errors.AppendLine(GetLocalString("#Common/NeedSelectPOS"));
                if (newTransDoc["Склад"].IsNull())
                    errors.AppendLine(GetLocalString("#Common/NeedSelectStore"));

                var iterator = tc.CreateIterator();
                if (iterator.Count == 0)
                    errors.AppendLine(GetLocalString("#Common/NeedAddGoods"));

                //Если общая сумма чека > 0, то обязательно должна быть указана и табличная часть оплата
                if (newTransDoc.Amount > 0 && (newTransDoc.Tables[(int)D4_Receipt.TableName.Payments].Count <= 0))
                    errors.AppendLine(GetLocalString("#Documents/Receipt/NeedAddPayments"));

                //Проверяем заполнение обязательных реквизитов в каждой строке чека
                bool isReceipt = (int)newTransDoc["Тип чека"] == (int)ReceiptTypes.Sale;
                var register = AppContext.Repository.CreateRegisterActions("Продажи", newTransDoc);
                register["Склад"] = newTransDoc["Склад"];
                register["ККМ"] = newTransDoc["ККМ"];
                register["Покупатель"] = newTransDoc["Контрагент"];
                register["Смена"] = newTransDoc["Смена"];
                register["Операция"] = isReceipt ? (int)Operations.Retail : (int)Operations.ReturnRetail;
                while (iterator.Read())
                {
                    // Rows with a non-positive quantity are skipped without posting. A zero sum
                    // only writes a warning, and a negative sum is an error.
                    RowItem r = new RowItem(iterator.Position, (int)iterator["Товар"], (decimal)iterator["Количество"], (decimal)iterator["Сумма"]);
                    string rowNum = string.Format(GetLocalString("#Common/RowNumPrefix"), iterator.Position + 1);
                    if (r.Qnt <= 0)
                        continue;
                    if (r.Amount == 0)
                        context.Console.WriteWarning(rowNum +
                            GetLocalString("#Documents/Receipt/MaybeNeedEnterSum"));
                    else if (r.Amount < 0)
                        errors.AppendLine(rowNum + GetLocalString("#Documents/Receipt/SumCanNotBeNegative"));
                    // Once any error exists, no further sales actions are added, though later rows
                    // are still checked and reported.
                    if (errors.Length > 0)
                        continue;

                    register["Товар"] = r.Good;
                    register["Количество"] = r.Qnt;
                    register["Сумма"] = r.Amount;
                    register.AddAction(isReceipt ? RegisterAction.Income : RegisterAction.Outcome);
                }

                var regCashDeskBalance = AppContext.Repository.CreateRegisterActions("Деньги ККМ", newTransDoc);
                regCashDeskBalance["ККМ"] = newTransDoc["ККМ"];
                regCashDeskBalance["Смена"] = newTransDoc["Смена"];
                regCashDeskBalance["Операция"] = register["Операция"];
                // Payment rows are posted one by one with their payment type: income on a sale,
                // outcome on a return.
                iterator = newTransDoc.Tables[(int)D4_Receipt.TableName.Payments].CreateIterator();
                while (iterator.Read())
                {
                    regCashDeskBalance["Тип оплаты"] = iterator["Тип оплаты"];
                    regCashDeskBalance["Сумма"] = iterator["Сумма"];
                    regCashDeskBalance.AddAction(isReceipt ? RegisterAction.Income : RegisterAction.Outcome);
                }

                var regDiscounts = AppContext.Repository.CreateRegisterActions("Примененные скидки", newTransDoc);
                regDiscounts["Склад"] = newTransDoc["Склад"];
                regDiscounts["ККМ"] = newTransDoc["ККМ"];
                regDiscounts["Смена"] = newTransDoc["Смена"];
                regDiscounts["Операция"] = register["Операция"];
                regDiscounts["Покупатель"] = newTransDoc["Контрагент"];
                iterator = newTransDoc.Tables[(int)D4_Receipt.TableName.GoodsDiscounts].CreateIterator();
                while (iterator.Read())
                {
                    string rowNum = $"Скидки. Строка №{iterator.Position + 1}: ";
                    // A discount row without a good is reported as an error, but its action is
                    // still added before the error check at the end.
                    if (iterator["Товар"].IsNull())
                        errors.AppendLine($"{rowNum}Необходимо указать товар.");
                    regDiscounts["Скидка"] = iterator["Скидка"];
                    regDiscounts["Сумма"] = iterator["Сумма"];
                    regDiscounts["Товар"] = iterator["Товар"];
                    regDiscounts["Промо-код"] = (string)iterator["Промо-код"];
                    regDiscounts.AddAction(isReceipt ? RegisterAction.Income : RegisterAction.Outcome);
                }

                if (errors.Length > 0)//Если есть ошибки -выходим с этой формой, чтобы не делать лишних запросов на сервер
                {
                    context.Cancel(errors.ToString());
                    return;
                }
            }
        }
    }
}
