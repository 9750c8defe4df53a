/*
 * Looks up sale prices for a cashier's workplace through the IPrices service at the application's
 * current time. The price type comes from the discount's "Тип цен" field, or is 0 when no discount
 * is given, which the price service treats as its default type.
 */
using CommonBase;
using Prisanix;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Objects;

namespace CommonServices.Services
{
    [Service("РМКPrices")]
    public class CashiersWorkplacePrices : BaseService
    {
        [ServiceMethod]
        public decimal GetPrice(int good, DictionaryObject client, DictionaryObject discount)
        {
            var prices = this.AppContext.Services.GetService<IPrices>();
            return prices.GetSalePrice(this.AppContext.NowDateTime, good, discount == null ? 0 : (int)discount["Тип цен"]);
        }

        [ServiceMethod]
        public List<Tuple<int, decimal>> GetPrices(IEnumerable<int> goods, DictionaryObject client, DictionaryObject discount)
        {
            // A null or empty goods list returns an empty list without calling the price service.
            if (goods.IsNullOrEmpty())
                return new List<Tuple<int, decimal>>();

            var prices = this.AppContext.Services.GetService<IPrices>();
            var res = prices.GetSalePrices(this.AppContext.NowDateTime, goods, discount == null ? 0 : (int)discount["Тип цен"]);
            return res.Select(p => Tuple.Create(p.Key, p.Value)).ToList();
        }
    }    
}
