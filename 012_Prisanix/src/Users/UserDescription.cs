/*
 * User entry with a name and a Guid code, both read from and written to the parameter dictionary.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public class UserDescription : ParametrizedObject
{
    public UserDescription(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public Guid Code
    {
        get => GetParameter<Guid>("Code");
        set => SetParameter(value, "Code");
    }
}
