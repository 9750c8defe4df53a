/*
 * Tests of the server's database layer, each run on a fresh SQLite file and, where the theory
 * names it, a fresh PostgreSQL database. Most tests start a server context through
 * ServerFixture.Start, which creates or checks the database from the configuration folder, then
 * query it through context.Data. Upgrade tests start twice on the same connection string: the
 * first start builds the database, then a copied configuration or a hand-changed table makes the
 * second start differ from it. The last two tests call database classes directly, with no server
 * context.
 */
using Prisanix.Server.Database;
using Xunit;

namespace Prisanix.Server.Tests;

/// <summary>
/// Tests in the same xunit collection never run in parallel; ServerFixture.Start sets the
/// process-wide KApp context, so these tests must not overlap.
/// </summary>
[Collection("server")]
public class DatabaseTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void CreatesTablesOfTheConfiguration(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        // Only the PostgreSQL case gives null, when PRISANIX_TEST_PG is unset; the test then ends
        // and passes without checking anything.
        if (cs == null) return;
        var context = ServerFixture.Start(cs);

        // TableNames lower-cases each name, so the expected names here are lower case.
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
        // This first start builds the database from the unchanged configuration, so dict_goods has
        // no Barcode column yet.
        ServerFixture.Start(cs);
        // The change goes to a copy, so the shared configuration folder and the other tests stay
        // unchanged.
        var folder = ServerFixture.CopyConfig();
        var file = Path.Combine(folder, "Demo.object");
        File.WriteAllText(file, File.ReadAllText(file).Replace("<FieldDescription FieldName=\"Price\"",
            "<FieldDescription FieldName=\"Barcode\" DBFieldName=\"Barcode\" Type=\"String\" Length=\"20\" /><FieldDescription FieldName=\"Price\""));

        var context = ServerFixture.Start(cs, folder);
        // False means the database no longer matches the metadata; ApplyChanges must then add the
        // column.
        Assert.False(context.Configurator.FastCheckDatabase());
        Assert.NotEmpty(context.Configurator.GetChanges(context));
        context.Configurator.ApplyChanges(context);

        Assert.True(context.Configurator.FastCheckDatabase());
        // The table is still empty; the query matters only because it fails unless the Barcode
        // column exists.
        Assert.Empty(context.Data.ExecuteToList("select Barcode from dict_goods"));
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void AListParameterLeavesAParameterWhoseNameStartsWithItsOwn(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        context.Repository.SaveChanges(good);

        // Both parameters begin with "@id". Expanding the list must replace only @id, so @idName
        // still binds "Nails" and exactly one row comes back.
        var rows = context.Data.ExecuteToList("select Name from dict_goods where Code IN ARRAY(@id) and Name = @idName", new List<int> { good.Code }, "Nails");

        Assert.Equal("Nails", Assert.Single(rows)["Name"]);
    }

    [Fact]
    public void AddsThePrimaryKeyThatAnOlderSqliteTableLacks()
    {
        // SQLite only, because the test edits the table definition stored in sqlite_master.
        var cs = ServerFixture.NewSqliteConnectionString();
        var context = ServerFixture.Start(cs);
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        context.Repository.SaveChanges(good);
        var sql = (string)context.Data.ExecuteScalar("select sql from sqlite_master where type='table' and name='dict_goods'");
        // As an older database has it: the same table without its primary key.
        context.Data.Execute(System.Text.RegularExpressions.Regex.Replace(sql.Replace("dict_goods", "new_goods"), @",\s*PRIMARY KEY\s*\([^)]*\)", ""));
        // The usual SQLite rebuild: copy the rows, drop the old table and rename the new one,
        // because SQLite cannot drop a constraint in place.
        context.Data.Execute("INSERT INTO new_goods SELECT * FROM dict_goods");
        context.Data.Execute("DROP TABLE dict_goods");
        context.Data.Execute("ALTER TABLE new_goods RENAME TO dict_goods");

        // A second start on the same file must see the missing key as a change to apply.
        context = ServerFixture.Start(cs);
        Assert.NotEmpty(context.Configurator.GetChanges(context));
        context.Configurator.ApplyChanges(context);

        Assert.Contains("PRIMARY KEY", (string)context.Data.ExecuteScalar("select sql from sqlite_master where type='table' and name='dict_goods'"));
        // The table was rebuilt again to add the key, and the saved row survived it.
        Assert.Equal("Nails", context.Repository.GetDictionaryItem("Goods", good.Code).Name);
    }

    [Fact]
    public void ReportsAFileThatIsNotADatabaseAsUnableToOpen()
    {
        var file = Path.Combine(Path.GetTempPath(), "prisanix-test-" + Guid.NewGuid().ToString("N") + ".sqlite");
        // 2,800 bytes of plain text, so the file is neither missing nor empty; it just is not a
        // database.
        File.WriteAllText(file, string.Concat(Enumerable.Repeat("Shop notes: not a database. ", 100)));

        var check = new SQLiteDatabaseAccessor("Data Source=" + file, true).CheckConnect();

        Assert.Equal(Prisanix.Database.ConnectionError.UnableToOpenDatabase, check);
    }

    [Fact]
    public void LogConnectionStringKeepsAQuotedPasswordWithASemicolon()
    {
        // The quoted password holds a semicolon; the derived log string names the database with
        // "_log" appended and must keep the quotes.
        var log = Prisanix.Server.Database.ServerDatabaseAccessor.GetLogConnString("Provider=PostgreSQL;Host=127.0.0.1;Database=shop;Password=\"a;b\"");

        // Parsing the result back shows whether the password came through whole; a split at the
        // inner semicolon would change it.
        var parsed = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = log };
        Assert.Equal("shop_log", parsed["database"]);
        Assert.Equal("a;b", parsed["password"]);
    }
}
