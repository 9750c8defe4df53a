/*
 * Round-trips a dictionary of mixed values through the FastBinary extension methods and checks
 * that each value keeps its type and content.
 */
using Prisanix.Core;
using Xunit;

namespace Prisanix.Core.Tests;

public class FastBinaryTests
{
    [Fact]
    public void FastBinary_RoundTripsObjectGraph()
    {
        // KApp's static constructor sets up the serializer, as it does when a program starts.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(KApp).TypeHandle);
        // Two hundred GUIDs make the graph large enough for the output to be zipped, which the
        // first assertion checks.
        var codes = Enumerable.Range(0, 200).Select(i => Guid.NewGuid()).ToList();
        var graph = new Dictionary<string, object>
        {
            ["Name"] = "Чек",
            ["Sum"] = 123.45m,
            ["Date"] = new DateTime(2026, 3, 1, 10, 20, 30),
            ["Codes"] = codes,
            ["Nested"] = new List<object> { 1, "two", null, 3.5m },
        };

        var data = graph.ToFastBinary();
        var back = data.FromFastBinary<Dictionary<string, object>>();

        // The first four bytes are read as a little-endian int.
        Assert.Equal(0x04034b50, BitConverter.ToInt32(data, 0)); // large graphs travel zipped
        Assert.Equal("Чек", back["Name"]);
        Assert.Equal(123.45m, back["Sum"]);
        Assert.Equal(new DateTime(2026, 3, 1, 10, 20, 30), back["Date"]);
        // The GUID list must come back as a List<Guid>, not as a list of objects, for this cast to
        // succeed.
        Assert.Equal(codes, (List<Guid>)back["Codes"]);
        Assert.Equal(new List<object> { 1, "two", null, 3.5m }, (List<object>)back["Nested"]);
    }
}
