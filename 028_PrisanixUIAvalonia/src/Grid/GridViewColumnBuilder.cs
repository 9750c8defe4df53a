using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Helpers;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Builds a typed <see cref="AvaloniaGridColumn"/> collection from <see cref="GridViewMetadata.Columns"/>.
///
/// The viewport (<see cref="AvaloniaGridView"/>) consumes only <see cref="GridViewMetadata"/>; this builder is the canonical bridge between
/// the metadata contract and the editor-grade column model that drives cell rendering, clipboard, and print.
/// </summary>
internal static class GridViewColumnBuilder
{
	/// <summary>
	/// Builds one fully-configured <see cref="AvaloniaGridColumn"/> for every column of the metadata that is not hidden by markers,
	/// applying the column styles before the column is created.
	/// </summary>
	/// <param name="metadata">
	/// Configured <see cref="GridViewMetadata"/> whose <see cref="GridViewMetadata.Columns"/> drives the build.
	/// </param>
	public static IList<AvaloniaGridColumn> Build(GridViewMetadata metadata)
	{
		var columns = new List<AvaloniaGridColumn>();

		// Null metadata or a null column list gives an empty list, never null.
		if (metadata?.Columns == null)
		{
			return columns;
		}

		foreach (var @field in metadata.Columns)
		{
			// The hidden check runs on the unstyled field, before styles are applied, so a style
			// cannot make a marker-hidden column visible again.
			if (AvaloniaStyleHelper.IsHiddenByMarkers(@field))
			{
				continue;
			}

			// ApplyStyles may return null, in which case the unstyled field is used as is.
			var styled = AvaloniaStyleHelper.ApplyStyles<GridViewColumnMetadata, GridViewColumnStyleMetadata>(@field) ?? @field;
			columns.Add(CreateTypedColumn(styled));
		}

		return columns;
	}

	/// <summary>
	/// Type-switches a metadata column onto the concrete Avalonia column subtype, then layers
	/// the style metadata (width, label, readonly, fixed, footer, visibility, sort/filter gating) on top.
	///
	/// <see cref="FieldTypeId.Boolean"/> → checkbox,
	/// <see cref="FieldTypeId.Integer"/> / <see cref="FieldTypeId.Decimal"/> → decimal, <see cref="FieldTypeId.Date"/> → date-time,
	/// <see cref="FieldTypeId.LinkToDictionary"/> → dictionary link, <see cref="FieldTypeId.Enumeration"/> → combo,
	/// <see cref="FieldTypeId.Image"/> → image, anything else → text.
	/// </summary>
	private static AvaloniaGridColumn CreateTypedColumn(GridViewColumnMetadata @field)
	{
		AvaloniaGridColumn avaloniaColumn;

		switch (@field.Type)
		{
			case FieldTypeId.Boolean:
				avaloniaColumn = new AvaloniaCheckBoxColumn();
				break;

			case FieldTypeId.Decimal:
			case FieldTypeId.Int32:
				avaloniaColumn = CreateDecimalColumn(@field);
				break;

			case FieldTypeId.Date:
				avaloniaColumn = new AvaloniaDateTimeColumn();
				if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.Format))
				{
					((AvaloniaDateTimeColumn)avaloniaColumn).DisplayFormat = @field.Format;
				}
				break;

			case FieldTypeId.LinkToDictionary:
				avaloniaColumn = CreateLinkToDictionaryColumn(@field);
				break;

			case FieldTypeId.Domain:
				avaloniaColumn = new AvaloniaComboBoxColumn { DomainName = @field.ObjectName! };
				break;

			case FieldTypeId.Image:
				avaloniaColumn = new AvaloniaImageColumn();
				break;

			default:
				avaloniaColumn = new AvaloniaTextColumn();
				break;
		}

		// ----- Common metadata-driven properties

		avaloniaColumn.FieldName = @field.Name;
		// The header falls back to the field name when no label is set. Either one goes through
		// localization.
		avaloniaColumn.HeaderText = Localization.L.Text(@field.Label ?? @field.Name);
		avaloniaColumn.NewRow = @field.NewRow;
		avaloniaColumn.ReadOnly = @field.ReadOnly;
		avaloniaColumn.BackgroundColorField = @field.BackgroundColorField;

		if (!string.IsNullOrEmpty(@field.AltName))
		{
			avaloniaColumn.AltFieldName = @field.AltName;
		}

		if (!string.IsNullOrEmpty(@field.BaseObjectName))
		{
			avaloniaColumn.BaseDictionaryName = @field.BaseObjectName;
		}

		avaloniaColumn.Width = @field.Width;
		// A zero or negative width is still assigned, but it leaves CustomWidth and ActualWidth
		// untouched.
		if (@field.Width > 0)
		{
			avaloniaColumn.CustomWidth = true;
			avaloniaColumn.ActualWidth = @field.Width;
		}

		// Each of these is copied only when the metadata sets it explicitly. Unset flags keep the
		// column's own defaults instead of being forced to false.
		if (@field.HaveParam<GridViewColumnMetadata, bool>(f => f.Visible))
		{
			avaloniaColumn.Visible = @field.Visible;
		}

		if (@field.HaveParam<GridViewColumnMetadata, bool>(f => f.CanSort))
		{
			avaloniaColumn.CanSort = @field.CanSort;
		}

		if (@field.HaveParam<GridViewColumnMetadata, bool>(f => f.CanFilter))
		{
			avaloniaColumn.CanFilter = @field.CanFilter;
		}

		if (@field.HaveParam<GridViewColumnMetadata, bool>(f => f.Fixed))
		{
			avaloniaColumn.Fixed = @field.Fixed;
		}

		if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.FooterText))
		{
			avaloniaColumn.FooterText = Localization.L.Text(@field.FooterText);
		}

		// An unknown footer type is ignored silently, and the column keeps its default footer
		// type.
		if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.FooterType) &&
			Enum.TryParse(@field.FooterType, ignoreCase: true, out Abstractions.Grid.GridFooterType footerType))
		{
			avaloniaColumn.FooterType = footerType;
		}

		if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.FooterAlignment))
		{
			avaloniaColumn.FooterAlignment = ParseFooterAlignment(@field.FooterAlignment);
		}

		// Per-column cell font size. Design guidance saves point sizes; Avalonia
		// renders FontSize in device-independent pixels, so the point size is converted to pixels.

		if (@field.HaveParam<GridViewColumnMetadata, float>(f => f.FontSize) && @field.FontSize > 0f)
		{
			// Converts points to device-independent pixels at 96 per 72; for example, 9pt becomes
			// 9 * 96 / 72 = 12 pixels. Zero or negative sizes are skipped, so the column keeps its
			// default font size.
			avaloniaColumn.CellFontSize = @field.FontSize * 96d / 72d;
		}

		return avaloniaColumn;
	}

	/// <summary>
	/// Builds a numeric column with scale and <c>ViewScale</c>/<c>IsRowNumber</c> wiring.
	/// </summary>
	private static AvaloniaDecimalColumn CreateDecimalColumn(GridViewColumnMetadata @field)
	{
		// Integer columns always get scale 0, whatever Scale holds. Decimal columns use Scale only
		// when it is explicitly set, and otherwise default to 2.
		var decColumn = new AvaloniaDecimalColumn
		{
			DecimalScale = @field.Type == FieldTypeId.Int32
				? 0
				: (@field.HaveParam<GridViewColumnMetadata, int>(f => f.Scale) ? @field.Scale : 2)
		};

		if (@field.HaveParam("ViewScale"))
		{
			decColumn.ViewDecimalScale = @field.ViewScale;
		}

		if (@field.HaveParam("IsRowNumber"))
		{
			decColumn.IsRowNumber = @field.GetParam<bool>("IsRowNumber");
		}

		if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.Format))
		{
			decColumn.Format = @field.Format;
		}

		return decColumn;
	}

	/// <summary>
	/// Builds the dictionary link column. Wires display metadata from <see cref="GridViewColumnStyleMetadata.ObjectName"/>
	/// (with <see cref="GridViewColumnStyleMetadata.BaseObjectName"/> fallback) and the optional <c>ViewField</c> override.
	/// This helper carries metadata only.
	/// </summary>
	private static AvaloniaLinkToDictionaryColumn CreateLinkToDictionaryColumn(GridViewColumnMetadata @field)
	{
		var linkColumn = new AvaloniaLinkToDictionaryColumn();

		// ObjectName wins over BaseObjectName. If both are null or empty, DictionaryName keeps its
		// default.
		var objectName = @field.ObjectName ?? @field.BaseObjectName;
		if (!string.IsNullOrEmpty(objectName))
		{
			linkColumn.DictionaryName = objectName;
		}

		if (@field.HaveParam<GridViewColumnMetadata, string>(f => f.ViewField))
		{
			linkColumn.ViewField = @field.ViewField;
		}

		return linkColumn;
	}

	private static Abstractions.Grid.GridContentAlignment ParseFooterAlignment(string value)
	{
		// Only the exact-case names Right, Left and Center map to the Middle* alignments. Any
		// other text is tried as a case-insensitive enum name, and unrecognized text falls back to
		// Default.
		return value switch
		{
			"Right" => Abstractions.Grid.GridContentAlignment.Right,
			"Left" => Abstractions.Grid.GridContentAlignment.Left,
			"Center" => Abstractions.Grid.GridContentAlignment.Center,
			_ => Enum.TryParse(value, ignoreCase: true, out Abstractions.Grid.GridContentAlignment parsed)
				? parsed
				: Abstractions.Grid.GridContentAlignment.Default
		};
	}
}
