/*
 * Backs the Z-report document: it blocks creating the document directly, rebuilds its tables from
 * one register's shift, and prints them as a cell report. RefillZreport reads the register, shift,
 * opening date, document time and store from the header. It clears every table and refills
 * products, returns, payments, check-type totals, discount details and products by discount from
 * sales, check and applied-discount queries. PrintZ writes sections in a fixed order, reading the
 * payment, check-total and discount-detail tables. The document's IsNew flag decides whether it
 * prints as an X or a Z report.
 */
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using CommonBase;
using CellReport;
using System;
using System.Linq;
using System.Collections.Generic;
using static CommonBase.CommonMethods;

namespace CommonServices.Documents
{
    [Service("Z-отчет")]
    public class ZreportDoc : BaseService
    {
        public const string DocName = "Z-отчет";

        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            // Shows the localized message and cancels with an empty reason, so the document cannot
            // be created through this method.
            context.Alert(GetLocalString("#Documents/Zreport/DocIsAutomaticCreate", false));
            context.Cancel("");
        }

        [ServiceMethod]
        public void PrintZ(MethodContext context)
        {
            var doc = context.DocObject;
            ReportDocument report = CreateReport("Z-отчет.tcr");
            report.AddSection("Шапка");
            report.SetSectionObject(doc);
            // An unsaved document prints as "X" and a saved one as "Z"; the same IsNew test
            // chooses the open or closed shift section further down.
            report.SetParameter("ТипОтчета", doc.IsNew ? "X" : "Z");

            // Each payment row gets its own section bound to that row's iterator, so the template
            // reads the row's fields directly.
            var it = doc.Tables[(int)ZreportTables.Оплаты].CreateIterator();
            while (it.Read())
            {
                report.AddSection("СтрокаОплаты");
                report.SetSectionObject(it);
            }

            report.AddSection("Чеки");
            it = doc.Tables[(int)ZreportTables.ИтогиПоЧекам].CreateIterator();
            while (it.Read())
            {
                report.AddSection("СтрокаЧеки");
                report.SetSectionObject(it);
            }

            report.AddSection("Скидки");

            // Rows are grouped by the integer discount. RefillZreport leaves Скидка unset for zero
            // or negative discounts, and such groups print as one bonus line. For example,
            // discount 5 with rows (3 checks, 100) and (2 checks, 50) gives a header of 5 checks
            // and 150, then one line per row.
            var disc = doc.Tables[(int)ZreportTables.ДеталиСкидок].CreateIterator().AsEnumerable();
            foreach (var discGroup in disc.GroupBy(d => (int)d["Скидка"]))
            {
                report.AddSection("СтрокаСкидки");
                // The group header's label is the string form of the discount field, taken from
                // the group's first row.
                report.SetParameter("Скидка", discGroup.Key <= 0 ? "Использовано бонусов" :
                    ((string)discGroup.First()["Скидка"]));
                report.SetParameter("Количество", discGroup.Sum(t => (int)t["Количество чеков"]));
                report.SetParameter("Сумма", discGroup.Sum(t => (decimal)t["Сумма"]));

                // Bonus groups stop after the summary line, so their rows get no per-promo-code
                // detail lines.
                if (discGroup.Key <= 0)
                    continue;

                foreach (var item in discGroup)
                {
                    var promocode = (string)item["Промо-код"];
                    report.AddSection("СтрокаСкидки");

                    // Three leading spaces indent the detail under its header; a row with no promo
                    // code shows "-".
                    report.SetParameter("Скидка", "   " + (string.IsNullOrEmpty(promocode) ? "-" : promocode));

                    report.SetParameter("Количество", (int)item["Количество чеков"]);
                    report.SetParameter("Сумма", (decimal)item["Сумма"]);
                }
            }

            report.AddSection("Наличность");
            report.SetSectionObject(doc);
            report.AddSection("СменныйИтог");
            report.SetSectionObject(doc);

            if (doc.IsNew)
                report.AddSection("СменаОткрыта");
            else
                report.AddSection("СменаЗакрыта");
            report.SetSectionObject(doc);
            report.AddSection("Подвал");
            report.SetSectionObject(doc);
            // An unknown author code prints as an empty name, not an error.
            report.SetParameter("Автор", AppContext.Users.GetUserByCode(doc.Author)?.Name ?? "");
        }

        [ServiceMethod]
        public void RefillZreport(MethodContext context)
        {
            DocumentObject doc = Context.DocObject;
            int pos = (int)doc["ККМ"];
            int shiftNum = (int)doc["Смена"];
            var startDate = (DateTime)doc["Дата открытия"];

            var endDate = doc.DocDateTime;

            int storeCode = (int)doc["Склад"];

            // Every table is cleared first, so running the refill again replaces the rows instead
            // of adding to them.
            for (int i = 0; i < doc.MetaData.Tables.Count; i++)
                doc.Tables[i].Clear();

            // This base criteria joins sales to their check and filters by period, register and
            // shift. Each use below works on a clone or clears its selects and groups, so the
            // filters are kept without piling up operation filters.
            QueryCriteria selects = new QueryCriteria("Продажи")
              .InnerJoin("Чек", "Документ", "Код")
              .Select("Товар").Select("Покупатель").Select("Склад")
              .Sum("Количество").Sum("Сумма")
              .Where("[ДатаВремя] between @start and @end", startDate, endDate)
              .Where("[ККМ] = @pos", pos)
              .Where("[Смена] = @shiftNum", shiftNum)
              .GroupBy("Товар").GroupBy("Покупатель").GroupBy("Склад");

            // Добавляем строки в табличную часть Товары

            QueryResult queryResult = ExecuteQuery(selects.Clone().Where("[Операция] = @sale", (int)Operations.Retail));
            while (queryResult.Read())
            {
                doc.Tables[(int)ZreportTables.Товары].Add();
                doc.Tables[(int)ZreportTables.Товары]["Товар"] = queryResult["Товар"];
                doc.Tables[(int)ZreportTables.Товары]["Контрагент"] = queryResult["Покупатель"];
                doc.Tables[(int)ZreportTables.Товары]["Количество"] = queryResult["Количество"];
                doc.Tables[(int)ZreportTables.Товары]["Сумма"] = queryResult["Сумма"];
                if (storeCode != (int)queryResult["Склад"])  // we pass store only for another stores product
                    doc.Tables[(int)ZreportTables.Товары]["Склад"] = queryResult["Склад"];
            }

            // Runs after the product rows are added and before returns are read; the return total
            // is then taken off the document amount.
            CommonMethods.CalcTotalAmount(doc, "Сумма");

            // Returns are also grouped by the original sale check, so each product, buyer, store
            // and sale check pair gets its own return row.
            var refundQuery = selects.Clone().Select("Чек.Чек продажи")
                .Where("[Операция] = @refund", (int)Operations.ReturnRetail)
                .GroupBy("Чек.Чек продажи");
            queryResult = ExecuteQuery(refundQuery);
            decimal returnSum = 0;
            while (queryResult.Read())
            {
                // Sum and quantity are negated, so a return recorded as -200 is stored as 200.
                var sum = -(decimal)queryResult["Сумма"];
                doc.Tables[(int)ZreportTables.Возвраты].Add();
                doc.Tables[(int)ZreportTables.Возвраты]["Товар"] = queryResult["Товар"];
                doc.Tables[(int)ZreportTables.Возвраты]["Количество"] = -(decimal)queryResult["Количество"];
                doc.Tables[(int)ZreportTables.Возвраты]["Сумма"] = sum;
                doc.Tables[(int)ZreportTables.Возвраты]["Чек продажи"] = queryResult["Чек продажи"];
                doc.Tables[(int)ZreportTables.Возвраты]["Контрагент"] = queryResult["Покупатель"];
                if (storeCode != (int)queryResult["Склад"])  // we pass store only for another stores product
                    doc.Tables[(int)ZreportTables.Возвраты]["Склад"] = queryResult["Склад"];
                returnSum += sum;
            }
            // Example: an amount of 1000 with returns totalling 200 becomes 800.
            doc.Amount -= returnSum;

            // Clearing selects and groups keeps the join and the period, register and shift
            // filters of the unfiltered base. The result has one row per check document of any
            // operation.
            selects.Selects.Clear();
            selects.Groups.Clear();
            selects.Select("Документ").GroupBy("Документ");

            // Заполним итоги по чекам, составляющим z-отчет
            queryResult = ExecuteQuery(selects);
            doc["Количество чеков"] = queryResult.Count;

            Dictionary<int, decimal> paymentTypes = new Dictionary<int, decimal>();
            var types = AppContext.Metadata.Domains.First(d => d.ObjectName == "Типы чеков");
            // The arrays are sized to the number of check-type values, so each check's type code
            // is used as an index and must fall in that range.
            int[] counts = new int[types.Values.Count];
            decimal[] amounts = new decimal[counts.Length];
            while (queryResult.Read())
            {
                DocumentObject chek = (DocumentObject)queryResult["Документ"];
                int type = (int)chek["Тип чека"];

                // Расчитаем итоги по типам оплат
                DocumentTableIterator it = chek.Tables[(int)ZreportTables.Оплаты].CreateIterator();
                while (it.Read())
                {
                    int payment = (int)it["Тип оплаты"];
                    decimal sum;
                    // A payment type seen for the first time leaves sum at 0, so its first amount
                    // simply starts the total.
                    paymentTypes.TryGetValue(payment, out sum);
                    // Type 0 checks add and every other type subtracts. For example, cash of 500
                    // on a type 0 check and 120 on a type 1 check totals 380.
                    paymentTypes[payment] = sum + (decimal)it["Сумма"] * (type == 0 ? 1 : -1);
                }

                counts[type]++;
                amounts[type] += chek.Amount * (type == 0 ? 1 : -1);
            }

            // Payment rows are written in ascending payment-type order.
            foreach (var curPaymentType in paymentTypes.OrderBy(p => p.Key))
            {
                doc.Tables[(int)ZreportTables.Оплаты].Add();
                doc.Tables[(int)ZreportTables.Оплаты]["Тип оплаты"] = curPaymentType.Key;
                doc.Tables[(int)ZreportTables.Оплаты]["Сумма"] = curPaymentType.Value;
            }

            for (int i = 0; i < counts.Length; i++)
            {
                // A check-type row is written only when that type had a check or a nonzero amount.
                if (counts[i] != 0 || amounts[i] != 0)
                {
                    doc.Tables[(int)ZreportTables.ИтогиПоЧекам].Add();
                    doc.Tables[(int)ZreportTables.ИтогиПоЧекам]["Тип чеков"] = i;
                    doc.Tables[(int)ZreportTables.ИтогиПоЧекам]["Количество чеков"] = counts[i];
                    doc.Tables[(int)ZreportTables.ИтогиПоЧекам]["Сумма"] = amounts[i];
                }
            }

            // Расчитаем итоги по скидкам
            selects = new QueryCriteria("Примененные скидки")
              .Select("Скидка").Select("Промо-код").Select("Документ").Sum("Сумма")
              .Where("[ДатаВремя] between @start and @end", startDate, endDate)
              .Where("[ККМ] = @pos", pos)
              .Where("[Смена] = @shiftNum", shiftNum)
              .GroupBy("Скидка").GroupBy("Промо-код").GroupBy("Документ");

            // The flat result becomes a tree of discount, promo code and document, with Сумма as
            // the total field.
            QueryResult res = QueryHelper.BuildTree(ExecuteQuery(selects), new TreeGroup[] {
              new TreeGroup("Скидка", false),
              new TreeGroup("Промо-код"),
              new TreeGroup("Документ")
            }, new string[] { "Сумма" });

            // The nested walk makes one detail row per discount and promo code. The number of
            // document groups under it is the check count, and the sum is read at promo-code
            // level.
            while (res.GetNextGroup(null))
            {
                while (res.GetNextGroup("Скидка"))
                {

                    int discount = (int)res["Скидка"];
                    while (res.GetNextGroup("Промо-код"))
                    {
                        string promocode = (string)res["Промо-код"];
                        decimal sum = (decimal)res["Сумма"];
                        int count = 0;
                        while (res.GetNextGroup("Документ"))
                            count++;
                        doc.Tables[(int)ZreportTables.ДеталиСкидок].Add();
                        // Only positive discounts are stored; the others keep the field unset and
                        // print as used bonuses.
                        if (discount > 0)
                            doc.Tables[(int)ZreportTables.ДеталиСкидок]["Скидка"] = discount;
                        doc.Tables[(int)ZreportTables.ДеталиСкидок]["Промо-код"] = promocode;
                        doc.Tables[(int)ZreportTables.ДеталиСкидок]["Количество чеков"] = count;
                        doc.Tables[(int)ZreportTables.ДеталиСкидок]["Сумма"] = sum;
                    }
                }
            }

            // The same filters are regrouped by discount and product to fill the
            // products-by-discount table.
            selects.Selects.Clear();
            selects.Groups.Clear();
            selects.Select("Скидка").Select("Товар").Sum("Сумма").GroupBy("Скидка").GroupBy("Товар");
            queryResult = ExecuteQuery(selects);
            while (queryResult.Read())
            {
                doc.Tables[(int)ZreportTables.ТоварыПоСкидкам].Add();
                doc.Tables[(int)ZreportTables.ТоварыПоСкидкам]["Скидка"] = queryResult["Скидка"];
                doc.Tables[(int)ZreportTables.ТоварыПоСкидкам]["Товар"] = queryResult["Товар"];
                doc.Tables[(int)ZreportTables.ТоварыПоСкидкам]["Сумма"] = queryResult["Сумма"];
            }
        }
    }
}
