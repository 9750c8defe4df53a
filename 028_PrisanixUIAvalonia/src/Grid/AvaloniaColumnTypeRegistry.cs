/*
 * Maps a Property's field metadata to a configured grid column, keeping one column per distinct
 * field type and setting. GetOrCreate builds a key, reuses a cached column on a hit and otherwise
 * creates one, so all callers of one registry share its column instances.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

internal sealed class AvaloniaColumnTypeRegistry
{
    private readonly Dictionary<string, AvaloniaGridColumn> _cache = new(StringComparer.Ordinal);

    public AvaloniaGridColumn? GetOrCreate(Property property, IGridDataEditor? dataEditor, string fieldName)
    {
        if (property?.Field == null)
        {
            return null;
        }

        string key = BuildKey(property.Field);
        if (_cache.TryGetValue(key, out var cachedColumn))
        {
            // A cached column may have been built for another request, so its DataEditor and
            // FieldName are rebound to the current caller on every hit.
            cachedColumn.DataEditor = dataEditor;
            cachedColumn.FieldName = fieldName;
            return cachedColumn;
        }

        var column = CreateColumn(property.Field, dataEditor, fieldName);
        // Types that produce no column are not cached and are evaluated again on each call.
        if (column != null)
        {
            _cache[key] = column;
        }

        return column;
    }

    /// <summary>
    /// Keys hold what changes the created column: a Decimal of scale 2 gives "Decimal:2", a String
    /// of length 50 gives "String:50", and integer types fall back to their enum name such as
    /// "Int32". A dictionary link on the code field shares "Decimal:0" with scale-0 decimals, since
    /// both build the same decimal column.
    /// </summary>
    private static string BuildKey(Field field)
    {
        return field.TypeId switch
        {
            FieldTypeId.Decimal => $"Decimal:{((DecimalField)field).Scale}",
            FieldTypeId.LinkToDictionary => ((DictionaryField)field).DbFieldName == Metadata.DictionaryMetadata.CodeFieldName
                ? "Decimal:0"
                : $"Dict:{((DictionaryField)field).DictionaryName}",
            FieldTypeId.Domain => $"Domain:{((DomainField)field).DomainName}",
            FieldTypeId.Guid => "Guid",
            FieldTypeId.String => $"String:{((StringField)field).MaxLength}",
            _ => field.TypeId.ToString()
        };
    }

    private static AvaloniaGridColumn? CreateColumn(Field field, IGridDataEditor? dataEditor, string fieldName)
    {
        // Blob and Unknown get no column, so callers fall back to their
        // own editor and text. Any type reaching the default arm must be a StringField, or the
        // cast throws.
        AvaloniaGridColumn column = field.TypeId switch
        {
            FieldTypeId.Int32 or FieldTypeId.Int16 or FieldTypeId.Int64 or FieldTypeId.ForeignKey => new AvaloniaDecimalColumn
            {
                DecimalScale = 0
            },
            FieldTypeId.Decimal => new AvaloniaDecimalColumn
            {
                DecimalScale = ((DecimalField)field).Scale
            },
            FieldTypeId.DateTime => new AvaloniaDateTimeColumn(),
            FieldTypeId.Boolean => new AvaloniaCheckBoxColumn(),
            FieldTypeId.LinkToDictionary when ((DictionaryField)field).DbFieldName == Metadata.DictionaryMetadata.CodeFieldName =>
                new AvaloniaDecimalColumn
                {
                    DecimalScale = 0
                },
            FieldTypeId.LinkToDictionary => new AvaloniaLinkToDictionaryColumn
            {
                DictionaryName = ((DictionaryField)field).DictionaryName
            },
            FieldTypeId.Domain => new AvaloniaComboBoxColumn
            {
                DomainName = ((DomainField)field).DomainName
            },
            FieldTypeId.Unknown or FieldTypeId.Binary => null!,
            FieldTypeId.Guid => new AvaloniaTextColumn
            {
                MaxLength = 37
            },
            _ => new AvaloniaTextColumn
            {
                MaxLength = ((StringField)field).MaxLength
            }
        };

        if (column == null)
        {
            return null;
        }

        column.DataEditor = dataEditor;
        column.FieldName = fieldName;
        return column;
    }
}
