// Stand-in for AvalonEditB's search panel (a WPF text editor not served by any registry).
// It is attached to an editor but shows nothing and searches nothing.
namespace AvalonEditB.Search
{
    public sealed class SearchPanel
    {
        private SearchPanel()
        {
        }

        public static SearchPanel Install(TextEditor editor, bool allowReplace) => new SearchPanel();

        // Nothing is shown.
        public void Open(bool showReplace)
        {
        }
    }
}
