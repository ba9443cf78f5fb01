// Stand-in for the rendering types of AvalonEditB (a WPF text editor not served by any registry).
// Nothing is drawn: TextView only keeps what is set on it, and no line is ever colorized, so
// ColorizeLine is never called and ChangeLinePart changes nothing.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using AvalonEditB.Document;

namespace AvalonEditB.Rendering
{
    public sealed class TextView
    {
        internal TextView()
        {
        }

        public IList<DocumentColorizingTransformer> LineTransformers { get; } = new List<DocumentColorizingTransformer>();

        public Brush CurrentLineBackground { get; set; }

        public Pen CurrentLineBorder { get; set; }
    }

    // What a colorizer sees of the line being drawn.
    public interface ITextRunConstructionContext
    {
        TextDocument Document { get; }
    }

    public abstract class DocumentColorizingTransformer
    {
        // No line is ever being drawn, so there is no context.
        protected ITextRunConstructionContext CurrentContext => null;

        protected abstract void ColorizeLine(DocumentLine line);

        // There are no visual elements, so the action is never run.
        protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
        {
        }
    }

    // Never created, since nothing is drawn.
    public sealed class VisualLineElement
    {
        private VisualLineElement()
        {
        }

        public VisualLineElementTextRunProperties TextRunProperties { get; }
    }

    // Never created, since nothing is drawn.
    public sealed class VisualLineElementTextRunProperties
    {
        private VisualLineElementTextRunProperties()
        {
        }

        public void SetBackgroundBrush(Brush brush)
        {
        }

        public void SetForegroundBrush(Brush brush)
        {
        }

        public void SetTypeface(Typeface typeface)
        {
        }
    }
}
