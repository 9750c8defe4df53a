/*
 * Runs goods documents end to end against the shared server that ServerFixture.Start returns, and
 * checks the stock they leave behind. Each test creates its own stores, goods and counterparties,
 * builds documents through Save, and registers them through Post, which also fails the test when
 * processing is cancelled. It then reads the stock through Rest. Tests that expect a refusal call
 * Save and ProcessDocumentTo themselves, so they can inspect the cancelled result and confirm the
 * stock did not move. The last tests call the Prices and Товары services directly, without posting
 * a document to them.
 */
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Xunit;

namespace CommonServices.Tests;

[Collection("server")]
public class GoodsDocumentsTests
{
    /// <summary>
    /// Sums "Количество" in "Остатки товаров" for one good in one store. The date is one minute
    /// ahead, so documents stamped DateTime.Now a moment earlier by Save fall before it and are
    /// counted.
    /// </summary>
    static decimal Rest(KAppContext context, int store, int good)
    {
        var query = new RestQueryTemplate("Остатки товаров", context).Sum("Количество")
            .WhereIn("Товар", new[] { good }).WhereIn("Склад", new[] { store }).OnDate(DateTime.Now.AddMinutes(1));
        var result = context.Repository.ExecuteQuery(query);
        // No row comes back when nothing was ever posted for the pair, and that reads as a rest of
        // 0, not as a failure.
        return result.Read() ? (decimal)result["Количество"] : 0m;
    }

    /// <summary>
    /// Saves the document and then registers it. The assertion passes CancelReason as its message,
    /// so a refused posting shows the reason. The document is returned so that a test can read its
    /// Amount, which is set by processing.
    /// </summary>
    static DocumentObject Post(KAppContext context, string name, Action<DocumentObject> fill, params (int good, decimal qnt, decimal amount)[] rows)
    {
        var doc = Save(context, name, fill, rows);
        var result = context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);
        Assert.False(result.Canceled, result.CancelReason);
        return doc;
    }

    /// <summary>
    /// Creates the document, dates it now and lets fill set its header fields. It then adds one row
    /// per tuple to the first table part and saves the document without processing it, so the
    /// caller decides whether and how to register it.
    /// </summary>
    static DocumentObject Save(KAppContext context, string name, Action<DocumentObject> fill, params (int good, decimal qnt, decimal amount)[] rows)
    {
        var doc = context.Repository.CreateDocument(name);
        doc.DocDateTime = DateTime.Now;
        fill(doc);
        var table = doc.Tables[0];
        foreach (var row in rows)
        {
            table.Add();
            table["Товар"] = row.good;
            table["Количество"] = row.qnt;
            // Only when the table part has a Сумма field are the amount and a derived price
            // written. For other tables the tuple's amount is ignored and the row holds just the
            // good and the quantity.
            if (table.MetaData.Fields.Any(f => f.FieldName == "Сумма"))
            {
                table["Сумма"] = row.amount;
                // The price is amount divided by quantity: 10 at 500 gives 50. A zero quantity
                // gives price 0, which avoids a division by zero.
                table["Цена"] = row.qnt == 0 ? 0 : row.amount / row.qnt;
            }
        }
        context.Save(doc);
        return doc;
    }

    [Fact]
    public void IncomeGoodsRaiseTheRests()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var supplier = context.NewItem("Контрагенты", "Supplier");
        var good = context.NewItem("Товары", "Milk");

        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Контрагент"] = supplier.Code; d["Операция"] = 1; }, (good.Code, 10m, 500m));

        Assert.Equal(10m, Rest(context, store.Code, good.Code));
    }

    [Fact]
    public void OutcomeGoodsLowerTheRests()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var good = context.NewItem("Товары", "Milk");
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (good.Code, 10m, 500m));

        // The 4 taken out of 10 brought in leaves 6.
        Post(context, "Расход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 6; }, (good.Code, 4m, 0m));

        Assert.Equal(6m, Rest(context, store.Code, good.Code));
    }

    [Fact]
    public void OutcomeOfMoreThanTheRestIsRefused()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var good = context.NewItem("Товары", "Milk");
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (good.Code, 3m, 150m));

        // Save is used instead of Post because Post would fail the test on the expected
        // cancellation. Taking 5 when only 3 are held must be refused, and the rest must stay at
        // 3, so a refused document leaves no movement.
        var doc = Save(context, "Расход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 6; }, (good.Code, 5m, 0m));
        var result = context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);

        Assert.True(result.Canceled);
        Assert.Equal(3m, Rest(context, store.Code, good.Code));
    }

    [Fact]
    public void OutcomeOfAGoodOnTwoRowsLowersTheRestsByBoth()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var good = context.NewItem("Товары", "Milk");
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (good.Code, 10m, 500m));

        // Both rows of the same good count: 10 − 4 − 3 = 3.
        Post(context, "Расход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 6; }, (good.Code, 4m, 0m), (good.Code, 3m, 0m));

        Assert.Equal(3m, Rest(context, store.Code, good.Code));
    }

    [Fact]
    public void MovingGoodsMovesTheRestsBetweenStores()
    {
        var context = ServerFixture.Start();
        var from = context.NewItem("Склады", "Main");
        var to = context.NewItem("Склады", "Shop");
        var good = context.NewItem("Товары", "Milk");
        Post(context, "Приход товаров", d => { d["Склад"] = from.Code; d["Операция"] = 2; }, (good.Code, 10m, 500m));

        // The 7 moved leave 10 − 7 = 3 in the sending store and add 7 to the receiving store,
        // which held none.
        Post(context, "Перемещение товаров", d => { d["Склад"] = from.Code; d["Склад получатель"] = to.Code; }, (good.Code, 7m, 0m));

        Assert.Equal(3m, Rest(context, from.Code, good.Code));
        Assert.Equal(7m, Rest(context, to.Code, good.Code));
    }

    [Fact]
    public void MovingAGoodOnTwoRowsIsRefusedWithAMessage()
    {
        var context = ServerFixture.Start();
        var from = context.NewItem("Склады", "Main");
        var to = context.NewItem("Склады", "Shop");
        var good = context.NewItem("Товары", "Milk");
        Post(context, "Приход товаров", d => { d["Склад"] = from.Code; d["Операция"] = 2; }, (good.Code, 10m, 500m));
        // The same good on two rows of a move is refused. The reason must name "строке №1", and
        // the sending store must still hold all 10.
        var doc = Save(context, "Перемещение товаров", d => { d["Склад"] = from.Code; d["Склад получатель"] = to.Code; }, (good.Code, 3m, 0m), (good.Code, 3m, 0m));

        var result = context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered);

        Assert.True(result.Canceled);
        Assert.Contains("строке №1", result.CancelReason);
        Assert.Equal(10m, Rest(context, from.Code, good.Code));
    }

    [Fact]
    public void InventoryBringsTheRestsToTheCountedQuantity()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var milk = context.NewItem("Товары", "Milk");
        var bread = context.NewItem("Товары", "Bread");
        // Save derives the prices used by the inventory below: milk 500 / 10 = 50 and bread 60 / 2
        // = 30.
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (milk.Code, 10m, 500m), (bread.Code, 2m, 60m));

        // The counted 8 and 5 replace the held 10 and 2. The rest check reads the counted
        // quantities back, and the amount check is −2 × 50 + 3 × 30 = −10.
        var doc = Post(context, "Инвентаризация", d => { d["Склад"] = store.Code; }, (milk.Code, 8m, 0m), (bread.Code, 5m, 0m));

        Assert.Equal(8m, Rest(context, store.Code, milk.Code));
        Assert.Equal(5m, Rest(context, store.Code, bread.Code));
        // Shortage of 2 milk at 50 and surplus of 3 bread at 30.
        Assert.Equal(-10m, doc.Amount);
    }

    [Fact]
    public void ProductionOfASetPostsItsComponents()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var cup = context.NewItem("Товары", "Cup");
        var saucer = context.NewItem("Товары", "Saucer");
        var set = context.NewItem("Товары", "Tea set", "Тип товара", 2);
        // Each set is made of 2 cups and 1 saucer. The components are items of "Товары набора"
        // whose Owner is the set's code.
        context.NewItem("Товары набора", "1", "Owner", set.Code, "Товар", cup.Code, "Количество", 2m);
        context.NewItem("Товары набора", "2", "Owner", set.Code, "Товар", saucer.Code, "Количество", 1m);
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (cup.Code, 10m, 500m), (saucer.Code, 5m, 100m));

        // Producing 3 sets uses 6 cups and 3 saucers, leaving 10 − 6 = 4 and 5 − 3 = 2, and it
        // adds 3 sets to the store.
        var doc = Post(context, "Производство", d => { d["Склад"] = store.Code; d["По плану"] = true; }, (set.Code, 3m, 0m));

        Assert.Equal(4m, Rest(context, store.Code, cup.Code));
        Assert.Equal(2m, Rest(context, store.Code, saucer.Code));
        Assert.Equal(3m, Rest(context, store.Code, set.Code));
        // 6 cups at 50 and 3 saucers at 20.
        Assert.Equal(360m, doc.Amount);
    }

    [Fact]
    public void ProductionOfASetOnTwoRowsPostsBoth()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var cup = context.NewItem("Товары", "Cup");
        var set = context.NewItem("Товары", "Tea set", "Тип товара", 2);
        context.NewItem("Товары набора", "1", "Owner", set.Code, "Товар", cup.Code, "Количество", 2m);
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (cup.Code, 10m, 500m));

        // The two rows make 1 + 2 = 3 sets and use 6 cups, so 10 − 6 = 4 cups remain.
        Post(context, "Производство", d => { d["Склад"] = store.Code; d["По плану"] = true; }, (set.Code, 1m, 0m), (set.Code, 2m, 0m));

        Assert.Equal(4m, Rest(context, store.Code, cup.Code));
        Assert.Equal(3m, Rest(context, store.Code, set.Code));
    }

    [Fact]
    public void PricingSetsTheSalePrices()
    {
        var context = ServerFixture.Start();
        var retail = context.NewItem("Типы цен продажи", "Retail", "Использовать в РМК", true);
        var milk = context.NewItem("Товары", "Milk");
        var doc = context.Repository.CreateDocument("Ценообразование");
        // The document is dated one second back, so it already lies before the moment of the price
        // lookup made right after it is registered.
        doc.DocDateTime = DateTime.Now.AddSeconds(-1);
        doc["Тип цен"] = retail.Code;
        doc.Tables[0].Add();
        doc.Tables[0]["Товар"] = milk.Code;
        doc.Tables[0]["Цена продажи"] = 79.90m;
        context.Save(doc);
        Assert.False(context.Repository.ProcessDocumentTo(doc, DocumentStatus.Registered).Canceled);

        // GetSalePrice is called by name on the service's runtime type through reflection, with
        // null as its first and third arguments. The boxed result is compared with the decimal
        // entered.
        var prices = (Prisanix.Services.BaseService)context.Services.GetService("Prices");
        var price = prices.GetType().GetMethod("GetSalePrice").Invoke(prices, new object[] { null, milk.Code, null });

        Assert.Equal(79.90m, price);
    }

    [Fact]
    public void GoodsListFilteredOnTheRestKeepsTheGoodsThatMeetTheCondition()
    {
        var context = ServerFixture.Start();
        var store = context.NewItem("Склады", "Main");
        var milk = context.NewItem("Товары", "Milk");
        var bread = context.NewItem("Товары", "Bread");
        Post(context, "Приход товаров", d => { d["Склад"] = store.Code; d["Операция"] = 2; }, (milk.Code, 10m, 500m), (bread.Code, 2m, 60m));

        var goods = context.Services.GetService("Товары");
        var mc = goods.CreateContext("GetGoodsListData");
        // The list asks only for the Остаток column, without grouping, and filters it on Остаток
        // greater than 5. Milk at 10 passes and bread at 2 does not, so only milk's code remains.
        mc["DictionaryListControl"].SetValue(new Prisanix.UI.DictionaryListControlMetadata { DictionaryName = "Товары" });
        mc["VisibleColumns"].SetValue(new[] { "Остаток" });
        mc["UseGrouping"].SetValue(false);
        mc["UserFilter"].SetValue(new List<Prisanix.UI.DictionaryListFilterField>
            { new Prisanix.UI.DictionaryListFilterField { FieldName = "Остаток", Operation = WhereOperation.Great, Value = 5m } });
        var result = (QueryResult)goods.Invoke(mc)["Result"].GetValue();

        Assert.Equal(new[] { milk.Code }, result.AsEnumerable().Select(r => (int)r["Code"]).ToArray());
    }

    [Fact]
    public void ProducedGoodsAreTakenFromTheGivenGoodsOnly()
    {
        var context = ServerFixture.Start();
        var salad = context.NewItem("Товары", "Salad", "Тип товара", 2);
        context.NewItem("Товары", "Soup", "Тип товара", 2);

        // Salad and Soup share "Тип товара" 2, but only Salad is passed in goods. The result must
        // hold Salad alone, so the list comes from the given codes only and not from every good of
        // that type.
        var result = context.Services.GetService("Товары").Invoke("GetProducedGoods", new { goods = new[] { salad.Code } })["Result"].GetValue();

        Assert.Equal(new[] { salad.Code }, (List<int>)result);
    }
}
