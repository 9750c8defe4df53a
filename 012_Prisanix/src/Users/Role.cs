/*
 * Describes user roles: a name, a code and a document edit period, plus children holding
 * permissions, linked permission sets, extension data, markers and interfaces, with artificial
 * permissions kept in a private list. Query methods answer which documents or dictionaries a role
 * may use, what rights it has on one of them, and what right it has on a single field. Field
 * rights fall back from explicit property permissions to rights derived from the object's own
 * flags. AdminRole short-circuits every query with full rights. Roles are saved as XML under a
 * Roles root, one tree per role, and loaded back through LoadFromStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Users;

/// <summary>
/// Built-in role: every query in Role checks for this type first and grants full rights, and
/// CloneWithoutPerms returns this same instance.
/// </summary>
[Serializable]
public class AdminRole : Role
{
    public AdminRole()
    {
        Name = "#Users/Administrator";
        // Zero keeps HasDocEditPeriod false, since that property needs a value above 0.
        DocEditPeriod = 0;
        Code = Guid.Empty;
        ChildObjects.Add(new MarkerDescription("Admin"));
    }
}

[Serializable]
[ParametrizedAlias("RoleDescription")]
public class Role : ParametrizedObject
{
    /// <summary>
    /// Holds permissions added through AddArtifical. They are seen through Permissions but sit
    /// outside ChildObjects, and CloneWithoutPerms does not carry them over.
    /// </summary>
    private readonly List<Permission> _artificalPermissions = new List<Permission>();

    public Role()
    {
    }

    public Role(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    /// <summary>
    /// Plain property that is not stored in the parameter dictionary, so a role built from
    /// Parameters, as in CloneWithoutPerms, starts with Locked false.
    /// </summary>
    public bool Locked { get; set; }

    public Guid Code
    {
        get => GetParameter<Guid>("Code");
        set => SetParameter(value, "Code");
    }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public string Description
    {
        get => GetParameter<string>("Description");
        set => SetParameter(value, "Description");
    }

    public int DocEditPeriod
    {
        get => GetParameter<int>("DocEditPeriod");
        set => SetParameter(value, "DocEditPeriod");
    }

    /// <summary>
    /// True only when the parameter is present and positive; a missing value and 0 both mean there
    /// is no period.
    /// </summary>
    public bool HasDocEditPeriod => HaveParam("DocEditPeriod") && GetParam<int>("DocEditPeriod") > 0;
    public IEnumerable<Permission> Permissions => GetChildren<Permission>().Union(_artificalPermissions);

    public IEnumerable<RolePermissionsSet> PermissionsSets => GetChildren<RolePermissionsSet>();

    public IEnumerable<RoleExtData> ExtData => GetChildren<RoleExtData>();

    public IEnumerable<MarkerDescription> Markers => GetChildren<MarkerDescription>();

    public IEnumerable<RoleInterface> Interfaces => GetChildren<RoleInterface>();

    public void AddArtifical(Permission perm)
    {
        _artificalPermissions.Add(perm);
    }

    public void RemoveArtifical(Permission perm)
    {
        if (perm != null)
            _artificalPermissions.Remove(perm);
    }

    /// <summary>
    /// Matches by reference, unlike PermissionsSet.IsArtifical, which matches by ObjectName.
    /// </summary>
    public bool IsArtifical(Permission perm)
    {
        return _artificalPermissions.Any(p => p == perm);
    }

    /// <summary>
    /// Admin gets every document in metadata. For other roles, a permission qualifies when its Type
    /// holds all bits of the requested value and the document still exists in metadata. Asking for
    /// Read | Edit needs both bits, and asking for None (0) matches every document permission.
    /// </summary>
    public IEnumerable<string> GetDocumentsWhichCanBe(KAppContext context,
        DocumentPermission.PermissionType permission)
    {
        if (this is AdminRole)
            return context.Metadata.Documents.Select(d => d.ObjectName);

        return Permissions.OfType<DocumentPermission>()
            .Where(p => (p.Type & permission) == permission)
            .Where(p => context.Metadata.Documents.Any(d => d.ObjectName == p.ObjectName)).Select(p => p.ObjectName);
    }

    /// <summary>
    /// Applies the same rule as for documents, against dictionary permissions and dictionary
    /// metadata.
    /// </summary>
    public IEnumerable<string> GetDictionariesWhichCanBe(KAppContext context,
        DictionaryPermission.PermissionType permission)
    {
        if (this is AdminRole)
            return context.Metadata.Dictionaries.Select(d => d.ObjectName);

        return Permissions.OfType<DictionaryPermission>()
            .Where(p => (p.Type & permission) == permission)
            .Where(p => context.Metadata.Dictionaries.Any(d => d.ObjectName == p.ObjectName)).Select(p => p.ObjectName);
    }

    /// <summary>
    /// Admin gets the full flag set. For other roles, the first permission with that name, explicit
    /// or artificial, supplies Type; if there is none, a throwaway permission yields None.
    /// </summary>
    public DictionaryPermission.PermissionType GetPermissionTypeForDictionary(string dictName)
    {
        if (this is AdminRole)
            return DictionaryPermission.PermissionType.Read | DictionaryPermission.PermissionType.Edit |
                   DictionaryPermission.PermissionType.Create
                   | DictionaryPermission.PermissionType.Delete |
                   DictionaryPermission.PermissionType.AddAttachments |
                   DictionaryPermission.PermissionType.ReadAttachments
                   | DictionaryPermission.PermissionType.DeleteAttachments;
        return (Permissions.OfType<DictionaryPermission>()
                   .FirstOrDefault(d => d.ObjectName == dictName) ??
               new DictionaryPermission(dictName, DictionaryPermission.PermissionType.None)).Type;
    }

    /// <summary>
    /// Works as for dictionaries, with registration rights added to the admin set.
    /// </summary>
    public DocumentPermission.PermissionType GetPermissionTypeForDocument(string docName)
    {
        if (this is AdminRole)
            return DocumentPermission.PermissionType.Read | DocumentPermission.PermissionType.Edit |
                   DocumentPermission.PermissionType.Create
                   | DocumentPermission.PermissionType.Delete |
                   DocumentPermission.PermissionType.Registration
                   | DocumentPermission.PermissionType.UnRegistration | DocumentPermission.PermissionType.AddAttachments |
                   DocumentPermission.PermissionType.ReadAttachments
                   | DocumentPermission.PermissionType.DeleteAttachments;
        return (Permissions.OfType<DocumentPermission>().FirstOrDefault(d => d.ObjectName == docName) ??
                new DocumentPermission(docName, DocumentPermission.PermissionType.None)).Type;
    }

    /// <summary>
    /// Copies the parameters and every non-permission child into a new Role; artificial permissions
    /// and Locked are not copied. For AdminRole the same instance comes back, so changes made to
    /// the result change the admin role.
    /// </summary>
    public Role CloneWithoutPerms()
    {
        if (this is AdminRole)
            return this;

        var ret = new Role(Parameters);
        foreach (var child in ChildObjects)
            if (child is not Permission)
                ret.ChildObjects.Add(child);
        return ret;
    }

    public static IList<Role> LoadFromFile(
        string fileName, KAppContext context)
    {
        IList<Role> ret;
        // The stream is closed once LoadFromStream returns, including when it throws.
        using (var stream = File.OpenRead(fileName))
            ret = LoadFromStream<Role>(stream);

        return ret;
    }

    /// <summary>
    /// Builds an XML document with a utf-8 declaration and a Roles root, and writes one tree per
    /// role under it with WriteTree. It then saves the document to fileName, replacing any existing
    /// file.
    /// </summary>
    public static void SaveRoles(IList<Role> roles,
        string fileName)
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
        doc.AppendChild(doc.CreateElement("Roles"));

        foreach (var role in roles)
            WriteTree(role, doc.DocumentElement);

        doc.Save(fileName);
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Overlays role2's permissions onto role1 by ObjectName, as MergePermissionsSets does, without
    /// touching other children or parameters. role2's artificial permissions are added to role1 as
    /// child objects.
    /// </summary>
    public static void MergeRoles(Role role1, Role role2)
    {
        foreach (var perm2 in role2.Permissions)
        {
            var perm1 = role1.Permissions.FirstOrDefault(p => p.ObjectName == perm2.ObjectName);

            if (perm1 != null)
                role1.ChildObjects.Remove(perm1);

            role1.ChildObjects.Add(perm2);
        }
    }

    /// <summary>
    /// Resolves the right on one field. param is matched against metadata fields with LikeIs, and
    /// the result carries the field's FieldName, or param itself when nothing matches. With fact
    /// set, only child permissions count and a missing property permission means None. Without
    /// fact, artificial permissions count too, and a missing property falls back to Edit when the
    /// object grants Edit or Create, else to Read. Admin always gets Edit.
    /// </summary>
    public PropertyPermission GetPropertyPermission(BaseMetadata metadata, string param, bool fact = false,
        int tableIndex = -1)
    {
        if (this is AdminRole)
            return new PropertyPermission(param, PropertyPermission.PermissionType.Edit);

        switch (metadata)
        {
            // Only dictionaries and documents are handled. Any other metadata, an unknown field,
            // or no permission for the object falls through to None.
            case DictionaryMetadata dict when dict.Fields.FirstOrDefault(f =>
                f.LikeIs(param)) is { } field:
            {
                var perm = (fact
                    ? GetChildren<DictionaryPermission>()
                    : Permissions.OfType<DictionaryPermission>()).FirstOrDefault(p => p.ObjectName == metadata.ObjectName);

                if (perm != null)
                {
                    var permProp = perm.Properties.FirstOrDefault(p => p.Name == field.FieldName);

                    switch (permProp)
                    {
                        case null when fact:
                            return new PropertyPermission(field.FieldName, PropertyPermission.PermissionType.None);
                        case null when perm.Type.HasFlag(DictionaryPermission.PermissionType.Edit)
                                       || perm.Type.HasFlag(DictionaryPermission.PermissionType.Create):
                            permProp = new PropertyPermission(field.FieldName,
                                PropertyPermission
                                    .PermissionType.Edit);
                            break;
                        case null:
                            permProp = new PropertyPermission(field.FieldName,
                                PropertyPermission
                                    .PermissionType.Read);
                            break;
                    }

                    // An explicit property permission is returned as stored, whatever the object
                    // flags say.
                    return permProp;
                }

                break;
            }
            // The field is looked up in the document's own fields first, then in its common
            // fields.
            case DocumentMetadata doc when (doc.Fields.FirstOrDefault(f => f.LikeIs(param)) ??
                                            doc.CommonMetaData.Fields.FirstOrDefault(f => f.LikeIs(param))) is
                                           { } field:
            {
                var perm = (fact
                    ? GetChildren<DocumentPermission>()
                    : Permissions.OfType<DocumentPermission>()).FirstOrDefault(p => p.ObjectName == metadata.ObjectName);

                if (perm != null)
                {
                    // -1 selects header fields; any other value is a table Index.
                    if (tableIndex == -1)
                    {
                        var permProp = perm.Properties.FirstOrDefault(p => p.Name == field.FieldName);

                        switch (permProp)
                        {
                            case null when fact:
                                return new PropertyPermission(field.FieldName,
                                    PropertyPermission.PermissionType.None);
                            case null when perm.Type.HasFlag(DocumentPermission.PermissionType.Edit)
                                           || perm.Type.HasFlag(DocumentPermission.PermissionType.Create):
                                permProp = new PropertyPermission(field.FieldName,
                                    PropertyPermission
                                        .PermissionType.Edit);
                                break;
                            case null:
                                permProp = new PropertyPermission(field.FieldName,
                                    PropertyPermission
                                        .PermissionType.Read);
                                break;
                        }

                        return permProp;
                    }

                    {
                        // Example: tableIndex 2 with no DocTablePermission of Index 2 skips to the
                        // object-level fallback below, which ignores fact and grants Edit or Read
                        // from the document flags.
                        var tablePerm = perm.Tables.FirstOrDefault(t => t.Index == tableIndex);

                        if (tablePerm != null)
                        {
                            var permProp = tablePerm.Properties.FirstOrDefault(p => p.Name == field.FieldName);

                            switch (permProp)
                            {
                                case null when fact:
                                    return new PropertyPermission(field.FieldName,
                                        PropertyPermission.PermissionType.None);
                                case null when perm.Type.HasFlag(DocumentPermission.PermissionType.Edit)
                                               || perm.Type.HasFlag(DocumentPermission.PermissionType.Create):
                                    permProp = new PropertyPermission(field.FieldName,
                                        PropertyPermission
                                            .PermissionType.Edit);
                                    break;
                                case null:
                                    permProp = new PropertyPermission(field.FieldName,
                                        PropertyPermission
                                            .PermissionType.Read);
                                    break;
                            }

                            return permProp;
                        }

                        return perm.Type.HasFlag(DocumentPermission.PermissionType.Edit)
                               || perm.Type.HasFlag(DocumentPermission.PermissionType.Create)
                            ? new PropertyPermission(field.FieldName, PropertyPermission.PermissionType.Edit)
                            : new PropertyPermission(field.FieldName, PropertyPermission.PermissionType.Read);
                    }
                }

                break;
            }
        }

        // Reached when the object has no matching permission or the field is not found; the
        // returned name is param exactly as given.
        return new PropertyPermission(param, PropertyPermission.PermissionType.None);
    }
}
