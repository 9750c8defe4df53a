/*
 * Holds a named set of permissions plus optional default rights for constants, dictionaries and
 * documents, and expands those defaults into concrete permissions. Permissions stored as child
 * objects sit alongside artificial ones kept in a private list, and Permissions returns both.
 * MergePermissionsSets lays one set over another and replaces permissions with the same object
 * name. GenerateDefaultPermissions walks the application metadata and creates an artificial
 * permission, with one property permission per field, for each object the set does not already
 * cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;

namespace Prisanix.Users;

[Serializable]
public class PermissionsSet : ParametrizedObject
{
    /// <summary>
    /// Holds permissions added at run time by AddArtifical. They are kept outside ChildObjects, so
    /// they are seen through Permissions but are not part of the child object list.
    /// </summary>
    private readonly List<Permission> _artificalPermissions = new List<Permission>();

    public PermissionsSet(IDictionary<string, object> parameters)
        : base(parameters)
    {
    }

    public string Name
    {
        get => GetParameter<string>("Name");
        set => SetParameter(value, "Name");
    }

    public PropertyPermission.PermissionType DefaultConstantsPermissions
    {
        get => GetParameter<PropertyPermission.PermissionType>("DefaultConstantsPermissions");
        set => SetParameter(value, "DefaultConstantsPermissions");
    }

    public DictionaryPermission.PermissionType DefaultDictionariesPermissions
    {
        get => GetParameter<DictionaryPermission.PermissionType>("DefaultDictionariesPermissions");
        set => SetParameter(value, "DefaultDictionariesPermissions");
    }

    public DocumentPermission.PermissionType DefaultDocumentsPermissions
    {
        get => GetParameter<DocumentPermission.PermissionType>("DefaultDocumentsPermissions");
        set => SetParameter(value, "DefaultDocumentsPermissions");
    }

    /// <summary>
    /// Yields child permissions first, then artificial ones. Union drops any item equal to one
    /// already yielded, using the element type's equality.
    /// </summary>
    public IEnumerable<Permission> Permissions => GetChildren<Permission>().Union(_artificalPermissions);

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
    /// Matches on ObjectName, not on the instance, so any artificial permission for the same object
    /// counts. perm is dereferenced, so it must not be null.
    /// </summary>
    public bool IsArtifical(Permission perm)
    {
        return _artificalPermissions.Any(p => p.ObjectName == perm.ObjectName);
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Overlays set2 onto set1 in place. Each default right is copied only when HaveParam reports
    /// it for set2, so a default that set2 lacks leaves set1's value alone.
    /// </summary>
    public static void MergePermissionsSets(PermissionsSet set1, PermissionsSet set2)
    {
        if (set2.HaveParam<PermissionsSet, PropertyPermission.PermissionType>(p =>
                p.DefaultConstantsPermissions))
        {
            set1.DefaultConstantsPermissions = set2.DefaultConstantsPermissions;
        }

        if (set2.HaveParam<PermissionsSet, DictionaryPermission.PermissionType>(p =>
                p.DefaultDictionariesPermissions))
        {
            set1.DefaultDictionariesPermissions = set2.DefaultDictionariesPermissions;
        }

        if (set2.HaveParam<PermissionsSet, DocumentPermission.PermissionType>(p =>
                p.DefaultDocumentsPermissions))
        {
            set1.DefaultDocumentsPermissions = set2.DefaultDocumentsPermissions;
        }


        // set2.Permissions includes its artificial entries, so those are added to set1 as child
        // objects. For each one, a set1 permission with the same ObjectName is removed from
        // ChildObjects before perm2 is added, so set2 wins for each object name.
        foreach (var perm2 in set2.Permissions)
        {
            var perm1 = set1.Permissions.FirstOrDefault(p => p.ObjectName == perm2.ObjectName);

            if (perm1 != null)
                set1.ChildObjects.Remove(perm1);

            set1.ChildObjects.Add(perm2);
        }
    }

    /// <summary>
    /// Fills in the permissions implied by the set's defaults, handling each of the three kinds
    /// only when HaveParam reports its default. Lookups go through Permissions, which includes
    /// artificial entries, so a second call finds what the first call generated and adds nothing
    /// new.
    /// </summary>
    public static void GenerateDefaultPermissions(PermissionsSet permSet, KAppContext context)
    {
        if (permSet.HaveParam<PermissionsSet, PropertyPermission.PermissionType>(p =>
                p.DefaultConstantsPermissions))
        {
            // Any ConstantsPermission counts, whatever its ObjectName. Only one is built, and it
            // is named after the constants metadata object.
            var constantsPermission = permSet.Permissions.OfType<ConstantsPermission>().FirstOrDefault();

            if (constantsPermission == null)
            {
                constantsPermission = new ConstantsPermission(context.Metadata.Constants.ObjectName);

                foreach (var field in context.Metadata.Constants.Fields)
                {
                    // Edit is granted as Read | Edit, and only to fields that are not system
                    // defined. All other fields fall to the Read test. So with a default of Edit
                    // alone (2), a system-defined field gets None; with Read | Edit (3), it gets
                    // Read.
                    if (permSet.DefaultConstantsPermissions
                            .HasFlag(PropertyPermission.PermissionType.Edit) && !field.SystemDefined)
                        constantsPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                            PropertyPermission.PermissionType.Read | PropertyPermission.PermissionType.Edit));
                    else if (permSet.DefaultConstantsPermissions.HasFlag(PropertyPermission.PermissionType.Read))
                        constantsPermission.ChildObjects.Add(
                            new PropertyPermission(field.FieldName, PropertyPermission.PermissionType.Read));
                    else
                        constantsPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                            PropertyPermission.PermissionType.None));
                }

                // The new permission goes into the artificial list, not into ChildObjects.
                permSet.AddArtifical(constantsPermission);
            }
        }

        if (permSet.HaveParam<PermissionsSet, DictionaryPermission.PermissionType>(p =>
                p.DefaultDictionariesPermissions))
        {
            // Builds one DictionaryPermission per dictionary in metadata, matched by ObjectName.
            // Existing permissions, explicit or artificial, are left as they are.
            foreach (var metadata in context.Metadata.Dictionaries)
            {
                var dictPermission = permSet.Permissions.OfType<DictionaryPermission>()
                    .FirstOrDefault(p => p.ObjectName == metadata.ObjectName);

                if (dictPermission == null)
                {
                    // The object-level rights are the default itself; the loop below only derives
                    // per-field rights from it.
                    dictPermission = new DictionaryPermission(metadata.ObjectName,
                        permSet.DefaultDictionariesPermissions);

                    foreach (var field in metadata.Fields)
                    {
                        // Unlike constants, there is no SystemDefined check. Edit in the default
                        // gives every field Read | Edit; otherwise Read gives Read; otherwise the
                        // field gets None.
                        if (permSet.DefaultDictionariesPermissions
                            .HasFlag(DictionaryPermission.PermissionType.Edit))
                            dictPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.Read |
                                PropertyPermission.PermissionType.Edit));
                        else if (permSet.DefaultDictionariesPermissions
                                     .HasFlag(DictionaryPermission.PermissionType.Read))
                            dictPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.Read));
                        else
                            dictPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.None));
                    }

                    permSet.AddArtifical(dictPermission);
                }
            }
        }

        if (permSet.HaveParam<PermissionsSet, DocumentPermission.PermissionType>(p =>
                p.DefaultDocumentsPermissions))
        {
            foreach (var metadata in context.Metadata.Documents)
            {
                var docPermission = permSet.Permissions.OfType<DocumentPermission>()
                    .FirstOrDefault(p => p.ObjectName == metadata.ObjectName);

                if (docPermission == null)
                {
                    docPermission = new DocumentPermission(metadata.ObjectName, permSet.DefaultDocumentsPermissions);
                    // The fields are the document's own plus the common document fields. Union
                    // drops items already yielded, using the field type's equality.
                    foreach (var field in metadata.Fields.Union(context.Metadata.CommonDocuments.Fields))
                    {
                        if (permSet.DefaultDocumentsPermissions.HasFlag(DocumentPermission.PermissionType.Edit))
                            docPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.Read | PropertyPermission.PermissionType.Edit));
                        else if (permSet.DefaultDocumentsPermissions.HasFlag(DocumentPermission.PermissionType
                                     .Read))
                            docPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.Read));
                        else
                            docPermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                PropertyPermission.PermissionType.None));
                    }

                    // Each table gets a DocTablePermission keyed by document name and table Index.
                    // Its per-field rights follow the same Edit, Read, None order, and it is added
                    // as a child of the document permission.
                    foreach (var tableMetadata in metadata.Tables)
                    {
                        var tablePermission = new DocTablePermission(metadata.ObjectName, tableMetadata.Index);

                        foreach (var field in tableMetadata.Fields)
                        {
                            if (permSet.DefaultDocumentsPermissions.HasFlag(DocumentPermission.PermissionType.Edit))
                                tablePermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                    PropertyPermission.PermissionType.Read | PropertyPermission.PermissionType.Edit));
                            else if (permSet.DefaultDocumentsPermissions.HasFlag(DocumentPermission.PermissionType
                                         .Read))
                                tablePermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                    PropertyPermission.PermissionType.Read));
                            else
                                tablePermission.ChildObjects.Add(new PropertyPermission(field.FieldName,
                                    PropertyPermission.PermissionType.None));
                        }

                        docPermission.ChildObjects.Add(tablePermission);
                    }

                    // The whole tree, tables included, is registered as a single artificial
                    // permission.
                    permSet.AddArtifical(docPermission);
                }
            }
        }
    }
}
