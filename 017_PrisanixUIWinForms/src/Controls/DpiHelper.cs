/*
 * Scales WinForms layouts from the 96 DPI design baseline to the screen's DPI. InitDpi measures
 * that DPI once and caches it in static fields that every other method reads. AdjustForm can grow
 * a dialog's height, then walks the control tree through AdjustControl, which recurses into child
 * controls and context menus and hands toolstrip items to AdjustToolStripItems. Images are resized
 * through AdjustImage, which disposes the image it replaces. Grid column widths, split-button
 * arrows and tab captions are widened along the way.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls
{
	/// <summary>
	/// Вспомогательный класс для работы с масштабированием формы и контролов.
	/// </summary>
	public static class DpiHelper
	{
		/// <summary>
		/// Value of the logical number of pixels per inch along the screen width. In a typical installation, this value is 96.
		/// </summary>
		public static float DpiX = 0;

		/// <summary>
		/// Value of the logical number of pixels per inch along the screen height. In a typical installation, this value is 96.
		/// </summary>
		public static float DpiY = 0;
		/// <summary>
		/// DpiXScale is the ratio of DpiX to 96, so 144 DPI gives 1.5; the toolstrip and tab tweaks
		/// compare DpiYScale against 1.01, so at 96 DPI they are skipped.
		/// </summary>
		public static float DpiXScale = 0;
		public static float DpiYScale = 0;
		
		/// <summary>
		/// Инициализация параметров масштабирования, если они ещё не были заданы.
		/// </summary>
		public static void InitDpi()
		{
			// Zero means not yet measured; once set, the values are kept for the rest of the
			// process, so a later DPI change is not picked up.
			if (DpiX < 1 || DpiY < 1)
			{
				// A throwaway control supplies a Graphics to read the screen DPI, and both are
				// disposed right after.
				using (Control ctrl = new Control())
				using (Graphics gc = ctrl.CreateGraphics())
				{
					DpiX = gc.DpiX;
					DpiY = gc.DpiY;
					DpiXScale = DpiX / 96f;
					DpiYScale = DpiY / 96f;
				}
			}
		}
		
		public static int TranslateHeight(int height)
		{
			InitDpi();
			// Scales from the 96 DPI baseline; Convert.ToInt32 rounds to nearest with ties to
			// even, so 16 at 144 DPI gives 24, and 10 at 120 DPI gives 12.5, which rounds to 12.
			return System.Convert.ToInt32(height * DpiY / 96);
		}

		public static int TranslateWidth(int width)
		{
			InitDpi();
			return System.Convert.ToInt32(width * DpiX / 96);
		}
		
		public static int TranslateHeight(float height)
		{
			InitDpi();
			return System.Convert.ToInt32(height * DpiY / 96);
		}

		public static int TranslateWidth(float width)
		{
			InitDpi();
			return System.Convert.ToInt32(width * DpiX / 96);
		}

		public static Size AdjustSize(Size size)
		{
			InitDpi();
			// Each dimension is scaled on its own axis.
			return new Size(TranslateWidth(size.Width), TranslateHeight(size.Height));
		}

		/// <summary>
		/// Масштабирование коллекции изображений.
		/// </summary>
		/// <param name="images">Прежняя коллекция изображений.</param>
		/// <param name="width">Ширина.</param>
		/// <param name="height">Высота.</param>
		/// <returns>Возвращается отмасштабированная коллекция изображений.</returns>
		public static IEnumerable<Image> AdjustImages(IEnumerable<Image> images, int width = 16, int height = 16)
		{
			InitDpi();
			// ToList reads the sequence once so its items can be replaced in place; each input
			// image is disposed by AdjustImage when its resize succeeds.
			var result = images.ToList();
			for (int i = 0; i < result.Count; i++)
				result[i] = AdjustImage(result[i], width, height);
			return result;
		}

		/// <summary>
		/// Масштабирование изображения.
		/// </summary>
		/// <param name="image">Прежнее изображение.</param>
		/// <param name="width">Ширина.</param>
		/// <param name="height">Высота.</param>
		/// <returns>Возвращается отмасштабированное изображение.</returns>
		public static Image AdjustImage(Image image, int width = 16, int height = 16)
		{
			InitDpi();
			try
			{
				// The target is the logical size scaled to the screen, so the default 16x16
				// becomes 24x24 at 144 DPI.
				var resized = new Bitmap(TranslateWidth(width), TranslateHeight(height));
				var origin = new Bitmap(image);
				using (Graphics gr = Graphics.FromImage(resized))
				{
					gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
					gr.DrawImage(origin, new Rectangle(0, 0, resized.Width, resized.Height));
				}

				// On success the caller's image is disposed, so callers must replace their
				// reference with the returned one, as the assignments in AdjustControl do.
				image.Dispose();
				origin.Dispose();
				return resized;
			}
			catch
			{
				// Any failure returns the input image as it was, not disposed.
				return image;
			}
		}

		/// <summary>
		/// Вызывает InitDpi, TranslateHeight, AdjustControl.
		/// </summary>
		public static void AdjustForm(Form form, bool adjustSize = false, bool forceAdjust = false)
		{
			InitDpi();
			// && binds tighter than ||, so forceAdjust alone triggers the resize; otherwise it
			// needs a modal fixed dialog with adjustSize set.
			if (form.Modal && form.FormBorderStyle == FormBorderStyle.FixedDialog && adjustSize || forceAdjust)
			{
				// Moves the form up by half its height gain to keep it centred: height 300 at 144
				// DPI becomes 450, so Top drops by 75, and it is clamped at 0.
				form.Top -= (TranslateHeight(form.Height) - form.Height) / 2;
				if (form.Top < 0)
					form.Top = 0;
				form.Height = TranslateHeight(form.Height);
			}
			foreach (Control ctrl in form.Controls)
				AdjustControl(ctrl);
		}
		
		/// <summary>
		/// Вызывает AdjustControl, AdjustToolStripItems, AdjustImage, TranslateWidth.
		/// </summary>
		public static void AdjustControl(Control ctrl)
		{
			InitDpi();
			// The attached context menu is not among the child controls, so it is adjusted
			// explicitly.
			if (ctrl.ContextMenuStrip != null)
				AdjustControl(ctrl.ContextMenuStrip);
			var toolStrip = ctrl as ToolStrip;
			if (toolStrip != null)
			{
				// On scaled screens toolbars get a fixed height 3 pixels taller, which
				// AdjustToolStripItems uses to size image buttons; context menus keep auto sizing.
				if (DpiYScale > 1.01 && !(ctrl is ContextMenuStrip))
				{
					toolStrip.AutoSize = false;
					toolStrip.Height += 3;
				}
				AdjustToolStripItems(toolStrip.Items, toolStrip);
			}
			var btn = ctrl as Button;
			if (btn != null)
			{
				if (btn.Image != null)
				    btn.Image = AdjustImage(btn.Image, 16, 16);
			}
			var tab = ctrl as TabControl;
			if (tab != null && DpiYScale > 1.01)
				foreach (TabPage tabPage in tab.TabPages)
					tabPage.Text = "  " + tabPage.Text + "  ";
			var contextMenu = ctrl as ContextMenuStrip;
			if (contextMenu != null)
				AdjustToolStripItems(contextMenu.Items);
			var grid = ctrl as GridView.GridView;
			// Column widths are scaled only while grid.StateLoaded is false, and zero-width
			// columns are left as they are.
			if (grid != null && !grid.StateLoaded)
				foreach (var column in grid.Columns)
					if (column.Width > 0)
						column.Width = TranslateWidth(column.Width);
			// Recursion into child controls covers the whole tree under the form.
			foreach (Control control in ctrl.Controls)
				AdjustControl(control);
		}

		/// <summary>
		/// Вызывает AdjustImage, TranslateWidth рекурсивно.
		/// </summary>
		public static void AdjustToolStripItems(ToolStripItemCollection items, ToolStrip toolStrip = null)
		{
			InitDpi();
			foreach (ToolStripItem item in items)
			{
				// Image changes apply only to items of a toolbar on a scaled screen; nested
				// drop-down items are passed without a toolStrip and skip this block.
				if (toolStrip != null && DpiYScale > 1.01)
				{
					if (item.DisplayStyle == ToolStripItemDisplayStyle.Image ||
					    item.DisplayStyle == ToolStripItemDisplayStyle.ImageAndText)
					{
						// ImageScaling None stops the toolstrip from rescaling an image that has
						// already been resized.
						if (item.ImageScaling != ToolStripItemImageScaling.None)
							item.ImageScaling = ToolStripItemImageScaling.None;
						if (item.Image != null)
						    item.Image = AdjustImage(item.Image, 16, 16);
					}

					if ((item.DisplayStyle == ToolStripItemDisplayStyle.Image))
					{
						item.AutoSize = false;
						// Image-only items get a fixed size: their current width scaled up, and
						// the toolbar height minus the 3 pixels added in AdjustControl.
						item.Size = new Size(TranslateWidth(item.Size.Width), toolStrip.Height - 3);
					}
				}
				if (item is ToolStripSplitButton)
				{
					var toolStripSplitButton = item as ToolStripSplitButton;
					// The arrow width of a split button is scaled on every screen; at 96 DPI
					// TranslateWidth returns the same value.
					toolStripSplitButton.DropDownButtonWidth = TranslateWidth(toolStripSplitButton.DropDownButtonWidth);
				}

				if (item is ToolStripDropDownItem)
				{
				    var dropDown = item as ToolStripDropDownItem;

					// Drop-down menus recurse without the toolbar, so for them only split-button
					// widths and deeper items are handled.
					AdjustToolStripItems(dropDown.DropDownItems);
				}
			}
		}
	}
}
