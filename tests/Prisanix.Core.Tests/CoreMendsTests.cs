/*
 * Checks four separate core behaviours, each against its own TestAppContext built from in-memory
 * configuration files. Parametrized XML must skip a value whose declared type is not one of its
 * own. A second localization manager must add no duplicate strings to a shared culture. The JSON
 * object converter must round-trip register and storage objects. A user whose role code matches no
 * known role must not be an administrator.
 */
using Newtonsoft.Json;
using Prisanix.Exchange;
using Prisanix.Localization;
using Prisanix.Log;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Core.Tests;

// Shares a collection with PrintableTemplateTests: loading parametrized files fills static caches that are not
// safe to fill from two tests at once.
[Collection("ParametrizedObject loading")]
public class CoreMendsTests
{
    [Fact]
    public void ParametrizedObject_ReadsValuesOfOwnTypesOnly()
    {
        var data = new StringData("x");
        data.SetParam("Kind", FieldTypeId.Decimal);
        // One more parameter is added to the written XML before the closing tag, declaring a type
        // from outside the library; parsing must leave it out and still return Kind.
        var xml = ParametrizedObject.WriteTree(data).Replace("</StringData>",
            "<Point Type=\"System.Drawing.Point, System.Drawing.Primitives\"><![CDATA[<Point><X>1</X><Y>2</Y></Point>]]></Point></StringData>");

        var back = ParametrizedObject.ParseTree(xml);

        Assert.Equal(FieldTypeId.Decimal, back.Parameters["Kind"]);
        Assert.False(back.Parameters.ContainsKey("Point"));
    }

    [Fact]
    public void LocalizationManager_SecondManagerAddsNoDuplicateStrings()
    {
        var shared = new LocalizationCulture { Culture = "x-mends", Name = "Mends" };
        // DefaultCultures is static, so the culture is removed in finally to keep it out of later
        // tests even when an assertion fails.
        LocalizationManager.DefaultCultures.Add(shared);
        try
        {
            // The file's culture code matches the shared culture, so both managers add their
            // strings to that same object.
            var context = new TestAppContext("LocalizationMends", new Dictionary<string, string>
            {
                ["app.localization"] = """
                    <?xml version="1.0" encoding="utf-8"?>
                    <ParametrizedData NameSpace="Prisanix.Localization">
                      <Localization Culture="x-mends" Name="Mends">
                        <String Id="Hello" Value="Hi" />
                      </Localization>
                    </ParametrizedData>
                    """,
            });

            new LocalizationManager(context);
            // Building a manager twice on one context is the case under test: the second must not
            // add Hello again, so the culture ends with one child object.
            new LocalizationManager(context);

            Assert.Single(shared.ChildObjects);
        }
        finally
        {
            LocalizationManager.DefaultCultures.Remove(shared);
        }
    }

    [Fact]
    public void ObjectJsonConverter_RoundTripsRegisterAndStorage()
    {
        // Metadata for one register with a decimal resource field and one storage with a
        // 20-character string field, the two object kinds the converter must carry.
        var context = new TestAppContext("ExchangeMends", new Dictionary<string, string>
        {
            ["stock.object"] = @"<Objects>
  <RegisterObjectDescription Name=""Stock"" LocalName=""Stock"" TableName=""reg_stock"" IsRest=""True"" CanUseBulkCopy=""False"">
    <FieldDescription FieldName=""Quantity"" DBFieldName=""Quantity"" Type=""Decimal"" Length=""18"" Scale=""3"" IsResource=""True"" />
  </RegisterObjectDescription>
  <StorageObjectDescription Name=""Shelf"" LocalName=""Shelf"" TableName=""st_shelf"">
    <FieldDescription FieldName=""Place"" DBFieldName=""Place"" Type=""String"" Length=""20"" />
  </StorageObjectDescription>
</Objects>",
        });
        // The same settings are used to serialize and to deserialize, so each round trip goes
        // through the converter both ways.
        var settings = new JsonSerializerSettings { Converters = { new ObjectJsonConverter(context) } };
        var register = new RegisterObject("Stock", context.Name, null);
        register["Quantity"] = 5m;
        var shelfMetadata = context.Metadata.Storages.Single(s => s.ObjectName == "Shelf");
        // The row is sized by the storage's field count, which gives Place a slot to hold A1.
        var shelf = new StorageObject("Shelf", context.Name, new KDataRow(shelfMetadata.Fields.Count()), true);
        shelf["Place"] = "A1";

        var registerBack = JsonConvert.DeserializeObject<RegisterObject>(JsonConvert.SerializeObject(register, settings), settings);
        var shelfBack = JsonConvert.DeserializeObject<StorageObject>(JsonConvert.SerializeObject(shelf, settings), settings);

        // Cast back to their types, the values read back must equal those written: 5 and A1.
        Assert.Equal(5m, (decimal)registerBack["Quantity"]);
        Assert.Equal("A1", (string)shelfBack["Place"]);
    }

    [Fact]
    public void User_WithUnknownRoleCode_IsNotAdmin()
    {
        var context = new TestAppContext("UsersMends", new Dictionary<string, string>());
        // The users manager knows only the admin role, and the user's role code is a new GUID that
        // matches none of them.
        context.TestUsers = new RolesOnly([new AdminRole()]);
        var roleCode = Guid.NewGuid();
        var user = new User(context.Metadata.Users.ObjectName, context.Name) { RoleCode = roleCode };

        Assert.False(user.IsAdmin());
        // The unknown code stays on the user as given; it is not replaced.
        Assert.Equal(roleCode, user.RoleCode);
    }

    /// <summary>
    /// A users manager that exposes only the given roles: every other list is empty, lookups and
    /// the current user are null, and login and changes do nothing.
    /// </summary>
    private sealed class RolesOnly(IList<Role> roles) : UsersManager
    {
        public override IList<Role> UserRoles => roles;
        public override IList<Interface> Interfaces => [];
        public override IList<PermissionsSet> PermissionsSets => [];
        public override IList<User> Users => [];
        public override IList<MarkerDescription> Markers => [];
        public override User CurrentUser => null;
        public override bool Login(string userName, string password) => false;
        public override void SetCurrentUser(Guid userCode) { }
        public override User GetUserByCode(Guid code) => null;
        public override void UpdateUser(User user) { }
        public override void DeleteUser(Guid userCode) { }
        public override void RefreshUsers() { }
    }
}
