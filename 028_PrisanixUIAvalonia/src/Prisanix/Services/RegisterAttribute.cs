// -- FILE ------------------------------------------------------------------
// name       : RegisterAttribute.cs
// project    : Prisanix.Services
// created    : 2026-07-17
// language   : c#
// ---------------------------------------------------------------------------

using System;

namespace Prisanix.Services;

/// <summary>
/// Marks a class for ServiceContainer; ServiceType is both the type constructed and the lookup key,
/// and Creation chooses a single or per-lookup instance.
/// </summary>
public class RegisterAttribute : Attribute
{
    public Type? ServiceType { get; set; }
    public ServiceCreation Creation { get; set; }

    public RegisterAttribute(Type serviceType)
    {
        this.ServiceType = serviceType;
        // Creation defaults to OncePerLifetime when only a type is given.
        this.Creation = ServiceCreation.OncePerLifetime;
    }

    public RegisterAttribute(Type serviceType, ServiceCreation creation)
    {
        this.ServiceType = serviceType;
        this.Creation = creation;
    }
}
