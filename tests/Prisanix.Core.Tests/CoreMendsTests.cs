using Prisanix.Log;
using Prisanix.Metadata.Fields;
using Xunit;

namespace Prisanix.Core.Tests;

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
}
