/*
 * Builds the track information panel for the main form: four rows, one each for tracks 1, 2, 3 and
 * R, plus a memory text box, a hosted text editor and a close label. The constructor creates and
 * styles every control but gives the row labels zero size, so nothing shows until SetSize runs.
 * SetSize takes the owner form and a top offset and places all controls from the stored Width and
 * OffsetX and the owner's client size. The class itself adds none of these controls to a form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using AvalonEditB;

namespace evveto
{
	public class Information
	{
		/// <summary>
		/// Name labels fill the left column, from x 0 up to just before OffsetX.
		/// </summary>
		public Label Track1NameLabel;
		public Label Track2NameLabel;
		public Label Track3NameLabel;
		public Label TrackRNameLabel;

		/// <summary>
		/// Frame labels sit at OffsetX on top of the matching back strips; SetSize gives them only
		/// a MinimumSize, so they can grow with their text, which starts as "0 frame".
		/// </summary>
		public Label Track1Frame;
		public Label Track2Frame;
		public Label Track3Frame;
		public Label TrackRFrame;

		/// <summary>
		/// Back strips span from OffsetX to the panel's right edge (Width - OffsetX wide) behind
		/// each frame label.
		/// </summary>
		public Label Track1LabelBack;
		public Label Track2LabelBack;
		public Label Track3LabelBack;
		public Label TrackRLabelBack;

		/// <summary>
		/// A disabled, right-aligned box that starts at "0 bytes" and spans the full panel width
		/// below the four rows.
		/// </summary>
		public TextBox UseMemory;
		public TextEditor InformationText;
		public ElementHost InformationTextHost;
		public Label InformationCloseButton;

		/// <summary>
		/// Width is the panel width in pixels, and OffsetX is the x where the frame column begins;
		/// both are fixed at construction and read by SetSize.
		/// </summary>
		public int Width;
		public int Height;
		public int OffsetX;

		/// <summary>
		/// The three labels of each row are created here and then styled together by
		/// GenerateFrameLabel with that row's name.
		/// </summary>
		public Information(int OffsetX,int Width,int Height)
		{
			this.OffsetX = OffsetX;
			this.Width = Width;
			this.Height = Height;

			Track1Frame = new Label();
			Track1NameLabel = new Label();
			Track1LabelBack = new Label();
			GenerateFrameLabel(Track1Frame, Track1NameLabel, Track1LabelBack, "Tr. 1");

			Track2Frame = new Label();
			Track2NameLabel = new Label();
			Track2LabelBack = new Label();
			GenerateFrameLabel(Track2Frame, Track2NameLabel, Track2LabelBack, "Tr. 2");

			Track3Frame = new Label();
			Track3NameLabel = new Label();
			Track3LabelBack = new Label();
			GenerateFrameLabel(Track3Frame, Track3NameLabel, Track3LabelBack, "Tr. 3");

			TrackRFrame = new Label();
			TrackRNameLabel = new Label();
			TrackRLabelBack = new Label();
			GenerateFrameLabel(TrackRFrame, TrackRNameLabel, TrackRLabelBack, "Tr. R");

			UseMemory = new TextBox();
			UseMemory.Enabled = false;
			UseMemory.TextAlign = HorizontalAlignment.Right;
			UseMemory.Text = "0 bytes";
			
			// A WPF editor, which becomes usable in this WinForms layout through the ElementHost
			// created below.
			InformationText = new TextEditor() {
				FontFamily = new System.Windows.Media.FontFamily("ＭＳ ゴシック"),
				ShowLineNumbers = false,
				VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible,
				HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible,
				LineNumbersForeground = System.Windows.Media.Brushes.DarkGray
			};
			InformationText.Options.EnableTextDragDrop = false;
			InformationText.Options.EnableHyperlinks = false;
			InformationText.Options.EnableEmailHyperlinks = false;
			InformationText.Options.ShowEndOfLine = false;
			InformationText.Options.ShowTabs = false;

			InformationTextHost = new ElementHost();
			InformationTextHost.Child = InformationText;
			// Anchored top-left so the host does not stretch on resize; SetSize sets its size
			// explicitly instead.
			InformationTextHost.Anchor = AnchorStyles.Top | AnchorStyles.Left;

			InformationCloseButton = new Label();
			InformationCloseButton.Size = new Size(32, 24);
			InformationCloseButton.TextAlign = ContentAlignment.MiddleCenter;
			InformationCloseButton.Text = "×";
			InformationCloseButton.BackColor = Color.Transparent;
			InformationCloseButton.ForeColor = Color.Black;
		}

		/// <summary>
		/// The name and frame labels get Size 0x0, so they stay invisible until SetSize gives them
		/// real bounds; the back strip gets only its colour here.
		/// </summary>
		public void GenerateFrameLabel(Label TrackLabel, Label TrackNameLabel, Label TrackLabelBack, string TrackName)
		{
			TrackNameLabel.ForeColor = Color.White;
			TrackNameLabel.BackColor = Color.DarkSlateGray;
			TrackNameLabel.TextAlign = ContentAlignment.MiddleLeft;
			TrackNameLabel.Size = new Size(0, 0);
			TrackNameLabel.Text = TrackName;

			TrackLabel.BackColor = Color.DimGray;
			TrackLabel.ForeColor = Color.White;
			TrackLabel.TextAlign = ContentAlignment.MiddleRight;
			TrackLabel.Size = new Size(0, 0);
			TrackLabel.Text = "0 frame";

			TrackLabelBack.BackColor = Color.DarkGray;
		}

		/// <summary>
		/// Rows are stacked at OffsetHeight plus Evveto.N(0), N(21), N(42) and N(63), each N(19)
		/// tall, and the memory box follows at N(84), the fifth step.
		/// </summary>
		public void SetSize(Evveto Evveto, int OffsetHeight)
		{
			Track1NameLabel.Location = new Point(0, OffsetHeight);
			Track2NameLabel.Location = new Point(0, OffsetHeight + Evveto.N(21));
			Track3NameLabel.Location = new Point(0, OffsetHeight + Evveto.N(42));
			TrackRNameLabel.Location = new Point(0, OffsetHeight + Evveto.N(63));

			Track1Frame.Location = new Point(OffsetX, OffsetHeight);
			Track2Frame.Location = new Point(OffsetX, OffsetHeight + Evveto.N(21));
			Track3Frame.Location = new Point(OffsetX, OffsetHeight + Evveto.N(42));
			TrackRFrame.Location = new Point(OffsetX, OffsetHeight + Evveto.N(63));

			Track1LabelBack.Location= new Point(OffsetX, OffsetHeight);
			Track2LabelBack.Location= new Point(OffsetX, OffsetHeight + Evveto.N(21));
			Track3LabelBack.Location= new Point(OffsetX, OffsetHeight + Evveto.N(42));
			TrackRLabelBack.Location= new Point(OffsetX, OffsetHeight + Evveto.N(63));

			// OffsetX - 1 leaves a one-pixel gap before the frame column; with OffsetX 100 a name
			// label covers x 0 to 98 and the frame starts at 100.
			Track1NameLabel.Size = new Size(OffsetX - 1, Evveto.N(19));
			Track2NameLabel.Size = new Size(OffsetX - 1, Evveto.N(19));
			Track3NameLabel.Size = new Size(OffsetX - 1, Evveto.N(19));
			TrackRNameLabel.Size = new Size(OffsetX - 1, Evveto.N(19));

			Track1Frame.MinimumSize = new Size(Evveto.N(49), Evveto.N(19));
			Track2Frame.MinimumSize = new Size(Evveto.N(49), Evveto.N(19));
			Track3Frame.MinimumSize = new Size(Evveto.N(49), Evveto.N(19));
			TrackRFrame.MinimumSize = new Size(Evveto.N(49), Evveto.N(19));

			Track1LabelBack.Size = new Size(Width - OffsetX, Evveto.N(19));
			Track2LabelBack.Size = new Size(Width - OffsetX, Evveto.N(19));
			Track3LabelBack.Size = new Size(Width - OffsetX, Evveto.N(19));
			TrackRLabelBack.Size = new Size(Width - OffsetX, Evveto.N(19));

			// The editor takes the space right of the panel, the client width minus Width minus
			// N(40), clamped at 0. Its height is a fixed N(102) in dual-editor mode, otherwise
			// what is left below EditorHost minus N(106), also clamped at 0.
			int tmpWidth = Math.Max(Evveto.ClientSize.Width - Width - Evveto.N(40), 0);
			int tmpHeight = (Evveto.SubMenu_DualEditor.Checked) ? Evveto.N(102) : Math.Max(Evveto.ClientSize.Height - Evveto.EditorHost.Height - Evveto.N(106), 0);

			// The hosted WPF editor is sized in its own units, so the pixel sizes are divided by
			// Evveto.DpiScale, while the host below gets the raw pixel values.
			InformationText.Width = tmpWidth / Evveto.DpiScale;
			InformationText.Height = tmpHeight / Evveto.DpiScale;

			InformationTextHost.Location = new Point(Width + Evveto.N(10), OffsetHeight + Evveto.N(2));
			InformationTextHost.Size = new Size(tmpWidth, tmpHeight);

			UseMemory.Location = new Point(0, OffsetHeight + Evveto.N(84));
			UseMemory.Size = new Size(Width, Evveto.N(19));

			// The close label is pinned to the right edge of the client area using its fixed
			// 32-pixel width, which is not DPI-scaled.
			InformationCloseButton.Location = new Point(Evveto.ClientSize.Width - 32, OffsetHeight);

		}
	}
}
