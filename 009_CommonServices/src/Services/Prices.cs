/*
 * Reads sale (outcome) and purchase (income) prices of goods from price register tables. For each
 * good it takes the row with the latest DateTime at or before the given date, or reads the "_last"
 * tables when the date is null. The single-good methods call the batch methods and return 0 when
 * the good has no price. Sale prices are filtered by price type, and the default type also matches
 * rows whose prices_type is NULL.
 */
using CommonBase;
using Prisanix;
using Prisanix.Database;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;

namespace CommonServices.Services
{
    [Service]
    public class Prices : BaseService
    {
        [ServiceMethod]
        public decimal GetPrevSalePrice(int code)
        {
            // The inner subquery takes the newest DateTime strictly earlier than the good's latest
            // one, so the result is the price before the current one; rows dated 1, 5 and 9 give
            // the price from date 5.
            var cmd = @"SELECT r.price FROM reg_prices_outcome r JOIN (SELECT MAX(DateTime) AS max_date, good FROM reg_prices_outcome WHERE DateTime < (select MAX(DateTime) AS max_date FROM reg_prices_outcome where good = @good) and(good = @good) GROUP BY good) ttt ON r.DateTime = ttt.max_date AND r.good = ttt.good WHERE(r.good = @good) ORDER BY r.good";

            // When the query yields null the method returns 0.
            return (decimal?)this.AppContext.Data.ExecuteScalar(cmd, code) ?? 0;
        }

        [ServiceMethod]
        public Dictionary<int, decimal> GetSalePrices(DateTime? date, IEnumerable<int> goods, int? pricesType)
        {
            var pricesTypesDict = this.AppContext.Services.GetService<IPricesTypesDict>();
            int defaultPricesType = pricesTypesDict.GetDefaultObject();

            // Заглушка для совместимости с клиентом (который не может прислать null)
            bool nullable = pricesType == null || pricesType <= 0 || pricesType == defaultPricesType;
            // Null, zero, negative or default types all become the default type with nullable set,
            // so NULL-typed rows match as well; with default 1, pricesType 0 becomes 1 and
            // nullable is true, while pricesType 3 stays 3 and nullable is false.
            pricesType = nullable ? defaultPricesType : pricesType;

            // {0} is placed both in the latest-date subquery and in the outer filter, so the
            // joined row has to match the type as well as the date.
            var cmd = @"SELECT r.good, r.price FROM reg_prices_outcome r JOIN (SELECT MAX(DateTime) AS max_date, good FROM reg_prices_outcome WHERE DateTime <= @date AND ({0}) GROUP BY good) ttt ON r.DateTime = ttt.max_date AND r.good = ttt.good WHERE ({0}) ORDER BY r.good";

            var ptCondition = "prices_type IS NULL";
            // pricesType is positive here unless the default type itself is not positive, in which
            // case only NULL-typed rows are read.
            if (pricesType > 0)
                ptCondition = "prices_type = @pricesType" + (nullable ? " OR prices_type IS NULL" : "");

            var sql = string.Format(cmd, ptCondition);
            var prm = new List<object>
            {
                date ?? this.AppContext.NowDateTime
            };
            // Parameters are added in the order the SQL first uses them: date, price type, then
            // goods.
            if (pricesType > 0)
                prm.Add(pricesType.Value);
            
            if (!goods.IsNullOrEmpty())
            {
                // With a goods list, latest dates are computed only for those goods and then
                // joined to the type-filtered rows.
                cmd = @"SELECT r.good, r.price FROM ((SELECT MAX(DateTime) AS max_date, good FROM reg_prices_outcome WHERE DateTime <= @date AND ({0}) AND good IN ARRAY(@goods) GROUP BY good)) ttt LEFT JOIN (SELECT good, price, DateTime FROM reg_prices_outcome WHERE ({0})) r ON r.DateTime = ttt.max_date AND r.good = ttt.good ORDER BY r.good";
                sql = string.Format(cmd, ptCondition);
                prm.Add(goods);
            }

            // Without a date the latest-price table replaces the dated query, and the parameter
            // list is rebuilt because @date no longer appears.
            if (date == null)
            {
                prm.Clear();
                cmd = @"SELECT good, price FROM reg_prices_outcome_last WHERE 1 = 1";
                if (!goods.IsNullOrEmpty())
                {
                    cmd += " AND good IN ARRAY(@goods)";
                    prm.Add(goods);
                }
                if (pricesType > 0)
                {
                    cmd += " AND (prices_type = @pricesType" + (nullable ? " OR prices_type IS NULL" : "") + ")";
                    prm.Add(pricesType.Value);
                }

                // Ascending MaxDate matters because later rows overwrite earlier ones in the
                // dictionary below, so the newest row for a good wins when it has both a typed and
                // a NULL-typed price.
                cmd += " ORDER BY MaxDate";
                sql = cmd;
            }
            var res = new Dictionary<int, decimal>();
            // Each good keeps the price from the last row read for it.
            foreach (var row in this.AppContext.Data.ExecuteToList(sql, prm.ToArray()))
                res[row["good"].ToInt32()] = row["price"].ToDecimal();
            return res;
        }

        [ServiceMethod]
        public decimal GetSalePrice(DateTime? date, int good, int? pricesType)
        {
            // A good with no row leaves price at its default of 0.
            this.GetSalePrices(date, new int[] { good }, pricesType).TryGetValue(good, out decimal price);
            return price;
        }

        [ServiceMethod]
        public Dictionary<int, decimal> GetIncomePrices(DateTime? date, IEnumerable<int> goods)
        {
            var prm = new List<object>
            {
                date ?? this.AppContext.NowDateTime
            };

            // Income prices have no price-type filter but use the same
            // latest-row-at-or-before-date join as sale prices.
            var cmd = @"SELECT r.good, r.price FROM reg_prices_income r JOIN (SELECT MAX(DateTime) AS max_date, good FROM reg_prices_income WHERE DateTime <= @date group by good) ttt ON r.DateTime = ttt.max_date AND r.good = ttt.good ORDER BY r.good";

            if (!goods.IsNullOrEmpty())
            {
                cmd = @"SELECT r.good, r.price FROM ((SELECT MAX(DateTime) AS max_date, good FROM reg_prices_income WHERE DateTime <= @date AND good IN ARRAY(@goods) GROUP BY good)) ttt LEFT JOIN (SELECT good, price, DateTime FROM reg_prices_income) r ON r.DateTime = ttt.max_date AND r.good = ttt.good ORDER BY r.good";
                prm.Add(goods);
            }

            if (date == null)
            {
                prm.Clear();
                cmd = @"SELECT good, price FROM reg_prices_income_last";
                if (!goods.IsNullOrEmpty())
                {
                    cmd += " WHERE good IN ARRAY(@goods)";
                    prm.Add(goods);
                }
                cmd += " ORDER BY MaxDate";
            }

            var res = new Dictionary<int, decimal>();
            foreach (var row in this.AppContext.Data.ExecuteToList(cmd, prm.ToArray()))
                res[row["good"].ToInt32()] = row["price"].ToDecimal();
            
            return res;
        }

        [ServiceMethod]
        public decimal GetIncomePrice(DateTime? date, int good)
        {
            // A good with no income price returns 0.
            this.GetIncomePrices(date, new int[] { good }).TryGetValue(good, out decimal price);
            return price;
        }
    }
}
