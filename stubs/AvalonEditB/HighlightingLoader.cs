// Stand-in for AvalonEditB's XSHD loader (a WPF text editor not served by any registry).
// It reads only the <Color name=... foreground=...> elements (in any namespace) so that
// GetNamedColor answers; rules, spans and keywords are skipped and nothing is validated.
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml;

namespace AvalonEditB.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        // The manager is not used: the stand-in resolves no references to other definitions.
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager manager)
        {
            XshdDefinition definition = new XshdDefinition();
            BrushConverter converter = new BrushConverter();
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Color") continue;
                string name = reader.GetAttribute("name");
                string foreground = reader.GetAttribute("foreground");
                if (name == null) continue;
                HighlightingBrush brush = null;
                if (foreground != null) brush = new HighlightingBrush((Brush)converter.ConvertFromInvariantString(foreground));
                definition.Colors[name] = new HighlightingColor(brush);
            }
            return definition;
        }

        private sealed class XshdDefinition : IHighlightingDefinition
        {
            public readonly Dictionary<string, HighlightingColor> Colors = new Dictionary<string, HighlightingColor>();

            public HighlightingColor GetNamedColor(string name)
            {
                Colors.TryGetValue(name, out HighlightingColor color);
                return color;
            }
        }
    }
}
