using System.Drawing;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// A button that draws no focus rectangle; in flat style its left or right border can be left
    /// out so that buttons placed side by side share one border.
    /// </summary>
    public class NoFocusCueButton : Button
    {
        public bool HideLeftBorder { get; set; }

        public bool HideRightBorder { get; set; }

        protected override bool ShowFocusCues => false;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (FlatStyle != FlatStyle.Flat || (!HideLeftBorder && !HideRightBorder))
            {
                return;
            }

            using (var pen = new Pen(Parent?.BackColor ?? BackColor, FlatAppearance.BorderSize))
            {
                if (HideLeftBorder)
                {
                    e.Graphics.DrawLine(pen, 0, 0, 0, Height);
                }

                if (HideRightBorder)
                {
                    e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
                }
            }
        }
    }
}
