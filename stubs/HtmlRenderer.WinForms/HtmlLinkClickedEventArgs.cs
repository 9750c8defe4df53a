// Stand-in for HtmlRenderer's link event arguments (HtmlRenderer.WinForms package, not served):
// the link that was clicked, and Handled, which the handler sets when it has dealt with the link.
using System;

namespace TheArtOfDev.HtmlRenderer.Core.Entities
{
    public sealed class HtmlLinkClickedEventArgs : EventArgs
    {
        public HtmlLinkClickedEventArgs(string link)
        {
            Link = link;
        }

        public string Link { get; }

        public bool Handled { get; set; }
    }
}
