/*
 * Tests of dictionary items on a running server context, run on SQLite and, when configured,
 * PostgreSQL. One test goes through a whole item's life: create, reload, edit, query and delete,
 * the delete made through SystemService. The other adds a Makers dictionary and a searchable link
 * field to a copied configuration, then checks that the dictionary search matches an item by its
 * linked item's name.
 */
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Xunit;

namespace Prisanix.Server.Tests;

/// <summary>
/// Shares the "server" collection, so it never runs alongside other tests that replace the
/// process-wide context.
/// </summary>
[Collection("server")]
public class ObjectTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void CreatesEditsFindsAndDeletesADictionaryItem(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        // Null only for PostgreSQL without PRISANIX_TEST_PG; the case then passes without running.
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var repository = context.Repository;

        var item = repository.CreateDictionaryItem("Goods");
        item.Name = "Nails";
        item["Price"] = 1.5m;
        repository.SaveChanges(item);
        // Saving assigns the item's Code, so a positive Code means the insert happened.
        Assert.True(item.Code > 0);

        // The item is reloaded so the edit works on the stored item, not the object in memory.
        item = repository.GetDictionaryItem("Goods", item.Code);
        item["Price"] = 2.25m;
        repository.SaveChanges(item);

        // This query finds the item by name and returns its Code and the edited Price.
        var found = repository.ExecuteQuery(new QueryCriteria("Goods").Select("Code").Select("Price").Where("[Name] = @name", "Nails"));
        Assert.True(found.Read());
        // Convert is used because each provider may return the values as a different numeric type.
        Assert.Equal(item.Code, Convert.ToInt32(found["Code"]));
        Assert.Equal(2.25m, Convert.ToDecimal(found["Price"]));

        // The screens delete through SystemService, which marks the item as deleted.
        Assert.True(context.Services.GetService("SystemService").ToProxy<ISystemService>().DeleteDictionary("Goods", item.Code));
        // The item can still be loaded after deletion, now marked as deleted.
        Assert.True(repository.GetDictionaryItem("Goods", item.Code).IsDeleted);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void SearchFindsAnItemByTheNameOfItsLinkedItem(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var folder = ServerFixture.CopyConfig();
        // The configuration change goes to a copy, so other tests keep the original Demo.object.
        var file = Path.Combine(folder, "Demo.object");
        // A makers dictionary, and goods searched by their maker's name.
        File.WriteAllText(file, File.ReadAllText(file).Replace("  <DocumentObjectDescription Name=\"Income\"",
            "  <DictionaryObjectDescription Name=\"Makers\" LocalName=\"Makers\" TableName=\"dict_makers\" NameLength=\"100\" />\n  <DocumentObjectDescription Name=\"Income\"")
            .Replace("<FieldDescription FieldName=\"Price\"",
            "<FieldDescription FieldName=\"Maker\" DBFieldName=\"Maker\" Type=\"LinkToDictionary\" LinkObjectName=\"Makers\" ForSearch=\"True\" SearchType=\"Equal\" /><FieldDescription FieldName=\"Price\""));
        var context = ServerFixture.Start(cs, folder);
        var maker = context.Repository.CreateDictionaryItem("Makers");
        maker.Name = "Acme";
        context.Repository.SaveChanges(maker);
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Hammer";
        good["Maker"] = maker.Code;
        context.Repository.SaveChanges(good);

        // "Acme" is the maker's name, not the good's; a match is possible only through the Maker
        // field marked ForSearch.
        var result = (QueryResult)context.Services.GetService("SystemService").Invoke("SearchInDictionaryList", new { DictionaryName = "Goods", SearchString = "Acme" })["Result"].GetValue();

        Assert.True(result.Read());
        // The row found is the good "Hammer", linked to the maker Acme.
        Assert.Equal("Hammer", result["Name"]);
    }
}
