/*
 * Handles the bank statement document. It fills a default account on creation and keeps each row's
 * income and expense columns exclusive. It also keeps the document amount equal to total income
 * minus total expense. When the document moves into Registered, Register validates the header and
 * rows and adds actions to the "Банк" and "Взаиморасчеты" registers, and any error text cancels
 * the status change. EnterOn totals one payment type from a linked document and returns that total
 * as AmountTbl.
 */
using CellReport;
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

namespace CommonServices.Documents
{
    [Service("Банковская выписка")]
    public class BankStatementDoc : BaseService
    {
        #region private

        /// <summary>
        /// Compared with the processed document's object name so ProcessDocument ignores events for
        /// other documents.
        /// </summary>
        private const string DocName = "Банковская выписка";

        #endregion // private

        #region public

        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            // Takes the smallest code among non-deleted account records as the default account;
            // when the query yields no row the field is left as it was.
            QueryCriteria queryCondition = new QueryCriteria("Счета")
                .Min("Code", "Code")
                .WhereDictNotDeleted();

            QueryResult queryResult = base.ExecuteQuery(queryCondition);
            if (queryResult.Read())
                context.DocObject["Счет"] = queryResult["Code"];
        }

        [ServiceMethod]
        [Param(nameof(EnterOn), FieldTypeId.LinkToAnyDocument)]
        [Param("AmountTbl", FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void EnterOn(MethodContext context)
        {
            // The parameter accepts any document link; the code expects the linked document's
            // second table (index 1) to have "Тип оплаты" and "Сумма" columns.
            DocumentObject purchDoc = (DocumentObject)context[nameof(EnterOn)];
            int paymentCard = 1;
            // Sums "Сумма" only over rows whose payment type equals 1; rows (1, 200), (0, 50), (1,
            // 30) give 230.
            decimal amount = purchDoc.Tables[1].CreateIterator().AsEnumerable()
                .Where(t => (int)t["Тип оплаты"] == paymentCard)
                .Sum(s => (decimal)s["Сумма"]);

            // A zero total shows an alert naming the linked document and cancels the method.
            if (amount == 0)
            {
                context.Alert($"В документе {purchDoc} безналичных платежей нет.");
                context.Cancel("");
            }

            context["AmountTbl"] = amount;
        }

        #endregion // public

        #region DocumentTable service methods

        [ServiceMethod]
        public void TableInsert(int contractorTbl, [Scale(2)] decimal amountTbl)
        {
            // Rows always go into the first table of the current document; the assignments after
            // Add write into the table's current row.
            DocumentTableObject table = base.Context.DocObject.Tables[0];
            table.Add();

            table["Контрагент"] = contractorTbl;
            // The sign picks the column and the value is stored unsigned: 150 goes to income as
            // 150, -40 to expense as 40, and 0 to expense as 0.
            table[amountTbl > 0 ? "Сумма приход" : "Сумма расход"] = Math.Abs(amountTbl);

            // The document amount is recalculated after every insert.
            CalcTotal(base.Context);
        }

        [ServiceMethod]
        public void TableEndEdit(string tableField)
        {
            DocumentTableObject table = base.Context.DocObject.Tables[0];

            // A positive amount in one column zeroes the other so a row never carries both; edits
            // to any other field return without recalculating the total.
            switch (tableField)
            {
                case "Сумма приход":
                    if ((decimal)table[tableField] > 0)
                        table["Сумма расход"] = 0;
                    break;

                case "Сумма расход":
                    if ((decimal)table[tableField] > 0)
                        table["Сумма приход"] = 0;
                    break;

                default:
                    return;
            }

            CalcTotal(base.Context);
        }

        #endregion // DocumentTable service methods

        #region other service methods

        [ServiceMethod]
        public void CalcTotal(MethodContext context)
        {
            var doc = context.DocObject;
            // The amount is the net of the first table: rows (100, 0) and (0, 30) give 70.
            doc.Amount = doc.Tables[0].CreateIterator().AsEnumerable()
                .Sum(t => (decimal)t["Сумма приход"] - (decimal)t["Сумма расход"]);
        }

        #endregion // other service methods

        #region #Events

        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            var data = context.EventData as ProcessDocumentEventData;
            // The null-conditional makes a missing or foreign event payload compare unequal to
            // DocName, so the method returns early.
            if (data?.Document.ObjectName != DocName)
                return;

            // Only a transition into Registered from another status validates and writes register
            // actions; an already registered document is left alone here.
            if (data.ToStatus == DocumentStatus.Registered && data.Document.Status != DocumentStatus.Registered)
            {
                string error = Register(data.Document);
                if (!string.IsNullOrEmpty(error))
                    context.Cancel(error);
            }
        }

        #endregion // #Events

        #region service methods

        /// <summary>
        /// Collects one line per validation message and returns an empty string when the document
        /// is valid; the caller cancels on non-empty text.
        /// </summary>
        private string Register(DocumentObject doc)
        {
            StringBuilder error = new StringBuilder();

            Property bankTbl = doc["Счет"];
            if (bankTbl.IsNull())
                error.AppendLine("Необходимо указать счет.");

            var table = doc.Tables[0];
            if (!(table.Count > 0))
                error.AppendLine("Необходимо добавить строки в документ.");

            // Both register objects are created up front, and the account is set once on the bank
            // register and kept for every row.
            RegisterObject expenseReg = base.AppContext.Repository.CreateRegisterActions("Взаиморасчеты", doc);
            RegisterObject bankReg = base.AppContext.Repository.CreateRegisterActions("Банк", doc);

            bankReg["Счет"] = bankTbl;

            var iter = table.CreateIterator();
            while (iter.Read())
            {
                string rowPrefix = $"Строка №{iter.Position + 1}: ";

                string textNeed = rowPrefix + "Необходимо указать ";
                if (iter["Контрагент"].IsNull())
                    error.AppendLine(textNeed + "контрагента.");

                decimal incomeSum = (decimal)iter["Сумма приход"];
                decimal costSum = (decimal)iter["Сумма расход"];
                // Exactly one column must be positive: (0, 0) and (50, 20) both fail, while (50,
                // 0) or (0, 20) pass.
                if ((incomeSum <= 0 && costSum <= 0) || (incomeSum > 0 && costSum > 0))
                    error.AppendLine(textNeed + "сумму прихода или сумму расхода.");

                // Once any message exists, header ones included, the remaining rows are still
                // checked but add no register actions.
                if (error.Length > 0)
                    continue;

                // Income rows add Income actions on both registers with operation 14, and expense
                // rows add Outcome actions with operation 15; the amount written is always the
                // positive column.
                bool isIncome = incomeSum > 0;
                RegisterAction regAction = isIncome ? RegisterAction.Income : RegisterAction.Outcome;

                bankReg["Сумма"] = isIncome ? incomeSum : costSum;
                bankReg["Контрагент"] = iter["Контрагент"];
                bankReg["Статья денег"] = iter["Статья денег"];
                bankReg.AddAction(regAction);

                expenseReg["Контрагент"] = iter["Контрагент"];
                expenseReg["Долг фирмы"] = isIncome ? incomeSum : costSum;
                expenseReg["Операция"] = isIncome ? 14 : 15;
                expenseReg.AddAction(regAction);
            }

            return error.ToString();
        }

        #endregion // service methods
    }
}
