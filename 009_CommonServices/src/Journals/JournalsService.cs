/*
 * Holds helpers for a journals service: a comparison that tests a decimal against a filter
 * operation, a query that totals a check's or Z-report's payments by payment type, and a table
 * from each payment type to its column caption. The payment totals come back keyed by PayTypes, so
 * they can be looked up through PayTypesFields to reach the matching caption.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommonBase;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Services;


namespace CommonServices.Journals
{
	[Service]
	public class JournalsService : BaseService
    {
        const string CashField = "Наличные";
        const string CardField = "Карта";
        const string PrepaidField = "Зачет аванса";
        const string CreditField = "В кредит";
        const string SBPField = "СБП";

		/// <summary>
		/// Returns true when the value passes the filter. The non-strict comparisons include
		/// equality. Any other operation never does.
		/// </summary>
		bool WhereOperationFault(Prisanix.Query.WhereOperation operation, decimal value, decimal filterValue)
		{
            switch (operation)
            {
                case Prisanix.Query.WhereOperation.NotEqual:
                    return value != filterValue;
                case Prisanix.Query.WhereOperation.Equal:
                    return value == filterValue;
                case Prisanix.Query.WhereOperation.LessOrEqual:
                    return value <= filterValue;
                case Prisanix.Query.WhereOperation.Less:
                    return value < filterValue;
                case Prisanix.Query.WhereOperation.GreatOrEqual:
                    return value >= filterValue;
                case Prisanix.Query.WhereOperation.Great:
                    return value > filterValue;
            }
            return false;

        }

        private Dictionary<CommonBase.PayTypes,decimal> GetPayments(Guid docCode, bool isCheck)
        {
            // Sums Сумма per Тип оплаты over the rows owned by docCode; a check reads from Чек and
            // anything else from Z-отчет.
            var paymentResult = new Prisanix.Query.QueryCriteria(isCheck ? "Чек" : "Z-отчет", 1)
                .Select("Тип оплаты")
                .Sum("Сумма")
                .Where("[Владелец] = @code", docCode)
                .GroupBy("Тип оплаты");

            // Grouping by payment type leaves one row per type, so ToDictionary meets no duplicate
            // key; a document with no payments yields an empty dictionary.
            return ExecuteQuery(paymentResult).AsEnumerable()
                .ToDictionary(r =>(PayTypes)(int)r["Тип оплаты" ] , r => (decimal)r["Сумма"]);
        }
       
        readonly Dictionary<PayTypes, string> PayTypesFields = new Dictionary<PayTypes, string>() {
            { PayTypes.Cash,CashField },{ PayTypes.Card,CardField},{ PayTypes.Prepaid,PrepaidField},
            { PayTypes.Credit,CreditField},{ PayTypes.SBP, SBPField} };
	}
}
