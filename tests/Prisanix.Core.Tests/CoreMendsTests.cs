using Newtonsoft.Json;
using Prisanix.Exchange;
using Prisanix.Localization;
using Prisanix.Log;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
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
        LocalizationManager.DefaultCultures.Add(shared);
        try
        {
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
        var settings = new JsonSerializerSettings { Converters = { new ObjectJsonConverter(context) } };
        var register = new RegisterObject("Stock", context.Name, null);
        register["Quantity"] = 5m;
        var shelfMetadata = context.Metadata.Storages.Single(s => s.ObjectName == "Shelf");
        var shelf = new StorageObject("Shelf", context.Name, new KDataRow(shelfMetadata.Fields.Count()), true);
        shelf["Place"] = "A1";

        var registerBack = JsonConvert.DeserializeObject<RegisterObject>(JsonConvert.SerializeObject(register, settings), settings);
        var shelfBack = JsonConvert.DeserializeObject<StorageObject>(JsonConvert.SerializeObject(shelf, settings), settings);

        Assert.Equal(5m, (decimal)registerBack["Quantity"]);
        Assert.Equal("A1", (string)shelfBack["Place"]);
    }
}
