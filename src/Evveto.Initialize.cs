/*
 * Builds the main MML editor form at start-up and handles the mouse on its two drag borders and
 * the information-area close button. InitializeEditor creates every control inside one
 * layout-suspended pass and applies default options. It then overrides those defaults from the
 * binary setting file when one exists, and finally uses the command-line paths to open one file,
 * offer recovery of the last session, or compile several files and close. The saved window state
 * is held in DelaySetWindowState and applied only in the Shown handler. The border handlers share
 * drag flags and previous-Y fields across MouseDown, MouseMove and MouseUp, and finish by calling
 * SetSize or UpdateDualMode to lay the form out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Diagnostics;

namespace evveto
{
    public partial class Evveto : Form
    {
        /// <summary>
        /// FilePath holds the command-line paths. Null, empty or exactly one path gives an
        /// interactive start-up, while more than one path makes the form compile them all and close
        /// itself. The steps are ordered so that every control and sub-window the setting file
        /// touches exists before the file is read, and the file is read before sizes, timers and
        /// the title are set up.
        /// </summary>
        public void InitializeEditor(string[] FilePath)
        {
            // Layout is suspended so the many position and size assignments below do not each
            // trigger a layout; ResumeLayout and PerformLayout near the end release it.
            SuspendLayout();
            DoubleBuffered = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // AppPath always ends in a backslash, so later code can append a file name directly.
            AppPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\";
            Directory.SetCurrentDirectory(AppPath);
            // Per-user folder for settings and temporary files. Temporary .kss names include the
            // window handle, so instances running at once get distinct names. Old temp files are
            // removed only when this is the sole process with this name, and any file still locked
            // (IOException) is skipped.
            AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\evveto\\";
            if (!Directory.Exists(AppDataPath))
            {
                Directory.CreateDirectory(AppDataPath);
            }
            //一時ファイルのパスを設定し、古い一時ファイルを削除
            TempFilePath = AppDataPath + "temp" + Handle.ToString() + ".kss";
            // 他のインスタンスが起動中なら、その一時ファイルは残す
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length == 1)
            foreach (string tempFile in Directory.GetFiles(AppDataPath, "temp*.kss"))
            {
                // 使用中の一時ファイルは削除できないので残す
                try { File.Delete(tempFile); } catch (IOException) { }
            }
            AppSettingFile = AppDataPath + "setting.dat";
            Name = "EVVETO";
            StartPosition = FormStartPosition.Manual;
            // DpiScale is the horizontal DPI divided by the 96 DPI baseline; for example, 144 DPI
            // gives 1.5.
            using (Graphics DpiGraphics = CreateGraphics())
                DpiScale = DpiGraphics.DpiX / 96f;
            Location = new Point(N(20), N(20));
            ClientSize = new Size(N(800), N(600));
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(N(320), N(320));
            // Defaults for the options the setting file can override. They remain in effect when
            // the file is missing, and for any value not reached when loading fails part-way.
            SyntaxHighlight = true;
            double fontSize = 14;
            ShowEnterMark = false;
            ShowTabMark = false;
            ShowOffEditorLineNumber = false;
            VisiblePlayLine = false;
            ShowOffPlayTrack = false;
            TrackHighlight = new List<LineColorizer>();
            SubEditorMagnification = 0;
            ShowInTaskbar = true;
            // FrameRate is an index into FrameRateList and into the piano roll's frame drop-down,
            // not a rate in frames per second; the default index is 2.
            FrameRate = 2;
            PlayTime = 0;
            PlayTimeOffset = 0;
            PauseValid = false;
            PauseButtonEnable = false;
            PlayLineIndex = new int[4];
            PlayHighlight = false;
            PlayHighlightSpan = 0;
            EditorFocusInhibit = false;
            VoiceEditWindow = new VoiceEditor(this);
            RhythmVoiceEditWindow = new RhythmVoiceEditor(this);
            MessageBoxHelper.SetTopMostForm(this, this);

            //メニューバーの作成
            SetMenu();
            //テキストエディタの作成
            Editor = new AvalonEditB.TextEditor();
            Editor.FontFamily = new System.Windows.Media.FontFamily("ＭＳ ゴシック");
            Editor.ShowLineNumbers = true; //行番号
            Editor.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto; //縦方向スクロールバーを有効
            Editor.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible; //横方向スクロールバーを有効
            Editor.LineNumbersForeground = System.Windows.Media.Brushes.DarkGray; //行番号の色
            Editor.Options.AllowToggleOverstrikeMode = true; //上書きモードを許可
            Editor.Options.HighlightCurrentLine = true;//フォーカスが当たっている行をハイライトする
            Editor.Options.EnableTextDragDrop = false; //テキストのD&Dを無効
            Editor.Options.EnableHyperlinks = false; //Webサイトアドレスをハイパーリンクにしない
            Editor.Options.EnableEmailHyperlinks = false; //Emailアドレスをハイパーリンクにしない
            Editor.Options.ShowEndOfLine = false; //改行記号を非表示
            Editor.Options.ShowTabs = false; //タブ記号を非表示
            // Both panes report edits through the same MML_TextChanged handler.
            Editor.TextChanged += new EventHandler(MML_TextChanged);
            Editor.TabIndex = 0;
            EditorHost = new System.Windows.Forms.Integration.ElementHost();
            EditorHost.Child = Editor;
            EditorHost.Location = new Point(0, N(50));
            EditorHost.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(EditorHost);

            // Second pane for dual-editor mode, configured like the first except for its tab order
            // and position.
            Editor2 = new AvalonEditB.TextEditor();
            Editor2.FontFamily = new System.Windows.Media.FontFamily("ＭＳ ゴシック");
            Editor2.ShowLineNumbers = true; //行番号
            Editor2.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto; //縦方向スクロールバーを有効
            Editor2.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible; //横方向スクロールバーを有効
            Editor2.LineNumbersForeground = System.Windows.Media.Brushes.DarkGray; //行番号の色
            // Sharing the Document makes both panes views of one text buffer, so an edit in either
            // shows in the other.
            Editor2.Document = Editor.Document;
            Editor2.Options.AllowToggleOverstrikeMode = true; //上書きモードを許可
            Editor2.Options.HighlightCurrentLine = true;//フォーカスが当たっている行をハイライトする
            Editor2.Options.EnableTextDragDrop = false; //テキストのD&Dを無効
            Editor2.Options.EnableHyperlinks = false; //Webサイトアドレスをハイパーリンクにしない
            Editor2.Options.EnableEmailHyperlinks = false; //Emailアドレスをハイパーリンクにしない
            Editor2.Options.ShowEndOfLine = false; //改行記号を非表示
            Editor2.Options.ShowTabs = false; //タブ記号を非表示
            Editor2.TextChanged += new EventHandler(MML_TextChanged);
            Editor2.TabIndex = 1;
            EditorHost2 = new System.Windows.Forms.Integration.ElementHost();
            EditorHost2.Child = Editor2;
            EditorHost2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(EditorHost2);

            // Each pane gets its own search panel instance.
            SearchWindow = AvalonEditB.Search.SearchPanel.Install(Editor, true);
            SearchWindow2 = AvalonEditB.Search.SearchPanel.Install(Editor2, true);

            SetButton();
            //演奏時間の表示欄枠

            PlayTimeLabel = new Label();
            PlayTimeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            PlayTimeLabel.Size = new Size(N(80), N(13));
            PlayTimeLabel.Font = new Font("ＭＳ ゴシック", 9, FontStyle.Bold);
            PlayTimeLabel.FlatStyle = FlatStyle.Flat;
            PlayTimeLabel.ForeColor = Color.DarkSlateGray;
            PlayTimeLabel.TextAlign = ContentAlignment.MiddleCenter;
            PlayTimeLabel.Text = "00:00:00.0";
            Controls.Add(PlayTimeLabel);

            //演奏中のパート表示枠
            PlayLineLabel = new Label();
            PlayLineLabel.Location = new Point(N(260), N(31));
            PlayLineLabel.Size = new Size(N(200), N(13));
            PlayLineLabel.Font = new Font("ＭＳ ゴシック", 9, FontStyle.Bold);
            PlayLineLabel.FlatStyle = FlatStyle.Flat;
            PlayLineLabel.ForeColor = Color.DarkSlateGray;
            PlayLineLabel.Text = "R:---- 1:---- 2:---- 3:----";
            Controls.Add(PlayLineLabel);

            // Seekbar is added before SeekbarBack at the same location. In WinForms the
            // earlier-added control is in front, so the filled bar draws over the back bar.
            Seekbar = new Label();
            Seekbar.Name = "Main";
            Seekbar.BackColor = Color.LightSteelBlue;
            Controls.Add(Seekbar);

            SeekbarBack = new Label();
            SeekbarBack.Name = "Main";
            SeekbarBack.BackColor = Color.LightSlateGray;

            Seekbar.Location = SeekbarBack.Location = new Point(0, N(51));
            // Starting at zero width means only the back bar is visible at first.
            Seekbar.Width = 0;
            Seekbar.Height = SeekbarBack.Height = N(18);
            Controls.Add(SeekbarBack);

            // Both bars share one handler, so a click on the filled or the empty part goes to the
            // same seek code.
            Seekbar.MouseDown += new MouseEventHandler(Seekbar_MouseDown);
            SeekbarBack.MouseDown += new MouseEventHandler(Seekbar_MouseDown);
            SeekTrackIndex = 0;
            //入力が発生した場合は演奏追跡を終了する。
            Editor.TextArea.PreviewKeyDown += (sender, e) =>
            {
                SeekTrackIndex = 0;
            };
            Editor2.TextArea.PreviewKeyDown += (sender, e) =>
            {
                SeekTrackIndex = 0;
            };
            Editor.PreviewMouseDown += (sender, e) =>
            {
                SeekTrackIndex = 0;
            };
            Editor2.PreviewMouseDown += (sender, e) =>
            {
                SeekTrackIndex = 0;
            };

            // Border above the information area. When the area is shown, dragging it resizes the
            // area; when the area is hidden, clicking it reopens the area (see the handlers at the
            // end).
            InfoDragBorder = new Label();
            InfoDragBorder.BackColor = Color.LightSlateGray;
            InfoDragBorder.MouseHover += new EventHandler(InfoDragBorder_MouseHover);
            InfoDragBorder.MouseLeave += new EventHandler(InfoDragBorder_MouseLeave);
            InfoDragBorder.MouseDown += new MouseEventHandler(InfoDragBorder_MouseDown);
            InfoDragBorder.MouseMove += new MouseEventHandler(InfoDragBorder_MouseMove);
            InfoDragBorder.MouseUp += new MouseEventHandler(InfoDragBorder_MouseUp);
            Controls.Add(InfoDragBorder);
            // A thin preview line, kept hidden and disabled until a drag moves it.
            InfoDragBorderMoveDisplay = new Label();
            InfoDragBorderMoveDisplay.BackColor = Color.SteelBlue;
            InfoDragBorderMoveDisplay.Visible = false;
            InfoDragBorderMoveDisplay.Enabled = false;
            Controls.Add(InfoDragBorderMoveDisplay);

            // Sub-windows are created before the setting file is read because the restore code
            // sets their locations, sizes and visibility.
            SubMMLViewerWindow = new MMLViewer("MML Viewer", this, false);
            SampleMMLViewerWindow = new MMLViewer("Sample MML Viewer", this, false);
            SandboxMMLEditor = new MMLViewer("MML Sandbox", this, true);
            ParameterViewWindow = new MMLViewer("Parameter Information", this, true);
            PitchTableWindow = new PitchViewer();
            PianoRollWindow = new PianoRollWindow(this);
            HelpWindow = new HelpViewer();
            MessageBoxHelper.SetTopMostForm(this, PianoRollWindow);

            // Border between the two editor panes. Dragging it changes SubEditorMagnification, or
            // turns dual mode off, through the handlers at the end.
            EditorDragBorder = new Label();
            EditorDragBorder.BackColor = Color.LightSlateGray;
            EditorDragBorder.MouseHover += new EventHandler(EditorDragBorder_MouseHover);
            EditorDragBorder.MouseLeave += new EventHandler(EditorDragBorder_MouseLeave);
            EditorDragBorder.MouseDown += new MouseEventHandler(EditorDragBorder_MouseDown);
            EditorDragBorder.MouseMove += new MouseEventHandler(EditorDragBorder_MouseMove);
            EditorDragBorder.MouseUp += new MouseEventHandler(EditorDragBorder_MouseUp);
            Controls.Add(EditorDragBorder);
            EditorDragBorderMoveDisplay = new Label();
            EditorDragBorderMoveDisplay.BackColor = Color.SteelBlue;
            EditorDragBorderMoveDisplay.Visible = false;
            EditorDragBorderMoveDisplay.Enabled = false;
            Controls.Add(EditorDragBorderMoveDisplay);

            //ステータスバーの作成
            StatusArea = new StatusStrip();
            Status = new ToolStripStatusLabel();
            StatusArea.Items.Add(Status);
            Controls.Add(StatusArea);

            //情報描画欄
            InformationArea = new Information(N(34), N(320), N(140));
            Controls.Add(InformationArea.Track1NameLabel);
            Controls.Add(InformationArea.Track2NameLabel);
            Controls.Add(InformationArea.Track3NameLabel);
            Controls.Add(InformationArea.TrackRNameLabel);

            Controls.Add(InformationArea.Track1Frame);
            Controls.Add(InformationArea.Track2Frame);
            Controls.Add(InformationArea.Track3Frame);
            Controls.Add(InformationArea.TrackRFrame);

            Controls.Add(InformationArea.Track1LabelBack);
            Controls.Add(InformationArea.Track2LabelBack);
            Controls.Add(InformationArea.Track3LabelBack);
            Controls.Add(InformationArea.TrackRLabelBack);
            Controls.Add(InformationArea.UseMemory);
            Controls.Add(InformationArea.InformationTextHost);
            Controls.Add(InformationArea.InformationCloseButton);
            InformationArea.InformationCloseButton.Click += new EventHandler(InformationCloseButton_Click);
            InformationArea.InformationCloseButton.MouseHover += new EventHandler(InformationCloseButton_MouseHover);
            InformationArea.InformationCloseButton.MouseLeave += new EventHandler(InformationCloseButton_MouseLeave);

            // Default sub-window positions are set before the setting file is read, so saved
            // values replace them and missing ones keep the default.
            SetWindowDefaultPosition(46);
            BASSInitialize(-1);

            if (File.Exists(AppSettingFile))
            {
                try
                {
                    // The whole AppSetting object is restored with one BinaryFormatter call. Any
                    // exception from opening, deserializing or applying it goes to the catch
                    // below.
                    BinaryFormatter formatter = new BinaryFormatter();
                    AppSetting at;
                    using (FileStream stream = new FileStream(AppSettingFile, FileMode.Open))
                        at = (AppSetting)formatter.Deserialize(stream);
                    //ウインドウのサイズと位置・エディタのフォント
                    ClientSize = at.MainWindowSize;
                    Location = at.MainWindowLocation;
                    fontSize = at.MMLEditorFontSize;
                    // Zero is treated as no stored size and is replaced by the default 14.
                    if (fontSize == 0)
                    {
                        fontSize = 14;
                    }
                    // A location of (0,0) is read as not stored, so that window keeps the default
                    // position set earlier.
                    Point zero = new Point(0, 0);
                    if (at.VoiceEditorLocation != zero)
                    {
                        VoiceEditWindow.Location = at.VoiceEditorLocation;
                    }
                    if (at.RhythmVoiceEditorLocation != zero)
                    {
                        RhythmVoiceEditWindow.Location = at.RhythmVoiceEditorLocation;
                    }
                    if (at.PianoRollLocation != zero)
                    {
                        PianoRollWindow.Location = at.PianoRollLocation;
                    }
                    if (at.HelpViewerLocation != zero)
                    {
                        HelpWindow.Location = at.HelpViewerLocation;
                    }
                    // Each window is shown only after its saved location has been assigned.
                    if (at.PianoRollVisible)
                    {
                        ShowPianoRoll();
                    }
                    if (at.VoiceEditorVisible)
                    {
                        ShowVoiceEditor();
                    }
                    if (at.RhythmVoiceEditorVisible)
                    {
                        ShowRhythmVoiceEditor();
                    }
                    // Any window that CheckInScreen rejects is moved back: the main form to its
                    // start-up point, and each sub-window through SetWindowDefaultPosition with
                    // its own value.
                    if (!CheckInScreen(this))
                    {
                        Location = new Point(N(20), N(20));
                    }
                    if (!CheckInScreen(VoiceEditWindow))
                    {
                        SetWindowDefaultPosition(2);
                    }
                    if (!CheckInScreen(RhythmVoiceEditWindow))
                    {
                        SetWindowDefaultPosition(4);
                    }
                    if (!CheckInScreen(HelpWindow))
                    {
                        SetWindowDefaultPosition(16);
                    }
                    if (!CheckInScreen(PianoRollWindow))
                    {
                        SetWindowDefaultPosition(32);
                    }
                    // A zero size means none was stored, so the piano roll keeps its current
                    // client size.
                    if (at.PianoRollWindowSize != new Size(0, 0))
                    {
                        PianoRollWindow.ClientSize = at.PianoRollWindowSize;
                    }
                    // A stored magnification of 0 is replaced by 2 right after assignment.
                    PianoRollWindow.p.Magnification = at.PianoRollMagnification;
                    if (at.PianoRollMagnification == 0)
                    {
                        PianoRollWindow.p.Magnification = 2;
                    }
                    // Window states are only stored here. For the main form, Evveto_Shown applies
                    // the state once the form is visible.
                    PianoRollWindow.DelaySetWindowState = at.PianoRollWindowState;
                    DelaySetWindowState = at.MainWindowState;
                    //各種オプション設定の読み込み
                    SyntaxHighlight = at.Highlight;
                    // Each option is written to its field, its menu check mark and, where it
                    // applies, both editors, so all three agree from the start.
                    ShowEnterMark = at.ShowEnterMark;
                    SubMenu_ShowEnterMark.Checked = at.ShowEnterMark;
                    Editor.Options.ShowEndOfLine = at.ShowEnterMark;
                    Editor2.Options.ShowEndOfLine = at.ShowEnterMark;
                    ShowTabMark = at.ShowTabMark;
                    SubMenu_ShowTabMark.Checked = at.ShowTabMark;
                    Editor.Options.ShowTabs = at.ShowTabMark;
                    Editor2.Options.ShowTabs = at.ShowTabMark;
                    ShowOffEditorLineNumber = at.ShowOffEditorLineNumber;
                    // The stored flag is negative ("ShowOff"), so the menu check and both editors
                    // receive its inverse; ShowOffPlayTrack below works the same way.
                    SubMenu_ShowLineNumber.Checked = !at.ShowOffEditorLineNumber;
                    Editor.ShowLineNumbers = !at.ShowOffEditorLineNumber;
                    Editor2.ShowLineNumbers = !at.ShowOffEditorLineNumber;
                    FrameRate = at.FrameRate;
                    VisiblePlayLine = at.VisiblePlayLine;
                    SubMenu_VisiblePlayLine.Checked = at.VisiblePlayLine;
                    PlayLineLabel.Visible = VisiblePlayLine;
                    ShowOffPlayTrack = at.ShowOffPlayTrack;
                    SubMenu_ShowPlayTrack.Checked = !at.ShowOffPlayTrack;
                    SubMenu_SwapF5.Checked = at.SwapF5;
                    SubMenu_LightMode.Checked = at.LightMode;
                    SubMenu_Information.Checked = at.Information;
                    SubMenu_InformationEnable.Checked = at.InformationEnable;
                    SubMenu_InformationDisable.Checked = at.InformationDisable;
                    SubMenu_PianoRollEnableAfterCompile.Checked = at.PianoRollEnable;
                    SubMenu_CompileAfterFocusMMLEditor.Checked = at.PianoRollAfterEditor;
                    // A single stored flag sets two menu items.
                    SubMenu_CompileAfterFocusMMLEditor2.Checked = at.PianoRollAfterEditor;
                    SubMenu_ReopenLastMML.Checked = at.ReopenLastMML;
                    SubMenu_OutputMetaData.Checked = at.OutputMetaData;
                    SubMenu_DualEditor.Checked = at.DualEditor;
                    PianoRollWindow.SetTopMost(at.PianoRollTopMost);
                    PauseButtonEnable = at.PauseButtonEnable;
                    InformationSize = at.InformationSize;
                    // AppOpen holds the value the previous session stored, and it drives the
                    // recovery branch further down.
                    AppOpen = at.AppOpen;
                }
                catch (Exception ex)
                {
                    // The user is told about the failure and the setting file is deleted, so the
                    // next start begins from defaults. Values already applied before the exception
                    // stay in effect for this session.
                    MessageBoxHelper.Show("設定ファイルを読み込めませんでした。\n初期設定で起動します。\n\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    DeleteSettingFile();
                }
            }
            else
            {
                // With no setting file, the voice, rhythm voice and piano roll windows are shown
                // by default.
                ShowVoiceEditor();
                ShowRhythmVoiceEditor();
                ShowPianoRoll();
            }
            // Replaces an information area height too small to use; for example, a stored 40
            // becomes N(140).
            if (InformationSize < 60)
            {
                InformationSize = N(140);
            }

            //エディター内及びサブエディター内の文字サイズを設定
            Editor.FontSize = Editor2.FontSize = SampleMMLViewerWindow.Editor.FontSize = SandboxMMLEditor.Editor.FontSize = SubMMLViewerWindow.Editor.FontSize = ParameterViewWindow.Editor.FontSize = fontSize;
            //情報欄フォントサイズを設定
            InformationArea.InformationText.FontSize = Editor.FontSize * 0.8;

            //起動フォルダとインストールフォルダの間にある無効なフォルダパス例外回避
            System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));

            //演奏時間の表示欄の表示場所を異動します。
            PlayTimeLabel.Location = new Point(ClientSize.Width - N(90), N(54));
            // Registers the menu bar as the form's main menu strip.
            MainMenuStrip = MainMenu;

            // AppClosing is attached here and detached again in the batch-compile path at the end.
            FormClosing += new FormClosingEventHandler(AppClosing);
            Compiler = new Compiler(this);

            Resize += new EventHandler(EVVETO_Resize);

            SetPauseEnable();
            SetF5Mode();

            //フォームもD&D対応
            AllowDrop = true;
            // The form and both editor hosts share the same WinForms drag-enter and drop handlers.
            DragEnter += new DragEventHandler(Evveto_DragEnter);
            DragDrop += new DragEventHandler(Evveto_DragDrop);

            //エディタもD&D対応
            EditorHost.AllowDrop = true;
            EditorHost.DragEnter += new DragEventHandler(Evveto_DragEnter);
            EditorHost.DragDrop += new DragEventHandler(Evveto_DragDrop);
            // Both hosts also route their PreviewKeyDown through one form-level handler.
            EditorHost.PreviewKeyDown += new PreviewKeyDownEventHandler(Evveto_PreviewKeyDown);
            EditorHost2.AllowDrop = true;
            EditorHost2.DragEnter += new DragEventHandler(Evveto_DragEnter);
            EditorHost2.DragDrop += new DragEventHandler(Evveto_DragDrop);
            EditorHost2.PreviewKeyDown += new PreviewKeyDownEventHandler(Evveto_PreviewKeyDown);

            //AvalonEdit に対して MouseWheel でのズームを行う
            Editor.PreviewMouseWheel += Editor_PreviewMouseWheel;
            // The WPF text areas get their own drag-and-drop handlers, in addition to the WinForms
            // ones on the hosts.
            Editor.TextArea.AllowDrop = true;
            Editor.TextArea.DragEnter += new System.Windows.DragEventHandler(TextArea_DragEnter);
            Editor.TextArea.Drop += new System.Windows.DragEventHandler(TextArea_Drop);
            // Each pane has its own KeyDown handler, while both share the mouse-wheel zoom
            // handler.
            Editor.TextArea.KeyDown += Editor_KeyDown;
            Editor2.PreviewMouseWheel += Editor_PreviewMouseWheel;
            Editor2.TextArea.AllowDrop = true;
            Editor2.TextArea.DragEnter += new System.Windows.DragEventHandler(TextArea_DragEnter);
            Editor2.TextArea.Drop += new System.Windows.DragEventHandler(TextArea_Drop);
            Editor2.TextArea.KeyDown += Editor2_KeyDown;
            // The information text reuses the editors' wheel handler.
            InformationArea.InformationText.PreviewMouseWheel += Editor_PreviewMouseWheel;

            //ヘルプワードの設定
            SetHelpWord();
            //サブウインドウの色の初期化を行う
            SetColor();

            SetTitle(null);

            // Exactly one path opens that file. Any other count, including more than one, takes
            // the else branch, so the recovery steps there also run before the batch compile
            // below.
            if (FilePath != null && FilePath.Length == 1)
            {
                ReadMMLFile(FilePath[0]);
            }
            else
            {
                SetEdited(false);
                // A true AppOpen read back is treated as an abnormal end of the previous session.
                // If temp.mml exists in the data folder, the last MML is reopened without asking.
                // Otherwise the user is asked whether to open a file from the auto-save folder.
                if (AppOpen)
                {
                    //前回起動時にクラッシュや強制終了した場合
                    if (File.Exists(AppDataPath + "temp.mml"))
                    {
                        OpenLastMMLFile();
                    }
                    else if (MessageBoxHelper.Show("前回、正常に終了しませんでした。\n自動保存フォルダの MML ファイルを開きますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        OpenMMLFile(true, true);
                    }
                }
                else if (SubMenu_ReopenLastMML.Checked)
                {
                    // On a normal start, the last MML is reopened only when that menu option is
                    // checked.
                    OpenLastMMLFile();
                }
            }

            // Set before SaveAppSetting runs. At the next start, a true AppOpen read from the file
            // leads to the recovery branch above.
            AppOpen = true;

            SaveAppSetting();

            PlayTimer = new Timer();
            PlayTimer.Tick += new EventHandler(PlayTimer_Tick);
            // The interval is taken from FrameRateList using the FrameRate index; for example, the
            // default index 2 picks the list's third entry.
            PlayTimer.Interval = FrameRateList[FrameRate];
            AutoSaveTimer = new Timer();
            // Auto-save runs from start-up on, independent of playback.
            AutoSaveTimer.Interval = 60 * 1000 * 10; //10分
            AutoSaveTimer.Tick += new EventHandler(AutoSaveTimer_Tick);
            AutoSaveTimer.Enabled = true;
            CompileTimeStopWatch = new System.Diagnostics.Stopwatch();
            PlayTimeStopWatch = new System.Diagnostics.Stopwatch();
            // The drop-down is selected by the same index, so its items must follow the same order
            // as FrameRateList.
            PianoRollWindow.DropDown_Frame.SelectedIndex = FrameRate;
            PianoRollWindow.p.UpdateScrollBar();
            // Lays out the controls once all sizes, settings and the information height are known.
            SetSize();
            Shown += new EventHandler(Evveto_Shown);
            UpdateStatus("起動完了", ""); //起動終了を通知
            ResumeLayout();
            PerformLayout();

            // Batch mode: every other window is hidden, all the given paths are compiled, and the
            // form closes.
            if(FilePath != null && FilePath.Length > 1)
            {
                VoiceEditWindow.Visible = false;
                RhythmVoiceEditWindow.Visible = false;
                PianoRollWindow.Visible = false;
                SubMMLViewerWindow.Visible = false;
                SampleMMLViewerWindow.Visible = false;
                SandboxMMLEditor.Visible = false;
                ParameterViewWindow.Visible = false;
                CompileMultiFiles(FilePath, 0);
                // AppClosing is detached first, so this Close skips that handler's normal-exit
                // work.
                FormClosing -= new FormClosingEventHandler(AppClosing);
                Close();
            }

        }
        private void Evveto_Shown(object sender, EventArgs e)
        {
            // The saved state is applied here, once the form is visible. The normal-mode size and
            // location are recorded first, so a window that starts maximized keeps them.
            if (WindowState == FormWindowState.Normal)
            {
                NormalClientSize = ClientSize;
                NormalLocation = Location;
            }
            WindowState = DelaySetWindowState;
        }
        /// <summary>
        /// Leaving the border restores the cursor and hides the drag preview line.
        /// </summary>
        private void InfoDragBorder_MouseLeave(object sender, EventArgs e)
        {
            InfoDragBorder.Cursor = Cursors.Default;
            InfoDragBorderMoveDisplay.Visible = false;
            InfoDragBorderMoveDisplay.Enabled = false;
        }
        /// <summary>
        /// The cursor shows what a press will do: a resize arrow when the information area is
        /// shown, a hand when a click would reopen it.
        /// </summary>
        private void InfoDragBorder_MouseHover(object sender, EventArgs e)
        {
            if (SubMenu_Information.Checked)
            {
                InfoDragBorder.Cursor = Cursors.SizeNS;
            }
            else
            {
                InfoDragBorder.Cursor = Cursors.Hand;
            }
        }
        /// <summary>
        /// When the area is shown, a press starts a drag and records the Y position. When it is
        /// hidden, the press reopens the area at its current InformationSize instead.
        /// </summary>
        private void InfoDragBorder_MouseDown(object sender, MouseEventArgs e)
        {
            if (SubMenu_Information.Checked)
            {
                InfoDragBorderExec = true;
                InfoDragBorderPreviousY = e.Y;
            }
            else
            {
                SubMenu_Information.Checked = true;
                InfoDragBorder.Cursor = Cursors.Default;
                SetSize();
            }
        }
        /// <summary>
        /// Upward movement grows the area. For example, going from Y=10 to Y=4 adds 6 to
        /// InformationSize, and the new Y becomes the reference for the next move.
        /// </summary>
        private void InfoDragBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (InfoDragBorderExec)
            {
                InformationSize = (int)(InformationSize + (InfoDragBorderPreviousY - e.Y));
                InfoDragBorderPreviousY = e.Y;
                // The drag is cut off once the area passes the height limit; for example, a 600 px
                // client height gives a limit of about 333. The form is laid out at that point and
                // further moves are ignored until the next press.
                if (InformationSize > ClientSize.Height / 1.8)
                {
                    InfoDragBorder.Cursor = Cursors.No;
                    SetSize();
                    InfoDragBorderExec = false;
                    InfoDragBorderMoveDisplay.Visible = false;
                    InfoDragBorderMoveDisplay.Enabled = false;
                }
                else
                {
                    InfoDragBorder.Cursor = Cursors.SizeNS;
                    InfoDragBorderMoveDisplay.BringToFront();
                    InfoDragBorderMoveDisplay.Size = new Size(InfoDragBorder.Width, 3);
                    // The preview line follows the pointer: the border's top plus the pointer's Y
                    // inside the border.
                    InfoDragBorderMoveDisplay.Location = new Point(0, InfoDragBorder.Location.Y + e.Y);
                    InfoDragBorderMoveDisplay.Visible = true;
                    InfoDragBorderMoveDisplay.Enabled = true;
                }
            }
        }
        /// <summary>
        /// On release, SetSize lays the form out once with the final InformationSize.
        /// </summary>
        private void InfoDragBorder_MouseUp(object sender, MouseEventArgs e)
        {
            InfoDragBorderExec = false;
            InfoDragBorder.Cursor = Cursors.Default;
            InfoDragBorderMoveDisplay.Visible = false;
            InfoDragBorderMoveDisplay.Enabled = false;
            SetSize();
        }
        private void EditorDragBorder_MouseLeave(object sender, EventArgs e)
        {
            EditorDragBorder.Cursor = Cursors.Default;
            EditorDragBorderMoveDisplay.Visible = false;
            EditorDragBorderMoveDisplay.Enabled = false;
        }
        /// <summary>
        /// The cursor shows a resize arrow in dual mode and a hand otherwise.
        /// </summary>
        private void EditorDragBorder_MouseHover(object sender, EventArgs e)
        {
            if (SubMenu_DualEditor.Checked)
            {
                EditorDragBorder.Cursor = Cursors.SizeNS;
            }
            else
            {
                EditorDragBorder.Cursor = Cursors.Hand;
            }
        }
        /// <summary>
        /// A drag starts only in dual-editor mode. In single mode the press does nothing here,
        /// though MouseUp still calls UpdateDualMode.
        /// </summary>
        private void EditorDragBorder_MouseDown(object sender, MouseEventArgs e)
        {
            if(SubMenu_DualEditor.Checked)
            {
                EditorDragBorderExec = true;
                EditorDragBorderPreviousY = e.Y;                
            }
        }
        private void EditorDragBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if(EditorDragBorderExec)
            {
                EditorDragBorderMoveDisplay.BringToFront();
                EditorDragBorderMoveDisplay.Size = new Size(EditorDragBorder.Width, 3);
                EditorDragBorderMoveDisplay.Location = new Point(0, EditorDragBorder.Location.Y + e.Y);
                EditorDragBorderMoveDisplay.Visible = true;
                EditorDragBorderMoveDisplay.Enabled = true;
                // A positive value means the pointer moved up. For example, a press at Y=40 and a
                // pointer now at Y=30 gives 10.
                double upwardMove = EditorDragBorderPreviousY - e.Y;
                // A drag is cancelled when it pushes past either end of the range. At
                // magnification 0, moving down more than 5 px also unchecks dual mode. At
                // magnification 2, moving up more than 5 px only stops the drag. A magnification
                // of exactly 1 never cancels here.
                if (SubEditorMagnification < 1 && upwardMove < -5 || SubEditorMagnification > 1 && upwardMove > 5)
                {
                    EditorDragBorderExec = false;
                    EditorDragBorder.Cursor = Cursors.No;
                    if (upwardMove < -5)
                    {
                        SubMenu_DualEditor.Checked = false;
                    }
                }
            }
        }
        private void EditorDragBorder_MouseUp(object sender, MouseEventArgs e)
        {
            if (EditorDragBorderExec)
            {
                // The total vertical travel is converted to steps of 30 px and cut toward zero.
                // For example, a press at Y=100 released at Y=35 gives 65 / 30, which becomes 2.
                // The result is then clamped to the 0 to 2 range.
                SubEditorMagnification += (int)((EditorDragBorderPreviousY - e.Y) / 30);
                if (SubEditorMagnification < 0)
                {
                    SubEditorMagnification = 0;
                }
                if (SubEditorMagnification > 2)
                {
                    SubEditorMagnification = 2;
                }
            }
            EditorDragBorderExec = false;
            EditorDragBorder.Cursor = Cursors.Default;
            EditorDragBorderMoveDisplay.Visible = false;
            EditorDragBorderMoveDisplay.Enabled = false;
            // Runs on every release, including after a cancelled drag, so an unchecked dual mode
            // is applied here.
            UpdateDualMode();
        }
        /// <summary>
        /// The hover colours are reverted when the pointer leaves.
        /// </summary>
        private void InformationCloseButton_MouseLeave(object sender, EventArgs e)
        {
            InformationArea.InformationCloseButton.BackColor = Color.Transparent;
            InformationArea.InformationCloseButton.ForeColor = Color.Black;
        }
        private void InformationCloseButton_MouseHover(object sender, EventArgs e)
        {
            InformationArea.InformationCloseButton.BackColor = Color.Blue;
            InformationArea.InformationCloseButton.ForeColor = Color.White;
        }
        /// <summary>
        /// Closing the area only unchecks its menu item and lays the form out again.
        /// InformationSize is left unchanged, so reopening restores the same height.
        /// </summary>
        private void InformationCloseButton_Click(object sender, EventArgs e)
        {
            SubMenu_Information.Checked = false;
            SetSize();
        }
    }
}
