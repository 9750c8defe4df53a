/*
 * Turns toolbar image names into visuals. Known names map to Material icon kinds, other names are
 * loaded as resource bitmaps through RibbonIconLoader, and a generic outline icon stands in when
 * neither exists. CreateIconControl wraps the result of Resolve in a control, and
 * CreateToolButtonContent combines that control with a caption according to the show flags.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;
using Prisanix.UI.Avalonia.Ribbon;

namespace Prisanix.UI.Avalonia.Helpers
{
    /// <summary>
    /// Material icon mapping for toolbar / action buttons.
    /// </summary>
    public static class AvaloniaToolbarIcons
    {
        public static MaterialIconKind? TryGetStandardKind(string? imageName)
        {
            if (string.IsNullOrEmpty(imageName))
                return null;

            // Names must match exactly and case-sensitively; an unknown name returns null so that
            // Resolve can try a bitmap.
            return imageName switch
            {
                "Help" => MaterialIconKind.Help,
                "Report" => MaterialIconKind.FileChart,
                "Refresh" => MaterialIconKind.Refresh,
                "ArrowRight" => MaterialIconKind.ArrowRight,
                "ArrowLeft" => MaterialIconKind.ArrowLeft,
                "ArrowUp" => MaterialIconKind.ArrowUp,
                "ArrowDown" => MaterialIconKind.ArrowDown,
                "Document" => MaterialIconKind.FileDocument,
                "DocumentEdit" => MaterialIconKind.FileDocumentEdit,
                "DocumentDeleted" => MaterialIconKind.FileDocumentRemove,
                "DocumentRegistered" => MaterialIconKind.FileDocumentCheck,
                "Calculator" => MaterialIconKind.Calculator,
                "Calendar" => MaterialIconKind.Calendar,
                "Plus" => MaterialIconKind.Plus,
                "Minus" => MaterialIconKind.Minus,
                "Cross" => MaterialIconKind.Close,
                "Chain" => MaterialIconKind.Link,
                "Image" => MaterialIconKind.Image,
                "Error" => MaterialIconKind.AlertCircle,
                "Warning" => MaterialIconKind.Alert,
                "Info" => MaterialIconKind.Information,
                "Locked" => MaterialIconKind.Lock,
                "FromExcel" => MaterialIconKind.MicrosoftExcel,
                _ => null
            };
        }

        /// <summary>
        /// Resolves image name: Material icon kind first, then saved resources/Images, then generic image icon.
        /// </summary>
        public static void Resolve(string? imageName, out Bitmap? bitmap, out MaterialIconKind? kind)
        {
            // For a non-empty name exactly one output is set: a standard kind, a bitmap, or the
            // ImageOutline fallback. An empty name leaves both outputs null.
            bitmap = null;
            kind = TryGetStandardKind(imageName);
            if (kind != null)
                return;

            if (string.IsNullOrEmpty(imageName))
                return;

            bitmap = RibbonIconLoader.LoadResourceImage(imageName);
            if (bitmap == null)
                kind = MaterialIconKind.ImageOutline;
        }

        public static Control? CreateIconControl(string? imageName, double size = 16)
        {
            Resolve(imageName, out var bitmap, out var kind);
            // A bitmap takes priority over a kind. Both are null only for an empty name, which
            // gives no control.
            if (bitmap != null)
            {
                return new Image
                {
                    Source = bitmap,
                    Width = size,
                    Height = size,
                    Stretch = global::Avalonia.Media.Stretch.Uniform
                };
            }

            if (kind == null)
                return null;

            var materialIcon = new MaterialIcon
            {
                Kind = kind.Value,
                Width = size,
                Height = size
            };
            // Adds the toolbar-icon and icon-muted style classes, which style selectors can match.
            materialIcon.Classes.Add("toolbar-icon");
            materialIcon.Classes.Add("icon-muted");
            return materialIcon;
        }

        /// <summary>
        /// Standard ToolButton content: caption only, icon only, or icon + caption.
        /// </summary>
        public static object? CreateToolButtonContent(
            string? imageName,
            string? caption,
            bool showImage,
            bool showText,
            bool wrapText = false)
        {
            // No icon is created when images are hidden or the name is empty. Because Resolve
            // falls back to an outline icon for unknown names, a non-empty name with showImage
            // always yields an icon.
            Control? icon = showImage && !string.IsNullOrEmpty(imageName)
                ? CreateIconControl(imageName)
                : null;

            var text = caption ?? string.Empty;
            var hasText = showText && !string.IsNullOrEmpty(text);
            var hasIcon = icon != null;

            // The icon and caption are laid out side by side, 4 units apart, and the caption wraps
            // only when wrapText is set.
            if (hasIcon && hasText)
            {
                var panel = new StackPanel
                {
                    Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 4,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                panel.Children.Add(icon!);
                panel.Children.Add(new TextBlock
                {
                    Text = text,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    TextWrapping = wrapText
                        ? global::Avalonia.Media.TextWrapping.Wrap
                        : global::Avalonia.Media.TextWrapping.NoWrap
                });
                return panel;
            }

            // An icon with no caption to show is returned on its own.
            if (hasIcon && (!showText || showImage))
                return icon;

            // Without an icon the caption is used whatever showText says: a centred, wrapping
            // TextBlock when wrapText is set, otherwise the raw string, which may be empty.
            if (wrapText)
            {
                return new TextBlock
                {
                    Text = text,
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                    TextAlignment = global::Avalonia.Media.TextAlignment.Center,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
            }

            return text;
        }
    }
}
