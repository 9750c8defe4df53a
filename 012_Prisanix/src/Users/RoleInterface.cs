/*
 * Refers to an interface by code with a sort order. The two-argument constructor stores both
 * values as parameters; the other takes an existing dictionary as is.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public class RoleInterface : ParametrizedObject
{
    public RoleInterface(string code, int order)
    {
        Code = code;
        Order = order;
    }

    public RoleInterface(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public string Code
    {
        get => GetParameter<string>("Code");
        set => SetParameter(value, "Code");
    }

    public int Order
    {
        get => GetParameter<int>("Order");
        set => SetParameter(value, "Order");
    }
}
