/*
 * Draws the column header strip and lets the user resize or select columns with the mouse. Header
 * cells are laid out from the presenter's column offsets and widths shifted right by XOffset, and
 * are labelled zero-based in design mode and one-based otherwise. Mouse state lives in
 * _resizeColumn and _startSelectionColumn, where -1 means idle: hovering sets the resize cursor
 * near a right edge, the press picks resize or selection from that cursor and captures the mouse,
 * moves apply the drag, and the release resets both and releases capture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CellReport.Presenters.Wpf
{
	public class ColumnResizerControl : Control
	{
		public ColumnResizerControl()
		{
			this.VisualTextRenderingMode = System.Windows.Media.TextRenderingMode.Aliased;
			this.SnapsToDevicePixels = true;

			this.ClipToBounds = true;

			this.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
		}

		public float XOffset { get; set; }
		public BaseDisplayPresenter Presenter { get; internal set; }

		SolidColorBrush _lineBrush = new SolidColorBrush(Color.FromRgb(177, 181, 186));
		SolidColorBrush _backBrush = new SolidColorBrush(Color.FromRgb(223, 227, 232));
		SolidColorBrush _textBrush = new SolidColorBrush(Color.FromRgb(54, 54, 54));

		/// <summary>
		/// Draws one label centred between left and right and vertically centred (a 20-pixel strip
		/// with 14-pixel text starts at y 3), then the separator at the right edge; MaxTextWidth
		/// stays positive when right is not past left.
		/// </summary>
		private void RenderCell(DrawingContext dc, float left, float right, string text)
		{
			FormattedText ft = new FormattedText(text,
				System.Threading.Thread.CurrentThread.CurrentUICulture,
				 FlowDirection.LeftToRight,
				new Typeface("Microsoft Sans Serif")
				, Presenter.ConvertToDeviceX(8),
				_textBrush, new NumberSubstitution(), TextFormattingMode.Ideal);

			ft.MaxTextHeight = ActualHeight;
			ft.MaxTextWidth = right > left ? right - left : 0.01;
			ft.TextAlignment = TextAlignment.Center;

			Point r = new Point(left, (ActualHeight - ft.Height) / 2);

			dc.DrawText(ft, r);

			System.Windows.Media.Pen p = new System.Windows.Media.Pen(_lineBrush, 1);

			dc.DrawLine(p, new Point(right, 0), new Point(right, ActualHeight));
		}

		/// <summary>
		/// Background first, then the top and bottom borders and the line at XOffset where the
		/// column area begins, then one cell per visible column.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			drawingContext.DrawRectangle(_backBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));

			System.Windows.Media.Pen p = new System.Windows.Media.Pen(_lineBrush, 1);

			drawingContext.DrawLine(p, new Point(0, 0), new Point(ActualWidth, 0));

			drawingContext.DrawLine(p, new Point(0, ActualHeight), new Point(ActualWidth, ActualHeight));

			drawingContext.DrawLine(p, new Point(XOffset, 0), new Point(XOffset, ActualHeight));

			if (Presenter != null)
			{
				foreach (Int32 ii in GetColumnIndexes())
				{
					float left = Presenter.GetLeftOffset(ii) + XOffset;

					float right = left + Presenter.GetColumnWidth(ii);

					if (CellReport.Core.CellManager.IsDesignMode)
						RenderCell(drawingContext, left, right, ii.ToString());
					else
						RenderCell(drawingContext, left, right, (ii + 1).ToString());
				}
			}
		}

		/// <summary>
		/// Yields frozen columns first, then scrolled columns from LeftNoFrozenColumn; each run
		/// stops at the first column whose right edge passes ActualWidth, so with width 300 and
		/// 100-pixel columns at 0, 100 and 200 all three are yielded and a fourth is not.
		/// </summary>
		private IEnumerable<Int32> GetColumnIndexes()
		{
			if (Presenter != null)
			{
				for (int ii = 0; ii < Presenter.FrozenColumnsCount; ++ii)
				{
					if (Presenter.GetLeftOffset(ii) +
						Presenter.GetColumnWidth(ii) > ActualWidth)
						break;

					yield return ii;
				}

				for (int ii = Presenter.LeftNoFrozenColumn; ii < Presenter.Manager.ColumnsCount; ++ii)
				{
					if (Presenter.GetLeftOffset(ii) +
						Presenter.GetColumnWidth(ii) > ActualWidth)
						break;

					yield return ii;
				}
			}
		}

		/// <summary>
		/// _lastX holds the previous x in column space, so each move applies only the change since
		/// the last event.
		/// </summary>
		Double _lastX;
		Int32 _resizeColumn = -1;
		Int32 _startSelectionColumn = -1;

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (Presenter != null)
			{
				Point p = e.GetPosition(this);
				Double x = p.X - XOffset;

				if (_resizeColumn < 0 && _startSelectionColumn < 0)
				{
					Cursor = Cursors.Arrow;

					foreach (Int32 ii in GetColumnIndexes())
					{
						float right = Presenter.GetLeftOffset(ii) +
							Presenter.GetColumnWidth(ii);

						if (x <= (right + 3) && x >= (right - 3))
							Cursor = Cursors.SizeWE;
					}
				}
				else if (_resizeColumn >= 0 && _lastX != x)
				{
					// Width grows by the pointer's movement since the last event: width 80, _lastX
					// 150 and x 155 give 85.
					Double val = Presenter.GetColumnWidth(_resizeColumn) + (x - _lastX);

					Presenter.SetColumnWidth(_resizeColumn, Convert.ToSingle(val));
				}
				else if (_startSelectionColumn >= 0 && _lastX != x)
				{
					Int32 to = -1;

					foreach (Int32 ii in GetColumnIndexes())
					{
						float left = Presenter.GetLeftOffset(ii);

						if (left <= x && x <= (left + Presenter.GetColumnWidth(ii)))
						{
							to = ii;
							break;
						}
					}

					if (to >= 0)
					{
						// Between BeginUpdate and EndUpdate, Update skips redrawing because it
						// checks IsInUpdateMode, so the selection is not drawn with only one end
						// set.
						Presenter.BeginUpdate();

						Presenter.StartSelection = new CellReport.Core.CellLocation { Row = 0, Column = _startSelectionColumn };

						// The selection covers whole columns: every row from 0 to RowsCount - 1,
						// from the start column to the one under the pointer.
						Presenter.EndSelection = new CellReport.Core.CellLocation { Row = Presenter.Manager.RowsCount - 1, Column = to };

						Presenter.EndUpdate();
					}
				}

				_lastX = x;
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(this);
			Double x = p.X - XOffset;

			// The cursor set by the last move decides between resize and selection.
			if (Cursor == Cursors.SizeWE)
			{
				_resizeColumn = -1;
				float left;
				foreach (Int32 i in GetColumnIndexes())
				{
					left = Presenter.GetLeftOffset(i);
					float right = left + Presenter.GetColumnWidth(i);
					// A column qualifies when the pointer is within 3 pixels of its right edge, it
					// has positive width, its show marker resolves true, and its hide marker is
					// empty or resolves false; later matches replace earlier ones.
					if (x <= (right + 3) && x >= (right - 3) && left < right && 
						(bool)CellReport.Core.MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForShow(i)))
					{
						if (string.IsNullOrEmpty(Presenter.Manager.GetColumnMarkerForHide(i)) ||
							!((bool)CellReport.Core.MarkerResolver.Resolve(Presenter.Manager.GetColumnMarkerForHide(i))))
						{
							_resizeColumn = i;
						}
					}
				}

				if (_resizeColumn >= 0)
				{
					Mouse.Capture(this);
				}
			}
			else
			{
				_startSelectionColumn = -1;

				foreach (Int32 ii in GetColumnIndexes())
				{
					float left = Presenter.GetLeftOffset(ii);

					if (left <= x && x <= (left + Presenter.GetColumnWidth(ii)))
					{
						_startSelectionColumn = ii;
						break;
					}
				}

				if (_startSelectionColumn >= 0)
				{
					Presenter.BeginUpdate();

					Presenter.StartSelection = new CellReport.Core.CellLocation { Row = 0, Column = _startSelectionColumn };

					Presenter.EndSelection = new CellReport.Core.CellLocation { Row = Presenter.Manager.RowsCount - 1, Column = _startSelectionColumn };

					Presenter.EndUpdate();

					Mouse.Capture(this);
				}
			}
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			_resizeColumn = -1;
			_startSelectionColumn = -1;
			Mouse.Capture(null);
		}
	}
}
