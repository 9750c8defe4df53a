/*
 * Tests exchange between two databases through a shared folder with one subfolder per node. North
 * saves a good and an Income document and runs DoExchange, which leaves one JSON packet in South's
 * folder. South starts on a new database whose settings list Income for auto-posting and runs
 * CheckSchedule. It must load both objects, register the document so its stock shows, delete the
 * packet and record LastExchange. A second test drops a packet naming a dictionary this
 * configuration lacks. DoExchange must move it into a "failed" subfolder and leave LastExchange
 * unset.
 */
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Services;
using Xunit;

namespace Prisanix.Server.Tests;

/// <summary>
/// The distributed exchange between two databases (nodes) sharing one folder, with the settings
/// saved as the options screens save them.
/// </summary>
[Collection("server")]
public class DistributedExchangeTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void AnItemAndADocumentMadeOnOneNodeArriveOnTheOtherPostedAsItsSettingsSay(string provider)
    {
        var csNorth = ServerFixture.NewConnectionString(provider);
        if (csNorth == null) return;
        var folder = NewExchangeFolder();
        var north = ServerFixture.Start(csNorth);
        SaveSettings(north, folder, "North");
        // North's exchange writes its packet into this folder, which the assertion below reads.
        Directory.CreateDirectory(Path.Combine(folder, "South"));
        var good = north.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        north.Repository.SaveChanges(good);
        var doc = north.Repository.CreateDocument("Income");
        doc["Comment"] = "first delivery";
        doc.Tables[0].Add();
        doc.Tables[0]["Good"] = good.Code;
        doc.Tables[0]["Quantity"] = 12.5m;
        north.Repository.SaveChanges(doc);
        north.Services.GetService<IDistributableDatabaseService>().DoExchange();
        // Exactly one packet is written, holding both the good and the document that South later
        // loads.
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "South"), "*.json"));

        // South starts on a new, empty database, so everything it ends up with came from the
        // packet.
        var south = ServerFixture.Start(ServerFixture.NewConnectionString(provider));
        SaveSettings(south, folder, "South", "Income");
        // Never exchanged yet, so the schedule is due.
        south.Services.GetService<IDistributableDatabaseService>().CheckSchedule();

        Assert.Equal("Nails", south.Repository.GetDictionaryItem("Goods", good.Code).Name);
        var arrived = south.Repository.GetDocument(doc.Code);
        Assert.Equal("first delivery", (string)arrived["Comment"]);
        Assert.Equal(DocumentStatus.Registered, arrived.Status);
        // StockOf answers 12.5 only if the document was posted on arrival, which the Income entry
        // in autoPost asks for.
        Assert.Equal(12.5m, (decimal)south.Services.GetService("Income").Invoke("StockOf", new { good = good.Code })["quantity"]);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "South"), "*.json"));
        Assert.NotNull(south.Repository.GetConstants().LastExchange);
    }

    [Fact]
    public void APacketThatFailsIsQuarantinedAndTheLastExchangeStays()
    {
        var folder = NewExchangeFolder();
        var node = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        SaveSettings(node, folder, "South");
        // A packet from a node whose configuration has a dictionary that this one lacks.
        var packet = Path.Combine(folder, "South", "bad.json");
        // Doubled braces are literal braces in the interpolated string. Only Id is filled in, with
        // a new GUID.
        File.WriteAllText(packet, $"{{\"From\":\"North\",\"Id\":\"{Guid.NewGuid()}\",\"Objects\":[{{\"$type\":\"DictionaryObject\",\"$objectName\":\"Tools\"}}],\"Tables\":[]}}");

        node.Services.GetService<IDistributableDatabaseService>().DoExchange();

        Assert.False(File.Exists(packet));
        Assert.True(File.Exists(Path.Combine(folder, "South", "failed", "bad.json")));
        // No packet was imported, so LastExchange is still unset.
        Assert.Null(node.Repository.GetConstants().LastExchange);
    }

    private static string NewExchangeFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prisanix-exchange-" + Guid.NewGuid().ToString("N"))).FullName;

    // As OptionsAndServiceForm's save does: the config under "exchange" and the node's own folder.
    private static void SaveSettings(KServerContext context, string folder, string name, params string[] autoPost)
    {
        // Enabled with an every-five-minutes schedule, which CheckSchedule consults to decide
        // whether the exchange is due.
        var settings = new DistributeDatabaseMetadata
        {
            Folder = folder, CurrentName = name, Enabled = true,
            Schedule = new DistributeDatabaseScheduleParameters { EveryMinutes = true, Minutes = 5 }
        };
        // Each name in autoPost becomes a child entry naming a document type to post when it
        // arrives.
        foreach (var document in autoPost)
            settings.ChildObjects.Add(new DistributeDatabaseAutoPostDocument { DocumentName = document });
        context.Repository.SaveConfig("DistributeDatabaseMetadata", "exchange", settings);
        // The node's own subfolder is where packets addressed to it are written and later read.
        Directory.CreateDirectory(Path.Combine(folder, name));
    }
}
