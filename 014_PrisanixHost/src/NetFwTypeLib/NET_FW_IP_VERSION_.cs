namespace NetFwTypeLib;

/// <summary>IP versions of the Windows firewall type library (used by INetFwAuthorizedApplication.IpVersion).</summary>
public enum NET_FW_IP_VERSION_
{
    NET_FW_IP_VERSION_V4 = 0,
    NET_FW_IP_VERSION_V6 = 1,
    NET_FW_IP_VERSION_ANY = 2,
    NET_FW_IP_VERSION_MAX = 3
}
