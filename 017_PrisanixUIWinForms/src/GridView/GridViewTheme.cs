using System.Drawing;

namespace Prisanix.UI.WinForms.GridView
{
	public static class GridViewTheme
	{
		public static Color GridBackground { get; set; } = Color.White;

		/// <summary>
		/// Gets or sets the row color for alternating rows to improve readability.
		/// </summary>
		public static Color AlternatingRow { get; set; } = Color.FromArgb(100, 223, 227, 232);

		/// <summary>
		/// Gets or sets the color of the row that is selected.
		/// </summary>
		public static Color SelectedRow { get; set; } = Color.FromArgb(175, 210, 246);

		/// <summary>
		/// Gets or sets the color of the focused selected cell.
		/// </summary>
		public static Color SelectedCellFocused { get; set; } = Color.FromArgb(255, 220, 97);

		/// <summary>
		/// Gets or sets the color of the unfocused selected cell.
		/// </summary>
		public static Color SelectedCellUnfocused { get; set; } = Color.FromArgb(220, 232, 244);

		/// <summary>
		/// Gets or sets the color of the bottom and right border of the header cells.
		/// </summary>
		public static Color GridLine { get; set; } = Color.FromArgb(218, 220, 221);

		/// <summary>
		/// The background color of the header.
		/// </summary>
		public static Color HeaderBackground { get; set; } = Color.FromArgb(223, 227, 232);

		/// <summary>
		/// Gets or sets the color of the text in the header, when the column is not sortable.
		/// </summary>
		public static Color HeaderText { get; set; } = Color.FromArgb(54, 54, 54);

		/// <summary>
		/// Header empty space at bottom
		/// </summary>
		public static Color HeaderLine { get; set; } = Color.FromArgb(177, 181, 186);

		/// <summary>
		/// Gets or sets the color of the text in the header, when the column is sortable.
		/// </summary>
		public static Color SortableHeaderText { get; set; } = Color.Blue;

		/// <summary>
		/// Beginning color of gradient in the header that shows which column has selection
		/// </summary>
		public static Color SelectedHeaderStart { get; set; } = Color.FromArgb(255, 211, 89);

		/// <summary>
		/// End color of gradient in the header that shows which column has selected cell
		/// </summary>
		public static Color SelectedHeaderEnd { get; set; } = Color.FromArgb(255, 239, 113);
		public static Color SearchHeaderStart { get; set; } = Color.FromArgb(255, 223, 107);
		public static Color SearchHeaderEnd { get; set; } = Color.FromArgb(255, 252, 230);
		/// <summary>
		/// An alpha of 32 makes the disabled overlay a light grey wash over the cells beneath.
		/// </summary>
		public static Color DisabledOverlay { get; set; } = Color.FromArgb(32, Color.Gray);

		/// <summary>
		/// Color of hightlight for items in the selector control for DictionaryColumn
		/// </summary>
		public static Color SelectedItemText { get; set; } = Color.Green;

		/// <summary>
		/// This minimum width is required to avoid rendering mistakes of the Header row
		/// </summary>
		public static int MinColumnWidth { get; set; } = 25;

		/// <summary>
		/// This minimum height is required to avoid rendering mistakes of the Header row
		/// </summary>
		public static int MinColumnHeight { get; set; } = 26;
	}
}
