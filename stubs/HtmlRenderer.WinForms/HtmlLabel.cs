// Stand-in for HtmlRenderer's HtmlLabel (HtmlRenderer.WinForms package, not served). It is no HTML
// renderer: the markup is shown as plain text (tags dropped, entities and <br>/<p> turned into text and
// line breaks), and each <a href="..."> becomes a clickable link that raises LinkClicked.
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.WinForms
{
    public class HtmlLabel : Control
    {
        private static readonly Regex TagRegex = new Regex(@"<(/?)([a-zA-Z0-9]+)([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex HrefRegex = new Regex("href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly LinkLabel _view;

        public HtmlLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            _view = new LinkLabel { Dock = DockStyle.Fill, AutoSize = false, BackColor = Color.Transparent };
            _view.LinkClicked += ViewOnLinkClicked;
            Controls.Add(_view);
        }

        public event EventHandler<HtmlLinkClickedEventArgs> LinkClicked;

        /// <summary>
        /// Stored but never read in this stub; in HtmlRenderer the base stylesheet is CSS applied
        /// under the markup's own styles when the label renders.
        /// </summary>
        public string BaseStylesheet { get; set; }

        public override bool AutoSize
        {
            get { return base.AutoSize; }
            set { base.AutoSize = value; _view.AutoSize = value; }
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                base.Text = value;
                Render(value ?? string.Empty);
                if (AutoSize)
                {
                    Size = _view.PreferredSize;
                }
            }
        }

        /// <summary>
        /// Unlike HtmlRenderer, which lays out and paints the HTML with CSS, this stub shows only
        /// the decoded text in a LinkLabel, so fonts, colours, images and tables in the markup are
        /// dropped.
        /// </summary>
        private void Render(string html)
        {
            var text = new StringBuilder();
            var links = new System.Collections.Generic.List<Tuple<int, int, string>>();
            int linkStart = -1;
            string href = null;
            int pos = 0;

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
                    var m = HrefRegex.Match(tag.Groups[3].Value);
                    href = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
                    linkStart = text.Length;
                }
                else if (name == "a" && closing && linkStart >= 0)
                {
                    if (href != null && text.Length > linkStart)
                    {
                        links.Add(Tuple.Create(linkStart, text.Length - linkStart, href));
                    }

                    linkStart = -1;
                    href = null;
                }
            }

            text.Append(WebUtility.HtmlDecode(html.Substring(pos)));

            _view.Links.Clear();
            _view.Text = text.ToString();
            foreach (var link in links)
            {
                _view.Links.Add(link.Item1, link.Item2, link.Item3);
            }
        }

        private void ViewOnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var link = e.Link.LinkData as string;
            if (link != null)
            {
                LinkClicked?.Invoke(this, new HtmlLinkClickedEventArgs(link));
            }
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            _view.BackColor = BackColor;
        }
    }
}
