// Stand-in for HtmlRenderer's link event arguments (HtmlRenderer.Avalonia package, not served):
// the link that was clicked, and Handled, which the handler sets when it has dealt with the link;
// the routed wrapper hands them to LinkClicked handlers as Event.
using System;
using Avalonia.Interactivity;

namespace TheArtOfDev.HtmlRenderer.Avalonia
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

    public class HtmlRendererRoutedEventArgs<T> : RoutedEventArgs where T : class
    {
        public HtmlRendererRoutedEventArgs(T @event)
        {
            Event = @event;
        }

        public T Event { get; }
    }
}
