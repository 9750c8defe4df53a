/*
 * Checks the CommonBase rounding extensions and the Marking parser for data matrix codes.
 */
using CommonBase;
using Xunit;

namespace Prisanix.Core.Tests;

public class CommonBaseTests
{
    [Fact]
    public void Rounding_GoesAwayFromZeroAtMidpoint()
    {
        Assert.Equal(3m, 2.5m.Round());
        Assert.Equal(-3m, (-2.5m).Round());
        // RoundQnt keeps three decimals and RoundSum two, both rounding the midpoint away from
        // zero: 1.2345 becomes 1.235 and 10.125 becomes 10.13.
        Assert.Equal(1.235m, 1.2345m.RoundQnt());
        Assert.Equal(10.13m, 10.125m.RoundSum());
    }

    [Fact]
    public void Marking_ParsesDataMatrixAndBuildsTag1162()
    {
        // The code is built from GS1 fields split by the group separator 0x1D: the GTIN after 01,
        // the serial after 21, then the 91 and 92 blocks.
        var code = "0104601234567893" + "21" + "ABCdef1234567" + "\x1D" + "91" + "EE06" + "\x1D" + "92" + new string('x', 44);

        var marking = Marking.Create(code);

        Assert.True(marking.IsValidMarking);
        Assert.Equal("4601234567893", marking.EAN);
        Assert.Equal("ABCdef1234567", marking.SerialNo);
        Assert.Equal("04601234567893", marking.GTIN);
        Assert.Equal("44-4D-04-2F-4E-F3-B2-D5-41-42-43-64-65-66-31-32-33-34-35-36-37", marking.ToTag1162HexString());
        // A bare 13-digit EAN is not a valid marking.
        Assert.False(Marking.Create("4601234567893").IsValidMarking);
    }
}
