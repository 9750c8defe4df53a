/*
 * Runs a point-of-sale administrator's shift work for one register position: opening and closing
 * shifts, printing a Z-report without closing, recording cash put in or taken out, and printing
 * correction checks. Shift state is kept only in "Смены" storage rows keyed by position, shift
 * number and start date. GetCurrentShift reads the latest row for a position, and OpenShift,
 * CloseShift, FinishCloseShift and PrintReport all start by calling it. Closing takes two calls:
 * CloseShift prints on the device, then FinishCloseShift builds and registers the Z-report
 * document through CreateZreport, swaps the open shift row for a closed one and prints through the
 * "Z-отчет" service.
 */
using CellReport;
using CommonBase;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Services
{
    // дополнения к РМК администратора для разделения общей логики и сервисов конкретных кассовых клиентов
    [Service("РМК администратор")]
    public class CashiersWorkplaceAdmin : BaseService
    {
        #region 1. Регистрация открытия смены

        // позиция
        [ServiceMethod]
        public void GetCurrentShift(int pos, out int shiftNum, out DateTime shiftDate, out bool shiftClosed, out decimal startCashAmount, out decimal cashAmount)
        {
            // Defaults for a position with no shift rows: number 0 and closed, so OpenShift then
            // starts shift 1 with zero cash.
            shiftNum = 0;
            shiftDate = DateHelper.MinDateTime;
            shiftClosed = true;
            startCashAmount = 0;
            cashAmount = 0;
            // The subquery finds the highest shift number for this position, and the outer query
            // reads that shift's row; only the first row returned is used.
            QueryCriteria query = new QueryCriteria("Смены").Select("Смена").Select("Дата нач").Select("Дата кон").Select("Наличные нач").Select("Наличные кон")
                .Where("[ККМ] = @pos", pos).WhereIn("Смена", new QueryCriteria("Смены")
                .Max("Смена", "MaxShift")
                .Where("[ККМ] = @pos", pos));
            QueryResult qr = ExecuteQuery(query);
            if (qr.Read())
            {
                shiftNum = ((int)qr["Смена"]);
                shiftDate = ((DateTime)qr["Дата кон"]);
                // A shift counts as closed once its end date is later than DateHelper.MinDateTime;
                // for an open shift, shiftDate becomes the start date instead.
                shiftClosed = shiftDate > DateHelper.MinDateTime;
                shiftDate = shiftClosed ? shiftDate : ((DateTime)qr["Дата нач"]);
                startCashAmount = ((decimal)qr["Наличные нач"]);
                cashAmount = shiftClosed ? ((decimal)qr["Наличные кон"]) : startCashAmount;
                if (!shiftClosed)
                {
                    // For an open shift, current cash is the start cash plus the summed
                    // cash-payment amounts of every operation from shift start to now. Example:
                    // start 1000 with grouped sums 300 and 200 gives 1500.
                    decimal cashForReport = GetCashsOnShift(pos, shiftNum, shiftDate, AppContext.NowDateTime).Sum(t => t.Item2);
                    cashAmount = startCashAmount + cashForReport;
                }
            }
        }

        // позиция, смена
        private List<Tuple<Operations, decimal>> GetCashsOnShift(int pos, int shiftNum, DateTime start, DateTime end)
        {
            // Returns one tuple per operation, holding the summed cash-payment amount within the
            // time window, shift and position. GetCurrentShift adds up all of them; CreateZreport
            // uses only the income and outcome entries.
            QueryCriteria query = new QueryCriteria("Деньги ККМ").Select("Операция").Sum("Сумма").Where("[ДатаВремя] between @start and @end", start, end)
                .Where("[Смена] = @shift", shiftNum).Where("[ККМ] = @pos", pos).Where("[Тип оплаты] = @cash", (int)PaymentType.Cash).GroupBy("Операция");
            return ExecuteQuery(query).AsEnumerable().Select(r => Tuple.Create((Operations)(int)r["Операция"], (decimal)r["Сумма"])).ToList();
        }

        [ServiceMethod]
        public void OpenShift(int pos, out int shiftNum, out DateTime shiftDate, out bool shiftClosed, out decimal cashAmount)
        {
            // startCashAmount is only needed to fill the call. cashAmount becomes the new shift's
            // start cash, so a closed shift's closing cash carries over.
            decimal startCashAmount;
            GetCurrentShift(pos, out shiftNum, out shiftDate, out shiftClosed, out startCashAmount, out cashAmount);
            if (!shiftClosed)
            {
                // An already open shift is reported and left as it is, and no cancel is raised.
                // The outputs describe the open shift.
                Context.Alert(string.Format(AppContext.Localization.GetLocalString("#RMK/Admin/ShiftIsAlreadyOpened"), shiftNum));
                return;
            }
            // The new number is the previous one plus 1.
            shiftNum++; shiftDate = AppContext.NowDateTime; shiftClosed = false;

            // No end date is written, so GetCurrentShift reads this row as open while "Дата кон"
            // stays at DateHelper.MinDateTime.
            StorageObject shift = AppContext.Repository.CreateStorageItem("Смены");
            shift["ККМ"] = pos;
            shift["Смена"] = shiftNum;
            shift["Дата нач"] = shiftDate;
            shift["Наличные нач"] = cashAmount;
            AppContext.Repository.SaveChanges(shift);

            PrintableDocument pd = new PrintableDocument(DocumentType.OpenShift);
            CashiersWorkplace.SetCashierFields(pd, AppContext);
            Context.Devices.PrintDocument(pd);

            AppContext.Log.Write(LogType.Message, "РМК", string.Format(GetLocalString("#RMK/Admin/ShiftOpened"), shiftNum),
            new StringData(string.Format("ККМ: {0}, Смена: {1}, Дата нач: {2}", pos, shiftNum, shiftDate)));
            Context.Alert(string.Format(GetLocalString("#RMK/Admin/ShiftOpened"), shiftNum));
        }

        #endregion

        #region 2. Регистрация закрытия смены

        /// <summary>
        /// The incoming shiftNum is overwritten by the value read for pos. Nothing is stored here;
        /// only the pin-pad slip and the device Z-report are printed.
        /// </summary>
        [ServiceMethod]
        public void CloseShift(int pos, int shiftNum, string pinPadPrintLines, out DateTime shiftDate, out bool shiftClosed)
        {
            decimal startCashAmount, cashAmount;
            GetCurrentShift(pos, out shiftNum, out shiftDate, out shiftClosed, out startCashAmount, out cashAmount);
            if (shiftClosed)
            {
                Context.Alert(string.Format(AppContext.Localization.GetLocalString("#RMK/Admin/ShiftIsAlreadyClosed"), shiftNum));
                // Cancel with an empty reason stops the call after the alert, so the client gets
                // no closed-shift outputs.
                Context.Cancel("");
                return;
            }
            if (Context.Devices.HavePrintableDevice())
            {
                // The pin-pad slip prints before the Z-report, one text line per '\n'. With CRLF
                // text, a trailing '\r' stays on each line.
                if (!string.IsNullOrEmpty(pinPadPrintLines))
                {
                    PrintableDocument pdC = new PrintableDocument(DocumentType.Other);
                    foreach (string pl in pinPadPrintLines.Split('\n'))
                        pdC.AddText(pl, Align.Left, FontStyle.Regular);
                    Context.Devices.PrintDocument(pdC);
                }
                PrintableDocument pd = new PrintableDocument(DocumentType.ZReport);
                CashiersWorkplace.SetCashierFields(pd, AppContext);
                Context.Devices.PrintDocument(pd);
            }
        }

        [ServiceMethod]
        public void FinishCloseShift(int pos, int shiftNum, out DateTime shiftDate, out bool shiftClosed, out decimal cashAmount)
        {
            decimal startCashAmount;
            // For an open shift, cashAmount comes back as start cash plus the shift's cash
            // movements, and that value is stored below as the closing cash.
            GetCurrentShift(pos, out shiftNum, out shiftDate, out shiftClosed, out startCashAmount, out cashAmount);
            if (shiftClosed)
            {
                // An already closed shift is cancelled silently, so nothing is registered twice.
                Context.Cancel("");
                return;
            }
            DateTime start = shiftDate;
            // end is read once and used for the report window, the document date and the closing
            // row, so all three agree.
            DateTime end = AppContext.NowDateTime;
            DocumentObject zRep = CreateZreport(pos, shiftNum, start, end, cashAmount);

            // регистрирую документ
            AppContext.Repository.SaveChanges(zRep);
            // A failed registration does not stop the shift from closing; it only changes the text
            // of the final alert.
            EventResult er = AppContext.Repository.ProcessDocumentTo(zRep, DocumentStatus.Registered);
            string res = er.Canceled ? string.Format(AppContext.Localization.GetLocalString("#RMK/FailedToReg"), zRep, er.CancelReason)
                : string.Format(AppContext.Localization.GetLocalString("#RMK/RegIsOk"), zRep);

            // удаляю запись об открытой смене, вставляю запись о закрытой смене
            AppContext.Repository.Delete("Смены", new object[] { "ККМ", pos, "Смена", shiftNum, "Дата нач", start });
            // The open row was deleted by position, shift and start date. It is written again in
            // full with the end date, the original start cash and the closing cash.
            StorageObject shift = AppContext.Repository.CreateStorageItem("Смены");
            shift["ККМ"] = pos;
            shift["Смена"] = shiftNum;
            shift["Дата нач"] = start;
            shift["Дата кон"] = end;
            shift["Наличные нач"] = startCashAmount;
            shift["Наличные кон"] = cashAmount;
            AppContext.Repository.SaveChanges(shift);
            shiftDate = end;
            shiftClosed = true;

            // печать Z-отчёта
            BaseService svrc = AppContext.Services["Z-отчет"];
            // The "Z-отчет" service's PrintZ method receives the built document, and the first
            // report it returns is passed on to the caller's context.
            MethodContext mtd = svrc.CreateContext("PrintZ");
            mtd.DocObject = zRep;
            mtd = svrc.Invoke(mtd);
            Context.Reports.Add(mtd.Reports[0]);

            AppContext.Log.Write(LogType.Message, "РМК", string.Format(AppContext.Localization.GetLocalString("#RMK/Admin/ShiftClosed"), shiftNum),
            new StringData(string.Format("ККМ: {0}, Смена: {1}, Дата нач: {2}, Дата кон: {3}", pos, shiftNum, start, end)));
            Context.Alert(res + "\n\n" + string.Format(AppContext.Localization.GetLocalString("#RMK/Admin/ShiftClosed"), shiftNum));
        }

        /// <summary>
        /// Builds an unsaved Z-report document. Table 0 holds sales lines, 1 totals by payment
        /// type, 2 totals by check type, 3 discounts per product, 4 discounts per promo code and 5
        /// refunds.
        /// </summary>
        private DocumentObject CreateZreport(int pos, int shiftNum, DateTime start, DateTime end, decimal cashAmount)
        {
            // создаю и заполняю документ
            DocumentObject doc = AppContext.Repository.CreateDocument("Z-отчет");
            // Example: position 3, shift 12 gives "3Zот-12".
            doc.Number = string.Format("{0}Zот-{1}", pos, shiftNum);
            doc.DocDateTime = end;
            doc["ККМ"] = pos;
            // The warehouse is the owner of the position record. Lines name a warehouse only when
            // it differs from this one.
            doc["Склад"] = doc["ККМ"]["Владелец"];
            doc["Смена"] = shiftNum;
            doc["Дата открытия"] = start;
            int storage = (int)doc["Склад"];
            // Base query over sales joined to their check, limited to the window, position and
            // shift. It is cloned for sales and refunds so the unfiltered base can be reused for
            // the check count.
            QueryCriteria query = new QueryCriteria("Продажи").InnerJoin("Чек", "Документ", "Код")
                .Select("Товар").Select("Покупатель").Select("Склад")
                .Sum("Количество").Sum("Сумма")
                .Where("[ДатаВремя] between @start and @end", start, end)
                .Where("[ККМ] = @pos", pos).Where("[Смена] = @shiftNum", shiftNum)
                .GroupBy("Товар").GroupBy("Покупатель").GroupBy("Склад");
            QueryResult qr = ExecuteQuery(query.Clone().Where("[Операция] = @sale", (int)Operations.Retail));
            while (qr.Read())
            {
                doc.Tables[0].Add();
                doc.Tables[0]["Товар"] = qr["Товар"];
                doc.Tables[0]["Контрагент"] = qr["Покупатель"];
                doc.Tables[0]["Количество"] = qr["Количество"];
                doc.Tables[0]["Сумма"] = qr["Сумма"];
                if (storage != (int)qr["Склад"])
                    doc.Tables[0]["Склад"] = qr["Склад"];
            }
            // The amount is totalled while only sales lines exist; refunds are subtracted from it
            // below.
            CommonMethods.CalcTotalAmount(doc, "Сумма");
            // Refunds are also grouped by the original sale check. A grouped Сумма of -150 is
            // written as 150 and lowers doc.Amount by 150; quantity is negated the same way.
            QueryCriteria query2 = query.Clone().Select("Чек.Чек продажи").Where("[Операция] = @refund", (int)Operations.ReturnRetail).GroupBy("Чек.Чек продажи");
            qr = ExecuteQuery(query2);
            decimal amtR = 0;
            while (qr.Read())
            {
                decimal amount = -(decimal)qr["Сумма"];
                doc.Tables[5].Add();
                doc.Tables[5]["Товар"] = qr["Товар"];
                doc.Tables[5]["Количество"] = -(decimal)qr["Количество"];
                doc.Tables[5]["Сумма"] = amount;
                doc.Tables[5]["Чек продажи"] = qr["Чек продажи"];
                doc.Tables[5]["Контрагент"] = qr["Покупатель"];
                if (storage != (int)qr["Склад"])
                    doc.Tables[5]["Склад"] = qr["Склад"];
                amtR += amount;
            }
            doc.Amount -= amtR;
            // Clearing selects and groups keeps the join and filters but has no operation filter.
            // Grouping by check document then gives one row per check of any operation, and Count
            // becomes the check count.
            query.Selects.Clear(); query.Groups.Clear();
            query.Select("Документ").GroupBy("Документ");
            qr = ExecuteQuery(query);
            doc["Количество чеков"] = qr.Count;
            Dictionary<int, decimal> dic = new Dictionary<int, decimal>();
            // Arrays are sized by the number of values in the "Типы чеков" domain, and a check's
            // type is used directly as the index, so types must run from 0 to count minus 1.
            int[] cq = new int[AppContext.Metadata.Domains.First(d => d.ObjectName == "Типы чеков").Values.Count];
            decimal[] sc = new decimal[cq.Length];
            while (qr.Read())
            {
                DocumentObject dr = (DocumentObject)qr["Документ"];
                int ct = (int)dr["Тип чека"];
                DocumentTableIterator dti = dr.Tables[1].CreateIterator();
                while (dti.Read())
                {
                    int pt = (int)dti["Тип оплаты"];
                    dic.TryGetValue(pt, out decimal amt);
                    // Type 0 checks add to the payment total and every other type subtracts.
                    // Example: a type 0 check paying 100 and a type 1 check paying 30 by the same
                    // payment type give 70.
                    dic[pt] = amt + ((decimal)dti["Сумма"]) * (ct == 0 ? Decimal.One : Decimal.MinusOne);
                }
                cq[ct]++;
                // The same sign rule applies to each check type's total amount.
                sc[ct] += dr.Amount * (ct == 0 ? Decimal.One : Decimal.MinusOne);
            }
            foreach (KeyValuePair<int, decimal> kp in dic.OrderBy(p => p.Key))
            {
                doc.Tables[1].Add();
                doc.Tables[1]["Тип оплаты"] = kp.Key;
                doc.Tables[1]["Сумма"] = kp.Value;
            }
            for (int i = 0; i < cq.Length; i++)
            {
                // Only check types with a nonzero count or sum get a row.
                if (cq[i] != 0 || sc[i] != 0)
                {
                    doc.Tables[2].Add();
                    doc.Tables[2]["Тип чеков"] = i;
                    doc.Tables[2]["Количество чеков"] = cq[i];
                    doc.Tables[2]["Сумма"] = sc[i];
                }
            }
            query = new QueryCriteria("Примененные скидки").Select("Скидка").Select("Промо-код").Select("Документ").Sum("Сумма")
                .Where("[ДатаВремя] between @start and @end", start, end).Where("[ККМ] = @pos", pos).Where("[Смена] = @shiftNum", shiftNum)
                .GroupBy("Скидка").GroupBy("Промо-код").GroupBy("Документ");
            // The result is built into a tree grouped as discount, then promo code, then document,
            // with Сумма totalled at each level.
            qr = QueryHelper.BuildTree(ExecuteQuery(query), new[] { new TreeGroup("Скидка", false), new TreeGroup("Промо-код"), new TreeGroup("Документ") }, new[] { "Сумма" });
            while (qr.GetNextGroup(null))
            {
                while (qr.GetNextGroup("Скидка"))
                {
                    int discKey = (int)qr["Скидка"];
                    while (qr.GetNextGroup("Промо-код"))
                    {
                        string pk = (string)qr["Промо-код"];
                        decimal amt = (decimal)qr["Сумма"]; //сумма скидки по промо-коду
                        // Counting the document subgroups under a promo code gives the number of
                        // checks that used it.
                        int cnt = 0; while (qr.GetNextGroup("Документ")) cnt++;
                        doc.Tables[4].Add();
                        // A discount key of 0 or less leaves the Скидка cell unset.
                        if (discKey > 0)
                            doc.Tables[4]["Скидка"] = discKey;
                        doc.Tables[4]["Промо-код"] = pk;
                        doc.Tables[4]["Количество чеков"] = cnt;
                        doc.Tables[4]["Сумма"] = amt;
                    }
                }
            }
            // Reuses the discount filters, regrouped by discount and product for table 3.
            query.Selects.Clear(); query.Groups.Clear();
            query.Select("Скидка").Select("Товар").Sum("Сумма").GroupBy("Скидка").GroupBy("Товар");
            qr = ExecuteQuery(query);
            while (qr.Read())
            {
                doc.Tables[3].Add();
                doc.Tables[3]["Скидка"] = qr["Скидка"];
                doc.Tables[3]["Товар"] = qr["Товар"];
                doc.Tables[3]["Сумма"] = qr["Сумма"];
            }
            // Only cash income and outcome sums are copied. When neither occurred in the shift,
            // both fields stay unset.
            List<Tuple<Operations, decimal>> cashs = GetCashsOnShift(pos, shiftNum, start, end);
            foreach (Tuple<Operations, decimal> t in cashs)
            {
                if (t.Item1 == Operations.CashIncome)
                    doc["Сумма внесений"] = t.Item2;
                if (t.Item1 == Operations.CashOutcome)
                    doc["Сумма изъятий"] = t.Item2;
            }
            // Cash in the register is the caller's figure, not recomputed here.
            doc["Наличные в кассе"] = cashAmount;
            return doc;
        }

        #endregion

        #region 3. Печать Z-отчета без закрытия смены

        /// <summary>
        /// печать Z-отчёта без закрытия смены
        /// </summary>
        /// <param name="pos">позиция</param>
        [ServiceMethod]
        public void PrintReport(int pos)
        {
            // Builds the same Z-report document as FinishCloseShift but never saves or registers
            // it. The shift stays open, and the device prints an X-report.
            GetCurrentShift(pos, out int shiftNum, out DateTime shiftDate, out bool shiftClosed, out decimal startCashAmount, out decimal cashAmount);
            if (shiftClosed)
            {
                // With no open shift, the "shift closed" message is shown and the call is
                // cancelled.
                Context.Alert(string.Format(AppContext.Localization.GetLocalString("#RMK/Admin/ShiftClosed"), shiftNum));
                Context.Cancel("");
                return;
            }
            DateTime start = shiftDate;
            DateTime end = AppContext.NowDateTime;
            DocumentObject zRep = CreateZreport(pos, shiftNum, start, end, cashAmount);

            // печатаю Z-отчёт
            BaseService svrc = AppContext.Services["Z-отчет"];
            MethodContext mtd = svrc.CreateContext("PrintZ");
            mtd.DocObject = zRep;
            mtd = svrc.Invoke(mtd);
            Context.Reports.Add(mtd.Reports[0]);
            if (Context.Devices.HavePrintableDevice())
            {
                PrintableDocument pd = new PrintableDocument(DocumentType.XReport);
                CashiersWorkplace.SetCashierFields(pd, AppContext);
                Context.Devices.PrintDocument(pd);
            }
        }

        #endregion

        #region 4. Регистрация внесения/изъятия наличных в ККМ

        /// <summary>
        /// Amounts of zero or less return silently. cashAmount comes from the caller and is used
        /// both to limit a withdrawal and to return the new balance.
        /// </summary>
        [ServiceMethod]
        public void CreateCashOperation(int pos, int shiftNum, decimal actionAmount, string actionComment, bool isOutcomeCash, ref decimal cashAmount)
        {
            if (actionAmount <= 0)
                return;
            // A withdrawal larger than the cash the caller reports is refused and cancelled.
            if (isOutcomeCash && actionAmount > cashAmount)
            {
                Context.Alert(AppContext.Localization.GetLocalString("#RMK/Admin/SumOfPaymentCanNotMoreThanSumOfCash"));
                Context.Cancel("");
                return;
            }
            // Example: position 2, shift 5 gives prefix "2ИнК-5-", followed by the numerator's
            // next value for that prefix.
            string cashNum = string.Format("{0}ИнК-{1}-", pos, shiftNum);
            DocumentObject paym = AppContext.Repository.CreateDocument("Изменение наличных в ККМ");
            paym.Number = cashNum + AppContext.Numerator.Next(cashNum).ToString();
            paym["ККМ"] = pos;
            paym["Смена"] = shiftNum;
            // Operation 1 marks a withdrawal and 0 a deposit.
            paym["Операция"] = isOutcomeCash ? 1 : 0;
            paym.Amount = actionAmount;
            paym["Комментарий"] = actionComment;
            AppContext.Repository.SaveChanges(paym);
            // The registration result is not checked; the balance below changes either way.
            AppContext.Repository.ProcessDocumentTo(paym, DocumentStatus.Registered);
            // Example: cashAmount 1000 and a withdrawal of 300 leave 700.
            cashAmount = cashAmount + (isOutcomeCash ? -actionAmount : actionAmount);
            if (Context.Devices.HavePrintableDevice())
            {
                PrintableDocument pd = new PrintableDocument(isOutcomeCash ? DocumentType.PayingOut : DocumentType.PayingIn);
                CashiersWorkplace.SetCashierFields(pd, AppContext);
                // The firm name, date, time and cashier are added only as non-fiscal lines; the
                // operation line, comment and cash payment use the regular calls.
                pd.AddSeparatorForNoFiscal('*');
                pd.AddTextForNoFiscal(AppContext.Repository.GetConstants()["Фирма кратко"].ToString(), Align.Center, FontStyle.Regular);
                pd.AddSeparatorForNoFiscal('*');
                pd.AddTextForNoFiscal("Дата: " + paym.DocDateTime.ToString("dd.MM.yyyy") + " Время: " + paym.DocDateTime.ToString("HH:mm"), Align.Left, FontStyle.Regular);
                pd.AddTextForNoFiscal("Кассир: " + pd.CashierName, Align.Left, FontStyle.Regular);
                pd.AddText(paym["Операция"].ToString().ToUpper() + " № " + paym.Number, Align.Left, FontStyle.Regular);
                pd.AddSeparator('-');
                if (!string.IsNullOrEmpty(actionComment))
                {
                    pd.AddText("Комментарий: " + actionComment, Align.Left, FontStyle.Regular);
                    pd.AddSeparator('-');
                }
                pd.AddPayment(PaymentType.Cash, actionAmount);
                pd.AddSeparatorForNoFiscal('-');
                Context.Devices.PrintDocument(pd);
            }
        }

        #endregion

        #region 5. Произвести чек коррекции

        [ServiceMethod]
        public void SetCorrectBasisDate(out DateTime correctBasisDate)
        {
            // The default basis date is today with the time part removed.
            correctBasisDate = AppContext.NowDateTime.Date;
        }

        [ServiceMethod]
        public void ProcessCorrection(int pos, int shiftNum, int correctTypeOfCheck, int correctType, string correctComment, string correctBasisNumber, DateTime correctBasisDate,
            decimal actionAmount, int correctPayment)
        {
            // Only prints, and only when a printing device exists. Nothing is stored, and pos and
            // shiftNum are not used.
            if (Context.Devices.HavePrintableDevice())
            {
                // Check type 0 gives a sale correction; any other value gives a refund correction.
                DocumentType dt = correctTypeOfCheck == 0 ? DocumentType.CorrectionSale : DocumentType.CorrectionRefund;
                PrintableDocument pd = new PrintableDocument(dt);
                CashiersWorkplace.SetCashierFields(pd, AppContext);
                // correctType 1 prefixes the comment with "#". correctType and correctPayment are
                // cast directly to CorrectionType and PaymentType.
                string correctComm = correctType == 1 ? "#" : "";
                pd.AddCorrection(correctComm + correctComment, correctBasisDate, correctBasisNumber, actionAmount, (CorrectionType)correctType);
                pd.AddPayment((PaymentType)correctPayment, actionAmount);
                Context.Devices.PrintDocument(pd);
            }
        }

        #endregion

    }
}
