// Stand-in for HtmlRenderer's HtmlLabel (HtmlRenderer.Avalonia package, not served). It is no HTML
// renderer: the markup is shown as plain text (tags dropped, entities and <br>/<p> turned into text and
// line breaks), and each <a href="..."> becomes a clickable link that raises LinkClicked.
using System;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace TheArtOfDev.HtmlRenderer.Avalonia
{
    public class HtmlLabel : Decorator
    {
        private static readonly Regex TagRegex = new Regex(@"<(/?)([a-zA-Z0-9]+)([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex HrefRegex = new Regex("href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<HtmlLabel, string>(nameof(Text));

        private readonly TextBlock _view;

        static HtmlLabel()
        {
            TextProperty.Changed.AddClassHandler<HtmlLabel>((label, _) => label.Render(label.Text ?? string.Empty));
        }

        public HtmlLabel()
        {
            // Layout comes only from this wrapping TextBlock. AutoSize and AutoSizeHeightOnly are
            // never read, so unlike HtmlRenderer's label they change no sizing.
            _view = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Child = _view;
        }

        public event EventHandler<HtmlRendererRoutedEventArgs<HtmlLinkClickedEventArgs>> LinkClicked;

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>Size to the text in both directions (else the label takes the size it is given).</summary>
        public bool AutoSize { get; set; }

        /// <summary>Size the height to the text, the width to the space given.</summary>
        public bool AutoSizeHeightOnly { get; set; }

        private void Render(string html)
        {
            var inlines = new InlineCollection();
            var text = new System.Text.StringBuilder();
            string href = null;
            int pos = 0;

            void Flush()
            {
                if (text.Length == 0) return;
                var chunk = text.ToString();
                text.Clear();
                if (href == null)
                {
                    inlines.Add(new Run(chunk));
                    return;
                }

                var link = new TextBlock { Text = chunk, TextDecorations = TextDecorations.Underline, Foreground = Brushes.RoyalBlue, Cursor = new Cursor(StandardCursorType.Hand) };
                var target = href;
                link.PointerReleased += (_, e) => OnLinkClicked(target, e);
                inlines.Add(new InlineUIContainer(link));
            }

            foreach (Match tag in TagRegex.Matches(html))
            {
                text.Append(WebUtility.HtmlDecode(html.Substring(pos, tag.Index - pos)));
                pos = tag.Index + tag.Length;

                var closing = tag.Groups[1].Value == "/";
                var name = tag.Groups[2].Value.ToLowerInvariant();
                if (name == "br" || (closing && (name == "p" || name == "div" || name == "li")))
                {
                    text.Append(Environment.NewLine);
                }
                else if (name == "a" && !closing)
                {
                    Flush();
                    var m = HrefRegex.Match(tag.Groups[3].Value);
                    href = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
                }
                else if (name == "a" && closing)
                {
                    Flush();
                    href = null;
                }
            }

            text.Append(WebUtility.HtmlDecode(html.Substring(pos)));
            Flush();
            _view.Inlines = inlines;
        }

        private void OnLinkClicked(string link, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            var args = new HtmlRendererRoutedEventArgs<HtmlLinkClickedEventArgs>(new HtmlLinkClickedEventArgs(link));
            LinkClicked?.Invoke(this, args);
            // When no handler sets Handled, nothing opens the link. HtmlRenderer instead opens the
            // link with its default handler when the click is not handled.
            if (args.Event.Handled)
            {
                e.Handled = true;
            }
        }
    }
}
