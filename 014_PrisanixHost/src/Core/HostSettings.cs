using System;
using Prisanix.UI.WinForms.Controls;

// Host.setting is read by ParametrizedObject, which looks for its types only in marked assemblies.
[assembly: Prisanix.Core.HaveParametrizedObject]

namespace Prisanix.Host.Core;

/// <summary>
/// Settings of the host (Host.setting): the connection settings of <see cref="ServerConfig"/>
/// plus the port that the server is served on and whether it starts by itself.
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
}
