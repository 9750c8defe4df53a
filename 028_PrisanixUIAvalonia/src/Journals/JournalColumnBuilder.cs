/*
 * Turns a journal control's field metadata into grid columns, keeping the field order. Hidden
 * fields are dropped, and status, author and document-name fields get dedicated columns. Every
 * other field is styled and then mapped by its type to a checkbox, decimal, date-time, dictionary
 * link, combo box or text column. ApplyCommon then copies width, visibility, sorting, fixing,
 * footer, colour and font settings, most of them only when the metadata actually sets them.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Grid;
using L = Prisanix.UI.Avalonia.Localization.L;

namespace Prisanix.UI.Avalonia.Journals;

internal static class JournalColumnBuilder
{
    public static IList<AvaloniaGridColumn> Build(JournalControl? controlMetadata)
    {
        var list = new List<AvaloniaGridColumn>();
        if (controlMetadata is null)
        {
            return list;
        }

        // Author and document columns bind to the common-document field names; when the context,
        // the metadata or the value is missing, the literal names Author and Type are used
        // instead.
        var authorField = KApp.Context?.Metadata?.CommonDocuments?.AuthorField ?? "Author";
        var typeField = KApp.Context?.Metadata?.CommonDocuments?.TypeIdField ?? "Type";

        foreach (var field in controlMetadata.Fields)
        {
            if (AvaloniaStyleHelper.IsHiddenByMarkers(field))
            {
                continue;
            }

            // Status columns skip ApplyCommon, so width, footer and other per-field settings do
            // not reach them; an empty field name falls back to Status.
            if (field is StatusJournalField)
            {
                list.Add(new AvaloniaDocStatusColumn
                {
                    FieldName = string.IsNullOrEmpty(field.Name) ? "Status" : field.Name
                });
                continue;
            }

            if (field is DocAuthorJournalField)
            {
                var authorColumn = new AvaloniaAuthorColumn
                {
                    FieldName = authorField,
                    HeaderText = L.Get("#Author"),
                    ReadOnly = true
                };
                ApplyCommon(authorColumn, field);
                list.Add(authorColumn);
                continue;
            }

            if (field is DocNameJournalField)
            {
                var nameColumn = new AvaloniaDocNameColumn
                {
                    FieldName = typeField,
                    HeaderText = L.Get("#Document"),
                    ReadOnly = true
                };
                ApplyCommon(nameColumn, field);
                list.Add(nameColumn);
                continue;
            }

            // Styles are applied only on the typed-column path; if ApplyStyles yields null, the
            // unstyled field is used.
            var styled = AvaloniaStyleHelper.ApplyStyles<JournalField, GridViewColumnStyleMetadata>(field) ?? field;
            list.Add(CreateTypedColumn(styled));
        }

        return list;
    }

    private static AvaloniaGridColumn CreateTypedColumn(JournalField field)
    {
        AvaloniaGridColumn column;
        switch (field.Type)
        {
            case FieldTypeId.Boolean:
                column = new AvaloniaCheckBoxColumn();
                break;
            case FieldTypeId.Int32:
            case FieldTypeId.Decimal:
                // Int32 fields reuse the decimal column with scale 0, so an Int32 field whose
                // Scale is 2 still shows no decimals.
                var decimalColumn = new AvaloniaDecimalColumn
                {
                    DecimalScale = field.Type == FieldTypeId.Int32 ? 0 : field.Scale
                };
                // ViewScale and Format replace the column's own values only when the metadata sets
                // them.
                if (field.HaveParam(f => f.ViewScale))
                {
                    decimalColumn.ViewDecimalScale = field.ViewScale;
                }

                if (field.HaveParam(f => f.Format))
                {
                    decimalColumn.Format = field.Format;
                }

                column = decimalColumn;
                break;
            case FieldTypeId.DateTime:
                var dateTimeColumn = new AvaloniaDateTimeColumn();
                if (field.HaveParam(f => f.Format))
                {
                    dateTimeColumn.DisplayFormat = field.Format;
                }

                column = dateTimeColumn;
                break;
            case FieldTypeId.LinkToDictionary:
                // ObjectName wins; BaseObjectName is used only when ObjectName is null, not when
                // it is empty.
                column = new AvaloniaLinkToDictionaryColumn
                {
                    DictionaryName = field.ObjectName ?? field.BaseObjectName
                };
                break;
            case FieldTypeId.Domain:
                column = new AvaloniaComboBoxColumn
                {
                    DomainName = field.ObjectName
                };
                break;
            default:
                column = new AvaloniaTextColumn();
                break;
        }

        // Every typed column is read-only, and its header is the localized Label, or the localized
        // Name when Label is null.
        column.FieldName = field.Name;
        column.HeaderText = L.Text(field.Label ?? field.Name);
        column.ReadOnly = true;
        ApplyCommon(column, field);
        return column;
    }

    private static void ApplyCommon(AvaloniaGridColumn column, JournalField field)
    {
        column.BackgroundColorField = field.BackgroundColorField;
        if (!string.IsNullOrEmpty(field.AltName))
        {
            column.AltFieldName = field.AltName;
        }

        if (!string.IsNullOrEmpty(field.BaseObjectName))
        {
            column.BaseDictionaryName = field.BaseObjectName;
        }

        // Width is always copied, but only a positive width marks the column as custom-sized and
        // sets ActualWidth; 0 or less leaves both untouched.
        column.Width = field.Width;
        if (field.Width > 0)
        {
            column.CustomWidth = true;
            column.ActualWidth = field.Width;
        }

        if (field.HaveParam(f => f.Visible))
        {
            column.Visible = field.Visible;
        }

        if (field.HaveParam(f => f.CanSort))
        {
            column.CanSort = field.CanSort;
        }

        if (field.HaveParam(f => f.Fixed))
        {
            column.Fixed = field.Fixed;
        }

        if (field.HaveParam(f => f.FooterText))
        {
            column.FooterText = L.Text(field.FooterText);
        }

        // A footer type string that does not match, even case-insensitively, leaves the column's
        // FooterType unchanged.
        if (field.HaveParam(f => f.FooterType)
            && Enum.TryParse(field.FooterType, true, out GridFooterType footerType))
        {
            column.FooterType = footerType;
        }

        if (field.HaveParam(f => f.FooterAlignment))
        {
            column.FooterAlignment = ParseFooterAlignment(field.FooterAlignment);
        }

        // Sizes of zero or below are ignored; a 9 pt font becomes 12 px.
        if (field.HaveParam(f => f.FontSize) && field.FontSize > 0)
        {
            // Métadonnées en points ; Avalonia exprime CellFontSize en pixels (CSS) : 96/72.
            column.CellFontSize = field.FontSize * 96d / 72d;
        }
    }

    /// <summary>
    /// Exact names map directly; other strings are parsed case-insensitively, so right gives Right,
    /// while null or unknown values fall back to Left.
    /// </summary>
    private static GridContentAlignment ParseFooterAlignment(string? value) => value switch
    {
        "Right" => GridContentAlignment.Right,
        "Left" => GridContentAlignment.Left,
        "Center" => GridContentAlignment.Center,
        _ => Enum.TryParse(value, true, out GridContentAlignment parsed) ? parsed : GridContentAlignment.Left
    };
}
