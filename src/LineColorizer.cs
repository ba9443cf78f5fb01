/*
 * Paints the background of one editor line's track-name prefix, whose length comes from
 * Compiler.c.TrackNameLength, in the colour ColorNumber selects. It does nothing while
 * WithoutCompile is set, when play highlighting is off, when track names are hidden, or on any
 * other line.
 */
using AvalonEditB.Document;
using AvalonEditB.Rendering;
using System.Windows.Media;

namespace evveto
{
	public class LineColorizer : DocumentColorizingTransformer
	{
		public Evveto Evveto;
		public int LineNumber;
		public int ColorNumber;
		public SolidColorBrush Brush_Default;
		public SolidColorBrush Brush_Play;
		public SolidColorBrush Brush_Played;

		public LineColorizer(Evveto Evveto, int LineNumber, int ColorNumber = 0)
		{
			this.Evveto = Evveto;
			this.LineNumber = LineNumber;
			this.ColorNumber = ColorNumber;
			SetTrackColor();
		}

		protected override void ColorizeLine(DocumentLine Line)
		{
			if (Evveto.WithoutCompile || !Evveto.PlayHighlight || Evveto.ShowOffPlayTrack || Line.IsDeleted || Line.LineNumber != LineNumber)
			{
				return;
			}
			// Indexed by line number - 1 because TrackSeparete stores one length per source line,
			// 0 where a line has no track name.
			ChangeLinePart(Line.Offset, Line.Offset + Evveto.Compiler.c.TrackNameLength[LineNumber - 1], ApplyChanges);
		}

		/// <summary>
		/// Brushes are rebuilt from the light-mode menu check, so this must run again after that
		/// setting changes.
		/// </summary>
		public void SetTrackColor()
		{
			if (Evveto.SubMenu_LightMode.Checked)
			{
				Brush_Default = new SolidColorBrush(System.Windows.Media.Colors.White);
				Brush_Played = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 210, 220));
				Brush_Play = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 10, 20));
			}
			else
			{
				Brush_Default = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 20, 30, 70));
				Brush_Played = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 80, 110, 120));
				Brush_Play = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 220, 255, 220));
			}

		}

		public void ApplyChanges(VisualLineElement Element)
		{
			// 0, 1 and 2 select Brush_Default, Brush_Play and Brush_Played; any other value leaves
			// the background untouched.
			switch (ColorNumber)
			{
				case 0:
					Element.TextRunProperties.SetBackgroundBrush(Brush_Default);
					break;
				case 1:
					Element.TextRunProperties.SetBackgroundBrush(Brush_Play);
					break;
				case 2:
					Element.TextRunProperties.SetBackgroundBrush(Brush_Played);
					break;
			}
		}
	}
}
