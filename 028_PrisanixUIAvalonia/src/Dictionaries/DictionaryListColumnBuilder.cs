/*
 * Turns dictionary-list control metadata into the Avalonia grid columns for a list. Build gets
 * columns from BuildFields and then applies the initial sort direction. BuildFields looks up the
 * dictionary's metadata in the application context and skips hidden fields. It applies style
 * overrides, fills in missing labels and hands each remaining field to CreateTypedColumn.
 * CreateTypedColumn picks a column class by field type, then copies only the parameters the
 * metadata explicitly sets, so unset ones keep the column's own defaults.
 */
using System.Linq.Expressions;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Dictionaries;

internal static class DictionaryListColumnBuilder
{
    public static IList<AvaloniaGridColumn> Build(DictionaryListControlMetadata controlMetadata)
    {
        List<AvaloniaGridColumn> columns = [];
        // A null metadata object yields an empty list instead of throwing.
        if (controlMetadata == null)
        {
            return columns;
        }

        foreach (AvaloniaGridColumn column in BuildFields(controlMetadata.Fields, controlMetadata.DictionaryName))
        {
            // The match is exact and case-sensitive. A column gets SortedAsc only when its field
            // name equals InitSortField, so a null or unmatched sort field leaves every column
            // unmarked.
            if (string.Equals(column.FieldName, controlMetadata.InitSortField, StringComparison.Ordinal))
            {
                column.SortedAsc = controlMetadata.InitSortAsc;
            }

            columns.Add(column);
        }

        return columns;
    }

    public static IList<AvaloniaGridColumn> BuildFields(IEnumerable<DictionaryListField> fields, string dictionaryName)
    {
        List<AvaloniaGridColumn> columns = [];
        if (fields == null)
        {
            return columns;
        }

        // When there is no context, no metadata or no dictionary with this ObjectName, dictionary
        // stays null. Every field then lacks a dictionaryField, so labels fall back to field names
        // and no column gets the sort flag set below.
        DictionaryMetadata dictionary = KApp.Context?.Metadata
            ?.Dictionaries
            .FirstOrDefault(m => m.ObjectName == dictionaryName);

        foreach (DictionaryListField rawField in fields)
        {
            // Status fields are handled before the hidden-marker and style checks, so they always
            // produce a column.
            if (rawField is StatusDictionaryListField statusField)
            {
                columns.Add(new AvaloniaDictionaryStatusColumn
                {
                    FieldName = string.IsNullOrEmpty(statusField.Name) ? "Status" : statusField.Name,
                    IsGroupFieldName = statusField.IsGoupFieldName,
                    DeletedFieldName = statusField.DeletedFieldName
                });
                continue;
            }

            if (AvaloniaStyleHelper.IsHiddenByMarkers(rawField))
            {
                continue;
            }

            // ApplyStyles may return null, in which case the unstyled field is used as is.
            DictionaryListField field = AvaloniaStyleHelper.ApplyStyles<DictionaryListField, GridViewColumnStyleMetadata>(rawField) ?? rawField;
            Field dictionaryField = dictionary?.Fields.FirstOrDefault(f => f.LikeIs(field.Name));

            // A label explicitly set in metadata is kept. Otherwise the dictionary field's
            // localized name is used, or the raw field name when there is none.
            if (!ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Label))
            {
                field.Label = string.IsNullOrEmpty(dictionaryField?.LocalName)
                    ? field.Name
                    : L.Text(dictionaryField.LocalName);
            }

            AvaloniaGridColumn column = CreateTypedColumn(field, dictionaryField);
            if (dictionaryField != null)
            {
                // Columns of a real dictionary field sort: the grid sorts the loaded result, and
                // the list's service sorts by the field (SortBy) on the next load.
                column.CanSort = true;
            }

            columns.Add(column);
        }

        return columns;
    }

    private static AvaloniaGridColumn CreateTypedColumn(DictionaryListField field, Field dictionaryField)
    {
        // Int32 and Decimal share the decimal column, and any unlisted type becomes a text column.
        // The link column receives dictionaryField only when it is a DictionaryField; otherwise it
        // receives null.
        AvaloniaGridColumn column = field.Type switch
        {
            FieldTypeId.Boolean => new AvaloniaCheckBoxColumn(),
            FieldTypeId.Int32 or FieldTypeId.Decimal => CreateDecimalColumn(field),
            FieldTypeId.Date => CreateDateColumn(field),
            FieldTypeId.LinkToDictionary => CreateLinkToDictionaryColumn(field, dictionaryField as DictionaryField),
            FieldTypeId.Domain => CreateDomainColumn(field, dictionaryField),
            _ => new AvaloniaTextColumn()
        };

        column.FieldName = field.Name;
        // The header is localized from the label, falling back to the field name when the label is
        // null.
        column.HeaderText = L.Text(field.Label ?? field.Name);
        // Every column built here is read-only, whatever the metadata says.
        column.ReadOnly = true;
        column.BackgroundColorField = field.BackgroundColorField;

        if (!string.IsNullOrEmpty(field.AltName))
        {
            column.AltFieldName = field.AltName;
        }

        if (!string.IsNullOrEmpty(field.BaseObjectName))
        {
            column.BaseDictionaryName = field.BaseObjectName;
        }

        // Width is copied even when it is zero or negative. Only a positive width is treated as a
        // user-chosen size.
        column.Width = field.Width;
        if (field.Width > 0)
        {
            // Preserve the picked-list width when the DataGrid fires its initial
            // layout pass. Without this, the grid can preserve the Avalonia star
            // distribution while still serializing the same width back to the user.
            column.CustomWidth = true;
            column.ActualWidth = field.Width;
        }

        // Each HaveParam check below copies a setting only when the metadata explicitly carries
        // it. Absent settings leave the column class's defaults untouched.
        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Visible))
        {
            column.Visible = field.Visible;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.CanSort))
        {
            column.CanSort = field.CanSort;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.CanFilter))
        {
            column.CanFilter = field.CanFilter;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Fixed))
        {
            column.Fixed = field.Fixed;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Height))
        {
            column.Height = field.Height;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.FooterText))
        {
            column.FooterText = L.Text(field.FooterText);
        }

        // FooterType is parsed case-insensitively. An unparseable value leaves the footer type
        // unchanged rather than failing.
        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.FooterType) &&
            Enum.TryParse(field.FooterType, true, out GridFooterType footerType))
        {
            column.FooterType = footerType;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.FooterAlignment))
        {
            column.FooterAlignment = ParseFooterAlignment(field.FooterAlignment);
        }

        // For example, FontSize 9 gives 9 * 96 / 72 = 12 pixels and 12 gives 16. A zero or
        // negative size is ignored.
        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.FontSize) &&
            field.FontSize > 0)
        {
            // The legacy grid exposes row font size in points. DataGrid uses CSS-style
            // pixels, so keep the metadata value's visual size instead of using the raw point
            // number as a pixel size.
            column.CellFontSize = field.FontSize * 96d / 72d;
        }

        return column;
    }

    private static AvaloniaDecimalColumn CreateDecimalColumn(DictionaryListField field)
    {
        // Int32 fields always get scale 0 even if Scale is set, e.g. an Int32 with Scale 2 still
        // shows no decimals. Decimal fields use Scale.
        AvaloniaDecimalColumn column = new()
        {
            DecimalScale = field.Type == FieldTypeId.Int32 ? 0 : field.Scale
        };

        // ViewScale is copied separately from DecimalScale and only when metadata sets it.
        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.ViewScale))
        {
            column.ViewDecimalScale = field.ViewScale;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Format))
        {
            column.Format = field.Format;
        }

        return column;
    }

    private static AvaloniaDateTimeColumn CreateDateColumn(DictionaryListField field)
    {
        AvaloniaDateTimeColumn column = new();

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.Format))
        {
            column.DisplayFormat = field.Format;
        }

        return column;
    }

    private static AvaloniaComboBoxColumn CreateDomainColumn(DictionaryListField field, Field dictionaryField)
    {
        // An explicit ObjectName wins over the domain taken from the dictionary field. When
        // neither exists, DomainName is null.
        string domainName = field.ObjectName ?? (dictionaryField as DomainField)?.DomainName;
        return new AvaloniaComboBoxColumn
        {
            DomainName = domainName
        };
    }

    private static AvaloniaLinkToDictionaryColumn CreateLinkToDictionaryColumn(
        DictionaryListField field,
        DictionaryField dictionaryField)
    {
        AvaloniaLinkToDictionaryColumn column = new();
        // The precedence is ObjectName, then BaseObjectName, then the linked field's
        // DictionaryName. Because ?? only skips nulls, an empty ObjectName is chosen and then not
        // assigned, leaving the column's default.
        string dictionaryName = field.ObjectName ?? field.BaseObjectName ?? dictionaryField?.DictionaryName;
        if (!string.IsNullOrEmpty(dictionaryName))
        {
            column.DictionaryName = dictionaryName;
        }

        if (ParametrizedObjectHelper.HaveParam(field, (DictionaryListField f) => f.ViewField))
        {
            column.ViewField = field.ViewField;
        }

        return column;
    }

    private static GridContentAlignment ParseFooterAlignment(string value)
    {
        // Exact-case names are matched first. Anything else goes through a case-insensitive parse,
        // so "right" gives Right, while null or unknown text gives Default.
        return value switch
        {
            "Right" => GridContentAlignment.Right,
            "Left" => GridContentAlignment.Left,
            "Center" => GridContentAlignment.Center,
            _ => Enum.TryParse(value, true, out GridContentAlignment alignment) ? alignment : GridContentAlignment.Default
        };
    }
}
