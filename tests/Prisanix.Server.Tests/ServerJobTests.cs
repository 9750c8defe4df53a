using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Prisanix.Core;
using Prisanix.Log;
using Prisanix.Modules;
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Query;
using Prisanix.Server.Log;
using Prisanix.Tests;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Server.Tests;

[Collection("server")]
public class ServerJobTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void RunsAQueryWithAFilter(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var repository = ServerFixture.Start(cs).Repository;
        foreach (var (name, price) in new[] { ("Nails", 1m), ("Hammer", 15m), ("Saw", 30m) })
        {
            var good = repository.CreateDictionaryItem("Goods");
            good.Name = name;
            good["Price"] = price;
            repository.SaveChanges(good);
        }

        var result = repository.ExecuteQuery(new QueryCriteria("Goods").Select("Name").Where("[Price] > @min", 10m).OrderBy("Name"));

        var names = new List<string>();
        while (result.Read())
            names.Add((string)result["Name"]);
        Assert.Equal(new[] { "Hammer", "Saw" }, names);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void NumbersNewDocumentsAndReusesACancelledNumber(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var repository = ServerFixture.Start(cs).Repository;

        var first = repository.CreateDocument("Income");
        first.GenerateNumber();
        var second = repository.CreateDocument("Income");
        second.GenerateNumber();
        Assert.Equal(new[] { "IN-000001", "IN-000002" }, new[] { first.Number, second.Number });

        // The last number handed back is given to the next document.
        second.TryCancelNumber();
        var third = repository.CreateDocument("Income");
        third.GenerateNumber();
        Assert.Equal("IN-000002", third.Number);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void LocksAnObjectUntilItsOwnerReleasesIt(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var anna = AddUser(context, "Anna", "a", Guid.Empty);
        var boris = AddUser(context, "Boris", "b", Guid.Empty);

        context.Users.SetCurrentUser(anna.Code);
        Assert.True(context.Lock.TryLock("Goods", "1"));
        context.Users.SetCurrentUser(boris.Code);
        Assert.False(context.Lock.TryLock("Goods", "1"));
        context.Lock.ReleaseLock("Goods", "1");
        Assert.False(context.Lock.TryLock("Goods", "1"));

        context.Users.SetCurrentUser(anna.Code);
        context.Lock.ReleaseLock("Goods", "1");
        context.Users.SetCurrentUser(boris.Code);
        Assert.True(context.Lock.TryLock("Goods", "1"));
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void WritesAndReadsTheLogAndTheAuditOfAChange(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var log = (ServerLog)context.Log;
        log.Settings.LogMode = LogMode.Audit;
        log.UpdateSettings();
        var from = DateTime.Now.AddMinutes(-5);

        context.Log.Write(LogType.Warning, "Tests", "stock is low", null);
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        good["Price"] = 1.5m;
        context.Repository.SaveChanges(good);
        // As a user's edit loads it: read back from the database (PostgreSQL gives lower-case column names).
        good = context.Repository.GetDictionaryItem("Goods", good.Code);
        good["Price"] = 2m;
        context.Repository.SaveChanges(good);

        var to = DateTime.Now.AddMinutes(5);
        var warning = Assert.Single(context.Log.LoadLogRecords(from, to, new List<LogType> { LogType.Warning }, null, null, null, null, null));
        Assert.Equal("stock is low", warning.Message);
        var changes = context.Log.LoadLogRecords(from, to, new List<LogType> { LogType.Changes }, null, null, good.Code.ToString(), "Goods", null);
        Assert.Equal(2, changes.Count);
        var edit = changes.OrderBy(r => r.DateTime).Last();
        var audit = Assert.Single(context.Log.LoadAuditRecords(edit.Id, "Price"));
        Assert.Equal(1.5m, decimal.Parse(audit.AdditionalData.OldValue, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(2m, decimal.Parse(audit.AdditionalData.NewValue, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ReadsTheLogSettingsAgainAfterAFailedRead()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        var log = new ServerLog(context);
        var from = DateTime.Now.AddMinutes(-5);

        // The settings table can not be read while the first record is written.
        context.DataSecond.Execute("ALTER TABLE aux_params RENAME TO aux_params_away");
        log.Write(LogType.Warning, "Tests", "first", null);
        context.DataSecond.Execute("ALTER TABLE aux_params_away RENAME TO aux_params");
        log.Write(LogType.Warning, "Tests", "second", null);

        var warning = Assert.Single(log.LoadLogRecords(from, DateTime.Now.AddMinutes(5), new List<LogType> { LogType.Warning }, null, null, null, null, null));
        Assert.Equal("second", warning.Message);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void AddsAUserWithARoleWhoCanLogIn(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);
        var role = new Role { Code = Guid.NewGuid(), Name = "Storekeeper" };
        context.Repository.SaveConfig(role.Code.ToString(), "role", role);
        AddUser(context, "Anna", "secret", role.Code);

        Assert.False(context.Users.Login("Anna", "wrong"));
        Assert.True(context.Users.Login("Anna", "secret"));
        Assert.Equal("Anna", context.Users.CurrentUser.Name);
        Assert.Equal("Storekeeper", context.Users.CurrentUser.Role.Name);
    }

    [Fact]
    public void SavesAChangeMadeToTheUsersLoadedSetting()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        var role = new Role { Code = Guid.NewGuid(), Name = "Storekeeper" };
        context.Repository.SaveConfig(role.Code.ToString(), "role", role);
        var user = AddUser(context, "Anna", "secret", role.Code).Code;
        Assert.True(context.Users.Login("Anna", "secret"));
        context.Repository.SetParam("FormSize", user, "Goods", new FormSizeMetadata { Width = 100 });

        // As a form does on close: the loaded size, changed and saved.
        var size = (FormSizeMetadata)context.Repository.GetParam("FormSize", user, "Goods");
        size.Width = 200;
        context.Repository.SetParam("FormSize", user, "Goods", size);

        var stored = context.DataSecond.ExecuteScalar("SELECT Data FROM aux_params WHERE ParamName = @Name AND UserCode = @User AND Target = @Target", "FormSize", user, "Goods");
        Assert.Equal(200, ((FormSizeMetadata)ParametrizedObject.ParseTree((string)stored)).Width);
    }

    [Fact]
    public void ReadsAReportOfTheWorkFolderBeforeAnyListing()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        Assert.NotEmpty(new Resources.ServerResourceManager(context).GetResourceAsBytes("Income.tcr"));
    }

    [Fact]
    public void InstallsAModuleFromAnArchive()
    {
        var cs = ServerFixture.NewSqliteConnectionString();
        var context = ServerFixture.Start(cs);
        var module = new Module(Guid.NewGuid(), "Suppliers", "A dictionary of suppliers", "1.0", Guid.NewGuid());

        context.Modules.InstallModule(module, ModuleArchive());

        Assert.Contains(context.Modules.InstalledModules, m => m.Id == module.Id);
        // The next start extracts the module and loads its metadata; the database is upgraded as after any change.
        context = ServerFixture.Start(cs);
        Assert.Contains(context.Metadata.Dictionaries, d => d.ObjectName == "Suppliers");
        Assert.False(context.Configurator.FastCheckDatabase());
        context.Configurator.GetChanges(context);
        context.Configurator.ApplyChanges(context);
        Assert.Contains("dict_suppliers", ServerFixture.TableNames(context, "SQLite"));
    }

#if NET
    /// <summary>
    /// The modules manager as the Modules screen joins it: the catalog (its stand-in, serving the
    /// packages of its folder) lists the module, its package is fetched and installed, and the next
    /// start loads it. .NET only: the catalog's address is read once per process, when ModulesManager
    /// first asks it, which under Mono is as early as the first server start of another test.
    /// </summary>
    [Fact]
    public void InstallsAModuleFromTheCatalog()
    {
        var catalog = Path.Combine(Path.GetTempPath(), "prisanix-catalog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(catalog, "Demo"));
        var id = Guid.NewGuid();
        File.WriteAllBytes(Path.Combine(catalog, "Demo", "suppliers.zip"),
            ModuleArchive("{\"Id\":\"" + id + "\",\"Name\":\"Suppliers\",\"Description\":\"A dictionary of suppliers\",\"Version\":\"1.1\"}"));
        using var standIn = StandIn.Start("ModuleCatalog", catalog, out int port);
        Environment.SetEnvironmentVariable("PRISANIX_MODULES_URL", $"http://127.0.0.1:{port}/");
        var cs = ServerFixture.NewSqliteConnectionString();
        var context = ServerFixture.Start(cs);

        var info = Assert.Single(context.Modules.TryGetModules().Result);
        Assert.Equal(id, info.Id);
        var data = context.Modules.TryGetModule(info.Id).Result;
        context.Modules.InstallModule(new Module(info.Id, info.Name, info.Description, info.Version, Guid.NewGuid()), data);

        Assert.Equal("1.1", Assert.Single(context.Modules.InstalledModules).Version);
        context = ServerFixture.Start(cs);
        Assert.Contains(context.Metadata.Dictionaries, d => d.ObjectName == "Suppliers");
    }
#endif

    private static byte[] ModuleArchive(string manifest = null)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false })
        {
            if (manifest != null)
            {
                zip.PutNextEntry(new ZipEntry("suppliers.manifest.json"));
                var json = Encoding.UTF8.GetBytes(manifest);
                zip.Write(json, 0, json.Length);
            }
            zip.PutNextEntry(new ZipEntry("Suppliers.object"));
            var text = Encoding.UTF8.GetBytes("""
                <?xml version="1.0" encoding="utf-8"?>
                <ParametrizedData>
                  <DictionaryObjectDescription Name="Suppliers" LocalName="Suppliers" TableName="dict_suppliers" NameLength="100" />
                </ParametrizedData>
                """);
            zip.Write(text, 0, text.Length);
        }
        return ms.ToArray();
    }

    // As the users screen does: a new user with a fresh code and the password's hash.
    private static User AddUser(KServerContext context, string name, string password, Guid role)
    {
        var user = new User(context.Metadata.Users.ObjectName, context.Name)
        {
            Code = Guid.NewGuid(),
            Name = name,
            IsActive = true,
            RoleCode = role,
            PasswordHash = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(password))),
        };
        context.Users.UpdateUser(user);
        return user;
    }
}
