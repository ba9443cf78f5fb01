// Stand-in for the highlighting types of AvalonEditB (a WPF text editor not served by any
// registry). A definition only answers its named colours; no text is ever highlighted, and the
// manager has no built-in definitions.
using System.Windows.Media;
using AvalonEditB.Rendering;

namespace AvalonEditB.Highlighting
{
    public sealed class HighlightingManager
    {
        private HighlightingManager()
        {
        }

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        // Nothing is registered, so every name is unknown.
        public IHighlightingDefinition GetDefinition(string name) => null;
    }

    public interface IHighlightingDefinition
    {
        // Null when the definition has no colour of that name.
        HighlightingColor GetNamedColor(string name);
    }

    public sealed class HighlightingColor
    {
        internal HighlightingColor(HighlightingBrush foreground)
        {
            Foreground = foreground;
        }

        // Null when the colour names no foreground.
        public HighlightingBrush Foreground { get; }
    }

    public sealed class HighlightingBrush
    {
        private readonly Brush Brush;

        internal HighlightingBrush(Brush brush)
        {
            Brush = brush;
        }

        // The brush is the same for every context.
        public Brush GetBrush(ITextRunConstructionContext context) => Brush;
    }
}
