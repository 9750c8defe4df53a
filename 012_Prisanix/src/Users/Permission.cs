/*
 * Defines the permission model. Permission names a target object, PropertiesOwnerPermission adds
 * per-field PropertyPermission children, and PropertyPermission holds a field name plus flag
 * rights. Every value lives in the ParametrizedObject parameter dictionary under a fixed key, so
 * the name-based constructors start from an empty dictionary and then set those keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public abstract class Permission : ParametrizedObject
{
    protected Permission(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    protected Permission(string objName) : this(new Dictionary<string, object>())
    {
        ObjectName = objName;
    }

    public string ObjectName
    {
        get => GetParameter<string>("ObjectName");
        set => SetParameter(value, "ObjectName");
    }

    public override string ToString()
    {
        return ObjectName;
    }
}

[Serializable]
public class PropertyPermission : ParametrizedObject
{
    public PropertyPermission(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public PropertyPermission(string name, PermissionType type) : this(new Dictionary<string, object>())
    {
        Type = type;

        Name = name;
    }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public PermissionType Type
    {
        get => GetParameter<PermissionType>("Type");
        set => SetParameter(value, "Type");
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// These are flags, so rights combine: Read | Edit is 3, Denied is a separate bit 4, and None
    /// is 0.
    /// </summary>
    [Flags]
    [Serializable]
    public enum PermissionType
    {
        None = 0,
        Read = 1,
        Edit = 2,
        Denied = 4
    }
}

[Serializable]
public abstract class PropertiesOwnerPermission : Permission
{
    protected PropertiesOwnerPermission(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    protected PropertiesOwnerPermission(string objName) : base(objName)
    {
    }

    public IEnumerable<PropertyPermission> Properties => GetChildren<PropertyPermission>();

    /// <summary>
    /// True when there are no PropertyPermission children, whatever other children the object
    /// holds.
    /// </summary>
    public virtual bool IsEmpty()
    {
        return !Properties.Any();
    }
}
