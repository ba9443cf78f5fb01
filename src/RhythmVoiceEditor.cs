/*
 * Provides a Windows Forms window for editing rhythm voices, keyed by the letters A to Z, each
 * held in RhythmDataList as the MML text that follows "=". Choosing a letter parses its text into
 * grid rows, one per step. Every grid edit rebuilds the text through GenerateMML, which writes it
 * back to the dictionary and to MMLBox; pressing Enter in MMLBox goes the other way. Playback
 * compiles every voice plus the test-tone MML with the host form's compiler, writes a KSS file to
 * a per-window temp path and plays it through a BASS Winamp stream held on the host form. Files
 * store one "@R:X=..." line per voice, and the Edited flag drives the title marker and the Save
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Winamp;
namespace evveto
{
    public class RhythmVoiceEditor : Form
    {
        /// <summary>
        /// Height of the grid; MMLBox, TestToneBox and the button row are placed at or below this
        /// offset.
        /// </summary>
        public const int InfoHeight = 160;
        public const string EditorTitle = "Rhythm Voice Editor";
        public Evveto EvvetoForm;
        /// <summary>
        /// PlayKeyDown latches while F5 is held so key auto-repeat does not restart playback; F5
        /// KeyUp or a failed compile clears it.
        /// </summary>
        public bool LeftDrag = false, RightDrag = false, PlayKeyDown = false;
        public TextBox MMLBox, TestToneBox;
        public ComboBox VoiceCode;
        public DataGridView RhythmDataGrid;
        /// <summary>
        /// Voice letter to MML after "="; letters present here are listed with a " *" suffix in
        /// VoiceCode.
        /// </summary>
        public Dictionary<char, string> RhythmDataList;
        /// <summary>
        /// Frame sizes measured after ClientSize is set; TitlebarHeight is used by the Ctrl+A
        /// mouse-position test.
        /// </summary>
        public int WidthMargin, HeightMargin, TitlebarHeight;
        public float DpiScale;
        /// <summary>
        /// LineIndex and LineBuffer are the shared read cursor between SetParameter and NumberRead.
        /// </summary>
        public int LineIndex;
        public string LineBuffer, RhythmVoiceFilePath;
        /// <summary>
        /// DataInputEventOff stops CellValueChanged from reacting to the value it clears itself.
        /// </summary>
        public bool Edited, DataInputEventOff = false;
        public string TempFilePath;
        public Button Button_Save;

        /// <summary>
        /// Order matters: the grid is built first because the client width comes from its width,
        /// and RhythmDataList, VoiceCode and Button_Save must exist before InitializePresetVoice,
        /// which fills the combo and calls SetTitle.
        /// </summary>
        public RhythmVoiceEditor(Evveto EvvetoForm)
        {
            SuspendLayout();
            DoubleBuffered = true;

            this.EvvetoForm = EvvetoForm;
            using (Graphics DpiGraphics = CreateGraphics())
                DpiScale = DpiGraphics.DpiX / 96f;
            // Reading Handle creates the window handle, so each open editor writes its own temp
            // KSS file.
            TempFilePath = EvvetoForm.AppDataPath + "temp" + Handle.ToString() + ".kss";

            FormClosing += RhythmVoiceEditor_FormClosing;
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);

            GenerateDataGrid();

            // ウィンドウ間調整
            ClientSize = new Size(RhythmDataGrid.Width, InfoHeight + N(64));

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;

            // With a frame 16 px wider and 39 px taller than the client area, WidthMargin is 8,
            // HeightMargin 19 (integer division) and TitlebarHeight 19*2-8+2 = 32.
            WidthMargin = (Width - ClientSize.Width) / 2;
            HeightMargin = (Height - ClientSize.Height) / 2;
            TitlebarHeight = HeightMargin * 2 - WidthMargin + 2;

            RhythmDataList = new Dictionary<char, string>();

            MMLBox = new TextBox
            {
                Location = new Point(0, InfoHeight),
                Size = new Size(ClientSize.Width, N(20))
            };
            MMLBox.KeyPress += MMLBox_KeyPress;
            Controls.Add(MMLBox);

            TestToneBox = new TextBox
            {
                Location = new Point(0, InfoHeight + N(20)),
                Size = new Size(ClientSize.Width, N(20))
            };
            Controls.Add(TestToneBox);

            // ファイル読込
            var Button_FileOpen = new Button
            {
                Location = new Point(N(60), InfoHeight + N(37)),
                Size = new System.Drawing.Size(N(24), N(28)),
                Font = new System.Drawing.Font("Segoe UI Symbol", 10F),
                Text = "📂",
                FlatStyle = FlatStyle.Flat
            };
            Button_FileOpen.FlatAppearance.BorderSize = 0;
            Button_FileOpen.Click += Click_OpenFile;
            Controls.Add(Button_FileOpen);

            // ファイル保存
            Button_Save = new Button
            {
                Location = new Point(N(84), InfoHeight + N(38)),
                Size = new System.Drawing.Size(N(24), N(28)),
                Font = new System.Drawing.Font("Segoe UI Symbol", 11F),
                Text = "💾",
                FlatStyle = FlatStyle.Flat
            };
            Button_Save.FlatAppearance.BorderSize = 0;
            Button_Save.Click += Click_SaveFile;
            // Starts disabled; SetTitle enables it whenever Edited is true.
            Button_Save.Enabled = false;
            Controls.Add(Button_Save);

            // ボイス再生
            var Button_VoiceStop = new Button
            {
                Location = new Point(N(108), InfoHeight + N(40)),
                Size = new System.Drawing.Size(N(24), N(24)),
                Font = new System.Drawing.Font("Segoe UI Symbol", 9F),
                Text = "⏹",
                FlatStyle = FlatStyle.Flat
            };
            Button_VoiceStop.FlatAppearance.BorderSize = 0;
            Button_VoiceStop.Click += Button_Stop_Click;
            Controls.Add(Button_VoiceStop);

            var Button_VoicePlay = new Button
            {
                Location = new Point(N(132), InfoHeight + N(40)),
                Size = new System.Drawing.Size(N(24), N(24)),
                Font = new System.Drawing.Font("Segoe UI Symbol", 9F),
                Text = "▶",
                FlatStyle = FlatStyle.Flat
            };
            Button_VoicePlay.FlatAppearance.BorderSize = 0;
            Button_VoicePlay.Click += Button_Play_Click;
            Controls.Add(Button_VoicePlay);

            var Tips = new ToolTip
            {
                AutomaticDelay = 500,
                ShowAlways = true,
                UseAnimation = true,
                UseFading = true
            };

            // リズム音色コード
            VoiceCode = new ComboBox
            {
                Location = new Point(2, InfoHeight + N(42)),
                Size = new Size(N(50), N(24)),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            VoiceCode.SelectionChangeCommitted += VoiceCode_SelectionChangeCommitted;
            Controls.Add(VoiceCode);

            Tips.SetToolTip(Button_Save, "保存");
            Tips.SetToolTip(Button_FileOpen, "開く");
            Tips.SetToolTip(Button_VoicePlay, "再生");
            Tips.SetToolTip(Button_VoiceStop, "停止");
            Tips.SetToolTip(VoiceCode, "リズム音色名");
            Tips.SetToolTip(TestToneBox, "テスト音を鳴らすための MML です。");
            Tips.SetToolTip(MMLBox, "音色定義用 MML です。\nコピーして MML エディタ上に貼り付けると、音色ファイルを使わずに音色を定義できます。");
            // Lets the form's key handlers see keys before the focused control, so shortcuts work
            // from inside the grid and text boxes.
            KeyPreview = true;
            KeyPress += RhythmVoiceEditor_KeyPress;
            KeyDown += RhythmVoiceEditor_KeyDown;
            KeyUp += RhythmVoiceEditor_KeyUp;
            Controls.Add(RhythmDataGrid);
            
            // Loads the preset voices, selects 'S', fills the grid and sets an untitled, unedited
            // title.
            InitializePresetVoice();

            ResumeLayout();
            PerformLayout();
        }

        /// <summary>
        /// Releasing F5 clears the latch so the next press can play again.
        /// </summary>
        private void RhythmVoiceEditor_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                PlayKeyDown = false;
            }
        }

        /// <summary>
        /// Escape is marked handled at KeyPress; stopping playback happens in KeyDown.
        /// </summary>
        private void RhythmVoiceEditor_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Escape)
            {
                e.Handled = true;
                return;
            }
        }

        private void MMLBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                e.Handled = true;

                string[] buf = string.Join(" ",
                    MMLBox.Text.ToUpper().Split(
                        new char[] { ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries)).Split(new char[] { '=' });

                if (buf.Length == 2)
                {
                    SetParameter(buf[1]);
                    GenerateMML();
                    Edited = true;
                    SetTitle(RhythmVoiceFilePath);
                    VoicePlay();
                    return;
                }
                else if (buf.Length > 2)
                {
                    // Text without any '=' falls through both branches and nothing happens.
                    MessageBoxHelper.Show("複数の = が指定されています。", EditorTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Column order is the index contract used by CellValueChanged, GenerateMML and
        /// SetParameter: 0 volume, 1 envelope shape, 2 tone, 3 noise, 4 pitch, 5 noise frequency, 6
        /// envelope period.
        /// </summary>
        public void GenerateDataGrid()
        {
            // グリッド
            RhythmDataGrid = new DataGridView
            {
                Location = new Point(0, 0)
            };

            var Volume = new DataGridViewTextBoxColumn();
            Volume.HeaderText = "音量 (0～15)";
            RhythmDataGrid.Columns.Add(Volume);

            var EnvelopeType = new DataGridViewTextBoxColumn();
            EnvelopeType.HeaderText = "ハードエンベロープ (0～15)";
            RhythmDataGrid.Columns.Add(EnvelopeType);

            var ToneSwitch = new DataGridViewCheckBoxColumn();
            ToneSwitch.HeaderText = "トーン";
            RhythmDataGrid.Columns.Add(ToneSwitch);

            var NoiseSwitch = new DataGridViewCheckBoxColumn();
            NoiseSwitch.HeaderText = "ノイズ";
            RhythmDataGrid.Columns.Add(NoiseSwitch);

            var Note = new DataGridViewTextBoxColumn();
            Note.HeaderText = "音程 (0～4095)";
            RhythmDataGrid.Columns.Add(Note);

            var NoiseFrequency = new DataGridViewTextBoxColumn();
            NoiseFrequency.HeaderText = "ノイズ周波数 (0～31)";
            RhythmDataGrid.Columns.Add(NoiseFrequency);

            var EnvelopeFrequency = new DataGridViewTextBoxColumn();
            EnvelopeFrequency.HeaderText = "ハードエンベロープ周期 (0～65535)";
            RhythmDataGrid.Columns.Add(EnvelopeFrequency);

            RhythmDataGrid.ColumnHeadersHeight = N(20);
            RhythmDataGrid.AllowUserToDeleteRows = true;
            RhythmDataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.ColumnHeader;

            // Sums column widths plus 6 px each; the form's client width is set from this total.
            int GridWidth = 0;
            foreach (DataGridViewColumn Column in RhythmDataGrid.Columns)
            {
                Column.SortMode = DataGridViewColumnSortMode.NotSortable;
                GridWidth += Column.Width + 6;
            }

            RhythmDataGrid.Size = new Size(GridWidth + 1, InfoHeight);
            RhythmDataGrid.UserDeletingRow += RhythmGrid_UserDeletingRow;
            RhythmDataGrid.UserDeletedRow += RhythmGrid_UserDeletedRow;
            RhythmDataGrid.CellValueChanged += RhythmGrid_CellValueChanged;
            RhythmDataGrid.EditingControlShowing += RhythmGrid_EditingControlShowing;
            RhythmDataGrid.CellEnter += RhythmGrid_CellEnter;
        }

        /// <summary>
        /// Replaces all voices with the presets after a Yes answer; saved files are not touched.
        /// </summary>
        public void Click_NewData(object sender, System.EventArgs e)
        {
            if (MessageBoxHelper.Show("すべてのリズム音色データを初期化します。\n" +
                "元には戻せません（保存済みのリズム音色ファイルは保持されます）。\n\n初期化しますか？",
                EditorTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                InitializePresetVoice();
                MessageBoxHelper.Show("すべてのリズム音色データを初期化しました。",
                    EditorTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void Click_OpenFile(object sender, System.EventArgs e)
        {
            OpenFile();
        }

        public void Click_SaveFile(object sender, System.EventArgs e)
        {
            ConfirmSaveFile();
        }

        public void Click_SaveNewFile(object sender, System.EventArgs e)
        {
            SaveNewFile();
        }

        /// <summary>
        /// SelectionChangeCommitted fires only on a user choice, not when SetVoiceCodeList sets
        /// SelectedIndex, so the rebuild inside GenerateMML does not re-enter here.
        /// </summary>
        private void VoiceCode_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            VoiceStop();
            ReadVoiceData();
        }

        /// <summary>
        /// Volume and envelope shape are exclusive in a row: entering one clears the other. Writing
        /// null raises this event again; the flag makes that nested run skip the switch. It still
        /// rebuilds the MML, then the flag is reset.
        /// </summary>
        private void RhythmGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!DataInputEventOff)
            {
                switch (e.ColumnIndex)
                {
                    case 0:
                        DataInputEventOff = true;
                        RhythmDataGrid[1, e.RowIndex].Value = null;
                        break;
                    case 1:
                        DataInputEventOff = true;
                        RhythmDataGrid[0, e.RowIndex].Value = null;
                        break;
                }
            }
            DataInputEventOff = false;
            GenerateMML();

            Edited = true;
            SetTitle(RhythmVoiceFilePath);
        }

        private void RhythmGrid_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Sends Alt+Down to open the list when a combo-box column cell is entered.
            if (((DataGridView)sender).Columns[e.ColumnIndex] is DataGridViewComboBoxColumn)
            {
                SendKeys.Send("%{DOWN}");
            }
        }

        public new void Show()
        {
            Activate();
            base.Show();
        }

        /// <summary>
        /// Closing is cancelled and the window only hidden, so its voices, path and temp file name
        /// stay for the next Show; the host menu item is re-enabled.
        /// </summary>
        private void RhythmVoiceEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            Visible = false;
            EvvetoForm.SubMenu_RhythmVoiceEdit.Enabled = true;
            e.Cancel = true;
        }

        /// <summary>
        /// The grid reuses its editing text box across cells; removing the handler before adding it
        /// keeps exactly one subscription.
        /// </summary>
        private void RhythmGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is DataGridViewTextBoxEditingControl)
            {
                var Tb = (DataGridViewTextBoxEditingControl)(e.Control);
                Tb.KeyPress -= RhythmGridTextBox_KeyPress;
                Tb.KeyPress += RhythmGridTextBox_KeyPress;
            }
        }

        /// <summary>
        /// Control characters such as Backspace (below ' ') pass through; any other non-digit is
        /// rejected.
        /// </summary>
        private void RhythmGridTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 数字しか受け付けない
            if (e.KeyChar >= ' ')
            {
                if (e.KeyChar < '0' || e.KeyChar > '9')
                {
                    e.Handled = true;
                }
            }
            // Runs before the key reaches the cell, so the MML reflects committed cell values, not
            // the text being typed.
            GenerateMML();
        }

        /// <summary>
        /// Answering No cancels the deletion.
        /// </summary>
        private void RhythmGrid_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            // 確認して削除
            if (MessageBoxHelper.Show("選択中の行を削除しますか？", EditorTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Rebuilds the MML after a confirmed row deletion and marks the data edited.
        /// </summary>
        private void RhythmGrid_UserDeletedRow(object sender, DataGridViewRowEventArgs e)
        {
            GenerateMML();
            Edited = true;
            SetTitle(RhythmVoiceFilePath);
        }

        private void RhythmVoiceEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.A:
                        // MMLの全選択上で[Ctrl] + [A] が押された場合
                        if (Cursor.Position.Y < (Location.Y + TitlebarHeight + InfoHeight + 20))
                        {
                            MMLBox.SelectAll();
                        }
                        break;

                    case Keys.O:
                        OpenFile();
                        break;

                    case Keys.S:
                        ConfirmSaveFile();
                        break;

                    case Keys.Up:
                        // Ctrl+Up moves to the previous letter only when not already at 'A' and
                        // the combo lacks focus; with focus the combo handles the key itself.
                        if (VoiceCode.SelectedIndex > 0)
                        {
                            // ドロップダウンリスト部分にフォーカスが無いとき、[Ctrl] + [↑] キーでスクロールを行う
                            if (!VoiceCode.Focused)
                            {
                                VoiceCode.SelectedIndex--;
                                VoiceStop();
                                ReadVoiceData();
                            }
                            break;
                        }
                        break;

                    case Keys.Down:
                        // Ctrl+Down is the same toward 'Z'.
                        if (VoiceCode.SelectedIndex < VoiceCode.Items.Count - 1)
                        {
                            // ドロップダウンリスト部分にフォーカスが無いとき、[Ctrl] + [↓] キーでスクロールを行う
                            if (!VoiceCode.Focused)
                            {
                                VoiceCode.SelectedIndex++;
                                VoiceStop();
                                ReadVoiceData();
                            }
                            break;
                        }
                        break;
                }
            }
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    VoiceStop();
                    break;

                // Delete clears every selected grid cell unless the MML box or the test-tone box
                // has focus, where the key edits text instead.
                case Keys.Delete:
                    if (!MMLBox.Focused && !TestToneBox.Focused)
                    {
                        foreach (DataGridViewCell c in RhythmDataGrid.SelectedCells)
                        {
                            c.Value = null;
                        }
                    }
                    break;

                case Keys.F3:
                    VoiceStop();
                    break;

                // Passing true sets the latch that blocks auto-repeat until KeyUp.
                case Keys.F5:
                    VoicePlay(true);
                    break;
            }
        }

        private void Button_Stop_Click(object sender, System.EventArgs e)
        {
            VoiceStop();
        }

        private void Button_Play_Click(object sender, System.EventArgs e)
        {
            VoicePlay();
        }

        /// <summary>
        /// Truncates toward zero; at scale 1.25, N(24) gives 30.
        /// </summary>
        public int N(float BeforeSize)
        {
            return (int)(BeforeSize * DpiScale);
        }

        /// <summary>
        /// Each grid row becomes one step of tokens in fixed order: V volume, S envelope shape,
        /// *mixer, :pitch, N noise frequency, M envelope period. A row with volume 15, tone checked
        /// and pitch 450 gives " V15 *1 :450".
        /// </summary>
        private void GenerateMML()
        {
            string MML = "@R:" + GetVoiceCode().ToString() + " =";
            var Command = new List<object>();
            int i = 0;
            foreach (DataGridViewRow Row in RhythmDataGrid.Rows)
            {
                Command.Clear();
                foreach (DataGridViewCell Cell in Row.Cells) Command.Add(Cell.Value);
                if (Command[0] != null && Command[0].ToString() != "") MML += " V" + Command[0]?.ToString();
                if (Command[1] != null && Command[1].ToString() != "") MML += " S" + Command[1]?.ToString();
                // Mixer bits: tone adds 1 and noise adds 2, so both checked gives *3; 0 emits no
                // token.
                int Mixer = 0;
                if (Command[2] != null && (bool)Command[2]) Mixer++;
                if (Command[3] != null && (bool)Command[3]) Mixer += 2;
                if (Mixer > 0) MML += " *" + Mixer.ToString();
                if (Command[4] != null && Command[4].ToString() != "") MML += " :" + Command[4].ToString();
                if (Command[5] != null && Command[5].ToString() != "") MML += " N" + Command[5].ToString();
                if (Command[6] != null && Command[6].ToString() != "") MML += " M" + Command[6].ToString();
                i++;
                // Rows.Count includes the grid's blank new-row entry, so " /" goes only between
                // real rows and none follows the last.
                if (i < RhythmDataGrid.Rows.Count - 1) MML += " /";
            }
            // "@R:X =" is 6 characters; anything longer has at least one token, and Substring(6)
            // stores the part after "=" with its leading space.
            if (MML.Length > 6)
            {
                RhythmDataList[GetVoiceCode()] = MML.Substring(6);
                // Rebuilding the list keeps the current index and adds the " *" marker for a newly
                // defined letter.
                SetVoiceCodeList(VoiceCode.SelectedIndex);
            }
            MMLBox.Text = MML;
            MMLBox.SelectAll();
        }

        public void VoicePlay(bool F5Key = false)
        {
            // キー押しっぱなし対策
            if (PlayKeyDown) return;

            // 停止
            PlayKeyDown = F5Key;
            VoiceStop();

            // テストトーンを一時バイナリファイルにして再生
            string MML = "#RHYTHM-ATOZ\n" + GenerateRhythmVoiceMML() +
                "\nr " + TestToneBox.Text;
            if (!EvvetoForm.Compiler.Compile(MML, -1, false, false, null))
            {
                MessageBoxHelper.Show(EvvetoForm.Compiler.c.Message, "EVVETO MML Complier",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Clears the latch after a compile error so the next F5 press works.
                PlayKeyDown = false;
                return;
            }
            try
            {
                // KSSファイルを強制的に TempFilePath に保存
                EvvetoForm.BinarySave(TempFilePath, EvvetoForm.MakeKSS(null));

                // The stream handle lives on the host form, which VoiceStop also reads; zero means
                // creation failed and nothing is played.
                EvvetoForm.BassStream = BassWinamp.BASS_WINAMP_StreamCreate(TempFilePath, BASSFlag.BASS_DEFAULT);

                if (EvvetoForm.BassStream != 0)
                {
                    Bass.BASS_ChannelPlay(EvvetoForm.BassStream, false);
                }
            }
            catch (Exception Ex)
            {
                MessageBoxHelper.Show(Ex.Message, "EVVETO MML Complier",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Disables the host's PlayTimer, then stops and frees the current stream; the handle value
        /// itself is left as it was.
        /// </summary>
        private void VoiceStop()
        {
            if (EvvetoForm.BassStream != 0)
            {
                EvvetoForm.PlayTimer.Enabled = false;
                Bass.BASS_ChannelStop(EvvetoForm.BassStream);
                Bass.BASS_StreamFree(EvvetoForm.BassStream);
            }
        }

        /// <summary>
        /// Adds all 26 letters so an item's index equals its letter's position; the default 18 is
        /// 'S'.
        /// </summary>
        private void SetVoiceCodeList(int SelectIndex = 18)
        {
            VoiceCode.Items.Clear();
            for (int i = 0; i < "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length; i++)
            {
                if (RhythmDataList.ContainsKey("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[i]))
                {
                    VoiceCode.Items.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[i].ToString() + " *");
                }
                else
                {
                    VoiceCode.Items.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[i]);
                }
            }
            VoiceCode.SelectedIndex = SelectIndex;
        }

        /// <summary>
        /// Ten preset voices replace all data; clearing first keeps Add from throwing on existing
        /// letters. The path is reset, so the title shows "無題" and the next save asks for a file
        /// name.
        /// </summary>
        private void InitializePresetVoice()
        {
            RhythmDataList.Clear();
            RhythmDataList.Add('B', "*1 :800 V15 /: 2000 V14"); // Bass Drum
            RhythmDataList.Add('S', "*1 :450 V15 / *2 N4 / N1"); // Snare Drum
            RhythmDataList.Add('K', "*1 :450 V15 / :500 V14 / :550 V13"); // Closed High Hat
            RhythmDataList.Add('M', "*1 :500 V15 / :630 V14 / :760 V13"); // Middle Tom
            RhythmDataList.Add('N', "*1 :700 V15 / :850 V14 / :00 V13"); // Floor Tom
            RhythmDataList.Add('O', "*2 V15 N2 / V14  V13 N1 / "); // Open High Hat
            RhythmDataList.Add('C', "*2 N30 V13 / N20 V14 / V13 N8 / V12 N3 / V11 / V10"); // Crash Cymbal
            RhythmDataList.Add('D', "*1 :800 V15 / *3 :2000 / *2 V14 N4 / V13 N3 / V12"); // Ride Cymbal
            RhythmDataList.Add('H', "*2 N1 V15"); // Sticks
            RhythmDataList.Add('I', "*2 N1 V14 / V12"); // Hand Clap
            SetVoiceCodeList(18);
            ReadVoiceData();

            RhythmVoiceFilePath = null;
            Edited = false;
            SetTitle();
        }

        private void ReadParameter(char RhythmCode)
        {
            // For an undefined letter MML is null and SetParameter leaves an empty grid.
            RhythmDataList.TryGetValue(RhythmCode, out string MML);
            SetParameter(MML);
        }

        /// <summary>
        /// Each piece between '/', '.', ',' or '|' becomes one row, including empty pieces. "*1
        /// :450 V15 / *2 N4 / N1" gives three rows: tone on, pitch 450, volume 15; noise on, noise
        /// frequency 4; noise frequency 1.
        /// </summary>
        private void SetParameter(string RhythmMML)
        {
            RhythmDataGrid.Rows.Clear();
            if (RhythmMML == null || RhythmMML == "") return;

            char[] Delimiter = new char[] { '/', '.', ',', '|' };
            foreach (string MML in RhythmMML.Split(Delimiter))
            {
                LineIndex = 0;
                LineBuffer = MML;
                int? V = null, S = null, Note = null, NoiseFrequency = null, E = null;
                bool T = false, Noise = false;
                for (; LineIndex < LineBuffer.Length; LineIndex++)
                {
                    // Letters other than these are skipped. ':' fills the pitch column, 'N' the
                    // noise frequency column and 'M' the envelope period column. A letter repeated
                    // within one step keeps its last value.
                    switch (LineBuffer[LineIndex])
                    {
                        case '\t':
                            break;
                        case ' ':
                            break;
                        case 'V':
                            V = NumberRead();
                            break;
                        case 'S':
                            S = NumberRead();
                            break;
                        case '*':
                            // The mixer value's bit 0 sets tone and bit 1 sets noise, so *3 checks
                            // both.
                            int n = NumberRead();
                            T = (n & 0x01) == 0x01;
                            Noise = (n & 0x02) == 0x02;
                            break;
                        case ':':
                            Note = NumberRead();
                            break;
                        case 'N':
                            NoiseFrequency = NumberRead();
                            break;
                        case 'M':
                            E = NumberRead();
                            break;
                    }
                }
                // Values are in column order; missing numbers stay null and leave the cell empty.
                RhythmDataGrid.Rows.Add(new object[] { V, S, T, Noise, Note, NoiseFrequency, E });
            }
        }

        /// <summary>
        /// Enters on the command character, steps past it, then collects digits and skips spaces
        /// until another character. It steps back one so the caller's for-increment lands on that
        /// character. No digits gives 0; ": 2000" gives 2000 and "V1 5" gives 15. More digits than
        /// an int holds make int.Parse throw, and nothing here catches it.
        /// </summary>
        public int NumberRead()
        {
            string Num = "";
            LineIndex++;
            while (LineIndex < LineBuffer.Length)
            {
                var C = LineBuffer[LineIndex];
                if (C == ' ')
                {
                    LineIndex++;
                }
                else if (C >= '0' && C <= '9')
                {
                    Num += C;
                    LineIndex++;
                }
                else
                {
                    break;
                }
            }
            // for文で加算されているので１つ戻す
            LineIndex--;
            if (Num == "") Num = "0";
            return int.Parse(Num);
        }

        private char GetVoiceCode()
        {
            // Takes the first character, so the " *" suffix is ignored; it relies on an item being
            // selected.
            return VoiceCode.Text.ToCharArray()[0];
        }

        private void ReadVoiceData()
        {
            ReadParameter(GetVoiceCode());
            // The default test tone plays the selected letter with length 4, e.g. "S4".
            TestToneBox.Text = GetVoiceCode().ToString() + "4";
            GenerateMML();
        }

        private string GenerateRhythmVoiceMML()
        {
            var s = new StringBuilder();
            foreach (var v in RhythmDataList)
            {
                s.AppendFormat("@R:{0}={1}", v.Key, v.Value);
                s.Append("\n");
            }
            return s.ToString();
        }

        public void ConfirmSaveFile()
        {
            // A null or deleted path fails File.Exists and leads to the Save As dialog.
            if (File.Exists(RhythmVoiceFilePath)) SaveFile(RhythmVoiceFilePath);
            else SaveNewFile();
        }

        private void SaveNewFile()
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "リズム音色ファイル (*.ndr)|*.ndr|すべてのファイル(*.*)|*.*",
                FilterIndex = 1,
                Title = "名前を付けてリズムボイスエディタ用のリズム音色ファイルを保存",
                RestoreDirectory = true
            };

            // Raises the window to topmost during the dialog and restores the previous setting
            // afterwards.
            bool TopMostFlag = this.TopMost;
            this.TopMost = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SaveFile(dialog.FileName);
            }
            this.TopMost = TopMostFlag;
        }

        /// <summary>
        /// Writes all voices, then clears Edited and records the path, so the title loses its "*"
        /// and the Save button is disabled.
        /// </summary>
        private void SaveFile(string FilePath)
        {
            File.WriteAllText(FilePath, GenerateRhythmVoiceMML());
            Edited = false;
            RhythmVoiceFilePath = FilePath;
            SetTitle(FilePath);
        }

        private void ConfirmEditedSave()
        {
            // Asks only when there are unsaved edits; No continues without saving.
            if (Edited)
            {
                if (MessageBoxHelper.Show(
                    "リズム音色データが編集されています。\n保存しますか？",
                    EditorTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    ConfirmSaveFile();
                }
            }
        }

        public bool OpenFile()
        {
            ConfirmEditedSave();
            var dialog = new OpenFileDialog
            {
                Filter = "リズム音色ファイル (*.ndr)|*.ndr|すべてのファイル(*.*)|*.*",
                FilterIndex = 1,
                Title = "リズムボイスエディタ用のリズム音色ファイルを開く",
                RestoreDirectory = true
            };
            // Cancelling the dialog leaves the current data and path untouched.
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            string LastRhythmVoiceFilePath = RhythmVoiceFilePath;
            // ReadFile reads the path from the field, so it is set first and restored if reading
            // fails.
            RhythmVoiceFilePath = dialog.FileName;
            if (ReadFile()) return true;
            RhythmVoiceFilePath = LastRhythmVoiceFilePath;
            return false;
        }

        private bool ReadFile()
        {
            if (File.Exists(RhythmVoiceFilePath))
            {
                try
                {
                    if (!ReadVoiceDataFromText(File.ReadAllText(RhythmVoiceFilePath))) return false;
                    Edited = false;
                    // The default index reselects 'S' after a load.
                    SetVoiceCodeList();
                    ReadVoiceData();
                    SetTitle(Path.GetFileName(RhythmVoiceFilePath));
                    return true;
                }
                catch (Exception Ex)
                {
                    MessageBoxHelper.Show(
                        "リズム音色ファイルを読み込めませんでした。\n\n" + Ex.Message,
                        EditorTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits on '\n' only, so a '\r' from CRLF stays at the end of each value; SetParameter
        /// skips it as an unknown character.
        /// </summary>
        private bool ReadVoiceDataFromText(string TextData)
        {
            var lines = TextData.Split(new char[] { '\n' });
            // Copy of the current data, restored if any line fails.
            var LastRhythmDataList = new Dictionary<char, string>(RhythmDataList);
            RhythmDataList.Clear();

            try
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] items = lines[i].Split(new char[] { '=' });
                    // The voice letter is the fourth character of the text before '=': "@R:B=*1
                    // :800" stores 'B' with "*1 :800". Lines without '=' or with a left part of
                    // three or fewer characters are skipped, and only the text between the first
                    // and second '=' is kept.
                    if (items[0].Length > 3 && items.Length > 1)
                    {
                        // A letter that appears twice makes Add throw, which is caught below.
                        RhythmDataList.Add(items[0][3], items[1]);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Puts back the previous voices so a failed load leaves the editor as it was.
                RhythmDataList = LastRhythmDataList;
                MessageBoxHelper.Show(
                    "音色ファイルが壊れています。\n\n" + Ex.Message,
                    EditorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null path shows "無題"; a "*" prefix and the Save button state both follow Edited.
        /// </summary>
        private void SetTitle(string FilePath = null)
        {
            if (FilePath == null) FilePath = "無題";
            Text = (Edited ? "*" : "") + Path.GetFileName(FilePath) + " - Rhythm Voice Editor";
            Button_Save.Enabled = Edited;
        }
    }
}
