/*
 * Holds a list-of-values domain whose entries each have a code, a name and a default flag. The
 * entries are loaded from a DomainDescription's DomainValue children. DomainDescription and
 * DomainValue keep their properties in the ParametrizedObject parameter dictionary. The metadata
 * has no table of its own, so TableName is an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

[Serializable]
public class DomainDescription(IDictionary<string, object> parameters) : ParametrizedObject(parameters)
{
    public string Name
    {
        get => GetParameter<string>();
        set => SetParameter(value);
    }

    public string LocalName
    {
        get => GetParameter<string>();
        set => SetParameter(value);
    }
}

[Serializable]
public class DomainValue(IDictionary<string, object> parameters) : ParametrizedObject(parameters)
{
    public int Code
    {
        get => GetParameter<int>();
        set => SetParameter(value);
    }

    public string Name
    {
        get => GetParameter<string>();
        set => SetParameter(value);
    }

    public bool IsDefault
    {
        get => GetParameter<bool>();
        set => SetParameter(value);
    }
}

[Serializable]
public class DomainMetadata : BaseMetadata
{
    private readonly List<DomainValue> _values = new();
    public IList<DomainValue> Values => _values;

    private static readonly string CodeFieldName = "Code";
    private static readonly string NameFieldName = "Name";

    public string CodeField => CodeFieldName;
    public string NameField => NameFieldName;

    public DomainMetadata(string objectName, string localName, string appContextName) : base(objectName, localName, appContextName, null, false, false, null, null)
    {
        TableName = string.Empty;
    }

    public void UpdateMetadata(DomainDescription domain)
    {
        // Values are appended to those already held, so calling this twice with the same
        // description adds the entries again.
        foreach (var domainValue in domain.GetChildren<DomainValue>())
        {
            Values.Add(domainValue);
        }

        // If values exist and none is flagged, the first one becomes the default; several flagged
        // defaults are left as they are. The list holds the description's own objects, so the flag
        // is also written into the description's child.
        if (Values.All(v => !v.IsDefault) && Values.Count > 0)
        {
            Values[0].IsDefault = true;
        }
    }
}
