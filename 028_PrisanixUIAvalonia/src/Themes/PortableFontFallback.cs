using Avalonia;
using Avalonia.Media;

namespace Prisanix.UI.Avalonia;

/// <summary>
/// Font set-up that works on every desktop the client runs on: text in a family the machine lacks
/// falls back to the Inter font shipped with the application (Avalonia.Fonts.Inter, registered by
/// WithInterFont), then to common system families.
/// </summary>
public static class PortableFontFallbackExtensions
{
    public static AppBuilder UsePortableFontFallback(this AppBuilder builder) =>
        builder.With(new FontManagerOptions
        {
            FontFallbacks = new[]
            {
                new FontFallback { FontFamily = new FontFamily("fonts:Inter#Inter") },
                new FontFallback { FontFamily = new FontFamily("DejaVu Sans") },
                new FontFallback { FontFamily = new FontFamily("Noto Sans") },
                new FontFallback { FontFamily = new FontFamily("Segoe UI") },
            }
        });
}
