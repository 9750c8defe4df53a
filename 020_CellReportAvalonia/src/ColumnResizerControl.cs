/*
 * Draws a column header strip and turns pointer gestures on it into column resizing or
 * whole-column selection. Render paints the current-column highlights first, then each column's
 * label and right-edge splitter, then the top and bottom borders. While no drag is active, pointer
 * moves only change the cursor and set or clear the _isPreresize flag. A left press then either
 * starts a resize on the column edge under the pointer or selects the whole column under it, and
 * captures the pointer. Later moves change that column's width by the x movement or extend the
 * selection, and release clears all drag state and the capture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CellReport.Core;
using Point = Avalonia.Point;
using CellReport.Presenters;
using System;
using System.Collections.Generic;

namespace CellReport.Avalonia
{
	public class ColumnResizerControl : BaseResizerControl
	{
		/// <summary>
		/// Column being resized, or -1 when no resize is in progress; set on press and cleared on
		/// release.
		/// </summary>
		private int _resizeColumn = -1;

		/// <summary>
		/// Column where a selection drag began, or -1 when none.
		/// </summary>
		private int _startSelectionColumn = -1;

		/// <summary>
		/// Pointer x from the previous press or move; a resize adds the difference, so moving from
		/// 100 to 104 widens the column by 4.
		/// </summary>
		private double _lastX = 0;

		public override void Render(DrawingContext drawingContext)
		{
			base.Render(drawingContext);
			if (Presenter == null)
			{
				return;
			}

			// Highlights get their own pass before the labels and splitters so that later drawing
			// lands on top of them.
			foreach (int columnIndex in GetColumnIndexes())
			{
				float lOffset = Presenter.GetLeftOffset(columnIndex);
				float rOffset = lOffset + Presenter.GetColumnWidth(columnIndex);
				if (IsCurrentColumn(columnIndex))
				{
					DrawCurrentCellHighlight(drawingContext, new Rect(lOffset, 0, rOffset - lOffset, Bounds.Height));
				}
			}

			foreach (int columnIndex in GetColumnIndexes())
			{
				// Labels show the raw index in design mode and index + 1 otherwise, so column 0
				// reads "0" or "1".
				float lOffset = Presenter.GetLeftOffset(columnIndex);
				float rOffset = lOffset + Presenter.GetColumnWidth(columnIndex);

				//Draw splitter
				string text = CellManager.IsDesignMode ? columnIndex.ToString() : (columnIndex + 1).ToString();
				RenderText(drawingContext, text, new Rect(lOffset, 0, rOffset - lOffset, Bounds.Height));
				drawingContext.DrawLine(CreatePen(), new Point(rOffset, 0), new Point(rOffset, Bounds.Height));
			}

			//Draw borders
			drawingContext.DrawLine(CreatePen(), new Point(0, 0), new Point(Bounds.Width - 1, 0));
			drawingContext.DrawLine(CreatePen(), new Point(0, Bounds.Height - 1), new Point(Bounds.Width - 1, Bounds.Height - 1));
		}

		/// <summary>
		/// Yields the presenter's columns in order and stops at the first one whose left offset
		/// lies past the control's width, so later columns are neither drawn nor hit-tested.
		/// </summary>
		private IEnumerable<int> GetColumnIndexes()
		{
			if (Presenter == null)
			{
				yield break;
			}
			foreach (int rowIndex in Presenter.GetColumnIndexes())
			{
				if (Presenter.GetLeftOffset(rowIndex) > Bounds.Width)
				{
					break;
				}
				yield return rowIndex;
			}
		}

		protected override void OnPointerMoved(PointerEventArgs e)
		{
			base.OnPointerMoved(e);

			if (Presenter == null)
			{
				return;
			}

			double x = e.GetPosition(this).X;

			// With no drag active, a right edge within 3 px of x (an edge at 120 matches x from
			// 117 to 123) shows the resize cursor and arms a resize for the next press.
			if (_resizeColumn < 0 && _startSelectionColumn < 0)
			{
				Cursor = Cursor.Default;
				_isPreresize = false;

				foreach (int columnIndex in GetColumnIndexes())
				{
					float rOffset = Presenter.GetLeftOffset(columnIndex) + Presenter.GetColumnWidth(columnIndex);
					if (x <= rOffset + 3 && x >= rOffset - 3)
					{
						Cursor = new Cursor(StandardCursorType.SizeWestEast);
						_isPreresize = true;
					}
				}
			}
			else if (_resizeColumn >= 0 && _lastX != x)
			{
				double width = Presenter.GetColumnWidth(_resizeColumn) + (x - _lastX);
				Presenter.SetColumnWidth(_resizeColumn, Convert.ToSingle(width));
				Presenter.Update();
			}
			else if (_startSelectionColumn >= 0 && _lastX != x)
			{
				// If x lies in none of the visible columns, the selection keeps its last extent.
				int endSelectionColumn = -1;
				foreach (int columnIndex in GetColumnIndexes())
				{
					float leftOffset = Presenter.GetLeftOffset(columnIndex);
					if (leftOffset <= x && x <= leftOffset + Presenter.GetColumnWidth(columnIndex))
					{
						endSelectionColumn = columnIndex;
						break;
					}
				}
				if (endSelectionColumn >= 0)
				{
					// The selection always spans every row, from the start column to the column
					// under the pointer.
					CellLocation start = new CellLocation
					{
						Row = 0,
						Column = _startSelectionColumn
					};
					Select(start, new CellLocation
					{
						Row = Presenter.Manager.RowsCount - 1,
						Column = endSelectionColumn
					});
				}
			}
			// This runs on hover as well, so the first drag delta is measured from the latest
			// position.
			_lastX = x;
		}

		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			base.OnPointerPressed(e);

			// Only a left-button press starts a resize or a selection.
			if (Presenter == null || e.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
			{
				return;
			}

			Point position = e.GetPosition(this);
			double x = position.X;
			if (_isPreresize)
			{
				_resizeColumn = -1;
				foreach (int resizeIndex in GetColumnIndexes())
				{
					float lOffset = Presenter.GetLeftOffset(resizeIndex);
					float rOffset = lOffset + Presenter.GetColumnWidth(resizeIndex);
					// A column qualifies only if its edge is within 3 px, its width is positive
					// and its show marker resolves true; its hide marker must then be empty or
					// resolve false. The loop does not break, so the last qualifying column wins.
					if (x <= rOffset + 3 && x >= rOffset - 3 && lOffset < rOffset && MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForShow(resizeIndex)))
					{
						if (string.IsNullOrEmpty(Presenter.Manager.GetColumnMarkerForHide(resizeIndex)) || !MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForHide(resizeIndex)))
						{
							_resizeColumn = resizeIndex;
						}
					}
				}
				if (_resizeColumn >= 0)
				{
					// Capture keeps move and release events coming here while the drag leaves the
					// control.
					e.Pointer.Capture(this);
					Presenter.State = PresenterState.ColumnResize;
					_lastX = x;
					return;
				}
			}
			else
			{
				// A press away from an edge selects the column at once, so a plain click selects a
				// single column.
				_startSelectionColumn = -1;
				foreach (int columnIndex in GetColumnIndexes())
				{
					float leftOffset = Presenter.GetLeftOffset(columnIndex);
					if (leftOffset <= x && x <= leftOffset + Presenter.GetColumnWidth(columnIndex))
					{
						_startSelectionColumn = columnIndex;
						break;
					}
				}
				if (_startSelectionColumn >= 0)
				{
					CellLocation start = new CellLocation
					{
						Row = 0,
						Column = _startSelectionColumn
					};
					Select(start, new CellLocation
					{
						Row = Presenter.Manager.RowsCount - 1,
						Column = _startSelectionColumn
					});
					e.Pointer.Capture(this);
					_lastX = x;
				}
			}
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			// The presenter state is reset only when a resize was in progress.
			if (_resizeColumn >= 0 && Presenter != null)
			{
				Presenter.State = PresenterState.Normal;
			}
			_isPreresize = false;
			_resizeColumn = -1;
			_startSelectionColumn = -1;
			e.Pointer.Capture(null);
		}
	}
}
