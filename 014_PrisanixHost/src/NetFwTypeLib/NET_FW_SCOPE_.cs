namespace NetFwTypeLib;

/// <summary>Address scopes of the Windows firewall type library (used by INetFwAuthorizedApplication.Scope).</summary>
public enum NET_FW_SCOPE_
{
    NET_FW_SCOPE_ALL = 0,
    NET_FW_SCOPE_LOCAL_SUBNET = 1,
    NET_FW_SCOPE_CUSTOM = 2,
    NET_FW_SCOPE_MAX = 3
}
