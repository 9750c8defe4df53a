/*
 * Runs a small set of quantity, price and amount triples through a copy of the driver's quantity
 * recalculation.
 */
using System;

namespace MercuryInecrman
{
    public class MercuryTests
    {
        public void RecalcQntTest()
        {
            var testSet = new[]
            {
                new decimal[] {1,  10.0m,  10},
                new decimal[] {3,  3.33m,  10}
            };

            foreach (var input in testSet)
            {
                var q = TryRecalcQuantity(input[0], input[1], input[2]);
            }
        }

        /// <summary>
        /// Unlike the driver's version, this one has no early return for whole quantities, so
        /// integer quantities go through the comparison too.
        /// </summary>
        public decimal TryRecalcQuantity(decimal quantity, decimal price, decimal amount)
        {
            var amountDiff = quantity * decimal.Round(price, 2, MidpointRounding.AwayFromZero) - amount;
            if (Math.Abs(decimal.Round(amountDiff, 2, MidpointRounding.AwayFromZero)) > 0.01m)
            {
                //Значит цена не соответствует количеству
                quantity = amount / decimal.Round(price, 2, MidpointRounding.AwayFromZero);
            }

            return quantity;
        }

    }
}
