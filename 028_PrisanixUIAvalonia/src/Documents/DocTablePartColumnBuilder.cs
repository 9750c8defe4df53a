/*
 * Builds the grid columns for a document table part. Build always adds a read-only row-number
 * column first. For each field not hidden by markers, it applies style overrides and finds the
 * matching field in the document's table. CreateTypedColumn then picks a column class by field
 * type and copies the label, width, sort, filter and footer settings. Document-level fields only
 * fill gaps the part field leaves: header label, domain name and dictionary name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Documents;

internal static class DocTablePartColumnBuilder
{
    public static IList<AvaloniaGridColumn> Build(
        DocTablePartMetadata metadata,
        DocumentMetadata documentMetadata)
    {
        // The row-number column is in place before the null check, so even a null metadata yields
        // this single column; scale 0 shows whole numbers.
        var columns = new List<AvaloniaGridColumn>
        {
            new AvaloniaDecimalColumn
            {
                IsRowNumber = true,
                HeaderText = "№",
                Width = 50,
                CustomWidth = true,
                ActualWidth = 50,
                DecimalScale = 0,
                ReadOnly = true
            }
        };
        if (metadata == null)
            return columns;

        // TableIndex is used only inside 0..Count-1. A value of -1, an overrun or missing Tables
        // gives null, so no field finds a document counterpart.
        var tableMetadata = documentMetadata?.Tables != null && metadata.TableIndex >= 0
            && metadata.TableIndex < documentMetadata.Tables.Count
                ? documentMetadata.Tables[metadata.TableIndex] : null;

        foreach (var rawField in metadata.Fields)
        {
            if (AvaloniaStyleHelper.IsHiddenByMarkers(rawField))
                continue;
            // When ApplyStyles returns null, the raw field is used unstyled.
            var field = AvaloniaStyleHelper.ApplyStyles<DocTablePartField, GridViewColumnStyleMetadata>(rawField) ?? rawField;
            // Takes the first document field that LikeIs this field's name.
            var documentField = tableMetadata?.Fields.FirstOrDefault(f => f.LikeIs(field.Name));
            var alternateLabel = documentField?.LocalName;

            columns.Add(CreateTypedColumn(field, documentField, alternateLabel));
        }
        return columns;
    }

    private static AvaloniaGridColumn CreateTypedColumn(
        DocTablePartField field,
        Field documentField,
        string alternateLabel)
    {
        AvaloniaGridColumn column;
        // Int32 and Decimal share the decimal column, and any unlisted type becomes a text column.
        switch (field.Type)
        {
            case FieldTypeId.Boolean:
                column = new AvaloniaCheckBoxColumn();
                break;
            case FieldTypeId.Int32:
            case FieldTypeId.Decimal:
                column = CreateDecimalColumn(field);
                break;
            case FieldTypeId.DateTime:
                column = new AvaloniaDateTimeColumn();
                if (field.HaveParam(x => x.Format))
                    ((AvaloniaDateTimeColumn)column).DisplayFormat = field.Format;
                break;
            case FieldTypeId.LinkToDictionary:
                // The as-cast gives null when the document field is missing or is not a
                // DictionaryField.
                column = CreateLinkToDictionaryColumn(field, documentField as DictionaryField);
                break;
            case FieldTypeId.Domain:
                column = new AvaloniaComboBoxColumn { DomainName = field.ObjectName ?? (documentField as DomainField)?.DomainName };
                break;
            case FieldTypeId.Image:
                column = new AvaloniaImageColumn();
                break;
            default:
                column = new AvaloniaTextColumn();
                break;
        }

        column.FieldName = field.Name;
        // The header comes from Label, then the document LocalName, then the raw field name.
        column.HeaderText = L.Text(field.Label ?? alternateLabel ?? field.Name);
        column.NewRow = field.NewRow;
        column.ReadOnly = field.ReadOnly;
        column.BackgroundColorField = field.BackgroundColorField;
        if (!string.IsNullOrEmpty(field.AltName))
            column.AltFieldName = field.AltName;
        if (!string.IsNullOrEmpty(field.BaseObjectName))
            column.BaseDictionaryName = field.BaseObjectName;
        // Width is always copied, but only a positive width marks the column as custom-sized and
        // sets ActualWidth.
        column.Width = field.Width;
        if (field.Width > 0)
        {
            column.CustomWidth = true;
            column.ActualWidth = field.Width;
        }
        if (field.HaveParam(x => x.Visible))
            column.Visible = field.Visible;
        // An explicit CanSort wins. Otherwise only plain fields turn sorting on: Qty would, but
        // Item.Name or a field with AltName or ViewField keeps the column default.
        if (field.HaveParam(x => x.CanSort))
            column.CanSort = field.CanSort;
        else if (!field.Name.Contains('.') && string.IsNullOrEmpty(field.AltName) && string.IsNullOrEmpty(field.ViewField))
            column.CanSort = true;
        if (field.HaveParam(x => x.CanFilter))
            column.CanFilter = field.CanFilter;
        if (field.HaveParam(x => x.Fixed))
            column.Fixed = field.Fixed;
        if (field.HaveParam(x => x.FooterText))
            column.FooterText = L.Text(field.FooterText);
        // The footer type is parsed case-insensitively, and text naming no GridFooterType leaves
        // the footer type unchanged.
        if (field.HaveParam(x => x.FooterType) && Enum.TryParse(field.FooterType, true, out GridFooterType footerType))
            column.FooterType = footerType;
        if (field.HaveParam(x => x.FooterAlignment))
            column.FooterAlignment = ParseFooterAlignment(field.FooterAlignment);
        // Converts points to pixels at 96/72, so FontSize 12 becomes 16; zero or negative sizes
        // are skipped.
        if (field.HaveParam(x => x.FontSize) && field.FontSize > 0)
            column.CellFontSize = field.FontSize * 96d / 72d;
        return column;
    }

    private static AvaloniaDecimalColumn CreateDecimalColumn(DocTablePartField field)
    {
        var c = new AvaloniaDecimalColumn
        {
            DecimalScale = field.Type == FieldTypeId.Int32 ? 0 : field.Scale
        };
        if (field.HaveParam("ViewScale"))
            c.ViewDecimalScale = field.GetParam<int>("ViewScale");
        if (field.HaveParam(x => x.Format))
            c.Format = field.Format;
        return c;
    }

    private static AvaloniaLinkToDictionaryColumn CreateLinkToDictionaryColumn(
        DocTablePartField field,
        DictionaryField dictionaryField)
    {
        var c = new AvaloniaLinkToDictionaryColumn();
        // The name comes from ObjectName, then BaseObjectName, then the document DictionaryField.
        // An empty result leaves DictionaryName unset.
        var dictionaryName = field.ObjectName ?? field.BaseObjectName ?? dictionaryField?.DictionaryName;
        if (!string.IsNullOrEmpty(dictionaryName))
            c.DictionaryName = dictionaryName;
        if (field.HaveParam(x => x.ViewField))
            c.ViewField = field.ViewField;
        return c;
    }

    private static GridContentAlignment ParseFooterAlignment(string value)
    {
        switch (value)
        {
            case "Left":
                return GridContentAlignment.Left;
            case "Center":
                return GridContentAlignment.Center;
            case "Right":
                return GridContentAlignment.Right;
            default:
                // Exact-case names match above. Text like "right" goes through a case-insensitive
                // parse, and null or unknown text gives Default.
                return Enum.TryParse(value, true, out GridContentAlignment a) ? a : GridContentAlignment.Default;
        }
    }
}
