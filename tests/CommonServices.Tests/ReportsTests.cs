/*
 * Builds one shop's worth of posted data and runs the module's report services on it, reading the
 * printed cells back as text. Shop creates the dictionaries, a retail price, a scale link and four
 * posted documents, and returns the items in Data. Run fills a service's "Run" context from
 * name/value pairs, invokes it and collects every non-empty text cell in row order. Total then
 * picks a named column's footer value from that list. Start and End bracket all the postings, from
 * a day back to five minutes ahead.
 */
using CellReport;
using CellReport.Core.Contents;
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Server;
using Prisanix.Services;
using Xunit;
using Xunit.Abstractions;

namespace CommonServices.Tests;

/// <summary>
/// Each report of the module runs as the client calls it (service method "Run") on one set of
/// posted documents and gives the totals of that data in its footer.
/// </summary>
[Collection("server")]
public class ReportsTests
{
    /// <summary>
    /// Receives each report's cells joined into one line, so a wrong total can be compared with
    /// what was printed.
    /// </summary>
    readonly ITestOutputHelper _output;
    public ReportsTests(ITestOutputHelper output) { _output = output; }

    /// <summary>
    /// Static fields are set once when the class is first used, so all tests share the same window.
    /// </summary>
    static readonly DateTime Start = DateTime.Now.AddDays(-1), End = DateTime.Now.AddMinutes(5);

    /// <summary>
    /// The dictionary items that later calls and assertions need, kept with the context they were
    /// created in.
    /// </summary>
    class Data
    {
        public KServerContext Context;
        public DictionaryObject Store, Supplier, Buyer, Milk, Item, Scale, Discount;
    }

    static DocumentObject Post(KAppContext context, string name, Action<DocumentObject> fill)
    {
        var doc = context.Repository.CreateDocument(name);
        doc.DocDateTime = DateTime.Now;
        fill(doc);
        context.Save(doc);
        var result = context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);
        Assert.False(result.Canceled, result.CancelReason);
        return doc;
    }

    /// <summary>
    /// Adds a row to the table with that index and sets its fields from alternating names and
    /// values; an odd count would read past the end of the array and throw.
    /// </summary>
    static void Row(DocumentObject doc, int table, params object[] nameValues)
    {
        doc.Tables[table].Add();
        for (int i = 0; i < nameValues.Length; i += 2)
            doc.Tables[table][(string)nameValues[i]].SetValue(nameValues[i + 1]);
    }

    /// <summary>
    /// 10 milk bought for 500 from the supplier, 4 sold wholesale for 320 to the buyer, who pays
    /// 300 cash; a receipt of 2 milk for 160 with a discount of 16.
    /// </summary>
    static Data Shop()
    {
        var d = new Data { Context = ServerFixture.Start() };
        var c = d.Context;
        d.Store = c.NewItem("Склады", "Main");
        d.Supplier = c.NewItem("Контрагенты", "Supplier");
        d.Buyer = c.NewItem("Контрагенты", "Buyer");
        d.Milk = c.NewItem("Товары", "Milk");
        d.Item = c.NewItem("Статьи движения денег", "Trade");
        d.Discount = c.NewItem("Скидки", "Ten percent", "Процент", 10m);
        var pos = c.NewItem("ККМ", "POS", "Owner", d.Store.Code);
        var retail = c.NewItem("Типы цен продажи", "Retail", "Использовать в РМК", true);
        c.NewItem("Штрихкоды", "4601234567893", "Owner", d.Milk.Code);
        d.Scale = c.NewItem("Весы", "Scale 1", "Максимум PLU", 100);
        // The dictionary form's action "BeforeSaveObject" calls the service of the dictionary,
        // which hands out the first free PLU number of the scale.
        var link = c.Repository.CreateDictionaryItem("Весы товаров");
        link.Name = "Milk on scale 1";
        link["Owner"] = d.Milk.Code;
        link["Весы"] = d.Scale.Code;
        var form = c.Services.GetService("Весы товаров");
        var mc = form.CreateContext("BeforeSaveObject");
        mc.DictObject = link;
        Assert.False(form.Invoke(mc).Canceled);
        c.Save(link);
        var pricing = c.Repository.CreateDocument("Ценообразование");
        pricing.DocDateTime = DateTime.Now.AddSeconds(-1);
        pricing["Тип цен"] = retail.Code;
        // This retail price of 79.90 is what the scale listing and the price tickets print as
        // 79.9.
        Row(pricing, 0, "Товар", d.Milk.Code, "Цена продажи", 79.90m);
        c.Save(pricing);
        Assert.False(c.Repository.ProcessDocumentTo(pricing, DocumentStatus.Registered).Canceled);
        // Income: 10 milk at 50, worth 500.
        Post(c, "Приход товаров", doc => { doc["Склад"] = d.Store.Code; doc["Контрагент"] = d.Supplier.Code; doc["Операция"] = 1; doc.Amount = 500m;
            Row(doc, 0, "Товар", d.Milk.Code, "Количество", 10m, "Цена", 50m, "Сумма", 500m); });
        // Wholesale issue to the buyer: 4 at 80 for 320, a margin of 320 − 4 × 50 = 120.
        Post(c, "Расход товаров", doc => { doc["Склад"] = d.Store.Code; doc["Контрагент"] = d.Buyer.Code; doc["Операция"] = 5; doc.Amount = 320m;
            Row(doc, 0, "Товар", d.Milk.Code, "Количество", 4m, "Цена", 80m, "Сумма", 320m); });
        Post(c, "Приходный кассовый ордер", doc => { doc.Amount = 300m; doc["Контрагент"] = d.Buyer.Code; doc["Статья денег"] = d.Item.Code; });
        // Receipt: 2 milk for 160 before discount. The 10% discount takes 16, leaving 144, which
        // is paid in one payment row and recorded in the discount table.
        Post(c, "Чек", doc => { doc["ККМ"] = pos.Code; doc["Склад"] = d.Store.Code; doc["Смена"] = 1; doc["Тип чека"] = 0; doc.Amount = 144m;
            Row(doc, 0, "Товар", d.Milk.Code, "Количество", 2m, "Цена", 72m, "Сумма без скидки", 160m, "Сумма", 144m);
            Row(doc, 1, "Тип оплаты", 0, "Сумма", 144m);
            Row(doc, 2, "Скидка", d.Discount.Code, "Товар", d.Milk.Code, "Сумма", 16m, "Промо-код", ""); });
        return d;
    }

    List<string> Run(KAppContext context, string service, params object[] nameValues)
    {
        var svc = context.Services.GetService(service);
        var mc = svc.CreateContext("Run");
        for (int i = 0; i < nameValues.Length; i += 2)
            mc[(string)nameValues[i]].SetValue(nameValues[i + 1]);
        var result = svc.Invoke(mc);
        Assert.False(result.Canceled, result.CancelReason);
        // Exactly one report is expected; Single throws otherwise.
        var m = result.Reports.Single().Manager;
        var texts = new List<string>();
        // Cells are walked row by row, left to right, so the footer's cells come last in the list,
        // where Total looks for them.
        for (int r = 0; r < m.RowsCount; r++)
            for (int col = 0; col < m.ColumnsCount; col++)
                if ((m.GetCell(r, col)?.Content as TextBasedContent)?.GetText() is string t && t.Length > 0)
                    texts.Add(t);
        _output.WriteLine(string.Join(" | ", texts));
        return texts;
    }

    [Fact]
    public void ReportsGiveTheTotalsOfThePostedDocuments()
    {
        var d = Shop();
        var c = d.Context;
        var goods = new[] { "Склады", "Товары" };
        // The receipt does not lower these rests: 10 − 4 = 6, at a cost of 50 each, gives 300.
        var rests = Run(c, "Остатки товаров", "Date", End, "LinesList", goods, "Lines", goods);
        Assert.Equal(("6", "300"), (Total(rests, "Кол"), Total(rests, "Сум")));

        var rolls = Run(c, "Обороты товаров", "Start", Start, "End", End, "LinesList", goods, "Lines", goods);
        // The profit is the sale of 320 less the cost of 4 × 50 = 200.
        Assert.Equal(("10", "4", "6", "120"), (Total(rolls, "Приход"), Total(rolls, "Расход"), Total(rolls, "КонОст"), Total(rolls, "Профит")));

        var sales = Run(c, "Продажи товаров", "Start", Start, "End", End, "Lines", new[] { "Товары" });
        Assert.Equal(("4", "320", "120"), (Total(sales, "Кол"), Total(sales, "ПродСум"), Total(sales, "НацСум")));

        var cash = Run(c, "Обороты денег", "Start", Start, "End", End);
        // Only the 300 cash order moves money, so the ending balance equals it.
        Assert.Equal(("300", "300"), (Total(cash, "Приход"), Total(cash, "КонОст")));

        var debts = Run(c, "Взаиморасчеты", "Start", Start, "End", End, "LinesList", new[] { "Контрагенты" }, "Lines", new[] { "Контрагенты" });
        Assert.Equal("480", Total(debts, "Кон"));

        var discounts = Run(c, "Примененные скидки", "Start", Start, "End", End, "LinesList", new[] { "Скидки" }, "Lines", new[] { "Скидки" });
        Assert.Equal("16", Total(discounts, "Сум"));

        // PLU 1 is the first free number, which the scale handed out when the link was saved in
        // Shop.
        var onScales = Run(c, "ListGoodsScalesRep", "Scale", d.Scale.Code);
        Assert.Contains("Наим=Milk", onScales);
        Assert.Contains("PLU=1", onScales);
        Assert.Contains("Цена=79.9", onScales);
    }

    [Fact]
    public void MoneyReportsEndingTodayTakeTodaysMovements()
    {
        var c = Shop().Context;
        // DateTime.Today is midnight at the start of today, yet the 300 posted now still counts as
        // an end date, both with the default and with IsCashReport set to false.
        Assert.Equal("300", Total(Run(c, "Обороты денег", "Start", Start, "End", DateTime.Today), "Приход"));
        Assert.Equal("300", Total(Run(c, "Обороты денег", "Start", Start, "End", DateTime.Today, "IsCashReport", false), "Приход"));
    }

    /// <summary>The value of the last cell "name=value" of the report: its footer.</summary>
    static string Total(List<string> texts, string name) =>
        texts.Last(t => t.StartsWith(name + "=") && t.Length > name.Length + 1).Substring(name.Length + 1);

    [Fact]
    public void PriceTicketsPrintTheSalePriceAndTheBarcode()
    {
        var d = Shop();
        var tickets = d.Context.Services.GetService("Печать ценников");
        var load = tickets.CreateContext("OnLoad");
        load["Goods"].SetValue(new[] { d.Milk.Code });
        load["Qnts"].SetValue(new[] { 2m });
        // OnLoad turns the goods codes and the parallel quantities into GoodsTable, which Run then
        // takes as its only input.
        load = tickets.Invoke(load);
        var table = load["GoodsTable"].GetValue();

        var run = tickets.CreateContext("Run");
        run["GoodsTable"].SetValue(table);
        run = tickets.Invoke(run);

        Assert.False(run.Canceled, run.CancelReason);
        var m = run.Reports.Single().Manager;
        // Unlike Run, this keeps empty and null cell texts; only exact matches are counted.
        var texts = Enumerable.Range(0, m.RowsCount).SelectMany(r => Enumerable.Range(0, m.ColumnsCount)
            .Select(col => (m.GetCell(r, col)?.Content as TextBasedContent)?.GetText())).ToList();
        // One ticket per copy asked for, each with the price, its currency and the barcode of the good.
        Assert.Equal(2, texts.Count(t => t == "Name=Milk"));
        Assert.Equal(2, texts.Count(t => t == "Цена=79.9"));
        Assert.Equal(2, texts.Count(t => t == "Валюта=руб."));
        Assert.Equal(2, texts.Count(t => t == "Штрихкод=4601234567893"));
    }
}
