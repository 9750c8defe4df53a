/*
 * Custom Avalonia draw operation that, when SkiaSharp access is available, fills the control's
 * area with a background colour and then lets the presenter draw onto the same Skia canvas.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;

namespace CellReport.Avalonia
{
	internal class CustomDrawOp : ICustomDrawOperation
	{
		public Rect Bounds { get; }

		private readonly Control _control;

		private readonly AvaloniaDisplayPresenter _presenter;

		private readonly SKColor _background;

		public CustomDrawOp(Rect bounds, Control control, AvaloniaDisplayPresenter presenter, SKColor background)
		{
			_control = control;
			_presenter = presenter;
			_background = background;
			Bounds = bounds;
		}

		/// <summary>
		/// Reports no hit at any point.
		/// </summary>
		public bool HitTest(Point p) => false;

		/// <summary>
		/// Equal operations let the renderer skip redrawing. Only the same operation is equal, so a
		/// new one is always drawn.
		/// </summary>
		public bool Equals(ICustomDrawOperation? other)
		{
			return ReferenceEquals(this, other);
		}

		public void Dispose() { }

		public void Render(ImmediateDrawingContext context)
		{
			ISkiaSharpApiLeaseFeature? leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();

			// Without the Skia lease feature, nothing is drawn.
			if (leaseFeature is not null)
			{
				using ISkiaSharpApiLease lease = leaseFeature.Lease();
				SKCanvas canvas = lease.SkCanvas;
				// Save and Restore stop canvas state changes made by the presenter from carrying
				// over to later drawing.
				canvas.Save();
				using SKPaint backgroundPaint = new()
				{
					Color = _background,
					Style = SKPaintStyle.Fill
				};
				// The fill uses the control's size at origin (0,0), not this operation's Bounds.
				canvas.DrawRect(_control.Bounds.WithX(0).WithY(0).ToSKRect(), backgroundPaint);
				_presenter?.Render(_control, canvas);
				canvas.Restore();
			}
		}
	}
}
