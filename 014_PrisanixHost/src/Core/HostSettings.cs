using System;
using System.Collections.Generic;
using Prisanix.Host.Http;
using Prisanix.UI.WinForms.Controls;

// Host.setting is read by ParametrizedObject, which looks for its types only in marked assemblies.
[assembly: Prisanix.Core.HaveParametrizedObject]

namespace Prisanix.Host.Core;

/// <summary>
/// Settings of the host (Host.setting): the connection settings of <see cref="ServerConfig"/>
/// plus the port that the server is served on, whether it starts by itself, the service methods
/// served as HTTP routes and the scheduled jobs.
/// </summary>
[Serializable]
public class HostSettings : ServerConfig
{
    protected override void OnLoad()
    {
        // Missing port: the port that clients use by default (ClientConfig.GrpcPort).
        if (!HaveParam(nameof(Port)))
        {
            Port = 5601;
        }

        base.OnLoad();
    }

    public int Port
    {
        get => GetParameter<int>();
        set => SetParameter(value);
    }

    public bool AutoStart
    {
        get => GetParameter<bool>();
        set => SetParameter(value);
    }

    /// <summary>Service methods served as HTTP routes (MethodsModule).</summary>
    public IEnumerable<HttpSettings> HttpSettings => GetChildren<HttpSettings>();

    /// <summary>Jobs run on their schedules (SimpleJob).</summary>
    public IEnumerable<JobSettings> Jobs => GetChildren<JobSettings>();
}
