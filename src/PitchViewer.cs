/*
 * Shows the first 96 entries of Core's PitchTable in an 8-row by 12-column grid of text boxes,
 * each under a label with its octave and note name. The constructor builds every control once and
 * scales each pixel size by the screen DPI through N. The button flips Mode16, and UpdateDisplay
 * then rewrites every box in hex or decimal. Closing only hides the form, so the same instance can
 * be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace evveto
{
    public class PitchViewer : System.Windows.Forms.Form
    {
        public System.Windows.Forms.TextBox[] Pitch;
        public System.Windows.Forms.Button ModeSwitch;
        public bool Mode16;
        public Core c;
        public float DpiScale;
        public PitchViewer() : base()
        {
            SuspendLayout();
            DoubleBuffered = true;
            Text = "Frequency Table Viewer";
            c = new Core();
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(PitchViewer_FormClosing);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            // DpiScale must be set before the first call to N; at 144 DPI it is 1.5, so N(528)
            // gives 792.
            using (Graphics DpiGraphics = CreateGraphics())
                DpiScale = DpiGraphics.DpiX / 96.0f;
            ClientSize = new System.Drawing.Size(N(528), N(340));
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Pitch = new System.Windows.Forms.TextBox[96];
            ModeSwitch = new System.Windows.Forms.Button();
            ModeSwitch.Location = new System.Drawing.Point(N(2), N(315));
            ModeSwitch.Size = new System.Drawing.Size(N(100), N(20));
            ModeSwitch.Text = "16 進数で見る";
            ModeSwitch.Click += new System.EventHandler(Mode_Click);
            Controls.Add(ModeSwitch);
            Mode16 = false;
            // The 96 boxes are eight octaves of twelve notes, so PitchTable needs at least 96
            // entries.
            for (var i = 0; i < 96; i++)
            {
                // Each cell is 44 wide and 40 tall, and the box sits 16 below its label; for i =
                // 13, X = 46 and Y = 42.
                var X = (i % 12) * 44 + 2;
                var Y = (i / 12) * 40 + 2;
                Pitch[i] = new TextBox();
                Pitch[i].Location = new System.Drawing.Point(N(X), N(Y + 16));
                Pitch[i].Size = new System.Drawing.Size(N(40), N(20));
                Pitch[i].ForeColor = System.Drawing.Color.White;
                Pitch[i].BackColor = System.Drawing.Color.DarkSlateGray;
                Pitch[i].BorderStyle = BorderStyle.None;
                Pitch[i].Text = c.PitchTable[i].ToString();
                Controls.Add(Pitch[i]);
                System.Windows.Forms.Label NoteLabel = new System.Windows.Forms.Label();
                NoteLabel.Location = new System.Drawing.Point(N(X), N(Y));
                NoteLabel.Size = new System.Drawing.Size(N(40), N(16));
                NoteLabel.ForeColor = System.Drawing.Color.Black;
                NoteLabel.BackColor = System.Drawing.Color.White;
                // The note string holds twelve two-character names with sharps written as '+', and
                // i % 12 picks one pair, so i = 13 gives "o2 C+".
                NoteLabel.Text = "o" + ((i / 12) + 1).ToString() + " " + "C C+D D+E F F+G G+A A+B ".Substring((i % 12) * 2, 2);
                Controls.Add(NoteLabel);
            }
            ResumeLayout();
            PerformLayout();
        }
        void Mode_Click(object sender, EventArgs e)
        {
            Mode16 = !Mode16;
            ModeSwitch.Text = Mode16 ? "10 進数で見る" : "16 進数で見る";
            UpdateDisplay();
        }
        /// <summary>
        /// Cancelling the close keeps the form and its boxes alive for later showing.
        /// </summary>
        void PitchViewer_FormClosing(object sender, FormClosingEventArgs e) { Visible = false; e.Cancel = true; }
        /// <summary>
        /// The cast drops any fraction, so N(2) at a scale of 1.25 gives 2.
        /// </summary>
        public int N(float BeforeSize) { return (int)(BeforeSize * DpiScale); }
        public void UpdateDisplay()
        {
            for (var i = 0; i < 96; i++)
            {
                if (Mode16)
                {
                    // "X4" writes uppercase hex padded to at least four digits, so 1000 shows as
                    // 03E8.
                    Pitch[i].Text = c.PitchTable[i].ToString("X4");
                }
                else
                {
                    Pitch[i].Text = c.PitchTable[i].ToString();
                }
            }
        }
    }
}
