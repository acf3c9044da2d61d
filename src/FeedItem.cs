/*
 * Holds one news feed entry for display, with a TagBrush and a Bar brush; HasTag and HasText are
 * false for null or empty strings, so a view can hide those parts.
 */
using System.Windows.Media;

namespace Dalsatra.Launcher
{
    public sealed class FeedItem
    {
        public string Title { get; set; }
        public string DateText { get; set; }
        public string Text { get; set; }
        public string Tag { get; set; }
        public Brush TagBrush { get; set; }
        public Brush Bar { get; set; }
        public bool HasTag => !string.IsNullOrEmpty(Tag);
        public bool HasText => !string.IsNullOrEmpty(Text);
    }
}
