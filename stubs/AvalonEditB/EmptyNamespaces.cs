// Stand-in for namespaces of AvalonEditB (a WPF text editor not served by any registry) that the
// program only names in using lines. Each holds one empty class so that the namespace exists;
// none of their features are there.
namespace AvalonEditB.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace AvalonEditB.CodeCompletion
{
    internal static class NamespaceMarker
    {
    }
}

namespace AvalonEditB.Indentation.CSharp
{
    internal static class NamespaceMarker
    {
    }
}

namespace AvalonEditB.Folding
{
    internal static class NamespaceMarker
    {
    }
}
