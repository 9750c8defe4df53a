// Missing from the module: the table indexes of the document "Чек" that ReceiptDoc and
// ReceiptDocProcessor name (the same order the cashier workplace fills: goods, payments,
// discounts, marking codes).
namespace CommonServices.Documents
{
    static class D4_Receipt
    {
        public enum TableName
        {
            Goods = 0,
            Payments = 1,
            GoodsDiscounts = 2,
            Marking = 3
        }
    }
}
