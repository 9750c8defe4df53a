/*
 * Tests of documents on a running server context: they save an Income document and post it to a
 * register, post to a price register, and read the document journal. The price register test adds
 * the register to a copied Demo.object and adds a C# service file, which the server compiles at
 * start; ServerFixture.Start fails the test on any compile error. A posting goes through
 * repository.ProcessDocumentTo, and its result reports whether a handler canceled it. Stock is
 * read through the StockOf method of the work folder's Income service rather than by SQL.
 */
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Server.Tests;

/// <summary>
/// Shares the "server" collection, so it never runs alongside other tests that replace the
/// process-wide context.
/// </summary>
[Collection("server")]
public class DocumentTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void PostsADocumentToItsRegisterAndUnpostsIt(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        // Null only for PostgreSQL without PRISANIX_TEST_PG; the case then passes without running.
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var repository = context.Repository;
        var good = repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        // The good is saved first so it has a Code for the document line to point to.
        repository.SaveChanges(good);

        var doc = repository.CreateDocument("Income");
        doc["Comment"] = "first delivery";
        // One line is added, and the indexers after it fill that line's Good and Quantity.
        doc.Tables[0].Add();
        doc.Tables[0]["Good"] = good.Code;
        doc.Tables[0]["Quantity"] = 12.5m;
        Assert.False(repository.SaveChanges(doc).Canceled);
        // Reloading shows the stored document rather than the object in memory.
        doc = repository.GetDocument(doc.Code);
        Assert.Equal("first delivery", (string)doc["Comment"]);

        // Posting to Registered writes the line's 12.5 to the stock register, and StockOf reads it
        // back.
        Assert.False(repository.ProcessDocumentTo(doc, DocumentStatus.Registered).Canceled);
        Assert.Equal(DocumentStatus.Registered, repository.GetDocumentHeader(doc.Code).Status);
        Assert.Equal(12.5m, StockOf(context, good.Code));

        // The document is loaded again so that unposting starts from its stored, posted state.
        doc = repository.GetDocument(doc.Code);
        Assert.False(repository.ProcessDocumentTo(doc, DocumentStatus.Unregistered).Canceled);
        // Unposting takes the 12.5 back out, leaving zero stock.
        Assert.Equal(0m, StockOf(context, good.Code));
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void PostsToAPriceRegisterWithoutDimensions(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var folder = ServerFixture.CopyConfig();
        var file = Path.Combine(folder, "Demo.object");
        // A price register with one resource field, Price, and no dimension fields, placed before
        // the constants description in the copied configuration.
        File.WriteAllText(file, File.ReadAllText(file).Replace("  <ConstantsObjectDescription",
            "  <RegisterObjectDescription Name=\"LastPrice\" LocalName=\"LastPrice\" TableName=\"reg_lastprice\" IsPrice=\"True\">\n" +
            "    <FieldDescription FieldName=\"Price\" DBFieldName=\"Price\" Type=\"Decimal\" Length=\"18\" Scale=\"2\" IsResource=\"True\" />\n" +
            "  </RegisterObjectDescription>\n  <ConstantsObjectDescription"));
        // A service handler that, only when a document reaches Registered, writes a fixed 7.25 to
        // LastPrice as an income action; any other status returns at once.
        File.WriteAllText(Path.Combine(folder, "LastPriceService.cs"),
            "using Prisanix.Events; using Prisanix.Objects; using Prisanix.Services;\n" +
            "namespace Demo { [Service(\"LastPrice\")] public class LastPriceService : BaseService {\n" +
            "  [Event(\"ProcessDocument\"), ServiceMethod] public void ProcessDocument(MethodContext context) {\n" +
            "    var data = (ProcessDocumentEventData)context.EventData;\n" +
            "    if (data.ToStatus != DocumentStatus.Registered) return;\n" +
            "    RegisterObject reg = AppContext.Repository.CreateRegisterActions(\"LastPrice\", data.Document);\n" +
            "    reg[\"Price\"] = 7.25m;\n" +
            "    reg.AddAction(RegisterAction.Income); } } }\n");
        // Start compiles the new service along with the work folder, so its handler is active for
        // the posting below.
        var context = ServerFixture.Start(cs, folder);
        var repository = context.Repository;
        var doc = repository.CreateDocument("Income");
        doc.Tables[0].Add();
        // The document needs a line; without one the posting is canceled, as the next test shows.
        doc.Tables[0]["Quantity"] = 1m;
        repository.SaveChanges(doc);

        Assert.False(repository.ProcessDocumentTo(repository.GetDocument(doc.Code), DocumentStatus.Registered).Canceled);

        // The test reads 7.25 back from reg_lastprice_last, a table derived from the register's
        // TableName.
        Assert.Equal(7.25m, Convert.ToDecimal(context.Data.ExecuteScalar("select Price from reg_lastprice_last")));
    }

    [Fact]
    public void APostingThatItsHandlerCancelsLeavesTheDocumentUnposted()
    {
        // The document is saved with no lines at all.
        var repository = ServerFixture.Start(ServerFixture.NewSqliteConnectionString()).Repository;
        var doc = repository.CreateDocument("Income");
        repository.SaveChanges(doc);

        // The posting is canceled, with the reason given below, and the status does not change.
        var result = repository.ProcessDocumentTo(repository.GetDocument(doc.Code), DocumentStatus.Registered);

        Assert.True(result.Canceled);
        Assert.Equal("The document has no lines.", result.CancelReason);
        Assert.Equal(DocumentStatus.Unregistered, repository.GetDocumentHeader(doc.Code).Status);
    }

    [Fact]
    public void TheJournalShowsItsColumnsWhenNoVisibleColumnsAreGiven()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        // The journal is read as a current user, here one with an empty role code.
        var admin = new User(context.Metadata.Users.ObjectName, context.Name) { Code = Guid.NewGuid(), Name = "Admin", IsActive = true, RoleCode = Guid.Empty };
        context.Users.UpdateUser(admin);
        context.Users.SetCurrentUser(admin.Code);
        var doc = context.Repository.CreateDocument("Income");
        doc["Comment"] = "first delivery";
        context.Repository.SaveChanges(doc);
        // The control names one document type and one field but gives no list of visible columns.
        var journal = ParametrizedObject.ParseTree("<JournalControl><JournalDocument Name=\"Income\" /><JournalField Name=\"Comment\" /></JournalControl>");

        // A range from yesterday to tomorrow covers the document saved today; the service returns
        // the rows under "Result".
        var result = (QueryResult)context.Services.GetService("SystemService").Invoke("GetJournalData",
            new { StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(1), JournalControl = journal })["Result"].GetValue();

        Assert.True(result.Read());
        Assert.Equal("first delivery", result["Comment"]);
    }

    // The quantity through the service method of the work folder's Income service.
    private static decimal StockOf(KServerContext context, int good) =>
        (decimal)context.Services.GetService("Income").Invoke("StockOf", new { good })["quantity"];
}
