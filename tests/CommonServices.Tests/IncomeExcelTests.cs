/*
 * Loads the lines of a Приход товаров from a sheet by calling the service's TableLoadFromExcel
 * with a new, unsaved document, then reads back the lines it produced. The sheet has four string
 * columns, A to D, with a header row first.
 */
using Prisanix.Core;
using Xunit;

namespace CommonServices.Tests;

[Collection("server")]
public class IncomeExcelTests
{
    /// <summary>
    /// A Приход товаров takes its lines from a sheet of code, quantity, price and amount (a given
    /// amount wins over the price), as its form's "Из Excel" hands it on.
    /// </summary>
    [Fact]
    public void IncomeLinesAreLoadedFromAnExcelSheetWithPricesAndAmounts()
    {
        var context = ServerFixture.Start();
        var bread = context.NewItem("Товары", "Хлеб");
        var cheese = context.NewItem("Товары", "Сыр");
        var sheet = new KDataTable();
        foreach (var column in new[] { "A", "B", "C", "D" })
            sheet.Columns.Add(column, typeof(string));
        // Bread has an amount of 0, so its amount is computed as 5 × 26 = 130. Cheese has a price
        // of 0 and an amount of 160, so its price is 160 / 0.5 = 320. Its quantity "0,5" is
        // written with a decimal comma and must read as 0.5.
        foreach (var cells in new[] { new[] { "Код", "Количество", "Цена", "Сумма" }, new[] { bread.Code.ToString(), "5", "26", "0" }, new[] { cheese.Code.ToString(), "0,5", "0", "160" } })
        {
            var row = sheet.NewRow();
            for (int i = 0; i < cells.Length; i++)
                row[sheet.Columns[i].Name] = cells[i];
            sheet.Rows.Add(row);
        }

        var service = context.Services.GetService("Приход товаров");
        var call = service.CreateContext("TableLoadFromExcel");
        call.DocObject = context.Repository.CreateDocument("Приход товаров");
        call["ExcelData"].SetValue(sheet);
        var result = service.Invoke(call);

        Assert.False(result.Canceled, result.CancelReason);
        var lines = result.DocObject.Tables[0].CreateIterator().AsEnumerable()
            .Select(r => (Convert.ToInt32(r["Товар"]), (decimal)r["Количество"], (decimal)r["Цена"], (decimal)r["Сумма"])).ToArray();
        Assert.Equal(new[] { (bread.Code, 5m, 26m, 130m), (cheese.Code, 0.5m, 320m, 160m) }, lines);
    }
}
