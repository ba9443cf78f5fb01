/*
 * Draws a scrolling piano roll inside a form that also holds transport buttons, a frame-rate
 * selector, a seek bar and a play-time label. PianoRollWindow builds those controls and places one
 * PianoRollControl below a strip IconZone pixels high. Its handlers pass playback actions to the
 * Evveto form and change the control's Magnification, auto-scroll flag and size. Notes and bars
 * arrive through SetNotes and SetBars and are painted in OnPaint, where x = StartPoint ×
 * Magnification − ScrollBar.Value + half the width. The scroll value is therefore in magnified
 * pixels, and the current point sits at the horizontal center.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace evveto
{
    /// <summary>
    /// Owns the note and bar lists, the horizontal scale, the row height and its own scroll bar
    /// docked at the bottom. Changes to notes, size or scale end in Invalidate, so OnPaint redraws
    /// from these fields.
    /// </summary>
    public class PianoRollControl : System.Windows.Forms.Panel
    {
        /// <summary>
        /// A non-empty Notes list is what lets UpdateScrollBar give the scroll bar a range. Bars
        /// are drawn only as vertical lines and use just StartPoint and Track.
        /// </summary>
        public List<PianoRollNote> Notes = new List<PianoRollNote>();
        public List<PianoRollNote> Bars = new List<PianoRollNote>();
        public HScrollBar ScrollBar;
        /// <summary>
        /// Pixel height of one note row. SetSize recomputes it from the control height and never
        /// lets it fall below 1.
        /// </summary>
        public float NoteHeight = 3;
        /// <summary>
        /// Rows 0 to MaxNoteNumber − 1 are painted. A note's top edge is at (MaxNoteNumber −
        /// NoteNumber) × NoteHeight, so a higher NoteNumber is drawn nearer the top.
        /// </summary>
        public int MaxNoteNumber = 108;
        public bool AutoUpdateScroll;
        /// <summary>
        /// Horizontal pixels per StartPoint or GateTime unit. The window keeps it between 1 and 8,
        /// and both the scroll range and SetPosition scale by it.
        /// </summary>
        public double Magnification = 3;
        public PianoRollWindow Window;
        /// <summary>
        /// Both tables are indexed by a note's Track, so Track must lie in 0 to 7.
        /// </summary>
        static readonly Pen[] NotePens = new Pen[] { Pens.LightGray, Pens.LightBlue, Pens.LightGreen, Pens.Pink, Pens.DarkGray, Pens.DodgerBlue, Pens.SeaGreen, Pens.DeepPink };
        static readonly Brush[] NoteBrushes = new Brush[] { Brushes.White, Brushes.Aqua, Brushes.Lime, Brushes.Violet, Brushes.DarkGray, Brushes.DodgerBlue, Brushes.SeaGreen, Brushes.DeepPink };
        public PianoRollControl(PianoRollWindow Window)
        {
            // Double buffering keeps the full repaint in OnPaint from flickering on each
            // Invalidate.
            DoubleBuffered = true;
            this.Window = Window;
            ScrollBar = new HScrollBar()
            {
                Dock = DockStyle.Bottom,
                Minimum = 0,
            };
            // Any user scroll goes through MouseDownScrollBar. Dragging the bar therefore switches
            // auto-scroll off, and SetPosition stops moving the view against the user.
            ScrollBar.Scroll += new ScrollEventHandler((sender, e) => { MouseDownScrollBar(); });
            Controls.Add(ScrollBar);
            // The default height fits every row at the initial NoteHeight of 3 plus the scroll
            // bar: 108 × 3 = 324 pixels above it.
            Size = new Size(854, (int)(MaxNoteNumber * NoteHeight + ScrollBar.Height));
        }
        /// <summary>
        /// The window clears AutoUpdateScroll and recolours its button, then the view is repainted
        /// at the new scroll value.
        /// </summary>
        public void MouseDownScrollBar()
        {
            Window.SetAutoScroll(false);
            Invalidate();
        }
        /// <summary>
        /// The list reference is stored, not copied. The scroll range is rebuilt because an empty
        /// list gives the bar no range.
        /// </summary>
        public void SetNotes(List<PianoRollNote> noteData)
        {
            Notes = noteData;
            UpdateScrollBar();
            Invalidate();
        }
        /// <summary>
        /// Unlike SetNotes, this does not repaint, so new bars appear at the next paint.
        /// </summary>
        public void SetBars(List<PianoRollNote> noteData)
        {
            Bars = noteData;
        }
        public void SetSize(int NewWidth, int NewHeight)
        {
            Width = NewWidth;
            Height = NewHeight;
            // Rows share the height left above the scroll bar. For example, a height of 400 with a
            // 17-pixel bar gives 383 / 108 ≈ 3.55 pixels, which is above 3, so OnPaint draws
            // bordered notes.
            NoteHeight = Math.Max((float)(Height - this.ScrollBar.Height) / (float)MaxNoteNumber, 1);
            UpdateScrollBar();
            Invalidate();
        }
        /// <summary>
        /// The range follows the compiled piece length: TotalFrame comes from the main form's
        /// Compiler, or is 0 when there is none.
        /// </summary>
        public void UpdateScrollBar()
        {
            if (Notes.Any())
            {
                // Page and arrow steps are half and a tenth of the visible width.
                ScrollBar.LargeChange = ClientSize.Width / 2;
                ScrollBar.SmallChange = ClientSize.Width / 10;
                var TotalFrame = Window.EvvetoForm.Compiler != null ? Window.EvvetoForm.Compiler.c.TotalFrame : 0;
                // WinForms lets the user scroll only up to Maximum − LargeChange + 1, so adding
                // LargeChange lets the last frame reach the center. For example, TotalFrame 1000,
                // Magnification 3 and width 800 give LargeChange 400 and Maximum 3400, with 3001
                // reachable.
                ScrollBar.Maximum = Math.Max(0, (int)(TotalFrame * Magnification + ScrollBar.LargeChange));
            }
            else
            {
                // With no notes the range collapses to zero, so the view stays at the start.
                ScrollBar.Maximum = 0;
            }
        }
        /// <summary>
        /// The page sizes depend on ClientSize.Width, so each resize refreshes them.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollBar();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            //枠
            int ScrollValue = ScrollBar.Value;
            // Background rows, one per index from the top. Rows 0 to 12 alternate by parity and
            // the rest follow the i % 12 pattern. Each row also gets a marker just left of center,
            // at width/2 − 32 − 2 × Magnification, clamped to 0.
            for (int i = 0; i < MaxNoteNumber; i++)
            {
                if (i > 12)
                {
                    // Rows whose index modulo 12 is 1, 3, 5, 8 or 10 get the black fill and a
                    // 5-pixel marker. The others get dark slate blue and a 20-pixel marker.
                    bool Black = i % 12 == 1 || i % 12 == 3 || i % 12 == 5 || i % 12 == 8 || i % 12 == 10;
                    g.FillRectangle(Black ? Brushes.Black : Brushes.DarkSlateBlue, 0, i * NoteHeight, Width, NoteHeight + 1);
                    g.FillRectangle(Brushes.White, Math.Max((float)(ClientSize.Width / 2 - 32 - (Magnification * 2)), 0f), i * NoteHeight, Black ? 5 : 20, NoteHeight);
                }
                else
                {
                    g.FillRectangle(i % 2 > 0 ? Brushes.Black : Brushes.DarkSlateGray, 0, i * NoteHeight, Width, NoteHeight + 1);
                    g.FillRectangle(i % 2 > 0 ? Brushes.Black : Brushes.Gray, Math.Max((float)(ClientSize.Width / 2 - 32 - (Magnification * 2)), 0f), i * NoteHeight, 20, NoteHeight);
                }
            }
            foreach (var note in Notes)
            {
                var y = (MaxNoteNumber - note.NoteNumber) * NoteHeight;
                // Example: StartPoint 200, Magnification 3, scroll value 600 and width 800 give
                // 600 − 600 + 400 = 400, which is the center line.
                var x = (note.StartPoint * Magnification) - ScrollValue + (ClientSize.Width / 2);
                // The width is GateTime × Magnification less one pixel, but never under 2, so a
                // zero-length note still shows. GateTime 10 at Magnification 3 gives 29.
                var NoteWidth = Math.Max((note.GateTime * Magnification) - 1, 2);
                // Above 3 pixels per row, the fill is inset by one pixel, and notes wider than 5
                // pixels get a black outline. At smaller heights the fill covers the whole row
                // height.
                if (NoteHeight > 3)
                {
                    g.FillRectangle(NoteBrushes[note.Track], (float)x + 1, y + 1, (float)NoteWidth - 1, NoteHeight - 1);
                    if (NoteWidth > 5)
                    {
                        g.DrawRectangle(Pens.Black, (float)x, y, (float)NoteWidth, NoteHeight);
                    }
                }
                else
                {
                    g.FillRectangle(NoteBrushes[note.Track], (float)x + 1, y, (float)NoteWidth - 1, NoteHeight);
                }
                // A positive StartNote adds a line in the track's pen. It runs from the middle of
                // StartNote's row at the note's left edge to the middle of the note's own row at
                // its right edge. startY is clamped at 0 when StartNote exceeds MaxNoteNumber.
                if (note.StartNote > 0)
                {
                    var startY = Math.Max((MaxNoteNumber - note.StartNote) * NoteHeight + (NoteHeight / 2), 0);
                    g.DrawLine(NotePens[note.Track], new Point((int)x, (int)startY), new Point((int)(x + NoteWidth), (int)(y + (NoteHeight / 2))));
                }
            }
            // Bars are full-height vertical lines that use the same x mapping as notes.
            foreach (var bar in Bars)
            {
                var x = (bar.StartPoint * Magnification) - ScrollValue + (ClientSize.Width / 2);
                g.DrawLine(NotePens[bar.Track], (int)x, 0, (int)x, Height);
            }
        }
    }
    /// <summary>
    /// Hosts the piano roll and forwards playback commands to EvvetoForm, several of whose handlers
    /// are wired straight to its buttons and seek bar. It hides instead of closing and records its
    /// size and location while in Normal state.
    /// </summary>
    public class PianoRollWindow : Form
    {
        public PianoRollControl p;
        public const string ViewerTitle = @"Piano Roll Viewer";
        public Evveto EvvetoForm;
        /// <summary>
        /// Height of the top strip that holds the buttons, seek bar and time label. The piano roll
        /// sits below it, and SetSize gives it ClientSize.Height − IconZone.
        /// </summary>
        public int IconZone;
        public bool TopMostFlag;
        public FormWindowState DelaySetWindowState;
        public Size NormalClientSize;
        public Point NormalLocation;
        public Button Button_TopMost;
        public Button Button_AutoScroll;
        public Button Button_FastForward;
        public Button Button_Rewind;
        public Button Button_Stop;
        public Button Button_Play;
        public ComboBox DropDown_Frame;
        public Label PlayTimeLabel, Seekbar, SeekbarBack;
        public MarkerList JumpMarkerList, SeekMarkerList;
        public int SeekbarMouseDownPoint;
        public PianoRollWindow(Evveto Evveto)
        {
            EvvetoForm = Evveto;
            IconZone = Evveto.N(46);
            FormClosing += new FormClosingEventHandler(PianoRollWindow_FormClosing);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            SetTitle();
            // Buttons are laid out left to right, each 24 units after the previous one, all passed
            // through Evveto.N like the other positions here.
            int ButtonLeft = 8;
            Button_TopMost = new Button();
            Button_TopMost.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_TopMost.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_TopMost.Font = new Font("Segoe UI Symbol", 9);
            Button_TopMost.Text = "📌";
            Button_TopMost.FlatStyle = FlatStyle.Flat;
            Button_TopMost.FlatAppearance.BorderSize = 0;
            Button_TopMost.Click += new EventHandler(Button_TopMost_Click);
            Controls.Add(Button_TopMost);
            ButtonLeft += 24;
            Button_AutoScroll = new Button();
            Button_AutoScroll.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_AutoScroll.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_AutoScroll.Font = new Font("Segoe UI Symbol", 9);
            Button_AutoScroll.Text = "⏭";
            Button_AutoScroll.FlatStyle = FlatStyle.Flat;
            Button_AutoScroll.FlatAppearance.BorderSize = 0;
            Button_AutoScroll.Click += new EventHandler(Button_AutoScroll_Click);
            Controls.Add(Button_AutoScroll);
            ButtonLeft += 24;
            Button_Stop = new Button();
            Button_Stop.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_Stop.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_Stop.Font = new Font("Segoe UI Symbol", 9);
            Button_Stop.FlatStyle = FlatStyle.Flat;
            Button_Stop.FlatAppearance.BorderSize = 0;
            Button_Stop.Click += new EventHandler(Button_Stop_Click);
            Controls.Add(Button_Stop);
            ButtonLeft += 24;
            Button_Rewind = new Button();
            Button_Rewind.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_Rewind.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_Rewind.Font = new Font("Segoe UI Symbol", 9);
            Button_Rewind.Text = "⏪";
            Button_Rewind.FlatStyle = FlatStyle.Flat;
            Button_Rewind.FlatAppearance.BorderSize = 0;
            Button_Rewind.Click += new EventHandler(EvvetoForm.Click_MusicRewind);
            Button_Rewind.Enabled = false;
            Controls.Add(Button_Rewind);
            ButtonLeft += 24;
            Button_Play = new Button();
            Button_Play.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_Play.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_Play.Font = new Font("Segoe UI Symbol", 9);
            Button_Play.Text = "▶";
            Button_Play.FlatStyle = FlatStyle.Flat;
            Button_Play.FlatAppearance.BorderSize = 0;
            Button_Play.Click += new EventHandler(Button_Play_Click);
            Controls.Add(Button_Play);
            ButtonLeft += 24;
            Button_FastForward = new Button();
            Button_FastForward.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_FastForward.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_FastForward.Font = new Font("Segoe UI Symbol", 9);
            Button_FastForward.Text = "⏩";
            Button_FastForward.FlatStyle = FlatStyle.Flat;
            Button_FastForward.FlatAppearance.BorderSize = 0;
            Button_FastForward.Click += new EventHandler(EvvetoForm.Click_MusicFastForward);
            Button_FastForward.Enabled = false;
            Controls.Add(Button_FastForward);
            ButtonLeft += 24;
            Button Button_SizeDown = new Button();
            Button_SizeDown.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_SizeDown.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_SizeDown.Font = new Font("Segoe UI Symbol", 9);
            Button_SizeDown.Text = "➖";
            Button_SizeDown.FlatStyle = FlatStyle.Flat;
            Button_SizeDown.FlatAppearance.BorderSize = 0;
            Button_SizeDown.Click += new EventHandler(Button_SizeDown_Click);
            Controls.Add(Button_SizeDown);
            ButtonLeft += 24;
            Button Button_SizeUp = new Button();
            Button_SizeUp.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(1));
            Button_SizeUp.Size = new Size(Evveto.N(24), Evveto.N(24));
            Button_SizeUp.Font = new Font("Segoe UI Symbol", 9);
            Button_SizeUp.Text = "➕";
            Button_SizeUp.FlatStyle = FlatStyle.Flat;
            Button_SizeUp.FlatAppearance.BorderSize = 0;
            Button_SizeUp.Click += new EventHandler(Button_SizeUp_Click);
            Controls.Add(Button_SizeUp);
            // A gap of 48 instead of 24 separates the drop-down from the last button.
            ButtonLeft += 48;
            DropDown_Frame = new ComboBox();
            DropDown_Frame.Location = new Point(Evveto.N(ButtonLeft), Evveto.N(4));
            DropDown_Frame.Size = new Size(Evveto.N(108), Evveto.N(24));
            DropDown_Frame.Font = new Font("MS UI Gothic", 9);
            DropDown_Frame.DropDownStyle = ComboBoxStyle.DropDownList;
            // There are four fixed entries, so Evveto.FrameRate holds the selected index rather
            // than a frame count. The change handler writes that index back.
            for (var i = 0; i < 4; i++) { DropDown_Frame.Items.Add(new string[] { "10", "15", "30", "60" }[i] + " フレーム / 秒"); }
            DropDown_Frame.SelectedIndex = Evveto.FrameRate;
            DropDown_Frame.SelectedIndexChanged += new EventHandler(DropDown_Frame_SelectedIndexChanged);
            Controls.Add(DropDown_Frame);
            ToolTip Tip = new ToolTip()
            {
                AutomaticDelay = 500,
                ShowAlways = true,
                UseAnimation = true,
                UseFading = true
            };
            Tip.SetToolTip(Button_TopMost, "常に最前面に表示");
            Tip.SetToolTip(Button_AutoScroll, "自動スクロール");
            Tip.SetToolTip(Button_Play, "コンパイル・再生 (F5)");
            Tip.SetToolTip(Button_Stop, "停止 (Esc/F3)");
            Tip.SetToolTip(Button_FastForward, "1 秒送り (F4)");
            Tip.SetToolTip(Button_Rewind, "1 秒戻し (F2)");
            Tip.SetToolTip(Button_SizeUp, "横サイズ拡大");
            Tip.SetToolTip(Button_SizeDown, "横サイズ縮小");
            PlayTimeLabel = new Label();
            PlayTimeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            PlayTimeLabel.Size = new Size(Evveto.N(80), Evveto.N(13));
            PlayTimeLabel.Font = new Font("ＭＳ ゴシック", 9, FontStyle.Bold);
            PlayTimeLabel.FlatStyle = FlatStyle.Flat;
            PlayTimeLabel.ForeColor = Color.DarkSlateGray;
            PlayTimeLabel.TextAlign = ContentAlignment.MiddleCenter;
            PlayTimeLabel.Text = "00:00:00.0";
            Controls.Add(PlayTimeLabel);
            // Seekbar is added before SeekbarBack, so it sits above it in z-order. Both share a
            // location and height, and Seekbar starts at width 0. A mouse-down on either goes to
            // the same EvvetoForm handler.
            Seekbar = new Label();
            Seekbar.BackColor = Color.LightSteelBlue;
            Controls.Add(Seekbar);
            SeekbarBack = new Label();
            SeekbarBack.BackColor = Color.LightSlateGray;
            Seekbar.Location = SeekbarBack.Location = new Point(0, Evveto.N(27));
            Seekbar.Width = 0;
            Seekbar.Height = SeekbarBack.Height = Evveto.N(18);
            Controls.Add(SeekbarBack);
            Seekbar.MouseDown += new MouseEventHandler(EvvetoForm.Seekbar_MouseDown);
            SeekbarBack.MouseDown += new MouseEventHandler(EvvetoForm.Seekbar_MouseDown);
            p = new PianoRollControl(this);
            p.Dock = DockStyle.None;
            p.Location = new Point(0, IconZone);
            // The client area starts as the control's default size plus the top strip.
            ClientSize = new Size(p.Width, p.Height + IconZone);
            MinimumSize = new Size(64, Evveto.N(300));
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.Manual;
            MouseWheel += new MouseEventHandler(PianoRollWindow_MouseWheel);
            // This call runs before the Resize handler is attached, so layout is done once here
            // and afterwards on each resize.
            SetSize();
            Resize += new EventHandler(PianoRollWindow_Resize);
            // KeyPreview lets the form's KeyDown see keys before the focused child control does.
            KeyPreview = true;
            KeyDown += new KeyEventHandler(PianoRollWindow_PreviewKeyDown);
            Shown += new EventHandler(PianoRollWindow_Shown);
            Controls.Add(p);
        }
        void PianoRollWindow_Shown(object sender, EventArgs e)
        {
            // The requested window state is applied only once the form is shown. The normal size
            // and location are recorded first, so a window that starts maximized keeps them.
            if (WindowState == FormWindowState.Normal)
            {
                NormalClientSize = ClientSize;
                NormalLocation = Location;
            }
            WindowState = DelaySetWindowState;
        }
        void Button_TopMost_Click(object sender, EventArgs e) { SetTopMost(!TopMost); }
        void Button_Play_Click(object sender, EventArgs e) { EvvetoForm.CompilePlay(0, false, false, true); }
        void Button_Stop_Click(object sender, EventArgs e) { EvvetoForm.MusicPauseStop(true); }
        /// <summary>
        /// Ctrl+Tab returns focus to the main form. The function keys match the tooltips: F2 and F4
        /// step by −1 and +1, F3 and Escape stop, and F5 compiles and plays.
        /// </summary>
        void PianoRollWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Tab)
            {
                EvvetoForm.BringToFront(); EvvetoForm.Focus();
            }
            switch (e.KeyCode)
            {
                case Keys.F2: EvvetoForm.MusicFastForwardRewind(-1); break;
                case Keys.F3: EvvetoForm.MusicPauseStop(true); break;
                case Keys.Escape: EvvetoForm.MusicPauseStop(true); break;
                case Keys.F4: EvvetoForm.MusicFastForwardRewind(1); break;
                case Keys.F5: EvvetoForm.CompilePlay(0, false, false, true); break;
            }
        }
        /// <summary>
        /// The combo box index is stored directly, and then the main form applies it.
        /// </summary>
        void DropDown_Frame_SelectedIndexChanged(object sender, EventArgs e)
        {
            var DropDown = sender as ComboBox;
            if (DropDown != null)
            {
                EvvetoForm.FrameRate = DropDown.SelectedIndex;
                EvvetoForm.SetFrameRate();
            }
        }
        /// <summary>
        /// SetPosition checks AutoUpdateScroll. The button turns red while auto-scroll is on and
        /// gray while it is off.
        /// </summary>
        public void SetAutoScroll(bool On)
        {
            p.AutoUpdateScroll = On;
            Button_AutoScroll.ForeColor = On ? Color.Red : Color.Gray;
        }
        /// <summary>
        /// TopMostFlag keeps a copy of the setting alongside the form's own TopMost property.
        /// </summary>
        public void SetTopMost(bool TopMost)
        {
            this.TopMost = TopMost;
            TopMostFlag = TopMost;
            Button_TopMost.ForeColor = TopMost ? Color.Red : Color.Gray;
            if (TopMost) { BringToFront(); }
        }
        void Button_AutoScroll_Click(object sender, EventArgs e) { SetAutoScroll(!p.AutoUpdateScroll); }
        /// <summary>
        /// Steps by one, clamped to 8. The scroll range is rebuilt because its Maximum scales with
        /// Magnification.
        /// </summary>
        void Button_SizeUp_Click(object sender, EventArgs e)
        {
            p.Magnification++;
            if (p.Magnification > 8) { p.Magnification = 8; }
            p.UpdateScrollBar();
            p.Invalidate();
        }
        /// <summary>
        /// Mirrors Button_SizeUp_Click with a floor of 1.
        /// </summary>
        void Button_SizeDown_Click(object sender, EventArgs e)
        {
            p.Magnification--;
            if (p.Magnification < 1) { p.Magnification = 1; }
            p.UpdateScrollBar();
            p.Invalidate();
        }
        /// <summary>
        /// Size and location are recorded only in Normal state, so maximizing or minimizing does
        /// not overwrite them.
        /// </summary>
        void PianoRollWindow_Resize(object sender, EventArgs e)
        {
            SetSize();
            if (WindowState == FormWindowState.Normal)
            {
                NormalClientSize = ClientSize;
                NormalLocation = Location;
            }
        }
        void PianoRollWindow_MouseWheel(object sender, MouseEventArgs e)
        {
            // One 120-unit wheel notch changes the scale by 0.4, so Magnification can take
            // fractional values. It is then clamped to 1..8, like the buttons.
            if (e.Delta != 0) { p.Magnification += e.Delta / 300.0; }
            if (p.Magnification < 1) { p.Magnification = 1; }
            if (p.Magnification > 8) { p.Magnification = 8; }
            p.UpdateScrollBar();
            p.Invalidate();
        }
        /// <summary>
        /// Every close request reaching this handler is cancelled and the window is only hidden.
        /// This instance, its notes and its settings therefore remain for the next time it is
        /// shown.
        /// </summary>
        void PianoRollWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            Visible = false;
            e.Cancel = true;
        }
        /// <summary>
        /// Layout is suspended while the piano roll, seek bar background and time label are resized
        /// together. The seek bar background leaves N(100) on the right for the label, which sits
        /// N(90) from the right edge.
        /// </summary>
        public void SetSize()
        {
            SuspendLayout();
            p.SetSize(ClientSize.Width, ClientSize.Height - IconZone);
            SeekbarBack.Width = ClientSize.Width - EvvetoForm.N(100);
            PlayTimeLabel.Location = new Point(ClientSize.Width - EvvetoForm.N(90), EvvetoForm.N(30));
            EvvetoForm.SetMarkerLocation(false, true);
            ResumeLayout();
        }
        public void SetNotes(List<PianoRollNote> Notes)
        {
            p.SetNotes(Notes);
        }
        public void SetBars(List<PianoRollNote> Bars)
        {
            p.SetBars(Bars);
        }
        /// <summary>
        /// Runs only while auto-scroll is on. The range is refreshed first so Maximum matches the
        /// current Magnification, then the value is clamped to 0..Maximum.
        /// </summary>
        public void SetPosition(double PlayTime)
        {
            if (!p.AutoUpdateScroll)
            {
                return;
            }
            p.UpdateScrollBar();
            // Example: PlayTime 2, AdjustPianoRoll 0 and Magnification 3 give 2 × 60 × 3 = 360,
            // which puts StartPoint 120 at the center.
            p.ScrollBar.Value = Math.Max((int)Math.Min((PlayTime * (60 + EvvetoForm.Compiler.c.AdjustPianoRoll) * p.Magnification), p.ScrollBar.Maximum), 0);
            p.Invalidate();
        }
        /// <summary>
        /// A null path shows the placeholder name. Otherwise only the file name, without
        /// directories, comes before the viewer title.
        /// </summary>
        public void SetTitle(string FilePath = null)
        {
            if (FilePath == null) { FilePath = "無題"; }
            Text = Path.GetFileName(FilePath) + " - " + ViewerTitle;
        }
        /// <summary>
        /// ProcessCmdKey sees keys before the focused control and before KeyDown. Returning true
        /// marks the key as handled, so F4 and Alt+6 go no further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F4)
            {
                EvvetoForm.MusicFastForwardRewind(1);
                return true;
            }
            // Alt+6 brings the main window forward. The key code is compared whole, so other
            // keys whose bits include those of D6 (7, F7, F8, '.', '/') do not match.
            if ((keyData & Keys.Alt) == Keys.Alt && (keyData & Keys.KeyCode) == Keys.D6)
            {
                EvvetoForm.BringToFront(); EvvetoForm.Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
