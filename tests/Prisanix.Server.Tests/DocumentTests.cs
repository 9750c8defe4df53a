/*
 * Exercises document posting against a freshly started server for each database provider. An
 * Income document with one Goods line is saved and reloaded, then posted to Registered, which
 * should raise that good's stock as read through the Income service's StockOf method. Unposting it
 * should bring the stock back to zero. A second test posts a document with no lines and expects
 * the cancel reason and an unchanged status.
 */
using Prisanix.Objects;
using Prisanix.Query;
using Xunit;

namespace Prisanix.Server.Tests;

[Collection("server")]
public class DocumentTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void PostsADocumentToItsRegisterAndUnpostsIt(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        // When no connection string is given for the provider, the test ends early and passes
        // without running.
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var repository = context.Repository;
        var good = repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        repository.SaveChanges(good);

        var doc = repository.CreateDocument("Income");
        doc["Comment"] = "first delivery";
        doc.Tables[0].Add();
        doc.Tables[0]["Good"] = good.Code;
        doc.Tables[0]["Quantity"] = 12.5m;
        Assert.False(repository.SaveChanges(doc).Canceled);
        // The asserts and the posting below work on the stored copy read back by code, not on the
        // object that was saved.
        doc = repository.GetDocument(doc.Code);
        Assert.Equal("first delivery", (string)doc["Comment"]);

        Assert.False(repository.ProcessDocumentTo(doc, DocumentStatus.Registered).Canceled);
        Assert.Equal(DocumentStatus.Registered, repository.GetDocumentHeader(doc.Code).Status);
        Assert.Equal(12.5m, StockOf(context, good.Code));

        // The document is read again before unposting, since the copy above was the one posted.
        doc = repository.GetDocument(doc.Code);
        Assert.False(repository.ProcessDocumentTo(doc, DocumentStatus.Unregistered).Canceled);
        Assert.Equal(0m, StockOf(context, good.Code));
    }

    [Fact]
    public void APostingThatItsHandlerCancelsLeavesTheDocumentUnposted()
    {
        var repository = ServerFixture.Start(ServerFixture.NewSqliteConnectionString()).Repository;
        var doc = repository.CreateDocument("Income");
        repository.SaveChanges(doc);

        // Posting a saved document with no lines is expected to be canceled by the document's
        // handler, not to throw.
        var result = repository.ProcessDocumentTo(repository.GetDocument(doc.Code), DocumentStatus.Registered);

        Assert.True(result.Canceled);
        Assert.Equal("The document has no lines.", result.CancelReason);
        // A canceled posting must leave the stored header at Unregistered.
        Assert.Equal(DocumentStatus.Unregistered, repository.GetDocumentHeader(doc.Code).Status);
    }

    // The quantity through the service method of the work folder's Income service.
    private static decimal StockOf(KServerContext context, int good) =>
        (decimal)context.Services.GetService("Income").Invoke("StockOf", new { good })["quantity"];
}
