/*
 * Links a role to a permissions set by name with an order value. The name-based constructor stores
 * both values as parameters; the other takes an existing dictionary as is.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public class RolePermissionsSet : ParametrizedObject
{
    public RolePermissionsSet(string name, int order)
    {
        Name = name;
        Order = order;
    }

    public RolePermissionsSet(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public int Order
    {
        get => GetParameter<int>("Order");
        set => SetParameter(value, "Order");
    }
}
