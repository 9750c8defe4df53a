/*
 * Runs the mobile terminal exchange against a local S3 service whose bucket is kept as a folder on
 * disk. The test points the S3 constants at that service, uploads the dictionaries and reads the
 * stored object back from the folder. It then puts a set under the same session id and has the
 * income document read it into its first table. The upload must come first, because the session id
 * it returns names the object both sides use.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.Tests;
using Xunit;

namespace CommonServices.Tests;

/// <summary>
/// The mobile terminal's exchange (MobileTerminalService, IncomeGoodsDoc.AddFromTerminal) through 015's
/// ExchangeService into S3 storage: the S3 stand-in (stubs/S3Storage) runs as a process on a free port.
/// </summary>
[Collection("server")]
public class TerminalExchangeTests
{
    [Fact]
    public void TerminalExchangeUploadsTheGoodsAndReadsASetIntoAnIncome()
    {
        string folder = Path.Combine(Path.GetTempPath(), "s3-" + Guid.NewGuid().ToString("N"));
        // The service stores its objects under this folder and reports the port it listens on; it
        // is disposed when the test ends.
        using var s3 = StandIn.Start("S3Storage", folder, out int port);
        var context = ServerFixture.Start();
        var constants = context.Repository.GetConstants();
        constants.S3Url = "http://127.0.0.1:" + port;
        constants.S3AccessKey = "terminal";
        constants.S3SecretKey = "secret";
        constants.S3BacketName = "exchange";
        constants.S3Region = "us-east-1";
        // The constants are saved before any service call so that the exchange uses the new
        // endpoint.
        context.Save(constants);
        var store = context.NewItem("Склады", "Main");
        var unit = context.NewItem("Единицы измерения", "шт");
        var milk = context.NewItem("Товары", "Milk", "Единица измерения", unit.Code);
        context.NewItem("Штрихкоды", "4601234567893", "Owner", milk.Code);

        var terminal = context.Services.GetService("MobileTerminalService");
        var upload = terminal.Invoke(terminal.CreateContext("UploadDictionaries"));
        // sessionId comes back as a JSON object inside a string. Its Id is the object key in the
        // bucket "exchange", which appears as a subfolder.
        var session = JObject.Parse((string)upload["sessionId"].GetValue());
        var uploaded = JObject.Parse(File.ReadAllText(Path.Combine(folder, "exchange", (string)session["Id"])));
        Assert.Equal("Goods", (string)uploaded["Type"]);
        // Data is itself JSON text inside the exchange object, so it is parsed a second time.
        var data = JObject.Parse((string)uploaded["Data"]);
        Assert.Equal("Milk", (string)data["Goods"][0]["Name"]);
        Assert.Equal(milk.Code, (int)data["Barcodes"][0]["Owner"]);

        // The terminal puts its set under the session's id into the bucket.
        using (var client = new HttpClient())
        {
            // The set replaces the uploaded object under the same key; each entry pairs a good's
            // Code with a quantity.
            var set = new ExchangeData { Id = (string)session["Id"], Type = "Set", Version = "1", Data = JsonConvert.SerializeObject(new { Set = new[] { new { Id = milk.Code, Quantity = 3m } } }) };
            var put = client.PutAsync($"http://127.0.0.1:{port}/exchange/{set.Id}", new StringContent(JsonConvert.SerializeObject(set), Encoding.UTF8)).Result;
            Assert.True(put.IsSuccessStatusCode);
        }
        // The income stays unsaved, because AddFromTerminal works on the document passed in the
        // context.
        var income = context.Repository.CreateDocument("Приход товаров");
        income["Склад"] = store.Code;
        var service = context.Services.GetService("Приход товаров");
        var call = service.CreateContext("AddFromTerminal");
        call.DocObject = income;
        // The whole session object, not just its Id, is passed as the string.
        call["sessionId"].SetValue(session.ToString());
        var result = service.Invoke(call);

        // The returned document has exactly one row: milk with quantity 3.
        var line = result.DocObject.Tables[0];
        Assert.Equal(1, line.Count);
        line.SelectedIndex = 0;
        Assert.Equal(milk.Code, (int)line["Товар"]);
        Assert.Equal(3m, (decimal)line["Количество"]);
    }
}
