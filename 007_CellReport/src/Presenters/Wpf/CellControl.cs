/*
 * Draws the grid by painting a white background and letting the presenter render cells into the
 * same DrawingContext, and turns input into presenter calls. The _selectionMode flag ties the
 * press, move and release handlers together: a press records the start cell, each move while the
 * flag is set updates the end cell and redraws, and the release keeps or clears the selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CellReport.Core;
using CellReport.Presenters.Wpf;

namespace CellReport.Presenters.Wpf
{
	public class CellControl : Canvas
	{
		public CellControl()
		{
			// ClearType text, pixel snapping and aliased edges keep grid lines and text crisp on
			// the device pixel grid.
			this.VisualTextRenderingMode = System.Windows.Media.TextRenderingMode.ClearType;
			this.SnapsToDevicePixels = true;
			this.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
		}

		public DisplayPresenter Presenter { get; internal set; }

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			drawingContext.DrawRectangle(Brushes.White,
				new System.Windows.Media.Pen(Brushes.White, 1.0), 
				new System.Windows.Rect(1.0, 1.0, this.ActualWidth, this.ActualHeight));

			if (Presenter != null)
				Presenter.Render(drawingContext, new CellReport.Core.Rectangle(0, 0, (float)this.ActualWidth, (float)this.ActualHeight));
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);

			if (Presenter == null)
				return;

			// A standard notch is 120: Delta 240 gives 2 and lowers TopRow by two rows, -120
			// raises it by one, and a partial delta such as 60 divides to 0 and does nothing.
			int val = e.Delta / 120;
			Presenter.TopRow -= val;
		}

		bool _selectionMode = false;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);

			if (Presenter == null)
				return;

			// Capture keeps moves and the release arriving while dragging outside the control;
			// focus lets OnKeyDown receive keys.
			Mouse.Capture(this);
			Keyboard.Focus(this);

			System.Windows.Point p = Mouse.GetPosition(this);

			Presenter.RaiseClick(this, e, Convert.ToSingle(p.X), Convert.ToSingle(p.Y));

			Presenter.StartSelection = Presenter.GetCellByDevicePoint(Convert.ToSingle(p.X), Convert.ToSingle(p.Y), false);

			_selectionMode = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (_selectionMode == true)
			{
				System.Windows.Point p = Mouse.GetPosition(this);

				Presenter.EndSelection = Presenter.GetCellByDevicePoint(Convert.ToSingle(p.X), Convert.ToSingle(p.Y), false);

				Presenter.Update();
			}

			base.OnMouseMove(e);
		}		

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);

			if (Presenter == null)
				return;

			// Press and release on the same cell is a plain click and leaves no selection.
			if (Presenter.StartSelection.Equals(Presenter.EndSelection))
			{
				Presenter.ClearSelection();
			}
			else
			{
				// Releasing where no cell lies clears the selection.
				if (Presenter.EndSelection.Equals(CellLocation.None))
				{
					Presenter.ClearSelection();
				}

				Presenter.Update();
			}

			_selectionMode = false;
			Mouse.Capture(this, CaptureMode.None);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (Presenter != null)
				e.Handled = Presenter.RaiseProcessKey(this, e);

			base.OnKeyUp(e);
		}
	}
}
