/*
 * Permission entry for constants that holds per-field property permissions; both constructors only
 * pass through to the base.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Users;

[Serializable]
public class ConstantsPermission : PropertiesOwnerPermission
{
    public ConstantsPermission(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public ConstantsPermission(string objName) : base(objName)
    {
    }
}
