/*
 * Registers cash orders and bank statements on a fresh database and checks the money registers
 * "Касса", "Банк" and "Взаиморасчеты" through their summed resources. Post saves and registers in
 * one step and hands back the event result, so each test can assert whether the posting was
 * refused.
 */
using Prisanix;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;
using Xunit;

namespace CommonServices.Tests;

[Collection("server")]
public class MoneyDocumentsTests
{
    static decimal Total(KAppContext context, string register, string resource)
    {
        // No filter is applied, so the sum covers the whole register; this works only because
        // every test starts on its own database. The date is a minute ahead to include movements
        // stamped just before.
        var query = new RestQueryTemplate(register, context).Sum(resource).OnDate(DateTime.Now.AddMinutes(1));
        var result = context.Repository.ExecuteQuery(query);
        return result.Read() ? (decimal)result[resource] : 0m;
    }

    static EventResult Post(KAppContext context, DocumentObject doc)
    {
        context.Save(doc);
        return context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);
    }

    [Fact]
    public void CashOrdersMoveTheCashAndTheDebts()
    {
        var context = ServerFixture.Start();
        var buyer = context.NewItem("Контрагенты", "Buyer");
        var item = context.NewItem("Статьи движения денег", "Trade");
        var cashIn = context.Repository.CreateDocument("Приходный кассовый ордер");
        cashIn.DocDateTime = DateTime.Now;
        cashIn.Amount = 300m;
        cashIn["Контрагент"] = buyer.Code;
        cashIn["Статья денег"] = item.Code;
        var cashOut = context.Repository.CreateDocument("Расходный кассовый ордер");
        cashOut.DocDateTime = DateTime.Now;
        cashOut.Amount = 120m;
        // This order names no counterparty, so only the 300 received from the buyer reaches
        // "Взаиморасчеты".
        cashOut["Статья денег"] = item.Code;

        Assert.False(Post(context, cashIn).Canceled);
        Assert.False(Post(context, cashOut).Canceled);

        // 300 in minus 120 out leaves 180 in cash; the debt total is the 300 of the buyer's order
        // alone.
        Assert.Equal(180m, Total(context, "Касса", "Сумма"));
        Assert.Equal(300m, Total(context, "Взаиморасчеты", "Долг фирмы"));
    }

    [Fact]
    public void CashOrderWithoutAmountIsRefused()
    {
        var context = ServerFixture.Start();
        var cashIn = context.Repository.CreateDocument("Приходный кассовый ордер");
        cashIn.DocDateTime = DateTime.Now;

        // The order has no amount set, and its registration is refused.
        Assert.True(Post(context, cashIn).Canceled);
    }

    [Fact]
    public void BankStatementPostsEachRowToTheAccount()
    {
        var context = ServerFixture.Start();
        var account = context.NewItem("Счета", "Main account");
        var buyer = context.NewItem("Контрагенты", "Buyer");
        var supplier = context.NewItem("Контрагенты", "Supplier");
        var item = context.NewItem("Статьи движения денег", "Trade");
        var doc = context.Repository.CreateDocument("Банковская выписка");
        doc.DocDateTime = DateTime.Now;
        doc["Счет"] = account.Code;
        var rows = doc.Tables[0];
        rows.Add(); rows["Контрагент"] = buyer.Code; rows["Сумма приход"] = 1000m; rows["Сумма расход"] = 0m; rows["Статья денег"] = item.Code;
        // Each row carries either an inflow or an outflow, never both: 1000 − 400 = 600 on the
        // account.
        rows.Add(); rows["Контрагент"] = supplier.Code; rows["Сумма приход"] = 0m; rows["Сумма расход"] = 400m; rows["Статья денег"] = item.Code;

        Assert.False(Post(context, doc).Canceled);

        Assert.Equal(600m, Total(context, "Банк", "Сумма"));
    }

    [Fact]
    public void BankStatementRowWithBothSumsIsRefused()
    {
        var context = ServerFixture.Start();
        var account = context.NewItem("Счета", "Main account");
        var buyer = context.NewItem("Контрагенты", "Buyer");
        var doc = context.Repository.CreateDocument("Банковская выписка");
        doc.DocDateTime = DateTime.Now;
        doc["Счет"] = account.Code;
        doc.Tables[0].Add(); doc.Tables[0]["Контрагент"] = buyer.Code; doc.Tables[0]["Сумма приход"] = 10m; doc.Tables[0]["Сумма расход"] = 10m;

        Assert.True(Post(context, doc).Canceled);
        // The refusal leaves no movement behind, so the account sum reads zero.
        Assert.Equal(0m, Total(context, "Банк", "Сумма"));
    }
}
