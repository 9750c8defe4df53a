/*
 * Works over a grid of Cell references where a spanned cell's origin is its top-left slot:
 * hit-testing a position, clearing the extra slots a span held, and computing the used extent.
 */
using System;
using System.Collections.Generic;
using CellReport.Core;

namespace CellReport.Core
{
	static class CellGridHelper
	{
		public static bool Covers(Cell cell, int row, int column)
		{
			if (cell == null)
				return false;
			var span = cell.SpanInternal;
			// Bounds are inclusive and a span of 0 means one slot; a cell at (2,3) with RowSpan 1
			// and ColSpan 2 covers rows 2-3 and columns 3-5.
			return row >= cell.Location.Row && row <= cell.Location.Row + span.RowSpan &&
				column >= cell.Location.Column && column <= cell.Location.Column + span.ColSpan;
		}

		public static bool IsOrigin(Cell cell, int row, int column)
		{
			return cell != null && cell.Location.Row == row && cell.Location.Column == column;
		}

		public static void ClearSpanSlotReferences(Cell[][] cells, CellLocation origin, CellSpan span, Cell cell)
		{
			for (int r = origin.Row; r <= origin.Row + span.RowSpan; r++)
			{
				for (int c = origin.Column; c <= origin.Column + span.ColSpan; c++)
				{
					if (r == origin.Row && c == origin.Column)
						continue;
					// Only slots still holding this cell are cleared, so slots taken by another
					// cell are kept.
					if (ReferenceEquals(cells[r][c], cell))
						cells[r][c] = null;
				}
			}
		}

		public static void RecalculateActualDimensions(
			System.Collections.Generic.IList<Cell> originCells,
			out int actualRowsCount,
			out int actualColumnsCount)
		{
			actualRowsCount = 0;
			actualColumnsCount = 0;
			for (int i = 0; i < originCells.Count; i++)
			{
				var c = originCells[i];
				if (c == null)
					continue;
				var span = c.SpanInternal;
				// Extent is the last covered index plus one: row 4 with RowSpan 2 gives 7 rows.
				actualColumnsCount = Math.Max(actualColumnsCount, c.Location.Column + span.ColSpan + 1);
				actualRowsCount = Math.Max(actualRowsCount, c.Location.Row + span.RowSpan + 1);
			}
		}
	}
}
