/*
 * Drives the cashier services through their client-side call path against a started server. Shop
 * seeds a store, a POS, a good with a barcode and a retail price of 30.00, and registers an income
 * of 10 units for 200.00; Call invokes one service method with the current devices, then prints
 * whatever documents the call queued and fails if printing fails. Tests chain these calls into
 * shifts (open, scan, pay, run, X report, close), or build "Чек" and "Z-отчет" documents directly
 * and register them, then check the printer journal, document numbers and the "Остатки товаров"
 * and "Продажи" totals. The tests sit in the xUnit collection "server", so they do not run in
 * parallel with each other over the shared DeviceManager and printer journal.
 */
using System.Collections;
using System.Reflection;
using Prisanix;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Server;
using Prisanix.Services;
using Xunit;

namespace CommonServices.Tests;

/// <summary>
/// The cashier workplace ("РМК") and its administration ("РМК администратор") as the client calls
/// them (017 ControlAdapter): a method context with the client's devices, the call, then the
/// queued documents printed by DeviceManager on the configured fiscal printer (Atol driver with
/// its device stand-in).
/// </summary>
[Collection("server")]
public class CashiersWorkplaceTests
{
    const string Barcode = "4601234567893";

    /// <summary>
    /// Clears DeviceManager's private device list by reflection, so the shared singleton holds
    /// exactly one device, the "Atol" fiscal printer, whatever earlier tests added.
    /// </summary>
    static void UseAtolPrinter()
    {
        var manager = DeviceManager.Instance;
        var devices = (IList)typeof(DeviceManager).GetField("_devices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
        devices.Clear();
        manager.AddDevices(new[] { new DeviceConfig(new Dictionary<string, object> { ["Id"] = "Atol", ["Type"] = DeviceType.FiscalPrinter }) });
    }

    /// <summary>
    /// nameValues alternates names and values, e.g. ("pos", 5) sets mc["pos"] to 5, so it needs an
    /// even count.
    /// </summary>
    static MethodContext Call(KAppContext context, string service, string method, params object[] nameValues)
    {
        var svc = context.Services.GetService(service);
        var mc = svc.CreateContext(method);
        mc.Devices = new DevicesContext(DeviceManager.Instance.Devices);
        for (int i = 0; i < nameValues.Length; i += 2)
            mc[(string)nameValues[i]].SetValue(nameValues[i + 1]);
        var result = svc.Invoke(mc);
        // Prints the documents queued in the result's devices context, so receipts and reports
        // reach the printer journal before the caller checks it.
        Assert.True(DeviceManager.Instance.ProcessPrintableDocuments(result.Devices, null));
        return result;
    }

    /// <summary>
    /// Gives the context and the store, POS and good items the tests refer to; the barcode belongs
    /// to the good and the price type is flagged for use in the "РМК".
    /// </summary>
    static (KServerContext context, DictionaryObject store, DictionaryObject pos, DictionaryObject good) Shop()
    {
        var context = ServerFixture.Start();
        context.Users.RefreshUsers();
        context.Users.SetCurrentUser(context.Users.Users.First().Code);
        var store = context.NewItem("Склады", "Shop");
        var pos = context.NewItem("ККМ", "POS 1", "Owner", store.Code);
        var unit = context.NewItem("Единицы измерения", "шт");
        var good = context.NewItem("Товары", "Хлеб", "Единица измерения", unit.Code);
        context.NewItem("Штрихкоды", Barcode, "Owner", good.Code);
        var retail = context.NewItem("Типы цен продажи", "Retail", "Использовать в РМК", true);

        var pricing = context.Repository.CreateDocument("Ценообразование");
        // Pricing and income are dated a minute back, before the receipts and shift documents the
        // tests date now.
        pricing.DocDateTime = DateTime.Now.AddMinutes(-1);
        pricing["Тип цен"] = retail.Code;
        // The good's sale price is 30.00, so two units make the 60.00 the sales use.
        pricing.Tables[0].Add(); pricing.Tables[0]["Товар"] = good.Code; pricing.Tables[0]["Цена продажи"] = 30m;
        context.Save(pricing);
        Assert.False(context.Repository.ProcessDocumentTo(pricing, DocumentStatus.Registered).Canceled);

        var income = context.Repository.CreateDocument("Приход товаров");
        income.DocDateTime = DateTime.Now.AddMinutes(-1);
        income["Склад"] = store.Code; income["Операция"] = 2;
        // 10 units come in for 200.00, 20.00 each; this unit cost is the basis of the write-off
        // sums in the return tests.
        income.Tables[0].Add(); income.Tables[0]["Товар"] = good.Code; income.Tables[0]["Количество"] = 10m; income.Tables[0]["Сумма"] = 200m;
        context.Save(income);
        Assert.False(context.Repository.ProcessDocumentTo(income, DocumentStatus.Registered).Canceled);
        return (context, store, pos, good);
    }

    [Fact]
    public void SellsGoodsFoundByBarcodeAndPrintsTheReceiptAndTheShiftReports()
    {
        UseAtolPrinter();
        var (context, store, pos, good) = Shop();
        // The journal is shared between tests, so only the entries after the current count are
        // checked.
        var journal = AddIn.FPrnM45.Journal;
        int before = journal.Count;

        var opened = Call(context, "РМК администратор", "OpenShift", "pos", pos.Code);
        Assert.False(opened.Canceled, opened.CancelReason);
        // The shift number from OpenShift is passed to CloseShift and FinishCloseShift.
        int shift = (int)opened["shiftNum"];
        Assert.Equal($"Смена {shift} открыта", opened.AlertMessage);

        // Scanning into an empty table adds one row for the good found by barcode.
        var scanned = Call(context, "РМК", "ScanerRead", "ScanerData", Barcode, "Store", store.Code, "Table", new List<KDataRow>());
        // Fails only when the call is canceled with a non-empty reason.
        Assert.False(scanned.Canceled && !string.IsNullOrEmpty(scanned.CancelReason), scanned.CancelReason + scanned.AlertMessage);
        var table = (List<KDataRow>)scanned["Table"].GetValue();
        Assert.Equal(good.Code, (int)table.Single()["Code"]);
        // Scanning the same barcode into the returned table raises that row's quantity to 2
        // instead of adding a row, so Amount is 2 × 30.00 = 60.00.
        scanned = Call(context, "РМК", "ScanerRead", "ScanerData", Barcode, "Store", store.Code, "Table", table);
        table = (List<KDataRow>)scanned["Table"].GetValue();
        Assert.Equal(2m, (decimal)table.Single()["Quantity"]);
        Assert.Equal(60m, (decimal)scanned["Amount"]);

        // From the OddAmount of -60 passed in, the 100 paid in cash (PayType 0) leaves 40 change.
        var pays = Call(context, "РМК", "AddPayment", "PayAmount", 100m, "PayType", 0, "Amount", 60m, "PaysTable", new List<KDataRow>(), "OddAmount", -60m);
        Assert.Equal(40m, (decimal)pays["OddAmount"]);

        var sold = Call(context, "РМК", "Run", "Pos", pos.Code, "Store", store.Code, "Table", table, "Amount", 60m,
            "PaysTable", pays["PaysTable"].GetValue(), "OddAmount", 40m);
        Assert.False(sold.Canceled, sold.CancelReason + sold.AlertMessage);

        // Order matters: the X report, then CloseShift, then FinishCloseShift, all for the shift
        // that was opened.
        var x = Call(context, "РМК администратор", "PrintReport", "pos", pos.Code);
        Assert.False(x.Canceled, x.CancelReason);
        var closed = Call(context, "РМК администратор", "CloseShift", "pos", pos.Code, "shiftNum", shift);
        Assert.False(closed.Canceled, closed.CancelReason);
        var finished = Call(context, "РМК администратор", "FinishCloseShift", "pos", pos.Code, "shiftNum", shift);
        Assert.False(finished.Canceled, finished.CancelReason);

        var printed = journal.Skip(before).ToArray();
        // The receipt lists the good and its 60.00 sum.
        Assert.Contains(printed, p => p.Contains("Хлеб") && p.Contains("60.00"));
        // The receipt carries the cashier that the shift's documents get: this user has no cashier's full name, so his name.
        Assert.Contains(printed, p => p.Contains("Хлеб") && p.Contains("[1021] " + context.Users.CurrentUser.Name + "\n"));
        Assert.Contains(printed, p => p.Contains("X-ОТЧЕТ"));
        Assert.Contains(printed, p => p.Contains("Z-ОТЧЕТ"));
        // The Z-report posts the shift's sales: the rests of the shop fall by the two loaves sold.
        var rests = context.Repository.ExecuteQuery(new RestQueryTemplate("Остатки товаров", context).Sum("Количество")
            .WhereIn("Товар", new[] { good.Code }).WhereIn("Склад", new[] { store.Code }).OnDate(DateTime.Now.AddMinutes(1)));
        // 10 units came in and 2 were sold, leaving 8; the query date is a minute ahead so
        // documents dated now are included.
        Assert.True(rests.Read());
        Assert.Equal(8m, (decimal)rests["Количество"]);
    }

    /// <summary>Opens the shift, scans the good twice (60.00), pays 100 in cash and runs the receipt.</summary>
    static MethodContext Sell(KAppContext context, DictionaryObject store, DictionaryObject pos, params object[] nameValues)
    {
        // Each sale opens a shift first; the extra nameValues are appended after the standard Run
        // arguments, so a caller can pass further fields such as "PreReceipt".
        Call(context, "РМК администратор", "OpenShift", "pos", pos.Code);
        var table = new List<KDataRow>();
        for (int i = 0; i < 2; i++)
            table = (List<KDataRow>)Call(context, "РМК", "ScanerRead", "ScanerData", Barcode, "Store", store.Code, "Table", table)["Table"].GetValue();
        var pays = Call(context, "РМК", "AddPayment", "PayAmount", 100m, "PayType", 0, "Amount", 60m, "PaysTable", new List<KDataRow>(), "OddAmount", -60m);
        var sold = Call(context, "РМК", "Run", new object[] { "Pos", pos.Code, "Store", store.Code, "Table", table, "Amount", 60m,
            "PaysTable", pays["PaysTable"].GetValue(), "OddAmount", 40m }.Concat(nameValues).ToArray());
        Assert.False(sold.Canceled, sold.CancelReason + sold.AlertMessage);
        return sold;
    }

    static decimal Sold(KAppContext context)
    {
        var sales = context.Repository.ExecuteQuery(new QueryCriteria("Продажи").Sum("Количество"));
        // An empty result or a null sum counts as 0.
        return sales.Read() && !sales["Количество"].IsNull() ? (decimal)sales["Количество"] : 0m;
    }

    [Fact]
    public void ReceiptGetsANumber()
    {
        UseAtolPrinter();
        var (context, store, pos, _) = Shop();

        var receipt = (DocumentObject)Sell(context, store, pos)["Doc"];

        // The first receipt gets number 1 with the "Ч-" prefix.
        Assert.Equal("Ч-000001", receipt.Number);
    }

    [Fact]
    public void CancelRunUnpostsTheReceipt()
    {
        UseAtolPrinter();
        var (context, store, pos, _) = Shop();
        var sold = Sell(context, store, pos);
        Assert.Equal(2m, Sold(context));

        // The Doc value returned by Run is passed to CancelRun; the receipt is then re-read from
        // the repository, so its status is the stored one.
        var cancelled = Call(context, "РМК", "CancelRun", "Doc", sold["Doc"].GetValue());

        var receipt = context.Repository.GetDocument(((DocumentObject)cancelled["Doc"]).Code);
        Assert.Equal(DocumentStatus.Unregistered, receipt.Status);
        Assert.Equal(0m, Sold(context));
    }

    [Fact]
    public void PreReceiptIsSavedListedAndFilledIntoANewReceipt()
    {
        UseAtolPrinter();
        var (context, store, pos, good) = Shop();
        var table = (List<KDataRow>)Call(context, "РМК", "ScanerRead", "ScanerData", Barcode, "Store", store.Code, "Table", new List<KDataRow>())["Table"].GetValue();
        table = (List<KDataRow>)Call(context, "РМК", "ScanerRead", "ScanerData", Barcode, "Store", store.Code, "Table", table)["Table"].GetValue();

        // The draft gets its own number sequence with the "ПЧ-" prefix.
        var saved = Call(context, "РМК", "SaveToPreReceipt", "Table", table);
        Assert.Equal("Сохранен предварительный чек № ПЧ-000001", saved.AlertMessage);
        var list = (List<KDataRow>)Call(context, "РМК", "LoadPreReceiptsList")["PreReceiptsList"].GetValue();
        Assert.Equal("ПЧ-000001", (string)list.Single()["Number"]);

        // Index 0 picks the only listed draft; filling into an empty table brings back its one row
        // of 2 units at 60.00.
        var filled = Call(context, "РМК", "FillFromPreReceipt", "PreReceiptsList", list, "PreReceiptIndex", 0, "Table", new List<KDataRow>());
        var row = ((List<KDataRow>)filled["Table"].GetValue()).Single();
        Assert.Equal(good.Code, (int)row["Code"]);
        Assert.Equal(2m, (decimal)row["Quantity"]);
        Assert.Equal(60m, (decimal)filled["Amount"]);

        // The receipt run from the draft closes it: the list of open drafts is empty again.
        Sell(context, store, pos, "PreReceipt", filled["PreReceipt"].GetValue());
        Assert.Empty((List<KDataRow>)Call(context, "РМК", "LoadPreReceiptsList")["PreReceiptsList"].GetValue());
    }

    [Fact]
    public void ReceiptWhosePaymentsDoNotMakeItsAmountIsRefused()
    {
        // No printer is set up here: no service is called, and the document is registered
        // directly.
        var (context, store, pos, good) = Shop();
        var receipt = context.Repository.CreateDocument("Чек");
        receipt.DocDateTime = DateTime.Now;
        receipt["ККМ"] = pos.Code; receipt["Склад"] = store.Code; receipt["Смена"] = 1; receipt["Тип чека"] = 0;
        receipt.Amount = 60m;
        receipt.Tables[0].Add(); receipt.Tables[0]["Товар"] = good.Code; receipt.Tables[0]["Количество"] = 2m;
        receipt.Tables[0]["Сумма без скидки"] = 60m; receipt.Tables[0]["Сумма"] = 60m;
        // Table 0 holds the goods (60.00) and table 1 the payments, which total only 50.00, so
        // registration must be canceled.
        receipt.Tables[1].Add(); receipt.Tables[1]["Тип оплаты"] = 0; receipt.Tables[1]["Сумма"] = 50m;
        context.Save(receipt);

        var result = context.Repository.ProcessDocumentTo(receipt, DocumentStatus.Registered);

        Assert.True(result.Canceled);
        var sales = context.Repository.ExecuteQuery(new QueryCriteria("Продажи").Sum("Количество"));
        // Passes when the query returns no row or a sum of 0, as nothing must be posted to
        // "Продажи".
        Assert.True(!sales.Read() || (decimal)sales["Количество"] == 0m);
    }

    [Fact]
    public void ReturnOfAReceiptOfAnEarlierClosedShiftIsTakenInAtItsWriteOffCost()
    {
        // 10 loaves came in for 200.00; the 2 sold were written off for 40.00 and come back at that cost.
        var rests = ReturnInALaterShift(2m);
        // 10 - 2 + 2 = 10 units and 200 - 40 + 40 = 200.00, where 40 is 2 × 20.00 cost.
        Assert.Equal(10m, (decimal)rests["Количество"]);
        Assert.Equal(200m, (decimal)rests["Сумма"]);
    }

    [Fact]
    public void ReturnInALaterShiftOfMoreThanTheSaleWroteOffTakesInEveryReturnedUnit()
    {
        // 2 of the 10 loaves were sold; the 3 returned come back, 2 at their 40.00 write-off cost, the third at none.
        var rests = ReturnInALaterShift(3m);
        // 10 - 2 + 3 = 11 units; the sum stays 200.00 because only 2 of the 3 carry the 40.00
        // write-off cost.
        Assert.Equal(11m, (decimal)rests["Количество"]);
        Assert.Equal(200m, (decimal)rests["Сумма"]);
    }

    [Fact]
    public void ReturnsOfOneReceiptByTwoCustomersInALaterShiftAreTakenInTogether()
    {
        // The 2 loaves come back one by one, the second to a customer named at the desk: 2 rows of one goods.
        var rests = ReturnInALaterShift(1m, null, "Anna");
        // Two return receipts of 1 unit each, (null, "Anna"): 10 - 2 + 1 + 1 = 10 units and 200.00
        // again.
        Assert.Equal(10m, (decimal)rests["Количество"]);
        Assert.Equal(200m, (decimal)rests["Сумма"]);
    }

    /// <summary>Sells 2 loaves, closes the shift, returns <paramref name="qnt"/> of them at 30.00 each in the next
    /// shift (in one receipt for each of <paramref name="clients"/>, a null one naming no customer) and closes that
    /// one too; gives the loaves' rest after it.</summary>
    private QueryResult ReturnInALaterShift(decimal qnt, params string[] clients)
    {
        UseAtolPrinter();
        var (context, store, pos, good) = Shop();
        var sale = (DocumentObject)Sell(context, store, pos)["Doc"];
        // The return must belong to a later shift, so the sale's shift is closed and finished
        // first.
        int shift = (int)sale["Смена"];
        Call(context, "РМК администратор", "CloseShift", "pos", pos.Code, "shiftNum", shift);
        Assert.False(Call(context, "РМК администратор", "FinishCloseShift", "pos", pos.Code, "shiftNum", shift).Canceled);

        int next = (int)Call(context, "РМК администратор", "OpenShift", "pos", pos.Code)["shiftNum"];
        // DefaultIfEmpty yields a single null when no clients are given, so one receipt without a
        // customer is made.
        foreach (string client in clients.DefaultIfEmpty())
        {
            var receipt = context.Repository.CreateDocument("Чек");
            receipt.DocDateTime = DateTime.Now;
            // "Тип чека" is 1 here, against 0 on a sale, and "Чек продажи" links the return to the
            // sale receipt.
            receipt["ККМ"] = pos.Code; receipt["Склад"] = store.Code; receipt["Смена"] = next; receipt["Тип чека"] = 1;
            receipt["Чек продажи"].SetValue(sale.Code);
            if (client != null) receipt["Контрагент"].SetValue(context.NewItem("Контрагенты", client).Code);
            receipt.Amount = qnt * 30m;
            receipt.Tables[0].Add(); receipt.Tables[0]["Товар"] = good.Code; receipt.Tables[0]["Количество"] = qnt;
            receipt.Tables[0]["Сумма без скидки"] = qnt * 30m; receipt.Tables[0]["Сумма"] = qnt * 30m;
            receipt.Tables[1].Add(); receipt.Tables[1]["Тип оплаты"] = 0; receipt.Tables[1]["Сумма"] = qnt * 30m;
            context.Save(receipt);
            Assert.False(context.Repository.ProcessDocumentTo(receipt, DocumentStatus.Registered).Canceled);
        }
        // Closing the second shift is where the returns are posted to the stock, so the rests are
        // read only after that.
        Call(context, "РМК администратор", "CloseShift", "pos", pos.Code, "shiftNum", next);
        var finished = Call(context, "РМК администратор", "FinishCloseShift", "pos", pos.Code, "shiftNum", next);
        Assert.False(finished.Canceled, finished.CancelReason);

        // Both quantity and sum are summed, so the tests can check the cost at which the units
        // came back.
        var rests = context.Repository.ExecuteQuery(new RestQueryTemplate("Остатки товаров", context).Sum("Количество").Sum("Сумма")
            .WhereIn("Товар", new[] { good.Code }).WhereIn("Склад", new[] { store.Code }).OnDate(DateTime.Now.AddMinutes(1)));
        Assert.True(rests.Read());
        return rests;
    }

    [Fact]
    public void ZreportWithRowsOfTheHeaderStoreLeftEmptyAndNamedIsPosted()
    {
        var (context, store, pos, good) = Shop();
        var z = context.Repository.CreateDocument("Z-отчет");
        z.DocDateTime = DateTime.Now;
        z["ККМ"] = pos.Code; z["Склад"] = store.Code; z["Смена"] = 1; z["Дата открытия"] = DateTime.Now.AddMinutes(-1);
        z.Tables[0].Add(); z.Tables[0]["Товар"] = good.Code; z.Tables[0]["Количество"] = 2m; z.Tables[0]["Сумма"] = 60m;
        // Two rows of the same good: the first leaves "Склад" empty and the second, set on the
        // next line, names the header's store.
        z.Tables[0].Add(); z.Tables[0]["Товар"] = good.Code; z.Tables[0]["Количество"] = 1m; z.Tables[0]["Сумма"] = 30m;
        z.Tables[0]["Склад"] = store.Code;
        context.Save(z);

        var result = context.Repository.ProcessDocumentTo(z, DocumentStatus.Registered);

        Assert.False(result.Canceled, result.CancelReason);
        var rests = context.Repository.ExecuteQuery(new RestQueryTemplate("Остатки товаров", context).Sum("Количество")
            .WhereIn("Товар", new[] { good.Code }).WhereIn("Склад", new[] { store.Code }).OnDate(DateTime.Now.AddMinutes(1)));
        Assert.True(rests.Read());
        // Both rows are written off at the one store: 10 - 2 - 1 = 7.
        Assert.Equal(7m, (decimal)rests["Количество"]);
    }
}
