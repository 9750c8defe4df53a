/*
 * Validates a license through the attributed provider before the service type is first used.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Licensing
{
    [LicenseProvider(typeof(ServiceLicenseProvider))]
    class LicensedService : Prisanix.Services.BaseService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicensedService()
        {
            // A failed check throws here, so the type cannot be initialized.
            LicenseManager.Validate(typeof(LicensedService));
        }
    }
}
