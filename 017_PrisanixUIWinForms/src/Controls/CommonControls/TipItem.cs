/*
 * Holds one tip's text, which TipsControl renders as HTML.
 */
namespace Prisanix.UI.WinForms.Controls.CommonControls {
	public class TipItem
	{
		public string Text { get; set; }
	}
}
