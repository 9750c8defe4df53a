/*
 * Key and text pair attached to a role as a child, with both values kept in the parameter
 * dictionary under the keys Key and Data.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public class RoleExtData : ParametrizedObject
{
    public RoleExtData(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public string Key
    {
        get => GetParameter<string>("Key");
        set => SetParameter(value, "Key");
    }

    public string Data
    {
        get => GetParameter<string>("Data");
        set => SetParameter(value, "Data");
    }
}
