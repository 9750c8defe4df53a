/*
 * Contract for one operation over keyed goods rows, a date and a source store.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace CommonServices.Services
{
    public interface IOutcomeGoodsSvc
    {
        /// <summary>
        /// Because goodsItems is passed by ref, an implementation may replace the caller's
        /// dictionary.
        /// </summary>
        List<KDataRow> OutcomeGoods(ref Dictionary<int, KDataRow> goodsItems, DateTime date, int fromStore);
    }
}
