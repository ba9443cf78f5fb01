// Stand-in for the document types of AvalonEditB (a WPF text editor not served by any registry).
// TextDocument really holds the text and its lines (split on \r\n, \n or \r) and keeps a plain
// undo history of whole texts. It has no anchors, no segments and no change details.
using System;
using System.Collections.Generic;

namespace AvalonEditB.Document
{
    public sealed class TextDocument
    {
        private string CurrentText = "";
        private List<DocumentLine> Lines;
        private readonly Stack<string> UndoTexts = new Stack<string>();
        private readonly Stack<string> RedoTexts = new Stack<string>();

        internal TextDocument()
        {
            Lines = SplitLines(CurrentText);
        }

        // Raised after the text changed; every editor showing this document passes it on.
        internal event EventHandler Changed;

        // Kept here so that editors sharing the document share it.
        internal bool IsModified;

        internal int LineCount => Lines.Count;

        public string Text
        {
            get => CurrentText;
            set
            {
                string newText = value ?? "";
                if (newText == CurrentText) return;
                UndoTexts.Push(CurrentText);
                RedoTexts.Clear();
                SetText(newText);
            }
        }

        public int TextLength => CurrentText.Length;

        public DocumentLine GetLineByNumber(int number)
        {
            if (number < 1 || number > Lines.Count) throw new ArgumentOutOfRangeException(nameof(number));
            return Lines[number - 1];
        }

        public DocumentLine GetLineByOffset(int offset)
        {
            if (offset < 0 || offset > CurrentText.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            // Last line that starts at or before the offset.
            int low = 0, high = Lines.Count - 1;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                if (Lines[middle].Offset <= offset) low = middle; else high = middle - 1;
            }
            return Lines[low];
        }

        // The column is 1-based and clamped to the line, so column 0 gives the line start.
        public int GetOffset(int line, int column)
        {
            DocumentLine documentLine = GetLineByNumber(line);
            int length = documentLine.EndOffset - documentLine.Offset;
            return documentLine.Offset + Math.Max(0, Math.Min(column - 1, length));
        }

        public string GetText(DocumentLine line)
        {
            if (line.IsDeleted || line.LineNumber > Lines.Count || Lines[line.LineNumber - 1] != line)
                throw new ArgumentException("The line is not part of this document.", nameof(line));
            return CurrentText.Substring(line.Offset, line.EndOffset - line.Offset);
        }

        internal void Replace(int offset, int length, string text)
        {
            Text = CurrentText.Remove(offset, length).Insert(offset, text);
        }

        internal void Undo()
        {
            if (UndoTexts.Count == 0) return;
            RedoTexts.Push(CurrentText);
            SetText(UndoTexts.Pop());
        }

        internal void Redo()
        {
            if (RedoTexts.Count == 0) return;
            UndoTexts.Push(CurrentText);
            SetText(RedoTexts.Pop());
        }

        private void SetText(string text)
        {
            foreach (DocumentLine line in Lines) line.IsDeleted = true;
            CurrentText = text;
            Lines = SplitLines(text);
            IsModified = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private static List<DocumentLine> SplitLines(string text)
        {
            List<DocumentLine> lines = new List<DocumentLine>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r' && text[i] != '\n') continue;
                lines.Add(new DocumentLine(lines.Count + 1, start, i));
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                start = i + 1;
            }
            lines.Add(new DocumentLine(lines.Count + 1, start, text.Length));
            return lines;
        }
    }

    public sealed class DocumentLine
    {
        internal DocumentLine(int lineNumber, int offset, int endOffset)
        {
            LineNumber = lineNumber;
            Offset = offset;
            EndOffset = endOffset;
        }

        public int LineNumber { get; }

        public int Offset { get; }

        // End of the line's text, without its line break.
        public int EndOffset { get; }

        // True once the text has changed after the line was made.
        public bool IsDeleted { get; internal set; }
    }

    public struct TextLocation
    {
        internal readonly int Line;
        internal readonly int Column;

        public TextLocation(int line, int column)
        {
            Line = line;
            Column = column;
        }
    }
}
