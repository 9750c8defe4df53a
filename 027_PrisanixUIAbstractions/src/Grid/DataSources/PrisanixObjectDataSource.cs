/*
 * Shows one BaseObject as a property sheet: each grid row is one metadata field, with a "Field"
 * column holding its display name and a "Value" column holding its value. The constructor builds
 * the field lists once. A ConstantsObject gets the constants' fields that the current user may
 * read. A DictionaryObject gets its readable fields minus service fields, fields of the other kind
 * (group or element), and parent-level fields. Any other object gets empty lists and so no rows.
 * Only "Value" is writable, and not for read-only fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Grid data source backed by a <see cref="BaseObject"/> — ConstantsObject or DictionaryObject.
/// </summary>
internal sealed class PrisanixObjectDataSource : GridDataSourceBase
{
    /// <summary>
    /// Fields shown as rows, in row order; a row's position is its index here.
    /// </summary>
    private readonly List<Field> _fields;
    /// <summary>
    /// Fields the current user may not edit; they are checked only on write, so readable ones still
    /// show as rows.
    /// </summary>
    private readonly List<Field> _readOnlyFields;

    public PrisanixObjectDataSource(object readDataSource) : base(readDataSource)
    {
        List<Field>? fields = null;
        List<Field>? readOnlyFields = null;

        if (readDataSource is ConstantsObject)
        {
            // The constants metadata is cast to BaseMetadata to query fields per user; a field is
            // kept if it has a FieldName or a LocalName.
            fields = ((BaseMetadata)KApp.Context.Metadata.Constants)
                .GetReadableFields(KApp.Context.Users.CurrentUser)
                .Where(f => !string.IsNullOrEmpty(f.FieldName) || !string.IsNullOrEmpty(f.LocalName))
                .ToList();

            readOnlyFields = ((BaseMetadata)KApp.Context.Metadata.Constants)
                .GetReadOnlyFields(KApp.Context.Users.CurrentUser)
                .ToList();
        }
        else if (readDataSource is DictionaryObject obj)
        {
            DictionaryMetadata md = obj.MetaData;

            readOnlyFields = ((BaseMetadata)md)
                .GetReadOnlyFields(KApp.Context.Users.CurrentUser)
                .ToList();

            // Drops the deleted, owner, group-flag, last-update and code fields, matched with
            // LikeIs. The name field is kept only as a StringField with MaxLength above 1, so
            // MaxLength 0 or 1 hides it.
            fields = ((BaseMetadata)md)
                .GetReadableFields(KApp.Context.Users.CurrentUser)
                .Where(f => !f.LikeIs(DictionaryMetadata.DeletedFieldName)
                            && !f.LikeIs(DictionaryMetadata.OwnerFieldName)
                            && !f.LikeIs(DictionaryMetadata.IsGroupFieldName))
                .Where(f => !f.LikeIs(md.LastUpdateField) && !f.LikeIs(DictionaryMetadata.CodeFieldName))
                .Where(f => !f.LikeIs(DictionaryMetadata.NameFieldName)
                            || f is StringField { MaxLength: > 1 })
                .ToList();

            // A group hides element-only fields and an element hides group-only fields, compared
            // with Equals.
            fields = obj.IsGroup
                ? fields.Where(f => !md.OnlyElementFields.Any(ef => Equals(ef, f))).ToList()
                : fields.Where(f => !md.OnlyGroupFields.Any(gf => Equals(gf, f))).ToList();

            // Removes parent fields numbered 1 through CountOfLevels; with 3 levels, that is
            // ParentFieldName plus "1", "2" and "3".
            for (int i = 1; i <= md.CountOfLevels; i++)
                fields = fields.Where(f => !f.LikeIs(DictionaryMetadata.ParentFieldName + i)).ToList();
        }

        // A source that is neither of the two types leaves both lists null, which become empty
        // here.
        _fields = fields ?? new List<Field>();
        _readOnlyFields = readOnlyFields ?? new List<Field>();
    }

    public BaseObject? Object => (BaseObject?)RealDataSource;

    /// <summary>
    /// The row count is the number of fields.
    /// </summary>
    protected override int GetRawCount() => _fields.Count;

    public override object? GetRawData(int position, string? fieldName)
    {
        // Positions past the end give null; for example, position 7 with 5 fields.
        Field? field = _fields.Skip(position).FirstOrDefault();
        if (field is null) return null;
        // "Field" uses the localized LocalName and falls back to FieldName when localization
        // returns null; "Value" returns the object's indexer result; any other column gives null.
        return fieldName switch
        {
            "Field" => GridLocalization.Localize(field.LocalName) ?? field.FieldName,
            "Value" => Object![field.FieldName],
            _ => null
        };
    }

    /// <summary>
    /// Every row maps to the same object.
    /// </summary>
    public override object? GetRawRow(int position) => Object;

    public override object? SetRawData(int position, string? fieldName, object? data)
    {
        Field? field = _fields.Skip(position).FirstOrDefault();
        // Writes only when the field exists, is not in the read-only list, and the column is
        // "Value".
        if (field is not null && !_readOnlyFields.Any(f => Equals(f, field))
            && fieldName == "Value")
        {
            Object![field.FieldName].SetValue(data);
        }
        // Returns the object even when nothing was written.
        return Object;
    }
}
