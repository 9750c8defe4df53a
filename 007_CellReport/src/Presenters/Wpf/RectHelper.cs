/*
 * Extension methods converting between the core float-based Rectangle and the WPF double-based
 * Rect, field by field.
 */
using System;
using System.Windows;

namespace CellReport.Presenters.Wpf
{
	public static class RectHelper
	{
		public static Rect ToRect(this CellReport.Core.Rectangle rect)
		{
			return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
		}

		static RectConverter _conv = new RectConverter();

		/// <summary>
		/// Converting back to float can lose precision.
		/// </summary>
		public static CellReport.Core.Rectangle ToRecttangle(this Rect rect)
		{
			return new CellReport.Core.Rectangle(Convert.ToSingle(rect.X), Convert.ToSingle(rect.Y), Convert.ToSingle(rect.Width), Convert.ToSingle(rect.Height));
		}
	}
}
