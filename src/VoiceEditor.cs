/*
 * Edits sixteen voices, each a row of per-frame volume levels from 0 to 15 with a loop start and a
 * loop end. The levels live in VoiceDataList and the loop points in LoopList. Mouse or keyboard
 * drags write them through EditGraph, and MML typed into MMLBox is parsed back into them on Enter.
 * SetGraph and GenerateMML redraw the bar labels and the MML text from that data. Playback
 * compiles the voice MML with the test-tone MML through the owning Evveto form, writes a KSS file
 * and plays it with BASS. Voices are saved to and loaded from a sixteen-line text file, and
 * closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static Un4seen.Bass.Bass;
using Un4seen.Bass.AddOn.Winamp;

namespace evveto
{
    /// <summary>
    /// Builds all of its controls in code in the constructor; because FormClosing cancels the
    /// close, the same instance is hidden and shown again rather than rebuilt.
    /// </summary>
    public class VoiceEditor : Form
    {
        /// <summary>
        /// Height in logical pixels of the help strip above the graph; it is scaled with N wherever
        /// it places controls.
        /// </summary>
        public const int TopMargin = 28;
        /// <summary>
        /// Height in pixels of the volume graph: sixteen levels of Span pixels each, 16 × 10 = 160.
        /// </summary>
        public const int VolumeBarHeight = 160;
        /// <summary>
        /// Pixels per volume level vertically; graph columns are a fixed 8 pixels wide, one per
        /// frame.
        /// </summary>
        public const int Span = 10;

        public const string EditorTitle = "Voice Editor";
        /// <summary>
        /// The volume panel is this many window widths wide, and with 8-pixel columns this fixes
        /// Frame in the constructor.
        /// </summary>
        public const int VolumePage = 3;
        /// <summary>
        /// Client y of the row of text boxes and buttons under the help strip, the graph and the
        /// scrollbar.
        /// </summary>
        public int MenuPosition = 0;
        /// <summary>
        /// Number of frames in each voice and of bar labels in Volume; every array in VoiceDataList
        /// has this length.
        /// </summary>
        public int Frame = 0;

        public Evveto EvvetoForm;
        /// <summary>
        /// Set while the left button, or Return in keyboard mode, is held, so EditGraph writes the
        /// level under the pointer.
        /// </summary>
        public bool LeftDrag = false;
        /// <summary>
        /// Set while the right button, or L in keyboard mode, is held, so EditGraph moves the loop
        /// end to the pointer's frame.
        /// </summary>
        public bool RightDrag = false;
        public bool KeyboardMode = false;
        /// <summary>
        /// True between an F5 press that started playback and that key's release.
        /// </summary>
        public bool PlayKeyDown = false;

        /// <summary>
        /// One label per frame; its height and text show that frame's level and its colour shows
        /// where it lies relative to the loop.
        /// </summary>
        public List<Label> Volume;
        public TextBox MMLBox;
        public TextBox TestToneBox;
        public ComboBox VoiceNumber;
        public Panel VolumeArea;
        public Panel VolumePanel;
        public Label TopMarginLabel;
        public Label Scrollbar;
        public Button Button_Clear;

        /// <summary>
        /// Per-window KSS file that VoicePlay writes and BASS then reads back.
        /// </summary>
        public string TempFilePath;
        /// <summary>
        /// Indexed by voice number 0 to 15; each array holds Frame levels from 0 to 15.
        /// </summary>
        public List<int[]> VoiceDataList;
        /// <summary>
        /// Per voice, the loop start and end frames; they may be stored in either order and are
        /// swapped into order wherever they are read.
        /// </summary>
        public List<int[]> LoopList;
        public bool MousePositionUpdate;

        /// <summary>
        /// Width of one side of the window frame, used by LimitCursorPosition to relate screen
        /// pointer positions to the client area.
        /// </summary>
        public int WidthMargin = 0;
        /// <summary>
        /// Estimated distance from the window's outer top to its client area.
        /// </summary>
        public int TitlebarHeight = 0;
        public float DpiScale = 0;
        /// <summary>
        /// Offset of the pointer inside the scrollbar thumb when it was pressed, so dragging does
        /// not make the thumb jump.
        /// </summary>
        private int ScrollbarMouseX = 0;
        /// <summary>
        /// Path of the voice file last saved or opened; null means untitled.
        /// </summary>
        public string VoiceFilePath = null;
        /// <summary>
        /// True when voice data differs from the last save or load; drives the asterisk in the
        /// title and the Save button.
        /// </summary>
        public bool Edited = false;
        /// <summary>
        /// Read position in LineBuffer, shared by MMLBox_KeyPress and NumberRead, which advances it
        /// past the digits it reads.
        /// </summary>
        public int LineIndex = 0;
        public string LineBuffer = "";
        public Button Button_Save;

        public VoiceEditor(Evveto EvvetoForm)
        {
            // Layout is suspended while the controls are built and resumed at the end, so they are
            // laid out once.
            SuspendLayout();

            DoubleBuffered = true;

            //フォームの生成
            this.EvvetoForm = EvvetoForm;
            // Ratio of the screen DPI to 96, used by N to scale logical sizes; at 144 DPI it is
            // 1.5.
            using (Graphics DpiGraphics = CreateGraphics())
                DpiScale = DpiGraphics.DpiX / 96;
            KeyboardMode = false;

            // Reading Handle creates the window handle here; its value ties the temp file name to
            // this window.
            TempFilePath = EvvetoForm.AppDataPath + "temp" + Handle.ToString() + ".kss";

            // Closing is cancelled and the window is only hidden, so voice data and the file path
            // remain for the next Show. The parent's menu item is enabled again and playback
            // stops.
            FormClosing += (sender, e) =>
            {
                Visible = false;
                EvvetoForm.SubMenu_VoiceEdit.Enabled = true;
                e.Cancel = true;
                VoiceStop();
            };

            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            // The controls row sits under the scaled help strip, a horizontal scrollbar's height
            // and the 160-pixel graph.
            MenuPosition = N(TopMargin) + SystemInformation.HorizontalScrollBarHeight + VolumeBarHeight;
            ClientSize = new Size(720, MenuPosition + N(74));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            // Half the difference between outer and client width gives the width of one side
            // border.
            WidthMargin = (Width - ClientSize.Width) / 2;
            // What remains of the height difference after the bottom border, plus 2, is taken as
            // the title bar and top border.
            TitlebarHeight = Height - ClientSize.Height - WidthMargin + 2;

            MMLBox = new TextBox();
            MMLBox.Location = new System.Drawing.Point(0, MenuPosition);
            MMLBox.KeyPress += MMLBox_KeyPress;
            Controls.Add(MMLBox);

            // One frame per 8-pixel column across VolumePage window widths: 720 × 3 / 8 = 270
            // frames when the client width is 720.
            Frame = ClientSize.Width * VolumePage / 8;

            TestToneBox = new TextBox();
            TestToneBox.Multiline = true;
            TestToneBox.Location = new Point(0, MenuPosition + N(20));
            TestToneBox.Text = "; @M0=30,5,8,0" +
            Environment.NewLine + "1 v15 o4 /* @M0 */ c%" + Frame.ToString();
            Controls.Add(TestToneBox);

            VoiceDataList = new List<int[]>();
            LoopList = new List<int[]>();

            TopMarginLabel = new Label();
            TopMarginLabel.Location = new Point(0, 0);
            TopMarginLabel.ForeColor = Color.White;
            TopMarginLabel.BackColor = Color.DimGray;
            TopMarginLabel.Text = "左クリック：音量設定 ／ 右クリック：ループポイント設定 ／ 右クリック＋ドラッグ：ループ範囲設定" +
            "\nマウスポインタ―を左端または右端に：その方向にスクロール（ボタン押下中は停止）";
            TopMarginLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(TopMarginLabel);

            Button Button_Open = new Button();
            Button_Open.Location = new Point(N(60), MenuPosition + N(47));
            Button_Open.Size = new Size(N(24), N(28));
            Button_Open.Font = new Font("Segoe UI Symbol", 10F);
            Button_Open.Text = "📂";
            Button_Open.FlatStyle = FlatStyle.Flat;
            Button_Open.FlatAppearance.BorderSize = 0;
            Button_Open.Click += Click_OpenFile;
            Controls.Add(Button_Open);

            Button_Save = new Button();
            Button_Save.Location = new Point(N(84), MenuPosition + N(48));
            Button_Save.Size = new Size(N(24), N(28));
            Button_Save.Font = new Font("Segoe UI Symbol", 11F);
            Button_Save.Text = "💾";
            Button_Save.FlatStyle = FlatStyle.Flat;
            Button_Save.FlatAppearance.BorderSize = 0;
            Button_Save.Click += Click_SaveFile;
            Button_Save.Enabled = false;
            Controls.Add(Button_Save);

            Button Button_Stop = new Button();
            Button_Stop.Location = new Point(N(108), MenuPosition + N(50));
            Button_Stop.Size = new Size(N(24), N(24));
            Button_Stop.Font = new Font("Segoe UI Symbol", 9F);
            Button_Stop.Text = "⏹";
            Button_Stop.FlatStyle = FlatStyle.Flat;
            Button_Stop.FlatAppearance.BorderSize = 0;
            Button_Stop.Click += Button_Stop_Click;
            Controls.Add(Button_Stop);

            Button Button_Play = new Button();
            Button_Play.Location = new Point(N(132), MenuPosition + N(50));
            Button_Play.Size = new Size(N(24), N(24));
            Button_Play.Font = new Font("Segoe UI Symbol", 9F);
            Button_Play.Text = "▶";
            Button_Play.FlatStyle = FlatStyle.Flat;
            Button_Play.FlatAppearance.BorderSize = 0;
            Button_Play.Click += Button_Play_Click;
            Controls.Add(Button_Play);

            Button_Clear = new Button();
            Button_Clear.Size = new Size(N(24), N(26));
            Button_Clear.Font = new Font("Segoe UI Symbol", 12F);
            Button_Clear.Text = "🗑";
            Button_Clear.FlatStyle = FlatStyle.Flat;
            Button_Clear.FlatAppearance.BorderSize = 0;
            Button_Clear.Click += Button_Clear_Click;
            Controls.Add(Button_Clear);

            VoiceNumber = new ComboBox();
            VoiceNumber.Location = new Point(N(2), MenuPosition + N(52));
            VoiceNumber.Size = new Size(N(50), N(24));
            // Sixteen voice numbers, matching the sixteen entries InitializePresetVoice adds and
            // the sixteen lines of a voice file.
            for (int i = 0; i < 16; i++) VoiceNumber.Items.Add("@ " + i.ToString());
            VoiceNumber.SelectedIndex = 0;
            VoiceNumber.DropDownStyle = ComboBoxStyle.DropDownList;
            VoiceNumber.SelectionChangeCommitted += VoiceNumber_SelectionChangeCommitted;
            Controls.Add(VoiceNumber);

            ToolTip Tip = new ToolTip();
            Tip.AutomaticDelay = 500;
            Tip.ShowAlways = true;
            Tip.UseAnimation = true;
            Tip.UseFading = true;
            Tip.SetToolTip(Button_Save, "保存");
            Tip.SetToolTip(Button_Open, "開く");
            Tip.SetToolTip(Button_Play, "再生");
            Tip.SetToolTip(Button_Stop, "停止");
            Tip.SetToolTip(Button_Clear, "表示中の音色を消去");
            Tip.SetToolTip(VoiceNumber, "音色番号");
            Tip.SetToolTip(TestToneBox, "テスト音を鳴らすための MML です。");
            Tip.SetToolTip(MMLBox, "音色定義用 MML です。\nコピーして MML エディタ上に貼り付けると、音色ファイルを使わずに音色を定義できます。");

            VolumePanel = new Panel();
            // The panel is VolumePage client widths wide (2160 pixels for 720) and is moved left
            // inside VolumeArea to scroll.
            VolumePanel.Size = new Size(ClientSize.Width * VolumePage, N(VolumeBarHeight));
            VolumePanel.Location = new Point(0, 0);
            Volume = new List<Label>();
            // Every bar label forwards mouse events to the form's handlers, which read the screen
            // pointer position rather than e, so it does not matter which label receives them.
            for (int i = 0; i < Frame; i++)
            {
                Label Label = new Label();
                Label.ForeColor = Color.White;
                Label.Font = new Font(Label.Font.FontFamily, 6.0f);
                Label.MouseMove += VoiceEditor_MouseMove;
                Label.MouseDown += VoiceEditor_MouseDown;
                Label.MouseUp += VoiceEditor_MouseUp;
                Volume.Add(Label);
                VolumePanel.Controls.Add(Label);
            }

            VolumeArea = new Panel();
            // VolumeArea is the visible window onto VolumePanel; SetScrollbarPosition moves the
            // panel inside it.
            VolumeArea.Size = new Size(ClientSize.Width, VolumeBarHeight);
            VolumeArea.Location = new Point(0, N(TopMargin));
            VolumeArea.Controls.Add(VolumePanel);
            Controls.Add(VolumeArea);
            // Clicks on the panel outside any bar reach the same handlers.
            VolumePanel.MouseMove += VoiceEditor_MouseMove;
            VolumePanel.MouseDown += VoiceEditor_MouseDown;
            VolumePanel.MouseUp += VoiceEditor_MouseUp;

            Scrollbar = new Label();
            Scrollbar.Height = 14;
            Scrollbar.BackColor = Color.DimGray;
            Scrollbar.Location = new Point(0, N(TopMargin) + VolumeBarHeight + N(2));
            Scrollbar.MouseDown += Scrollbar_MouseDown;
            Scrollbar.MouseMove += Scrollbar_MouseMove;
            Controls.Add(Scrollbar);

            // KeyPreview lets the form's key handlers run before those of the focused control, so
            // shortcuts work while a text box has focus.
            KeyPreview = true;
            KeyPress += VoiceEditor_KeyPress;
            KeyDown += VoiceEditor_KeyDown;
            KeyUp += VoiceEditor_KeyUp;
            // The window can widen up to the full panel width and never shrink below its initial
            // size.
            MaximumSize = new Size(VolumePanel.Width, Size.Height);
            MinimumSize = new Size(Width, Height);

            Resize += VoiceEditor_Resize;

            // Presets must load after the labels, the combo box and Button_Save exist, because
            // loading ends with SetTitle and SetGraph, which use them.
            InitializePresetVoice(Frame);
            SetSize();

            ResumeLayout();
            PerformLayout();
        }

        private void VoiceEditor_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Escape is marked handled so the focused control does not act on it; KeyDown has
            // already stopped playback.
            if (e.KeyChar == (char)Keys.Escape) e.Handled = true;
        }

        private void VoiceEditor_Resize(object sender, EventArgs e)
        {
            SetSize();
        }

        /// <summary>
        /// Fits widths to the client area after a resize, then re-clamps the scrollbar so the panel
        /// offset stays in range. It returns early on a zero client width, as when minimized, which
        /// would otherwise divide by zero in the thumb width.
        /// </summary>
        private void SetSize()
        {
            if (ClientSize.Width == 0) return;
            VolumeArea.Width = ClientSize.Width;
            // Thumb width is the visible share of the panel: 720 / (2160 / 720) = 240 at the
            // initial size, 1440 / 1.5 = 960 at the widest.
            Scrollbar.Width = (int)((decimal)VolumeArea.Width / ((decimal)VolumePanel.Width / (decimal)ClientSize.Width));
            MMLBox.Size = new Size(ClientSize.Width, N(20));
            TestToneBox.Size = new Size(ClientSize.Width, N(30));
            Button_Clear.Location = new Point(ClientSize.Width - N(24), MenuPosition + N(47));
            TopMarginLabel.Size = new Size(ClientSize.Width, N(TopMargin) - 1);
            // -1 keeps the current thumb position and only re-applies the clamps.
            SetScrollbarPosition(-1);
        }

        private void Scrollbar_MouseDown(object sender, MouseEventArgs e)
        {
            // Remembers where in the thumb the press landed; later moves keep that point under the
            // pointer.
            ScrollbarMouseX = e.X;
            MouseMoveScrollbar(ScrollbarMouseX);
        }

        private void Scrollbar_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) MouseMoveScrollbar(ScrollbarMouseX);
        }

        /// <summary>
        /// Clicking the track centres the thumb on the pointer.
        /// </summary>
        private void ScrollbarBase_MouseDown(object sender, MouseEventArgs e)
        {
            MouseMoveScrollbar(Scrollbar.Width / 2);
        }

        private void ScrollbarBase_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) MouseMoveScrollbar(Scrollbar.Width / 2);
        }

        /// <summary>
        /// Converts the screen pointer to client x and places the thumb's left edge ClickPoint
        /// pixels to its left.
        /// </summary>
        private void MouseMoveScrollbar(int ClickPoint)
        {
            Point position = PointToClient(System.Windows.Forms.Cursor.Position);
            SetScrollbarPosition(position.X - ClickPoint);
        }

        /// <summary>
        /// Clamps the thumb inside the track, then moves VolumePanel left by the panel-to-track
        /// ratio times the thumb x.
        /// </summary>
        private void SetScrollbarPosition(int x = -1)
        {
            if (x == -1) x = Scrollbar.Location.X;
            if (x < 0) x = 0;
            if (x > VolumeArea.Width - Scrollbar.Width) x = VolumeArea.Width - Scrollbar.Width;
            Scrollbar.Location = new Point(x, N(TopMargin) + VolumeBarHeight + N(2));
            // At width 720 the ratio is 720 / 240 = 3, so the thumb at its right limit of 480
            // shows the panel from 1440 to 2160.
            VolumePanel.Location = new Point(-(int)((double)VolumeArea.Width / ((double)Scrollbar.Width) * Scrollbar.Location.X), 0);
        }

        /// <summary>
        /// On Enter, parses the MML in MMLBox into the selected voice. Hex digits 0-F each set one
        /// frame, L marks the loop start, :n repeats the last level up to n frames, =r ramps, and
        /// separators are skipped. Frames after the end of the text are zeroed, and the loop end
        /// becomes the last written frame.
        /// </summary>
        private void MMLBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                char[] Delimiter = { ' ', '\t' };
                // Upper-cases the text and collapses every run of spaces and tabs to one space, so
                // hex digits and L may be typed in either case.
                string buffer = string.Join(" ", MMLBox.Text.ToUpper().Split(Delimiter, StringSplitOptions.RemoveEmptyEntries));
                e.Handled = true;
                LineIndex = buffer.IndexOf("=");
                if (LineIndex < 0)
                {
                    MessageBoxHelper.Show("先頭に @<n>= がありません。\n音色定義の文法エラーです。", EditorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                int VoiceNo = VoiceNumber.SelectedIndex;
                // The number typed before = is discarded; the text is always stored into the voice
                // chosen in VoiceNumber.
                LineBuffer = "@" + VoiceNo.ToString() + buffer.Substring(LineIndex);
                LineIndex = LineBuffer.IndexOf("=") + 1;
                int Loop0 = -1;
                int Loop1 = -1;
                int Prev = 0;
                // Index counts frames written; commands that write no frame or several frames
                // adjust Index so the loop's increment lands on the next free frame.
                for (int Index = 0; Index < Frame; Index++)
                {
                    int l = 0;
                    // Skips any run of separator characters before the next command.
                    while (l > -1 && LineIndex < LineBuffer.Length)
                    {
                        l = " ,.|/".IndexOf(LineBuffer[LineIndex]);
                        if (l > -1) LineIndex++;
                    }
                    // Once the text is exhausted, the loop end is set to the last written frame
                    // and the remaining frames are set to 0; with nothing after =, the loop end
                    // ends up as frame 0.
                    if (LineIndex >= LineBuffer.Length)
                    {
                        if (Loop1 == -1) Loop1 = Index - 1;
                        VoiceDataList[VoiceNo][Index < 0 ? 0 : Index] = 0;
                        continue;
                    }
                    // Positions 0 to 15 are the levels the hex digits stand for; 16, 17 and 18 are
                    // L, : and =.
                    int Ch = "0123456789ABCDEFL:=".IndexOf(LineBuffer[LineIndex]);
                    if (Ch < 0)
                    {
                        MessageBoxHelper.Show("「 " + LineBuffer[LineIndex].ToString() + " 」" + " は使えません。\n音色定義の文法エラーです。", EditorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    LineIndex++;
                    // L writes no frame: it records the loop start here and steps Index back so
                    // the next command fills this same frame.
                    if (Ch == 16)
                    {
                        Loop0 = Index;
                        Index -= 1;
                    }
                    else if (Ch == 17)
                    {
                        // The level before : already filled one frame, so n - 1 more copies
                        // follow; "F:3" fills three frames with 15. A missing count reads as 0 and
                        // adds nothing.
                        int k = NumberRead() - 1;
                        for (int j = 0; j < k; j++)
                        {
                            VoiceDataList[VoiceNo][Index] = Prev;
                            Index += 1;
                            if (Index >= Frame) break;
                        }
                        // Leaving the loop here also skips the end-of-text step, so Loop1 stays -1
                        // and is set to the last frame below.
                        if (Index >= Frame) break;
                        Index -= 1;
                    }
                    else if (Ch == 18)
                    {
                        int r = NumberRead();
                        // "=r" ramps over r frames from the value two frames back toward Prev,
                        // clamped at 0. A missing or zero r is a grammar error.
                        if (r == 0)
                        {
                            MessageBoxHelper.Show("「 = 」 のあとにフレーム数を指定してください。\n音色定義の文法エラーです。", EditorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // Example "F0=4": the ramp starts on the 0's own frame with a = 15 and d =
                        // 3.75, and writes 11, 7, 3, 0 into frames 1 to 4, so it ends on Prev.
                        Decimal a = Index < 2 ? 0 : VoiceDataList[VoiceNo][Index - 2];
                        Decimal d = (a - Prev) / r;
                        Index -= 1;
                        for (int c = 0; c < r; c++)
                        {
                            a -= d;
                            if (a < 0) a = 0;
                            VoiceDataList[VoiceNo][Index < 0 ? 0 : Index] = (int)a;
                            Index++;
                            if (Index >= Frame) break;
                        }
                        if (Index >= Frame) break;
                        Index -= 1;
                    }
                    else if (Ch < 16)
                    {
                        VoiceDataList[VoiceNo][Index < 0 ? 0 : Index] = Ch;
                        Prev = Ch;
                    }
                }
                // The text ran past the last frame without ending, so the loop end is the last
                // frame.
                if (Loop1 < 0) Loop1 = Frame - 1;
                // Without an L, the loop is the single frame at the loop end.
                LoopList[VoiceNo][0] = Loop0 > -1 ? Loop0 : Loop1;
                LoopList[VoiceNo][1] = Loop1;
                SetGraph();
                Edited = true;
                SetTitle(VoiceFilePath);
            }
        }

        /// <summary>
        /// After confirmation, replaces all sixteen voices with the presets; the voice file on disk
        /// is untouched, and InitializePresetVoice resets the file path and the edited flag.
        /// </summary>
        public void Click_NewData(object sender, EventArgs e)
        {
            if (MessageBoxHelper.Show("すべての音色データを初期化してプリセット音色にします。\n" +
                "元には戻せません（保存済みの音色ファイルは保持されます）。\n\n初期化しますか？", EditorTitle,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                VoiceDataList.Clear();
                LoopList.Clear();
                InitializePresetVoice(Frame);
                MessageBoxHelper.Show("すべての音色データを初期化して、プリセット音色にしました。", EditorTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void Click_OpenFile(object sender, EventArgs e)
        {
            OpenFile();
        }

        public void Click_SaveFile(object sender, EventArgs e)
        {
            ConfirmSaveFile();
        }

        public void Click_SaveNewFile(object sender, EventArgs e)
        {
            SaveNewFile();
        }

        private void VoiceNumber_SelectionChangeCommitted(object sender, EventArgs e)
        {
            VoiceStop();
            SetGraph();
        }

        /// <summary>
        /// Hides Form.Show, so only calls made through a VoiceEditor reference activate the window
        /// first.
        /// </summary>
        public new void Show()
        {
            Activate();
            base.Show();
        }

        /// <summary>
        /// F3 and Escape stop playback and F5 plays. With Ctrl held, A selects the MML text, O
        /// opens, S saves, and Up or Down step the voice number. In keyboard mode the arrows move
        /// the mouse pointer by one frame column or one level row, and Return and L stand in for
        /// the left and right buttons.
        /// </summary>
        private void VoiceEditor_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F3:
                case Keys.Escape:
                    VoiceStop();
                    break;
                case Keys.F5:
                    VoicePlay(true);
                    break;
            }
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.A:
                        MMLBox.SelectAll();
                        break;
                    case Keys.O:
                        OpenFile();
                        break;
                    case Keys.S:
                        ConfirmSaveFile();
                        break;
                    case Keys.Up:
                        // Steps to the previous voice only if one exists and the combo box does
                        // not have focus, then stops playback and redraws for the new voice.
                        if (VoiceNumber.SelectedIndex > 0 && !VoiceNumber.Focused)
                        {
                            VoiceNumber.SelectedIndex--;
                            VoiceStop();
                            SetGraph();
                        }
                        break;
                    case Keys.Down:
                        if (VoiceNumber.SelectedIndex < VoiceNumber.Items.Count - 1 && !VoiceNumber.Focused)
                        {
                            VoiceNumber.SelectedIndex++;
                            VoiceStop();
                            SetGraph();
                        }
                        break;
                }
            }
            if (KeyboardMode)
            {
                switch (e.KeyCode)
                {
                    case Keys.Left:
                        // 8 pixels is one frame column; LimitCursorPosition then snaps the pointer
                        // to the column centre.
                        System.Windows.Forms.Cursor.Position = new Point(
                          System.Windows.Forms.Cursor.Position.X - 8,
                          System.Windows.Forms.Cursor.Position.Y);
                        LimitCursorPosition();
                        break;
                    case Keys.Right:
                        System.Windows.Forms.Cursor.Position = new Point(
                          System.Windows.Forms.Cursor.Position.X + 8,
                          System.Windows.Forms.Cursor.Position.Y);
                        LimitCursorPosition();
                        break;
                    case Keys.Up:
                        // 10 pixels, one Span, is one level row.
                        System.Windows.Forms.Cursor.Position = new Point(
                          System.Windows.Forms.Cursor.Position.X,
                          System.Windows.Forms.Cursor.Position.Y - 10);
                        LimitCursorPosition();
                        break;
                    case Keys.Down:
                        System.Windows.Forms.Cursor.Position = new Point(
                          System.Windows.Forms.Cursor.Position.X,
                          System.Windows.Forms.Cursor.Position.Y + 10);
                        LimitCursorPosition();
                        break;
                    // Return acts as a held left button until its KeyUp, writing the level under
                    // the pointer.
                    case Keys.Return:
                        LeftDrag = true;
                        EditGraph();
                        break;
                    case Keys.L:
                        if (RightDrag == false)
                        {
                            // On the first L press both loop points start at the cursor frame;
                            // held L then drags the end as right-drag does. The frame is taken
                            // from the client X and the scroll offset, as a right-click does.
                            LoopList[VoiceNumber.SelectedIndex][0] = LoopList[VoiceNumber.SelectedIndex][1] = Math.Max(0, Math.Min(Frame - 1, (-VolumePanel.Location.X + this.PointToClient(
                              System.Windows.Forms.Cursor.Position).X) / 8));
                        }
                        RightDrag = true;
                        EditGraph();
                        break;
                }
            }
        }

        private void VoiceEditor_KeyUp(object sender, KeyEventArgs e)
        {
            // While the test-tone box has focus, only the F5 release is handled, so Return and L
            // typed into it are not treated as releasing a drag.
            if (TestToneBox.Focused && e.KeyCode != Keys.F5) return;
            switch (e.KeyCode)
            {
                case Keys.Return:
                    LeftDrag = false;
                    EditGraph();
                    break;
                case Keys.L:
                    RightDrag = false;
                    EditGraph();
                    break;
                case Keys.F5:
                    PlayKeyDown = false;
                    break;
            }
        }

        /// <summary>
        /// Scales a size given at 96 DPI to the screen, truncating the result: at scale 1.5, N(28)
        /// = 42 and N(74) = 111.
        /// </summary>
        public int N(float BeforeSize) => (int)(BeforeSize * DpiScale);

        /// <summary>
        /// Appends the sixteen preset voices in order as voices 0 to 15, clears the file path and
        /// the edited flag, and redraws. Callers that reload must clear both lists first, because
        /// SetPresetData appends.
        /// </summary>
        private void InitializePresetVoice(int Frame)
        {
            VoiceFilePath = null;
            Edited = false;

            // In the preset tables a value above 15 is the level plus 16 and marks the loop start;
            // here 27 is level 11, starting a loop on the last frame.
            SetPresetData(new int[] { 15, 14, 14, 13, 13, 12, 12, 12, 12, 12, 27 }, Frame);
            SetPresetData(new int[] { 12, 14, 15, 14, 14, 13, 13, 12, 12, 12, 12, 27 }, Frame);
            // Ending in 16 gives a last frame of level 0 that loops on itself.
            SetPresetData(new int[] { 15, 13, 13, 12, 12, 12, 11, 11, 11, 11, 10, 10, 10, 10, 10,
      9, 9, 9, 9, 9, 9, 8, 8, 8, 8, 8, 8, 8, 7, 7, 7, 7, 7, 7, 7, 7, 6, 6, 6, 6, 6, 6, 6, 6, 5, 5, 5, 5, 5, 5, 5, 5,
      4, 4, 4, 4, 4, 4, 4, 4, 3, 3, 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 16 }, Frame);
            SetPresetData(new int[] {
      15, 14, 13, 12, 12, 11, 11, 11, 10, 10, 10, 9, 9, 9, 9, 8, 8, 8, 8, 7, 7, 7, 7, 7, 6, 6, 6, 6, 6, 5,
      5, 5, 5, 5, 4, 4, 4, 4, 4, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 16 }, Frame);
            SetPresetData(new int[] { 15, 13, 12, 11, 10, 9, 9, 8, 7, 7, 6, 5, 5, 4, 3, 3, 2, 2, 1, 1, 1, 16 }, Frame);
            // 28 is volume 12 with a loop start at index 5; in the last preset it is a one-frame
            // voice at volume 12 that loops on itself.
            SetPresetData(new int[] { 13, 14, 15, 14, 13, 28, 12, 12, 11, 11, 11, 12, 12, 12, 13, 13, 13 }, Frame);
            SetPresetData(new int[] { 15, 13, 27, 11, 11, 10, 10, 10, 11, 11, 11, 12, 12, 12 }, Frame);
            SetPresetData(new int[] { 11, 11, 12, 12, 13, 13, 14, 14, 15, 14, 14, 13, 13, 12, 12, 27 }, Frame);
            SetPresetData(new int[] { 15, 14, 13, 12, 11, 11, 11, 11, 11, 12, 12, 12, 12, 11, 10, 10, 10, 10,
            11, 11, 11, 11, 10, 9, 9, 9, 9, 9, 10, 10, 10, 10, 9, 8, 8, 8, 8, 8, 9, 9, 9, 9, 8, 7, 7, 7, 7,
            7, 8, 8, 8, 8, 7, 6, 6, 6, 6, 6, 7, 7, 7, 7, 6, 5, 5, 5, 5, 5, 6, 6, 6, 6, 5, 4, 4, 4, 4, 4, 5, 5, 5, 5,
            4, 19, 3, 3, 4, 4, 4 }, Frame);
            SetPresetData(new int[] { 15, 9, 14, 9, 13, 9, 12, 8, 12, 8, 12, 8, 11, 7, 11, 7, 11, 7, 10, 6, 10, 6,
            10, 6, 9, 5, 9, 5, 9, 5, 8, 5, 8, 4, 8, 4, 7, 4, 7, 4, 7, 3, 6, 3, 6, 3, 6, 3, 5, 2, 5, 2, 5, 2, 4, 2,
            4, 2, 4, 1, 4, 1, 3, 1, 3, 1, 3, 1, 3, 0, 2, 0, 2, 0, 2, 0, 2, 0, 2, 0, 17, 0 }, Frame);
            SetPresetData(new int[] { 15, 13, 12, 10, 9, 13, 12, 11, 9, 8, 12, 11, 10, 8, 7, 11, 10, 25 }, Frame);
            SetPresetData(new int[] { 15, 14, 13, 10, 9, 8, 13, 12, 11, 8, 7, 6, 11, 10, 9, 6, 5, 4, 9, 8, 7, 5,
            4, 3, 7, 6, 5, 4, 3, 2, 6, 5, 4, 3, 2, 1, 5, 4, 3, 2, 1, 0, 4, 3, 2, 1, 16 }, Frame);
            SetPresetData(new int[] { 15, 8, 0, 0, 14, 7, 0, 0, 13, 7, 0, 0, 12, 6, 0, 0, 11, 6, 0, 0, 10, 5,
            0, 0, 9, 5, 0, 0, 8, 4, 0, 0, 7, 4, 0, 0, 6, 3, 0, 0, 5, 3, 0, 0, 4, 2, 0, 0, 3, 2, 0, 0, 1, 16 }, Frame);
            SetPresetData(new int[] { 11, 14, 14, 29 }, Frame);
            SetPresetData(new int[] { 3, 5, 8, 10, 12, 14, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 16 }, Frame);
            SetPresetData(new int[] { 28 }, Frame);

            SetTitle();
            SetGraph();
        }

        /// <summary>
        /// Returns a new array of Frame zero levels.
        /// </summary>
        private int[] ZeroClear(int Frame)
        {
            int[] data = new int[Frame];
            for (int i = 0; i < Frame; i++)
            {
                data[i] = 0;
            }
            return data;
        }

        /// <summary>
        /// Expands one preset table into a Frame-long voice that is zero-filled past the table. The
        /// loop end is always the table's last index. The loop start is the index of a value above
        /// 15, or 0 when there is none. For example, {11, 14, 14, 29} gives levels 11, 14, 14, 13
        /// and a loop from 3 to 3.
        /// </summary>
        private void SetPresetData(int[] Data, int Frame)
        {
            int[] loop = new int[2];
            int[] data = ZeroClear(Frame);
            for (int i = 0; i < Data.Length; i++)
            {
                int d = Data[i];
                if (d > 15)
                {
                    d -= 16;
                    loop[0] = i;
                }
                data[i] = d;
            }
            loop[1] = Data.Length - 1;
            LoopList.Add(loop);
            VoiceDataList.Add(data);
        }

        /// <summary>
        /// Clamps the screen pointer to roughly the client area and snaps it to the centre of a
        /// frame column and a level row, measured from the window's outer top-left.
        /// </summary>
        private void LimitCursorPosition()
        {
            Point p = System.Windows.Forms.Cursor.Position;
            if (System.Windows.Forms.Cursor.Position.X <
              Location.X + WidthMargin) p.X = Location.X + WidthMargin;
            if (System.Windows.Forms.Cursor.Position.X > Location.X +
              ClientSize.Width - WidthMargin + 8) p.X = Location.X + ClientSize.Width - WidthMargin + 8;
            if (System.Windows.Forms.Cursor.Position.Y < Location.Y + TitlebarHeight) p.Y = Location.Y + TitlebarHeight;
            if (System.Windows.Forms.Cursor.Position.Y >
              Location.Y + ClientSize.Height + TitlebarHeight) p.Y = Location.Y + ClientSize.Height + TitlebarHeight;
            // Example with Location.X at 100: a pointer at 133 gives (33 / 8) × 8 + 100 + 4 = 136.
            // Y is snapped the same way, to rows of Span with an offset of 5.
            p.X = ((p.X - Location.X) / 8) * 8 + Location.X + 4;
            p.Y = ((p.Y - Location.Y) / Span) * Span + Location.Y + 5;
            System.Windows.Forms.Cursor.Position = p;
        }

        private void Button_Stop_Click(object sender, EventArgs e)
        {
            VoiceStop();
        }

        private void Button_Play_Click(object sender, EventArgs e)
        {
            VoicePlay();
        }

        private void Button_Clear_Click(object sender, EventArgs e)
        {
            VoiceClear();
        }

        /// <summary>
        /// A right press puts both loop points on the frame under the pointer; moving then drags
        /// only the end. EditGraph runs at once, so a click without a move still takes effect.
        /// </summary>
        private void VoiceEditor_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) LeftDrag = true;
            if (e.Button == MouseButtons.Right)
            {
                Point position = this.PointToClient(System.Windows.Forms.Cursor.Position);
                // The frame index is the client x plus the scroll offset, in 8-pixel columns,
                // clamped to 0..Frame-1.
                LoopList[VoiceNumber.SelectedIndex][0] = LoopList[VoiceNumber.SelectedIndex][1] =
                  Math.Max(0, Math.Min(Frame - 1, (-VolumePanel.Location.X + position.X) / 8));
                RightDrag = true;
            }
            EditGraph();
        }

        private void VoiceEditor_MouseUp(object sender, MouseEventArgs e)
        {
            // Any button release ends the level drag, but only a right release ends the loop drag.
            LeftDrag = false;
            if (e.Button == MouseButtons.Right) RightDrag = false;
            EditGraph();
        }

        /// <summary>
        /// Runs EditGraph only while the pointer's screen y is above the window top plus the title
        /// bar, the help strip and MenuPosition.
        /// </summary>
        private void VoiceEditor_MouseMove(object sender, EventArgs e)
        {
            if (System.Windows.Forms.Cursor.Position.Y < Location.Y + TitlebarHeight + N(TopMargin) + MenuPosition) EditGraph();
        }

        /// <summary>
        /// Applies the pointer to the selected voice. A left drag sets the level of the column
        /// under it and a right drag moves the loop end. With no drag, a pointer within 8 pixels of
        /// either edge scrolls. Each call refreshes the title.
        /// </summary>
        private void EditGraph()
        {
            Point position = this.PointToClient(System.Windows.Forms.Cursor.Position);
            position.X += VolumeArea.HorizontalScroll.Value;
            if (LeftDrag)
            {
                int x = (-VolumePanel.Location.X + position.X) / 8;
                // The level comes from the pointer's height above the graph bottom: 5 pixels below
                // the graph top gives (160 - 5) / 10 = 15, and 155 below gives 0.
                int y = (VolumeBarHeight - position.Y + N(TopMargin)) / Span;
                // Points outside the grid change nothing, but the MML box is still refreshed.
                if ((x >= 0) && (x < Frame) && (y >= 0) && (y < 16))
                {
                    // Same geometry as SetGraph: a bar at level y is y × 10 + 10 pixels tall and
                    // sits on the graph bottom.
                    Volume[x].Location = new Point(x * 8, VolumeBarHeight - y * Span - Span);
                    Volume[x].Height = y * Span + Span;
                    Volume[x].Text = "0123456789ABCDEF".Substring(y, 1);
                    VoiceDataList[VoiceNumber.SelectedIndex][x] = y;
                    Edited = true;
                }
                UpdateMMLBox();
            }

            if (RightDrag)
            {
                LoopList[VoiceNumber.SelectedIndex][1] = Math.Max(0, Math.Min(Frame - 1, (-VolumePanel.Location.X + position.X) / 8));
                Edited = true;
                SetGraphColor();
                UpdateMMLBox();
            }

            // Each event moves the thumb one pixel, which shifts the panel by the panel-to-track
            // ratio (3 pixels at the initial width).
            if (!LeftDrag && !RightDrag)
            {
                if (position.X > (ClientSize.Width - 8))
                {
                    SetScrollbarPosition(Scrollbar.Location.X + 1);
                }
                if (position.X < 8)
                {
                    SetScrollbarPosition(Scrollbar.Location.X - 1);
                }
            }
            SetTitle(VoiceFilePath);
        }

        /// <summary>
        /// Rewrites the MML text and selects it, ready to copy.
        /// </summary>
        private void UpdateMMLBox()
        {
            SetMML();
            MMLBox.Focus();
            MMLBox.SelectAll();
        }

        /// <summary>
        /// Colours bars before the loop blue, bars inside it green and bars after its end gray,
        /// using the loop points in ascending order.
        /// </summary>
        private void SetGraphColor()
        {
            int l0 = LoopList[VoiceNumber.SelectedIndex][0];
            int l1 = LoopList[VoiceNumber.SelectedIndex][1];
            if (l0 > l1)
            {
                int i = l1;
                l1 = l0;
                l0 = i;
            }
            for (int x = 0; x < Frame; x++)
            {
                if (x < l0) Volume[x].BackColor = Color.Blue;
                if ((l0 <= x) && (x <= l1)) Volume[x].BackColor = Color.MediumSeaGreen;
                if (x > l1) Volume[x].BackColor = Color.LightGray;
            }
        }

        private void SetMML()
        {
            MMLBox.Text = GenerateMML(VoiceNumber.SelectedIndex);
        }

        public string GenerateMML(int VoiceNumber)
        {
            string MML = "@" + VoiceNumber.ToString() + "=";
            string v_next;
            // l is how many frames of the run continuing into frame i lie before it.
            int l = 0;
            int l0 = LoopList[VoiceNumber][0];
            int l1 = LoopList[VoiceNumber][1];
            if (l0 > l1)
            {
                int i = l1;
                l1 = l0;
                l0 = i;
            }
            for (int i = 0; i <= l1; i++)
            {
                string v = "0123456789ABCDEF".Substring(VoiceDataList[VoiceNumber][i], 1);
                // A run still open at the loop start is flushed before the L, so the L falls
                // between those frames and this one.
                if (i == l0)
                {
                    if (l < 0) MML += v;
                    else
                    {
                        if (l == 1) MML += v;
                        if (l > 1) MML += v + ":" + l.ToString() + " ";
                        l = 0;
                    }
                    MML += "L";
                }

                // The last frame has no next level, so an empty string ends any run there.
                if (i < Frame - 1 && i < VoiceDataList[VoiceNumber].Length)
                    v_next = "0123456789ABCDEF".Substring(VoiceDataList[VoiceNumber][i + 1], 1);
                else
                    v_next = "";

                if (v == v_next)
                {
                    l += 1;
                }
                else
                {
                    if (l == 0) MML += v;
                    else
                    {
                        MML += v + ":" + (l + 1).ToString() + " ";
                        l = 0;
                    }
                }
                // The loop end closes any run still open, because nothing after it is emitted.
                if (i == l1)
                {
                    if (l == 1) MML += v;
                    if (l > 1) MML += v + ":" + l.ToString();
                }
            }
            return MML;
        }

        /// <summary>
        /// After confirmation, zeroes the shown voice and sets both of its loop points on the last
        /// frame.
        /// </summary>
        private void VoiceClear()
        {
            if (MessageBoxHelper.Show("表示中の音色 (@" + VoiceNumber.SelectedIndex.ToString() +
              ") を消去しますか？\nボタン押下直後に実行されます(この操作は戻せません)。", EditorTitle,
              MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                VoiceDataList[VoiceNumber.SelectedIndex] = ZeroClear(Frame);
                LoopList[VoiceNumber.SelectedIndex] = new int[] { Frame - 1, Frame - 1 };
                SetGraph();
            }
        }

        /// <summary>
        /// Stops any current stream and compiles the selected voice's MML, a line with its number
        /// and the test tone through the parent form's compiler. It then writes the parent's KSS
        /// output to TempFilePath and plays it through the BASS Winamp add-on.
        /// </summary>
        private void VoicePlay(bool F5Key = false)
        {
            // Holding F5 repeats KeyDown; the flag is set by F5 and cleared on KeyUp, or after a
            // failed compile, whose message box takes the key release.
            if (PlayKeyDown) return;
            PlayKeyDown = F5Key;
            VoiceStop();
            if (!EvvetoForm.Compiler.Compile(MMLBox.Text +
              "\n1 @" + VoiceNumber.SelectedIndex.ToString() + "\n" +
              TestToneBox.Text, -1, false, false, null)) {

                MessageBoxHelper.Show(EvvetoForm.Compiler.c.Message, "EVVETO MML Complier",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                PlayKeyDown = false;
                return;
            }
            try
            {
                EvvetoForm.BinarySave(TempFilePath, EvvetoForm.MakeKSS(null));
                EvvetoForm.BassStream = BassWinamp.BASS_WINAMP_StreamCreate(TempFilePath, Un4seen.Bass.BASSFlag.BASS_DEFAULT);
                // A zero handle means the stream could not be created, so nothing is played.
                if (EvvetoForm.BassStream != 0) BASS_ChannelPlay(EvvetoForm.BassStream, false);
            }
            catch (Exception e)
            {
                MessageBoxHelper.Show(e.Message, "EVVETO MML Complier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Disables the parent's play timer, then stops and frees the parent's current stream; does
        /// nothing when the handle is 0.
        /// </summary>
        private void VoiceStop()
        {
            if (EvvetoForm.BassStream == 0) return;
            EvvetoForm.PlayTimer.Enabled = false;
            BASS_ChannelStop(EvvetoForm.BassStream);
            BASS_StreamFree(EvvetoForm.BassStream);
        }

        /// <summary>
        /// Sets the loop colours, redraws every bar of the selected voice, then rewrites the MML
        /// text.
        /// </summary>
        private void SetGraph()
        {
            SuspendLayout();
            SetGraphColor();
            for (int i = 0; i < Frame; i++)
            {
                // y counts rows from the top: level 12 gives y = 3, a bar 130 pixels tall at y 30
                // labelled C. A negative level would give y > 15 and is drawn as the bottom row
                // labelled 0.
                int y = 15 - VoiceDataList[VoiceNumber.SelectedIndex][i];
                Volume[i].Size = new Size(7, (y > 15) ? Span : VolumeBarHeight - y * Span);
                Volume[i].Location = new Point(i * 8, (y > 15) ? 150 : y * Span);
                Volume[i].Text = "FEDCBA9876543210".Substring((y > 15) ? 15 : y, 1);
                // Update repaints each label now instead of waiting for the next paint cycle.
                Volume[i].Update();
            }
            SetMML();
            ResumeLayout();
        }

        /// <summary>
        /// File format: sixteen lines, one per voice, each holding the loop start, a comma, the
        /// loop end, a comma and Frame hex digits, ended by a line feed.
        /// </summary>
        private string GetTextData()
        {
            string textData = "";
            for (int ch = 0; ch < 16; ch++)
            {
                textData += LoopList[ch][0].ToString() + "," + LoopList[ch][1].ToString() + ",";
                for (int i = 0; i < Frame; i++)
                {
                    int v = VoiceDataList[ch][i];
                    textData += "0123456789ABCDEF".Substring(v, 1);
                }
                textData += "\n";
            }
            return textData;
        }

        /// <summary>
        /// Overwrites the current file if it still exists, otherwise asks for a name; File.Exists
        /// is false for a null path, so an untitled set also asks.
        /// </summary>
        public void ConfirmSaveFile()
        {
            if (File.Exists(VoiceFilePath))
                SaveFile(VoiceFilePath);
            else
                SaveNewFile();
        }

        private void SaveNewFile()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "音色ファイル (*.ndv)|*.ndv|すべてのファイル(*.*)|*.*";
            dialog.FilterIndex = 1;
            dialog.Title = "名前を付けてボイスエディタ用の音色ファイルを保存";
            dialog.RestoreDirectory = true;
            // TopMost is saved before the dialog and put back after it.
            bool TopMostFlag = TopMost;
            if (dialog.ShowDialog(this) == DialogResult.OK) SaveFile(dialog.FileName);
            TopMost = TopMostFlag;
        }

        /// <summary>
        /// Writes all sixteen voices, makes FilePath the current file and clears the edited mark.
        /// </summary>
        private void SaveFile(string FilePath)
        {
            File.WriteAllText(FilePath, GetTextData());
            Edited = false;
            VoiceFilePath = FilePath;
            SetTitle(FilePath);
        }

        /// <summary>
        /// Offers to save only when there are unsaved edits; the caller continues whether the
        /// answer is Yes or No.
        /// </summary>
        private void ConfirmEditedSave()
        {
            if (Edited)
            {
                if (MessageBoxHelper.Show("音色データが編集されています。\n保存しますか？", EditorTitle,
                  MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) ConfirmSaveFile();
            }
        }

        /// <summary>
        /// Returns true only when a file was chosen and read; a cancelled dialog leaves the path
        /// unchanged, and a failed read restores it.
        /// </summary>
        public bool OpenFile()
        {
            ConfirmEditedSave();
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "音色ファイル (*.ndv)|*.ndv|すべてのファイル(*.*)|*.*";
            dialog.FilterIndex = 1;
            dialog.Title = "ボイスエディタ用の音色ファイルを開く";
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            string LastVoiceFilePath = VoiceFilePath;
            // ReadFile reads from VoiceFilePath, so the chosen name is set first and put back if
            // reading fails.
            VoiceFilePath = dialog.FileName;
            if (ReadFile()) return true;
            VoiceFilePath = LastVoiceFilePath;
            return false;
        }

        /// <summary>
        /// A missing file returns false without a message; read errors are shown and also return
        /// false.
        /// </summary>
        private bool ReadFile()
        {
            if (File.Exists(VoiceFilePath))
            {
                try
                {
                    ReadVoiceDataFromText(File.ReadAllText(VoiceFilePath));
                    Edited = false;
                    SetTitle(Path.GetFileName(VoiceFilePath));
                    return true;
                }
                catch (Exception e)
                {
                    MessageBoxHelper.Show("音色ファイルを読み込めませんでした。\n\n" + e.Message, EditorTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the GetTextData format into the existing sixteen arrays. Each data string is
        /// padded with '0' to Frame digits, and digits past Frame are ignored. A parse error shows
        /// a message, and voices parsed before the failing line keep their new values.
        /// </summary>
        private void ReadVoiceDataFromText(string TextData)
        {
            var lines = TextData.Split('\n');
            try
            {
                for (int ch = 0; ch < 16; ch++)
                {
                    var items = lines[ch].Split(',');
                    LoopList[ch][0] = int.Parse(items[0]);
                    LoopList[ch][1] = int.Parse(items[1]);
                    for (int i = 0; i < Frame; i++)
                    {
                        // A line with 3 digits gets Frame - 3 zeros, so the missing frames load as
                        // level 0.
                        if (items[2].Length < Frame) items[2] += new string('0', Frame - items[2].Length);
                        VoiceDataList[ch][i] = int.Parse(items[2].Substring(i, 1),
                        System.Globalization.NumberStyles.HexNumber);
                    }
                }
                SetGraph();
            }
            catch (Exception e)
            {
                MessageBoxHelper.Show("音色ファイルが壊れています。\n\n" + e.Message, EditorTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the file name, or the untitled name, with a leading * when edited, and enables
        /// Save only when there are unsaved edits.
        /// </summary>
        private void SetTitle(string FilePath = null)
        {
            if (FilePath == null) FilePath = "無題";
            Text = (Edited ? "*" : "") + Path.GetFileName(FilePath) + " - Voice Editor";
            Button_Save.Enabled = Edited;
        }

        /// <summary>
        /// Reads the decimal digits at LineIndex and leaves LineIndex on the first non-digit. No
        /// digits reads as 0, so ":" or "=" without a count gives 0.
        /// </summary>
        public int NumberRead()
        {
            string Num = "";
            while (LineIndex < LineBuffer.Length)
            {
                char C = LineBuffer[LineIndex];
                if (C < '0' || C > '9') break;
                Num += C;
                LineIndex++;
            }
            if (Num == "") Num = "0";
            return int.Parse(Num);
        }
    }
}
