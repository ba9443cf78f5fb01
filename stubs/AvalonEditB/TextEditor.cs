// Stand-in for AvalonEditB's TextEditor (a WPF text editor not served by any registry).
// It edits its TextDocument for real (text, selection, caret, undo, clipboard, load and save as
// UTF-8) but draws nothing: display settings are only kept, and scrolling does nothing.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AvalonEditB.Document;
using AvalonEditB.Editing;
using AvalonEditB.Highlighting;

namespace AvalonEditB
{
    public class TextEditor : Control
    {
        private TextDocument CurrentDocument;
        // The selection belongs to this editor, even when the document is shared.
        private int SelectionStart;
        private int SelectionLength;

        public TextEditor()
        {
            TextArea = new TextArea();
            Options = new TextEditorOptions();
            Document = new TextDocument();
        }

        public event EventHandler TextChanged;

        // Two editors may show one document; both then raise TextChanged for its changes.
        public TextDocument Document
        {
            get => CurrentDocument;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (CurrentDocument != null) CurrentDocument.Changed -= DocumentChanged;
                CurrentDocument = value;
                CurrentDocument.Changed += DocumentChanged;
                TextArea.Document = value;
                SelectionLength = 0;
            }
        }

        public string Text
        {
            get => Document.Text;
            set => Document.Text = value;
        }

        public TextArea TextArea { get; }

        public TextEditorOptions Options { get; }

        public int CaretOffset
        {
            get => TextArea.Caret.Offset;
            set => TextArea.Caret.Offset = value;
        }

        public int LineCount => Document.LineCount;

        public bool IsModified
        {
            get => Document.IsModified;
            set => Document.IsModified = value;
        }

        // Blocks Cut, Paste, Delete, Undo and Redo; setting Text still works.
        public bool IsReadOnly { get; set; }

        public bool ShowLineNumbers { get; set; }

        public Brush LineNumbersForeground { get; set; }

        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public void Load(string fileName)
        {
            Document.Text = File.ReadAllText(fileName);
            IsModified = false;
        }

        public void Save(string fileName)
        {
            File.WriteAllText(fileName, Document.Text);
            IsModified = false;
        }

        public void Undo()
        {
            if (!IsReadOnly) Document.Undo();
        }

        public void Redo()
        {
            if (!IsReadOnly) Document.Redo();
        }

        public void Cut()
        {
            if (IsReadOnly || SelectionLength == 0) return;
            Copy();
            ReplaceSelection("");
        }

        public void Copy()
        {
            if (SelectionLength > 0) Clipboard.SetText(Document.Text.Substring(SelectionStart, SelectionLength));
        }

        public void Paste()
        {
            if (!IsReadOnly && Clipboard.ContainsText()) ReplaceSelection(Clipboard.GetText());
        }

        // Deletes the selection, or else the character (or line break) after the caret.
        public void Delete()
        {
            if (IsReadOnly) return;
            if (SelectionLength == 0)
            {
                int caret = CaretOffset;
                string text = Document.Text;
                if (caret == text.Length) return;
                SelectionStart = caret;
                SelectionLength = text[caret] == '\r' && caret + 1 < text.Length && text[caret + 1] == '\n' ? 2 : 1;
            }
            ReplaceSelection("");
        }

        public void SelectAll()
        {
            Select(0, Document.TextLength);
        }

        // The caret moves to the end of the selection.
        public void Select(int start, int length)
        {
            if (start < 0 || start > Document.TextLength) throw new ArgumentOutOfRangeException(nameof(start));
            if (length < 0 || start + length > Document.TextLength) throw new ArgumentOutOfRangeException(nameof(length));
            SelectionStart = start;
            SelectionLength = length;
            CaretOffset = start + length;
        }

        // Nothing is drawn, so there is nothing to scroll.
        public void ScrollTo(int line, int column)
        {
        }

        public void ScrollToLine(int line)
        {
        }

        public void ScrollToEnd()
        {
        }

        // Without a selection the text goes in at the caret.
        private void ReplaceSelection(string text)
        {
            int start = SelectionLength > 0 ? SelectionStart : CaretOffset;
            Document.Replace(start, SelectionLength, text);
            CaretOffset = start + text.Length;
        }

        // Any change to the text drops the selection.
        private void DocumentChanged(object sender, EventArgs e)
        {
            SelectionLength = 0;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class TextEditorOptions
    {
        internal TextEditorOptions()
        {
        }

        public bool AllowToggleOverstrikeMode { get; set; }

        public bool HighlightCurrentLine { get; set; }

        public bool EnableTextDragDrop { get; set; }

        public bool EnableHyperlinks { get; set; }

        public bool EnableEmailHyperlinks { get; set; }

        public bool ShowEndOfLine { get; set; }

        public bool ShowTabs { get; set; }
    }
}
