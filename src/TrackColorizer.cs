/*
 * Draws each editor line's leading track name, blanks plus one to four of 1, 2, 3, R, r, in bold
 * with the given brush.
 */
using evveto;
using AvalonEditB.Document;
using AvalonEditB.Rendering;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace evveto
{
    public class TrackColorizer : DocumentColorizingTransformer
    {
        private static Typeface TrackFont = new Typeface(new FontFamily("ＭＳ ゴシック"),
                                                          System.Windows.FontStyles.Normal,
                                                          System.Windows.FontWeights.Bold,
                                                          System.Windows.FontStretches.Normal);

        public SolidColorBrush TrackColor;

        public TrackColorizer(SolidColorBrush TrackColor)
        {
            this.TrackColor = TrackColor;
            // A frozen WPF brush can no longer change and can be shared across threads; the
            // caller's brush object is frozen too.
            TrackColor.Freeze();
        }
        protected override void ColorizeLine(DocumentLine line)
        {
            string DocumentText = CurrentContext.Document.GetText(line);

            // Unlike the compiler's pattern there is no check for a following blank, so in "R1cde"
            // the "R1" is coloured although TrackSeparete finds no track name there.
            Regex regex = new Regex("^[\t ]*[123Rr]{1,4}");
            Match match = regex.Match(DocumentText);
            if (match.Success)
            {
                ChangeLinePart(line.Offset, line.Offset + match.Length, (VisualLineElement element) =>
                {
                    element.TextRunProperties.SetTypeface(TrackFont);
                    element.TextRunProperties.SetForegroundBrush(TrackColor);
                });
            }
        }
    }
}
