/*
 * Describes application objects and their fields as named parameters held by ParametrizedObject,
 * read and written through GetParameter and SetParameter. An object's fields and attachment
 * settings are child nodes, not parameters. Object lists are read from a file through
 * LoadFromStream and saved as an XML file under an Objects root. BaseMetadata.CreateField turns
 * each FieldDescription into a Field, and AttachmentMetadata.UpdateMetadata adds attachment fields
 * that way.
 */
using System.Collections.Generic;
using System.Xml;
using Prisanix.Core;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

[Serializable]
public class ObjectDescription : ParametrizedObject
{
    public ObjectDescription()
    {
    }
    public ObjectDescription(IDictionary<string, object> parameters) : base(parameters) { }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public string LocalName
    {
        get => GetParameter<string>("LocalName");
        set => SetParameter(value, "LocalName");
    }

    public string TableName
    {
        get => GetParameter<string>("TableName");
        set => SetParameter(value, "TableName");
    }

    /// <summary>
    /// First attachment child, or null when the object has none; any further attachment children
    /// are ignored.
    /// </summary>
    public AttachmentObjectDescription Attachments => GetChildren<AttachmentObjectDescription>().FirstOrDefault();

    /// <summary>
    /// Each child field description; AttachmentMetadata.UpdateMetadata passes every one through
    /// CreateField and AddField.
    /// </summary>
    public IEnumerable<FieldDescription> Fields => GetChildren<FieldDescription>();

    public static IList<ObjectDescription> LoadFromFile(string fileName)
    {
        // The using block closes the file once loading returns or throws.
        using (var fs = File.OpenRead(fileName))
        {
            return LoadFromStream<ObjectDescription>(fs);
        }
    }

    public static void Save(IList<ObjectDescription> objects, string fileName)
    {
        // A new document is built on each call, so saving overwrites the file with just the given
        // objects.
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
        doc.AppendChild(doc.CreateElement("Objects"));
        // Each object and its children are written as a subtree under the Objects root.
        foreach (var o in objects) ParametrizedObject.WriteTree(o, doc.DocumentElement);
        doc.Save(fileName);
    }
}

[Serializable]
public class FieldDescription : ParametrizedObject
{
    public FieldDescription()
    {
    }
    public FieldDescription(IDictionary<string, object> parameters) : base(parameters) { }

    public string LocalName
    {
        get => GetParameter<string>("LocalName");
        set => SetParameter(value, "LocalName");
    }

    public string FieldName
    {
        get => GetParameter<string>("FieldName");
        set => SetParameter(value, "FieldName");
    }

    /// <summary>
    /// Becomes the Field's database name; AddField compares it case-insensitively, so a field whose
    /// name matches an existing one, such as the system Code field, replaces it.
    /// </summary>
    public string DBFieldName
    {
        get => GetParameter<string>("DBFieldName");
        set => SetParameter(value, "DBFieldName");
    }

    /// <summary>
    /// Picks the Field subclass that CreateField builds; a value with no case there makes it throw
    /// PrisanixException.
    /// </summary>
    public FieldTypeId Type
    {
        get => GetParameter<FieldTypeId>("Type");
        set => SetParameter(value, "Type");
    }

    public string Description
    {
        get => GetParameter<string>("Description");
        set => SetParameter(value, "Description");
    }

    /// <summary>
    /// GetAllIndexes adds a single-column index on each ForSelect field outside the primary key.
    /// </summary>
    public bool ForSelect
    {
        get => GetParameter<bool>("ForSelect");
        set => SetParameter(value, "ForSelect");
    }

    /// <summary>
    /// Target object for Domain, LinkToDictionary and LinkToDocument fields; LinkToAnyDocument gets
    /// an empty target instead.
    /// </summary>
    public string LinkObjectName
    {
        get => GetParameter<string>("LinkObjectName");
        set => SetParameter(value, "LinkObjectName");
    }

    /// <summary>
    /// Passed only to String and Decimal fields; Scale goes to Decimal fields alone.
    /// </summary>
    public int Length
    {
        get => GetParameter<int>("Length");
        set => SetParameter(value, "Length");
    }

    public int Scale
    {
        get => GetParameter<int>("Scale");
        set => SetParameter(value, "Scale");
    }

    public bool IsDimension
    {
        get => GetParameter<bool>("IsDimension");
        set => SetParameter(value, "IsDimension");
    }

    public bool IsResource
    {
        get => GetParameter<bool>("IsResource");
        set => SetParameter(value, "IsResource");
    }

    /// <summary>
    /// CreateField copies this, LocalName and OnAddScript onto the field it builds, whatever its
    /// type.
    /// </summary>
    public bool IsObsolete
    {
        get => GetParameter<bool>("IsObsolete");
        set => SetParameter(value, "IsObsolete");
    }

    public bool OnlyGroup
    {
        get => GetParameter<bool>("OnlyGroup");
        set => SetParameter(value, "OnlyGroup");
    }

    public bool OnlyElement
    {
        get => GetParameter<bool>("OnlyElement");
        set => SetParameter(value, "OnlyElement");
    }

    public bool ForSearch
    {
        get => GetParameter<bool>("ForSearch");
        set => SetParameter(value, "ForSearch");
    }

    public string SearchType
    {
        get => GetParameter<string>("SearchType");
        set => SetParameter(value, "SearchType");
    }

    public int SearchResultOrder
    {
        get => GetParameter<int>("SearchResultOrder");
        set => SetParameter(value, "SearchResultOrder");
    }

    public string OnAddScript
    {
        get => GetParameter<string>("OnAddScript");
        set => SetParameter(value, "OnAddScript");
    }


    /// <summary>
    /// ServiceName and MethodName are read only for Service fields.
    /// </summary>
    public string ServiceName
    {
        get => GetParameter<string>("ServiceName");
        set => SetParameter(value, "ServiceName");
    }

    public string MethodName
    {
        get => GetParameter<string>("MethodName");
        set => SetParameter(value, "MethodName");
    }
}
