// Stand-in for the text area and caret of AvalonEditB (a WPF text editor not served by any
// registry). TextArea is a WPF control that draws nothing; the caret is an offset in the
// document, kept within the text. There is no input handling and no caret drawing.
using System;
using System.Windows.Controls;
using AvalonEditB.Document;
using AvalonEditB.Rendering;

namespace AvalonEditB.Editing
{
    public sealed class TextArea : Control
    {
        internal TextArea()
        {
            Caret = new Caret(this);
            TextView = new TextView();
        }

        // Set by the editor that owns this text area.
        internal TextDocument Document;

        public Caret Caret { get; }

        public TextView TextView { get; }
    }

    public sealed class Caret
    {
        private readonly TextArea Owner;
        private int CurrentOffset;

        internal Caret(TextArea owner)
        {
            Owner = owner;
        }

        // The text may shrink under the caret, so the offset is clamped when read as well.
        public int Offset
        {
            get => Math.Min(CurrentOffset, Owner.Document.TextLength);
            set => CurrentOffset = Math.Max(0, Math.Min(value, Owner.Document.TextLength));
        }

        public int Line => Owner.Document.GetLineByOffset(Offset).LineNumber;

        public int Column => Offset - Owner.Document.GetLineByOffset(Offset).Offset + 1;

        // Line and column are clamped to the document, so (n, 0) is the start of line n.
        public TextLocation Location
        {
            set
            {
                int line = Math.Max(1, Math.Min(value.Line, Owner.Document.LineCount));
                CurrentOffset = Owner.Document.GetOffset(line, value.Column);
            }
        }

        // Nothing is drawn, so there is no view to scroll.
        public void BringCaretToView()
        {
        }
    }
}
