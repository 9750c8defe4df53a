/*
 * Builds HTML for preview controls so that text and link colours follow the current Avalonia
 * theme. GetThemeHtmlColors picks fixed dark or light defaults and replaces them with the theme's
 * resource brushes when those resolve. The two builders then either force those colours with
 * !important rules, or only fill in colours the markup does not already set.
 */
using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Prisanix.UI.Avalonia.Themes;

namespace Prisanix.UI.Avalonia.Helpers
{
    /// <summary>
    /// HTML preview wrappers with theme-aware colors.
    /// </summary>
    public static class HtmlThemeStyles
    {
        public static (string Foreground, string Link) GetThemeHtmlColors()
        {
            var isDark = ThemeService.EffectiveVariant == ThemeVariant.Dark;
            var foreground = isDark ? "#E0E0E0" : "#1A1A1A";
            var link = isDark ? "#7EB6FF" : "#1565C0";

            // Resource brushes override the fixed defaults only when they resolve to solid
            // colours.
            if (TryResolveResourceBrush("SystemControlForegroundBaseHighBrush", out var foregroundHex))
                foreground = foregroundHex;
            if (TryResolveResourceBrush("SystemControlHighlightAccentBrush", out var linkHex))
                link = linkHex;

            return (foreground, link);
        }

        public static string BuildThemedDescriptionHtml(string? bodyContent)
        {
            if (string.IsNullOrEmpty(bodyContent))
                return string.Empty;

            var (foreground, link) = GetThemeHtmlColors();
            return
                "<html>" +
                $"<style>p,div,span,li,td,th,h1,h2,h3,h4,h5,h6,font{{color:{foreground}!important;background-color:transparent!important}}\n" +
                $"a,a *{{color:{link}!important}}</style>" +
                $"<body style=\"color:{foreground}; font-family:'Segoe UI',sans-serif; font-size:11pt; margin:0\">" +
                bodyContent +
                "</body></html>";
        }

        /// <summary>
        /// Injects theme text/link colors for fragments that do not set their own colors.
        /// </summary>
        public static string ApplyThemeDefaultsToHtml(string? html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return html ?? string.Empty;

            var (foreground, link) = GetThemeHtmlColors();
            var style =
                $"<style type=\"text/css\">body{{color:{foreground}}}" +
                $"a{{color:{link}}}</style>";

            // A fragment without a body tag is wrapped in a full document that carries the style
            // block.
            if (!html.Contains("<body", StringComparison.OrdinalIgnoreCase))
            {
                return $"<html>{style}<body style=\"color:{foreground};margin:0\">{html}</body></html>";
            }

            // Only the first body tag is changed, and the style block is added before it only when
            // the markup has no style element of its own.
            var styled = BodyOpenRegex.Replace(html, match => EnsureBodyThemeColor(match, foreground), 1);
            if (styled.Contains("<style", StringComparison.OrdinalIgnoreCase))
                return styled;

            var insertPos = styled.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            return insertPos < 0 ? style + styled : styled.Insert(insertPos, style);
        }

        private static string EnsureBodyThemeColor(Match bodyOpen, string foreground)
        {
            var attrs = bodyOpen.Groups[1].Value ?? string.Empty;
            var styleMatch = StyleAttrRegex.Match(attrs);
            // With no style attribute, one is added ahead of the existing attributes, which keep
            // their leading space.
            if (!styleMatch.Success)
                return $"<body style=\"color:{foreground}\"{attrs}>";

            var quote = styleMatch.Groups[1].Value;
            var css = styleMatch.Groups[2].Value ?? string.Empty;
            // ColorInStyleRegex needs color to start the value or follow a semicolon, so
            // "background-color:red" does not count. A value of "margin:0" becomes
            // "color:#E0E0E0;margin:0" inside the same quotes.
            if (ColorInStyleRegex.IsMatch(css))
                return bodyOpen.Value;

            var merged = $"color:{foreground};{css.TrimStart()}";
            var newAttrs = StyleAttrRegex.Replace(
                attrs,
                $"style={quote}{merged}{quote}",
                1);
            return $"<body{newAttrs}>";
        }

        private static bool TryResolveResourceBrush(string resourceKey, out string hex)
        {
            hex = null!;
            if (Application.Current is { } app &&
                app.TryGetResource(resourceKey, ThemeService.EffectiveVariant, out var value) &&
                value is ISolidColorBrush brush)
            {
                var c = brush.Color;
                // Alpha is dropped; a colour whose R, G and B are 21, 101 and 192 gives "#1565C0".
                hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Group 1 captures everything between "&lt;body" and "&gt;", including the leading space.
        /// </summary>
        private static readonly Regex BodyOpenRegex = new(
            @"<body\b([^>]*)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the quote, and the backreference makes the value end at the same quote; group
        /// 2 is the lazily matched value.
        /// </summary>
        private static readonly Regex StyleAttrRegex = new(
            @"\bstyle\s*=\s*(['""])(.*?)\1",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex ColorInStyleRegex = new(
            @"(?:^|;)\s*color\s*:",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
