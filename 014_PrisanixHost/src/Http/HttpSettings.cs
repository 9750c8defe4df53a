/*
 * Exposes HTTP call settings (URL, content type, method, service and method names) as string
 * properties over the parameter dictionary given to ParametrizedObject; each getter and setter
 * reads or writes the entry under the literal key named like the property.
 */
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Host.Http;

public class HttpSettings : ParametrizedObject
{
    /// <summary>
    /// The dictionary goes straight to the base class, and this class adds no state of its own, so
    /// every property value lives in that dictionary.
    /// </summary>
    public HttpSettings(Dictionary<string, object> parameters)
        : base(parameters)
    {
    }

    public string Url
    {
        get => GetParam<string>("Url");
        set => SetParam("Url", value);
    }

    public string ContentType
    {
        get => GetParam<string>("ContentType");
        set => SetParam("ContentType", value);
    }

    public string Method
    {
        get => GetParam<string>("Method");
        set => SetParam("Method", value);
    }

    /// <summary>
    /// Имя сервиса
    /// </summary>
    public string ServiceName
    {
        get => GetParam<string>("ServiceName");
        set => SetParam("ServiceName", value);
    }

    /// <summary>
    /// Имя метода
    /// </summary>
    public string MethodName
    {
        get => GetParam<string>("MethodName");
        set => SetParam("MethodName", value);
    }
}
