/*
 * Models text content that is either a literal string with bracketed parameter tokens or the value
 * of a bound parameter, and renders it in GetText. Parse reads the text from XML and registers
 * each unescaped [Name] token as a virtual parameter, and GetText later replaces those tokens with
 * formatted parameter values while doubled brackets stay literal. Text with mustache placeholders
 * is then compiled and rendered through the same parameter lookup. Text and AutoSizeFont raise
 * change notifications only when the value actually differs.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Nut;

namespace CellReport.Core.Contents;

[Serializable]
public class TextContent : TextBasedContent
{
    private string? _text;
    private bool _autoSizeFont;

    public TextContent(CellManager manager) : base(manager) { }

    public override BaseStyle GetStyle()
    {
        // Falls back to DefaultStyle when no TextContentStyle is found.
        return GetStyle<TextContentStyle>() ?? DefaultStyle;
    }

    public string? Text
    {
        get => _text;
        set
        {
            if (_text != value)
            {
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
    }

    public bool AutoSizeFont
    {
        get => _autoSizeFont;
        set
        {
            if (_autoSizeFont != value)
            {
                _autoSizeFont = value;
                OnPropertyChanged(nameof(AutoSizeFont));
            }
        }
    }

    internal static TextContent Parse(CellManager manager, XElement element)
    {
        var result = new TextContent(manager);

        // When both a Text and a Template element exist, Template is read later and wins.
        if (element.Element("Text") is not null)
            result.Text = element.Element("Text")?.Value;

        // Convert.ToBoolean accepts only true or false text, ignoring case, and throws on anything
        // else.
        if (element.Attribute("AutoSizeFont") is not null)
            result.AutoSizeFont = Convert.ToBoolean(element.Attribute("AutoSizeFont")?.Value);

        // для обратной совместимости в псевдошаблонах
        if (element.Element("Template") is not null)
            result.Text = element.Element("Template")?.Value;

        if (!string.IsNullOrEmpty(result.Text))
        {
            // The pattern takes a [ and the shortest run up to a ], the lookahead requiring no
            // other [ before that ]; in [[Price]] the first [ fails it, so the match is [Price].
            var regex = new Regex(@"\[(?=[^\[]*\]).*?\]");
            var matches = regex.Matches(result.Text);

            foreach (var match in matches)
            {
                // A match found wrapped in a second pair of brackets is escaped: [[Price]] adds
                // nothing, while a plain [Price] adds a virtual parameter named Price.
                if (!result.Text.Contains("[" + match + "]"))
                {
                    string paramName = match
                        .ToString()
                        .Replace("]", string.Empty)
                        .Replace("[", string.Empty);

                    result.AddParam(new Param(manager, result)
                    {
                        Name = paramName,
                        IsVirtual = true
                    });
                }
            }
        }

        return result;
    }

    public override string? GetText()
    {
        string result = Text ?? string.Empty;

        // full-key content is resolved after mustache formatting so that {{Param|Format}} tokens inside
        // the localization value are formatted by the existing placeholder logic
        bool isFullKey = !CellManager.IsDesignMode && TemplateLocalizer.IsFullKey(result);
        // The full-key flag is taken before substitution so the mustache step below also runs for
        // a localized value.
        if (isFullKey)
            result = TemplateLocalizer.GetString(_manager.Properties.Localization, result, _manager.Properties.Culture);

        if (string.IsNullOrEmpty(Text))
        {
            // пытаемся получить значение свойства, к которому привязан контент
            string? name = GetParamNameByTarget(nameof(Text));

            if (name is null)
                return result;

            result = GetFormattedParamValueByName(name) ?? result;

            // In design mode an empty value shows as the [name] token so the binding stays
            // visible.
            if (CellManager.IsDesignMode && string.IsNullOrEmpty(result))
                result = "[" + name + "]";
        }
        else
        {
            // для обратной совместимости
            if (!CellManager.IsDesignMode)
                result = TemplateLocalizer.ResolveInline(_manager.Properties.Localization, result, _manager.Properties.Culture);

            var regex = new Regex(@"\[(?=[^\[]*\]).*?\]");
            var matches = regex.Matches(result);

            foreach (var match in matches)
            {
                // An escaped token such as [[Price]] collapses to the literal [Price] and is not
                // looked up.
                if (result.Contains("[" + match + "]"))
                {
                    result = result.Replace("[" + match + "]", match.ToString()!);
                    continue;
                }

                string name = match
                    .ToString()
                    ?.Replace("]", string.Empty)
                    .Replace("[", string.Empty)!;

                string? text = GetFormattedParamValueByName(name);

                // Design mode keeps the bracket token when the value is empty, while runtime
                // replaces it with the value or with nothing.
                if (CellManager.IsDesignMode && !string.IsNullOrEmpty(text))
                    result = result.Replace(match.ToString()!, text);

                if (!CellManager.IsDesignMode)
                    result = result.Replace(match.ToString()!, text ?? string.Empty);
            }

            // The check uses the raw Text or a full-key value, so mustache tokens that appear only
            // after inline localization or bracket substitution are not rendered.
            if (isFullKey || Text.Contains("{{"))
            {
                // Placeholder names and formats are collected while compiling, so KeyNotFound can
                // find the format for a key.
                var parameters = new List<FormatParameter>();
                var format = new Mustache.FormatCompiler();
                format.PlaceholderFound += (sender, args) =>
                {
                    parameters.Add(new FormatParameter
                    {
                        Name = args.Key,
                        Format = (args.Formatting == string.Empty) ? null : args.Formatting
                    });
                };

                // A FormatException from compiling or rendering is swallowed, leaving result as
                // the bracket-substituted text.
                try
                {
                    var generator = format.Compile(result);

                    // Handled is set first; a key with no collected entry returns without a
                    // substitute.
                    generator.KeyNotFound += (sender, args) =>
                    {
                        args.Handled = true;

                        if (parameters.FirstOrDefault(p => p.Name == args.Key)
                            is not { } param)
                            return;

                        args.Substitute = GetFormattedParamValueByName(param.Name, param.Format);
                    };

                    // Rendering with no data object sends each placeholder through KeyNotFound,
                    // which fills it with the formatted parameter value.
                    result = generator.Render(null);
                }
                catch (FormatException) { }
            }
        }

        return result;
    }

    protected override XElement OnSerialize(string? contentName)
    {
        // Text is written only when non-empty and AutoSizeFont only when true, so Parse keeps null
        // and false for a missing entry.
        var element = base.OnSerialize(contentName ?? nameof(TextContent));

        if (!string.IsNullOrEmpty(Text))
            element.Add(new XElement("Text", Text));

        if (AutoSizeFont)
            element.Add(new XAttribute("AutoSizeFont", "true"));

        return element;
    }

    public override string ToString()
    {
        string text = Text ?? string.Empty;
        // Shortens long text for display: "Hello world!" becomes "Hello worl...".
        text = text.Length > 10
            ? string.Concat(text.Substring(0, 10), "...")
            : text;

        return $"Текст ({text})";
    }

    /// <summary>
    /// Pairs a mustache key with its format string, which is null when the placeholder gives none.
    /// </summary>
    protected class FormatParameter
    {
        public string Name { get; set; } = null!;
        public string? Format { get; set; }
    }
}
