/*
 * Evaluates KApp.Context through ServerLicense.Evaluate on every request, so a change in licensing
 * applies to the next validation. A granted licence carries a key that joins the type's full name
 * and the evaluation status with a colon; when not licensed, the provider returns null if
 * exceptions are not allowed.
 */
using System;
using System.ComponentModel;
using Prisanix;
using Prisanix.Server.Licensing;

namespace Licensing
{
    /// <summary>
    /// Grants a component licence only while the current context is licensed; otherwise
    /// LicenseManager.Validate throws LicenseException.
    /// </summary>
    public class ServiceLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            var evaluation = ServerLicense.Evaluate(KApp.Context);
            if (evaluation.IsLicensed)
                return new ServiceLicense(type?.FullName ?? string.Empty, evaluation.Status);

            if (allowExceptions)
                throw new LicenseException(type, instance, evaluation.Status);

            return null;
        }

        private sealed class ServiceLicense : License
        {
            private readonly string _key;

            public ServiceLicense(string typeName, string status)
            {
                // For example, type "Reports.Viewer" with status "ok" gives the key
                // "Reports.Viewer:ok"; a null type gives ":ok".
                _key = typeName + ":" + status;
            }

            public override string LicenseKey => _key;

            /// <summary>
            /// There is nothing to release.
            /// </summary>
            public override void Dispose()
            {
            }
        }
    }
}
