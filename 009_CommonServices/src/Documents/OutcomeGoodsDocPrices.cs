/*
 * Supplies per-good prices for an outgoing goods document. Operation code 6 yields an empty list,
 * codes 4 and 5 take sale prices for the document's price type from IPrices, and any other code
 * takes income prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonBase;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Services;

namespace CommonServices.Documents
{
    [Service("Расход товаровPrices")]
    public class OutcomeGoodsDocPrices : BaseService
    {
        #region Service methods: public

        [ServiceMethod]
        public List<Tuple<int, decimal>> GetPrices(DocumentObject doc, IEnumerable<int> goods)
        {
            var operation = (int)doc["Операция"];
            if (operation == 6)
                return new List<Tuple<int, decimal>>();

            bool isSaleOperation = new []{ 4, 5 }.Contains(operation);
            var prices = AppContext.Services.GetService<IPrices>();
            var goodsPrices = isSaleOperation ?
                prices.GetSalePrices(null, goods, (int)doc["Тип цен"]) :
                prices.GetIncomePrices(null, goods);
            // Each dictionary entry becomes a (good code, price) pair.
            return goodsPrices.Select(p => Tuple.Create(p.Key, p.Value)).ToList();
        }

        #endregion
    }
}
