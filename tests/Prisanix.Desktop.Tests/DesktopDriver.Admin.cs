using System;

namespace Prisanix.Desktop.Tests
{
    internal sealed partial class DesktopDriver
    {
        static DesktopDriver()
        {
            // The modules manager asks the module catalog at each start (admin user): unless a test
            // serves one, it goes to this machine, where nothing listens, not to the catalog service.
            if (Environment.GetEnvironmentVariable("PRISANIX_MODULES_URL") == null)
                Environment.SetEnvironmentVariable("PRISANIX_MODULES_URL", "http://localhost:9/");
        }
    }
}
