/*
 * Avalonia user control whose constructor only builds its XAML-defined content.
 */
using global::Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Shell {
    public partial class WindowsManagerVertical : UserControl {
        public WindowsManagerVertical() {
            this.InitializeComponent();
        }
    }
}
