/*
 * Control metadata tagged with the alias TestPrinterControl, adding no members of its own.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices.Printers;
using Prisanix.UI;

namespace Prisanix.Devices
{
    [ParametrizedAlias("TestPrinterControl")]
    public class TestPrinterControlMetadata : ControlMetadata
    {
    }
}
