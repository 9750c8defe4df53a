using Prisanix.Server.Database;
using Xunit;

namespace Prisanix.Server.Tests;

[Collection("server")]
public class DatabaseTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void CreatesTablesOfTheConfiguration(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);

        var tables = ServerFixture.TableNames(context, provider);

        Assert.Contains("dict_goods", tables);
        Assert.Contains("doc_income", tables);
        Assert.Contains("doc_income_tbl0", tables);
        Assert.Contains("reg_stock", tables);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void UpgradesTheDatabaseAfterAFieldIsAdded(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        ServerFixture.Start(cs);
        var folder = ServerFixture.CopyConfig();
        var file = Path.Combine(folder, "Demo.object");
        File.WriteAllText(file, File.ReadAllText(file).Replace("<FieldDescription FieldName=\"Price\"",
            "<FieldDescription FieldName=\"Barcode\" DBFieldName=\"Barcode\" Type=\"String\" Length=\"20\" /><FieldDescription FieldName=\"Price\""));

        var context = ServerFixture.Start(cs, folder);
        Assert.False(context.Configurator.FastCheckDatabase());
        Assert.NotEmpty(context.Configurator.GetChanges(context));
        context.Configurator.ApplyChanges(context);

        Assert.True(context.Configurator.FastCheckDatabase());
        Assert.Empty(context.Data.ExecuteToList("select Barcode from dict_goods"));
    }
}
