// Missing from the module: the table indexes of the document "Z-отчет" by the names that
// ZreportDoc uses (the order CashiersWorkplaceAdmin fills them in).
namespace CommonServices.Documents
{
    enum ZreportTables
    {
        Товары = 0,
        Оплаты = 1,
        ИтогиПоЧекам = 2,
        ТоварыПоСкидкам = 3,
        ДеталиСкидок = 4,
        Возвраты = 5
    }
}
