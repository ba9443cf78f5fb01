/*
 * Places small clickable labels at time positions on the seek bar of the main window or the
 * piano-roll window; clicking one plays from its time and moves the editor caret to its line.
 * MarkerList holds the markers, repositions all of them against the current TotalFrame, and
 * disposes every label and tooltip on Clear. A new marker stays hidden until its first
 * SetLocation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace evveto
{
	public class Marker
	{
		public Evveto Evveto;
		public Label MarkerLabel;
		public double MarkTime;
		public int MarkLine;
		public bool TargetPianoRoll;
		public ToolTip TooltipMarker;
		public Marker(Evveto Evveto, double Time, string Text, int Line, string PopupText = null, bool UsePianoRollWindow = false)
		{
			this.Evveto = Evveto;

			TargetPianoRoll = UsePianoRollWindow;
			MarkTime = Time;
			MarkLine = Line;

			MarkerLabel = new Label();
			MarkerLabel.AutoSize = true;
			MarkerLabel.AutoEllipsis = true;
			MarkerLabel.Font = new Font("MS UI Gothic", 7.0f, FontStyle.Bold);
			MarkerLabel.FlatStyle = FlatStyle.Flat;
			MarkerLabel.BackColor = Color.White;
			MarkerLabel.TextAlign = ContentAlignment.TopCenter;
			MarkerLabel.Text = Text;
			MarkerLabel.BorderStyle = BorderStyle.FixedSingle;
			if (TargetPianoRoll)
			{
				Evveto.PianoRollWindow.Controls.Add(MarkerLabel);
			}
			else
			{
				Evveto.Controls.Add(MarkerLabel);
			}

			// The width measured by AutoSize is capped at N(180); AutoSize is then turned off so
			// this fixed size holds and AutoEllipsis shortens longer text.
			int maxWidth = Evveto.N(180f);
			int width = (MarkerLabel.Width > maxWidth) ? maxWidth : MarkerLabel.Width;
			MarkerLabel.AutoSize = false;
			MarkerLabel.Size = new Size(width, Evveto.N(13f));

			if (PopupText != null)
			{
				TooltipMarker = new ToolTip();
				TooltipMarker.AutomaticDelay = 200;
				TooltipMarker.ShowAlways = true;
				TooltipMarker.UseAnimation = true;
				TooltipMarker.UseFading = true;
				TooltipMarker.SetToolTip(MarkerLabel, PopupText);
			}

			MarkerLabel.BringToFront();
			MarkerLabel.Click += new EventHandler(MarkerLabel_Click);
			MarkerLabel.Visible = false;
		}

		private void MarkerLabel_Click(object sender, EventArgs e)
		{
			// A time of 0 or less becomes 0.005, so playback always starts from a positive time.
			Evveto.PlayTime = (MarkTime > 0) ? MarkTime : 0.005;
			Evveto.PlayWithSetTime(false, true, true);
			Evveto.PlayTimer.Enabled = true;
			Evveto.Editor.ScrollToLine(MarkLine);

			// MarkLine is clamped to the line count. On the last line the next-line offset clamps
			// to the same line, making the delta negative, so it runs to the end of the text
			// instead; the whole line is selected only while Shift is held.
			int LinePosition = Evveto.Editor.Document.GetOffset(Math.Min(MarkLine, Evveto.Editor.LineCount), 0);
			int LineEndPosition = Evveto.Editor.Document.GetOffset(Math.Min(MarkLine + 1, Evveto.Editor.LineCount), 0) - 1;
			int MoveDelta = LineEndPosition - LinePosition;
			if (MoveDelta < 0)
			{
				MoveDelta = Evveto.Editor.Document.TextLength - LinePosition;
			}
			Evveto.Editor.Select(LinePosition, ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) ? MoveDelta : 0);
			Evveto.Editor.CaretOffset = LinePosition;
			Evveto.Editor.ScrollTo(Evveto.Editor.TextArea.Caret.Line, 1);
		}

		public void SetLocation()
		{
			if (TargetPianoRoll)
			{
				// x = bar width × MarkTime / (TotalFrame / 59.94): width 600 and TotalFrame 5994
				// give 100, so MarkTime 25 gives x 150. x is then kept within the bar so the label
				// fits, and not below 0.
				int x = (int)(Evveto.PianoRollWindow.SeekbarBack.Width / (Evveto.Compiler.c.TotalFrame / 59.94) * MarkTime);
				if (x > Evveto.PianoRollWindow.SeekbarBack.Width - MarkerLabel.Width)
				{
					x = Evveto.PianoRollWindow.SeekbarBack.Width - MarkerLabel.Width;
				}
				MarkerLabel.Location = new Point(Math.Max(x, 0), Evveto.PianoRollWindow.Seekbar.Location.Y - 2);
			}
			else
			{
				int x = (int)(Evveto.SeekbarBack.Width / (Evveto.Compiler.c.TotalFrame / 59.94) * MarkTime);
				if (x > Evveto.SeekbarBack.Width - MarkerLabel.Width)
				{
					x = Evveto.SeekbarBack.Width - MarkerLabel.Width;
				}
				MarkerLabel.Location = new Point(Math.Max(x, 0), Evveto.Seekbar.Location.Y - 2);
			}
			MarkerLabel.Visible = true;
		}

		public void Clear()
		{
			TooltipMarker?.Dispose();
			MarkerLabel.Dispose();
		}
	}

	public class MarkerList
	{
		public List<Marker> List;
		public MarkerList()
		{
			List = new List<Marker>();
		}

		public void Add(Marker m)
		{
			List.Add(m);
		}

		public void SetLocation(bool PianoRollWindow = false)
		{
			foreach (Marker m in List) m.SetLocation();
		}

		public void Clear()
		{
			// Disposing each label also removes it from its parent control; the list is then
			// emptied.
			foreach (Marker m in List) m.Clear();
			List.Clear();
		}
	}
}
