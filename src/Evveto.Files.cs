/*
 * Menu handlers and helpers of the main MML editor form cover opening, saving and error-reporting
 * of MML text, routing of edit commands between the two editors, layout of the resizable editor
 * area, and playback and WAV export of the compiled song through BASS and its Winamp add-on.
 * Saving and loading share MMLFilePath, the editors' modified state and the window title, while
 * playback shares BassStream, PlayTime, PlayTimeOffset and the stopwatch with the seek bars of
 * this form and the piano roll window. Compiler.c supplies total frames, jump times and error
 * positions. MusicStop runs before any compile, file dialog or WAV export.
 */
using AvalonEditB;
using AvalonEditB.Document;
using AvalonEditB.Search;
using AvalonEditB.Utils;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Winamp;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace evveto
{
    public partial class Evveto : Form
    {
        //----------------------------------------------------------------
        //  設定ファイルの読み書き等
        //----------------------------------------------------------------

        private void Click_CompileAfterFocusMMLEditor(object sender, EventArgs e)
        {
            // 見た目だけは Informartion 画面でのみ有効な項目と同じにしておきつつ、
            // Editor2 用の同機能メニューの表示状態とも連動させる。
            SubMenu_CompileAfterFocusMMLEditor.Checked = !SubMenu_CompileAfterFocusMMLEditor.Checked;
            // The main menu item is toggled first and the Editor2 copy is then set from it, so the
            // two checks cannot drift apart.
            SubMenu_CompileAfterFocusMMLEditor2.Checked = SubMenu_CompileAfterFocusMMLEditor.Checked;
        }

        private void Click_ReopenLastMML(object sender, EventArgs e) => SubMenu_ReopenLastMML.Checked = !SubMenu_ReopenLastMML.Checked;

        private void Click_VoiceEdit(object sender, EventArgs e)
        {
            // Set before the editor is shown; Click_PositionReset sets the same flag to false
            // before it shows the windows.
            VoiceEditWindow.MousePositionUpdate = true;
            ShowVoiceEditor();
        }
        private void Click_RhythmVoiceEdit(object sender, EventArgs e) => ShowRhythmVoiceEditor();

        private void Click_PositionReset(object sender, EventArgs e)
        {
            VoiceEditWindow.MousePositionUpdate = false;
            // The argument is passed as it stands; once the positions are reset, all three child
            // windows are shown again.
            SetWindowDefaultPosition(46);
            ShowVoiceEditor();
            ShowRhythmVoiceEditor();
            ShowPianoRoll();
        }

        /// <summary>
        /// Uses the temporary compiled file when it exists and otherwise passes the fixed fallback
        /// name, with this form as owner of the dialog.
        /// </summary>
        private void Click_WinampInfo(object sender, EventArgs e) => BassWinamp.BASS_WINAMP_InfoDlg((File.Exists(TempFilePath) ? TempFilePath : "dummy.kss"), Handle);

        //----------------------------------------------------------------
        //  ファイル操作メニュー
        //----------------------------------------------------------------
        #region ファイル操作

        private void Click_NewMMLFile(object sender, EventArgs e)
        {
            // Runs first so that playback stops and any unsaved MML or voice data can be saved
            // before the editor is cleared.
            ConfirmEditedMMLSave();
            Editor.Document.Text = "";
            SetEdited(false);
            // With the path set to null, a later plain save goes through the "save as" dialog,
            // because File.Exists returns false for a null path.
            MMLFilePath = null;
            SetTitle();
            DeleteLastMMLFile();
            ClearMarker();
            // A zero total frame count makes SetSeekbarSize leave the seek bars alone until the
            // next compile.
            if (Compiler != null && Compiler.c != null) Compiler.c.TotalFrame = 0;
            UpdateStatus("MML 入力エリア初期化完了", "");
        }
        private void Click_OpenAllFile(object sender, EventArgs e) => OpenAllFile();
        private void Click_OpenMMLFile(object sender, EventArgs e) => OpenMMLFile();
        /// <summary>
        /// Same dialog as a normal open, but it starts in the auto-save folder.
        /// </summary>
        private void Click_OpenAutoSaveMMLFile(object sender, EventArgs e) => OpenMMLFile(true);
        private void Click_SaveAllFile(object sender, EventArgs e) => ConfirmSaveAllFile();
        private void Click_SaveMMLFile(object sender, EventArgs e) => ConfirmSaveMMLFile();
        private void Click_SaveNewMMLFile(object sender, EventArgs e) => SaveNewMMLFile();

        //----------------------------------------------------------------
        //  編集メニュー
        //----------------------------------------------------------------

        // Undo (MML / Information)
        private void Click_CtrlZ(object sender, EventArgs e)
        {
            // Each edit handler below sends its command to Editor2 only while Editor2's text area
            // has focus; in every other case, including focus on a menu or another control, the
            // main Editor receives it.
            if (!Editor2.TextArea.IsFocused) Editor.Undo(); else Editor2.Undo();
        }
        // Redo (MML / Information)
        private void Click_CtrlY(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) Editor.Redo(); else Editor2.Redo();
        }
        // Cut (MML / Information)
        private void Click_CtrlX(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) Editor.Cut(); else Editor2.Cut();
        }
        // Copy (MML / Information)
        private void Click_CtrlC(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused)
                Editor.Copy();
            else
                Editor2.Copy();
        }
        // Paste (MML / Information)
        private void Click_CtrlV(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) Editor.Paste(); else Editor2.Paste();
        }
        // Delete (MML / Information)
        private void Click_Delete(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) Editor.Delete(); else Editor2.Delete();
        }
        // SelectAll (MML / Information)
        private void Click_CtrlA(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) Editor.SelectAll(); else Editor2.SelectAll();
        }
        // 検索 (MML / Information)
        private void Click_CtrlF(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) SearchWindow.Open(false); else SearchWindow2.Open(false);
        }
        // 置換 (MML / Information)
        private void Click_CtrlH(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) SearchWindow.Open(true); else SearchWindow2.Open(true);
        }

        private void Click_EditorHome(object sender, EventArgs e)
        {
            // Moves the caret to the first character of its current line without changing the
            // selection or scrolling.
            if (!Editor2.TextArea.IsFocused) Editor.TextArea.Caret.Offset = Editor.Document.GetLineByNumber(Editor.TextArea.Caret.Line).Offset; else Editor2.TextArea.Caret.Offset = Editor2.Document.GetLineByNumber(Editor2.TextArea.Caret.Line).Offset;
        }
        private void Click_EditorEnd(object sender, EventArgs e)
        {
            // DocumentLine.EndOffset lies before the line delimiter, so the caret stops at the
            // last character and not on the next line.
            if (!Editor2.TextArea.IsFocused) Editor.TextArea.Caret.Offset = Editor.Document.GetLineByNumber(Editor.TextArea.Caret.Line).EndOffset; else Editor2.TextArea.Caret.Offset = Editor2.Document.GetLineByNumber(Editor2.TextArea.Caret.Line).EndOffset;
        }
        private void Click_EditorCtrlHome(object sender, EventArgs e)
        {
            if (!Editor2.TextArea.IsFocused) { Editor.TextArea.Caret.Offset = 0; Editor.ScrollTo(0, 0); } else { Editor2.TextArea.Caret.Offset = 0; Editor2.ScrollTo(0, 0); }
        }
        private void Click_EditorCtrlEnd(object sender, EventArgs e)
        {
            // The caret goes to the offset equal to the document length, which is just after the
            // last character, and the view scrolls to the bottom.
            if (!Editor2.TextArea.IsFocused) { Editor.TextArea.Caret.Offset = Editor.Document.TextLength; Editor.ScrollToEnd(); } else { Editor2.TextArea.Caret.Offset = Editor2.Document.TextLength; Editor2.ScrollToEnd(); }
        }

        //----------------------------------------------------------------
        //  ユーザインターフェースの設定
        //----------------------------------------------------------------

        public int N(float BeforeSize) => (int)(BeforeSize * DpiScale);

        //----------------------------------------------------------------
        //  ファイル操作
        //----------------------------------------------------------------

        // 確認付き全上書き保存
        public void ConfirmSaveAllFile()
        {
            // The three saves run in a fixed order with no prompt for the MML step; each voice
            // window decides for itself how its own save proceeds.
            ConfirmSaveMMLFile();
            VoiceEditWindow.ConfirmSaveFile();
            RhythmVoiceEditWindow.ConfirmSaveFile();
        }

        //------------------------------------------------------------
        //  MML ファイルの読み書き
        //------------------------------------------------------------

        // 確認付き MML ファイル保存
        private void ConfirmSaveMMLFile()
        {
            // An existing file is overwritten in place, while a new or deleted file asks for a
            // name first.
            if (File.Exists(MMLFilePath)) SaveMMLFile(MMLFilePath); else SaveNewMMLFile();
        }

        // 名前を付けて MML ファイルを保存
        private void SaveNewMMLFile()
        {
            string FilePath = SelectMMLFile();
            if (FilePath != null) SaveMMLFile(FilePath);
        }

        // MML ファイルのパスを取得する
        private string SelectMMLFile()
        {
            // Returns the chosen path, or null when the user cancels, which callers treat as
            // abandoning the save.
            SaveFileDialog FileDialog = new SaveFileDialog
            {
                Filter = "MML ファイル (*.mml;*.txt)|*.mml;*.txt|すべてのファイル(*.*)|*.*",
                FilterIndex = 1,
                Title = "名前を付けて MML を保存",
                RestoreDirectory = true
            };
            if (FileDialog.ShowDialog(this) == DialogResult.OK)
                return FileDialog.FileName;
            else
                return null;
        }

        /// <summary>
        /// Writes the editor text to the given path and, only when that succeeds, records it as the
        /// current file and clears the modified mark.
        /// </summary>
        private void SaveMMLFile(string FilePath)
        {
            // 自動保存フォルダへの保存禁止
            while (string.Equals(Path.GetDirectoryName(FilePath) + "\\", GetAutoSavePath(), StringComparison.OrdinalIgnoreCase))
            {
                // The check compares the folder name plus a backslash with GetAutoSavePath,
                // ignoring case, and repeats until the user picks another folder or cancels, which
                // ends the save without writing.
                _ = MessageBoxHelper.Show("編集した MML ファイルは自動保存フォルダには保存できません。\n他のフォルダを選択してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                FilePath = SelectMMLFile();
                if (FilePath == null) return;
            }
            // 保存処理
            try
            {
                Editor.Save(FilePath);
            }
            catch (Exception ex)
            {
                // On a write failure the modified flag, MMLFilePath and title keep their previous
                // values.
                _ = MessageBoxHelper.Show("ファイル保存時にエラーが発生しました。\n\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            SetEdited(false);
            // MMLFilePath is updated before SetTitle and SaveLastMMLFile are called.
            MMLFilePath = FilePath;
            SetTitle(FilePath);
            SaveLastMMLFile();
            UpdateStatus("MML ファイル保存完了", Path.GetFileName(FilePath));
        }

        // 編集された MML 及び KSC の確認付き保存
        private void ConfirmEditedMMLSave()
        {
            // Stops playback, then offers to save each of the three kinds of data that is marked
            // as edited; answering No skips that save and there is no way to cancel the caller's
            // action.
            MusicStop();
            if (Editor.IsModified && MessageBoxHelper.Show("MML が編集されています。\n保存しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ConfirmSaveMMLFile();
            if (VoiceEditWindow.Edited && MessageBoxHelper.Show("ボイスエディタのデータが編集されています。\n保存しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                VoiceEditWindow.ConfirmSaveFile();
            if (RhythmVoiceEditWindow.Edited && MessageBoxHelper.Show("リズムボイスエディタのデータが編集されています。\n保存しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                RhythmVoiceEditWindow.ConfirmSaveFile();
        }

        // 全ファイルを開く
        public void OpenAllFile()
        {
            MusicStop();
            // Any answer other than OK aborts before any dialog is shown.
            if (MessageBoxHelper.Show("[OK] ボタンを押下すると、ファイル選択ダイアログが 3 回表示されます。\nMML、音色ファイル、リズム音色ファイルの順で選択してください。", AppTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // Stops at the first dialog the user cancels or the first voice file that cannot be read,
            // leaving files opened so far loaded.
            if (!OpenMMLFile(false, true)) return;
            if (!VoiceEditWindow.OpenFile()) return;
            UpdateStatus("ボイスファイル読み込み完了", "");
            if (!RhythmVoiceEditWindow.OpenFile()) return;
            UpdateStatus("リズムボイスファイル読み込み完了", "");
        }

        // MML ファイルを開く（音色・リズム音色は除く）
        private bool OpenMMLFile(bool AutoSaveFolder = false, bool ConfirmSave = true)
        {
            // OpenAllFile passes false as the first argument, so its MML dialog opens in the last
            // folder used, not the auto-save folder.
            if (ConfirmSave)
                ConfirmEditedMMLSave();
            OpenFileDialog FileDialog = new OpenFileDialog
            {
                Filter = "MML ファイル (*.mml;*.txt)|*.mml;*.txt|すべてのファイル(*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };
            if (AutoSaveFolder)
            {
                FileDialog.InitialDirectory = GetAutoSavePath();
                FileDialog.Title = "自動保存フォルダの MML を開く";
            }
            else
                FileDialog.Title = "MML を開く";
            // Returns false only when the dialog is cancelled; once a file is chosen it returns
            // true whatever ReadMMLFile reports.
            if (FileDialog.ShowDialog(this) != DialogResult.OK) return false;
            ReadMMLFile(FileDialog.FileName);
            return true;
        }

        // 指定の MML を読み込む
        private bool ReadMMLFile(string FileName)
        {
            // The previous path is kept so it can be restored if loading throws; a file that does
            // not exist returns false with no message and leaves MMLFilePath set to the new name.
            string LastMMLFilePath = MMLFilePath;
            MMLFilePath = FileName;
            if (File.Exists(MMLFilePath))
            {
                try
                {
                    Editor.Load(MMLFilePath);
                    // Entities are decoded in this order so that "&amp;" is turned into "&" only
                    // after "&lt;" and "&gt;" have been handled; "&amp;lt;" therefore becomes
                    // "&lt;" and not "<".
                    Editor.Document.Text = Editor.Document.Text
                    .Replace("&lt;", "<")
                    .Replace("&gt;", ">")
                    .Replace("&amp;", "&")
                    .Replace("&apos;", "'")
                    .Replace("&quot;", "\"");
                    // After a successful load the modified mark is cleared, both editors return to
                    // the top, markers and the old song length are reset, and the play position is
                    // reset.
                    SetEdited(false);
                    SetTitle(Path.GetFileName(MMLFilePath));
                    Editor.CaretOffset = 0;
                    Editor.ScrollTo(1, 1);
                    Editor2.CaretOffset = 0;
                    Editor2.ScrollTo(1, 1);
                    SaveLastMMLFile();
                    ClearMarker();
                    if (Compiler != null && Compiler.c != null) Compiler.c.TotalFrame = 0;
                    UpdateStatus("MML ファイル読み込み完了", Path.GetFileName(MMLFilePath));
                    ResetMusicPosition(true);
                    return true;
                }
                catch (Exception)
                {
                    // Only the path is restored here; the status bar and a message box report the
                    // failure.
                    MMLFilePath = LastMMLFilePath;
                    UpdateStatus("MML ファイル読み込みエラー", "");
                    MessageBoxHelper.Show("正しい MML ファイルではありません。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            return false;
        }

        // フォームの Text カスタマイズ
        private void SetTitle(string FilePath = null)
        {
            if (FilePath == null) FilePath = "無題";
            // The title shows an asterisk while the main editor is modified and "無題" when no file
            // is set, for example "*song.mml - " followed by AppTitle.
            Text = (Editor.IsModified ? "*" : "") + Path.GetFileName(FilePath) + " - " + AppTitle;
        }

        //----------------------------------------------------------------
        //  サイズ可変エディタエリア
        //----------------------------------------------------------------

        // サイズの手動設定 (DPI スケーリング適用不可)
        private void SetSize()
        {
            // Recomputes every editor, border and seek bar size from the client area. WPF sizes
            // are in device-independent units, hence the divisions by DpiScale, and WinForms sizes
            // are in pixels, hence the N calls.
            SuspendLayout();

            // 画面サイズから可変コントロールのサイズを再計算
            Editor.Width = Editor2.Width = (ClientSize.Width) / DpiScale;
            if (SubMenu_DualEditor.Checked)
            {
                InformationArea.Height = N(140);
                double h1 = 0, h2 = 0;
                switch (SubEditorMagnification)
                {
                    // SubEditorMagnification 0, 1 or 2 gives Editor2 a half, a third or a quarter
                    // of the height below the 72-pixel top band, less 28, and the main editor
                    // takes the rest of the shares. At height 1000 and scale 1 with case 1, h2 =
                    // 928 / 3 − 28 ≈ 281.3 and, with information hidden, h1 = 928 / 3 × 2 ≈ 618.7.
                    case 0: h2 = (ClientSize.Height - N(72)) / DpiScale / 2      - 20f - 8;
                            h1 = (ClientSize.Height - N(72) - (SubMenu_Information.Checked ? InformationArea.Height + N(72) : 0)) / DpiScale / 2;
                        break;
                    case 1: h2 = (ClientSize.Height - N(72)) / DpiScale / 3      - 20f - 8;
                            h1 = (ClientSize.Height - N(72) - (SubMenu_Information.Checked ? InformationArea.Height + N(20) : 0)) / DpiScale / 3 * 2;
                        break;
                    case 2: h2 = (ClientSize.Height - N(72)) / DpiScale / 4      - 20f - 8;
                            h1 = (ClientSize.Height - N(72) - (SubMenu_Information.Checked ? InformationArea.Height : 0)) / DpiScale / 4 * 3;
                        break;
                }
                // Negative heights from a very small window are clamped to zero.
                Editor.Height = Math.Max(h1, 0);
                Editor2.Height = Math.Max(h2, 0);
                EditorHost.Size = new Size(ClientSize.Width, N((float)h1));
                // Editor2 sits on top at 70 and the main editor is placed below it after h2 plus
                // the 8-unit drag border; in the example above it starts at about 359.
                EditorHost.Location = new Point(0, N((float)(70 + h2 + 8)));
                EditorHost2.Visible = true;
                EditorHost2.Size = new Size(ClientSize.Width, N((float)h2));
                EditorHost2.Location = new Point(0, N(70));
                InfoDragBorder.Enabled = false;
                InfoDragBorder.Visible = false;
                EditorDragBorder.Size = new Size(ClientSize.Width, N(8));
                EditorDragBorder.Location = new Point(0, EditorHost2.Height + EditorHost2.Location.Y);
                EditorDragBorder.Enabled = true;
                EditorDragBorder.Visible = true;
            }
            else
            {
                EditorHost2.Visible = false;
                Editor2.Width = Editor2.Height = 0;
                // Below 60 the information area is hidden, but the size is still raised to N(106)
                // and capped at the client height divided by 1.8, which is 500 for a height of
                // 900.
                if (InformationSize < 60) SubMenu_Information.Checked = false;
                if (InformationSize < N(106)) InformationSize = N(106);
                else if (InformationSize > (ClientSize.Height / 1.8)) InformationSize = (int)(ClientSize.Height / 1.8);
                InformationArea.Height = InformationSize;
                // The main editor gets the height left after the N(102) band and, when shown, the
                // information area.
                int h = ClientSize.Height - N(102) - (SubMenu_Information.Checked ? InformationSize : 0);
                Editor.Height = Math.Max((h / DpiScale), 0);
                EditorHost.Location = EditorHost2.Location = new Point(0, N(70));
                EditorHost.Size = new Size(ClientSize.Width, h);
                InfoDragBorder.Size = new Size(ClientSize.Width, N(8));
                InfoDragBorder.Location = new Point(0, EditorHost.Height + EditorHost.Location.Y + 2);
                InfoDragBorder.Enabled = true;
                InfoDragBorder.Visible = true;
                EditorDragBorder.Enabled = false;
                EditorDragBorder.Visible = false;
            }
            // The information area starts 2 pixels below the editor, plus N(10) when the
            // information drag border is active.
            if (SubMenu_Information.Checked) InformationArea.SetSize(this, EditorHost.Height + EditorHost.Location.Y + 2 + (InfoDragBorder.Enabled ? N(10) : 0));
            SetInformationVisible();

            // Seekbar の伸縮調整
            SeekbarBack.Width = ClientSize.Width - N(100);
            SetSeekbarSize();
            // Only the main form's markers are moved here; the piano roll markers are left as they
            // are.
            SetMarkerLocation(true, false);

            ResumeLayout();
        }

        // Seekbar の長さを再計算する
        private void SetSeekbarSize(bool OffsetZero = false)
        {
            // With OffsetZero the time stored by a pause is left out and only PlayTime is used.
            double dTime = OffsetZero ? 0 : PlayTimeOffset;
            if (Compiler != null && Compiler.c != null && Compiler.c.TotalFrame > 0)
            {
                // The width is the bar width divided by the song length in seconds (frames at
                // 59.94 per second) times the elapsed time, capped at the full width. For 5994
                // frames (100 s), a 500-pixel bar and 20 s played, it is 100 pixels. Nothing
                // changes while the frame count is zero.
                int SeekbarLength = (int)((SeekbarBack.Width / (Compiler.c.TotalFrame / 59.94)) * (PlayTime + dTime));
                Seekbar.Width = (SeekbarLength < SeekbarBack.Width) ? SeekbarLength : SeekbarBack.Width;
                // The piano roll seek bar is scaled the same way against its own background width.
                SeekbarLength = (int)((PianoRollWindow.SeekbarBack.Width / (Compiler.c.TotalFrame / 59.94)) * (PlayTime + dTime));
                PianoRollWindow.Seekbar.Width = (SeekbarLength < PianoRollWindow.SeekbarBack.Width) ? SeekbarLength : PianoRollWindow.SeekbarBack.Width;
            }
        }

        // Jump Mark / Seek Mark の両方を Seekbar の長さに合わせて再配置する
        public void SetMarkerLocation(bool MainMarker = true, bool PianoRollMarker = true)
        {
            // The main form's markers are laid out with SetLocation(false) and the piano roll's
            // with SetLocation(true); missing lists or a missing piano roll window are skipped.
            if (MainMarker)
            {
                JumpMarkerList?.SetLocation(false);
                SeekMarkerList?.SetLocation(false);
            }
            if (PianoRollMarker && PianoRollWindow != null)
            {
                PianoRollWindow.JumpMarkerList?.SetLocation(true);
                PianoRollWindow.SeekMarkerList?.SetLocation(true);
            }
        }

        //----------------------------------------------------------------
        //  コンパイル・緊急処理等
        //----------------------------------------------------------------

        // MML の再コンパイル
        private bool Compile(int JumpPoint = 0, bool SoloPlay = false, bool MutePlay = false)
        {
            // Playback stops and EditorTextPreConvert runs before the text is read, so the
            // compiler receives the converted text.
            MusicStop();
            EditorTextPreConvert();
            // JumpPoint 6 passes the caret offset, which is never negative, and any other value
            // passes −1 − JumpPoint, so 0 gives −1 and 3 gives −4; for JumpPoints 0 to 5 the sign
            // keeps the two kinds of argument apart.
            if (!Compiler.Compile(Editor.Document.Text, JumpPoint == 6 ? Editor.CaretOffset : -1 - JumpPoint, SoloPlay, MutePlay, MMLFilePath)) {
                GenerateErrorMessage();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the error text from Compiler.c and, in edit mode, selects the failing lines and
        /// shows a message box; otherwise it only updates the status bar. Nothing happens when the
        /// compiler has no message.
        /// </summary>
        public void GenerateErrorMessage(bool EditMode = true, string ErrorFile = null)
        {
            if (Compiler.c.Message != null)
            {
                string msg = "",
                String_MacroArea = "";
                // 含まれるマクロ内にカーソル位置がある場合、マクロ内であることと、そのマクロが定義された行番号も表示する
                if (Compiler.c.ErrorLine > 0)
                {
                    // The first macro on the failing track whose index range contains the error
                    // index supplies its name and definition line.
                    foreach (MacroPointData Macro in Compiler.c.MacroPoint)
                    {
                        if ((Compiler.c.TrackIndex == Macro.TrackNumber) && (Compiler.c.Index >= Macro.StartIndex) && (Compiler.c.Index <= Macro.EndIndex))
                        {
                            String_MacroArea = "  (マクロ $" + Macro.Name + " 内 / 定義 " + Macro.MacroLine + " 行目)";
                            break;
                        }
                    }
                    // When the error line belongs to a statement spread over several lines,
                    // StartLine is that statement's first line; otherwise TryGetValue leaves it
                    // at 0 and only the error line itself is used.
                    Compiler.c.MultiLineStartLine.TryGetValue(Compiler.c.ErrorLine, out int StartLine);
                    int e = Compiler.c.ErrorLine;
                    int PE;
                    if (StartLine > 0)
                    {
                        // A statement spanning several lines is reported as a range such as "3 ～ 5
                        // 行目", and the selection starts at its first line.
                        msg += StartLine + " ～ ";
                        PE = StartLine - 1;
                    }
                    else PE = e - 1;
                    msg += Compiler.c.ErrorLine + " 行目";
                    int CaretPosition = 0;
                    for (int i = 0; i < PE; i++)
                    {
                        CaretPosition += Compiler.c.LinesIndex[i] + 2;
                    }
                    // The selection covers lines PE to e − 1, skipping indexes past the end of the
                    // list, and 2 is taken off the total so the final line break is not selected.
                    int SelectLength = 0;
                    if (Compiler.c.LinesIndex != null)
                        for (int i = PE; i < e; ++i)
                        {
                            if (i < Compiler.c.LinesIndex.Count)
                                SelectLength += Compiler.c.LinesIndex[i] + 2;
                        }
                    if (EditMode)
                    {
                        Editor.Select(CaretPosition, Math.Max(SelectLength - 2, 0));
                        Editor.ScrollTo(PE, 1);
                    }
                }
                if (Compiler.c.ErrorString != null) msg += "  '" + Compiler.c.ErrorString + "'";
                msg += String_MacroArea + "\r\n" + Compiler.c.Message.Replace("\n", "\r\n");
                if (ErrorFile != null) msg = ErrorFile + " : " + msg;
                if (EditMode)
                {
                    DocumentLine CurrentLine = Editor.Document.GetLineByOffset(Editor.CaretOffset);
                    // Searches the line holding the caret for a full-width space and reports its
                    // 1-based column as a possible cause.
                    int TargetOffset = Editor.Document.GetText(CurrentLine).IndexOf("　");
                    if (TargetOffset > -1) msg += "\r\n\r\nこの行の " + (1 + TargetOffset) + " 桁目に全角空白があり、エラーの原因となっている可能性があります。";
                    UpdateStatus("MML エラー検出", msg);
                    MessageBoxHelper.Show(msg, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    // After the message box closes, the selection is collapsed to the start of
                    // that line.
                    Editor.Select(CurrentLine.Offset, 0);
                } else
                    UpdateStatus("MML エラー検出", msg);
            }
        }

        public void MusicPlay(int JumpPoint = 0)
        {
            // Any earlier stream is freed before a new one is created from the compiled temporary
            // file.
            if (BassStream != 0)
            {
                _ = Bass.BASS_StreamFree(BassStream);
                BassStream = 0;
            }
            // Stream creation is retried until it succeeds, re-initialising BASS each time;
            // declining a retry sets ForceTerminate and closes the form without starting playback.
            while ((BassStream = BassWinamp.BASS_WINAMP_StreamCreate(TempFilePath, BASSFlag.BASS_DEFAULT)) == 0)
            {
                UpdateStatus("再生エラー : " + Bass.BASS_ErrorGetCode().ToString(), "");
                if (MessageBoxHelper.Show("オーディオデバイスの準備が完了していません。\nストリームの作成を再試行しますか？\n\n[いいえ] を選択すると、アプリケーションを終了します。", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Stop) != DialogResult.Yes)
                {
                    ForceTerminate = true;
                    Close();
                    return;
                }
                BASSInitialize(-1);
            }
            // The stream is not started here; this method enables PlayTimer, sets the start time
            // and raises PlayReadyFlag.
            PlayTimer.Enabled = true;
            // A chosen jump point, or the song's jump when playback starts from zero, sets the
            // start to that jump time plus JumpOffset, never below zero; otherwise a positive
            // StartTime is used.
            if ((Compiler.c.UseJump && PlayTime == 0) || (JumpPoint > 0)) PlayTime = Math.Max(Compiler.c.JumpStartTime[JumpPoint] + Compiler.c.JumpOffset, 0);
            else if (Compiler.c.StartTime > 0) PlayTime = Compiler.c.StartTime;
            if (PauseButtonEnable)
            {
                // [PauseButtonEnable] = true の場合、再生/停止→一時停止→再生と操作し、
                // PlayTimeOffset に蓄積した時間も引き継いで再生を再開するための処理
                Button_Stop.Text = PianoRollWindow.Button_Stop.Text = "⏸️";
                PauseValid = true;
                // With the pause mode on, resuming starts from the time stored in PlayTimeOffset
                // by the last pause (or a seek-bar click); with no time stored the J, cursor or
                // #SEEK start above is kept. The offset is then cleared so it is not counted twice.
                if (PlayTimeOffset > 0) PlayTime = PlayTimeOffset;
                PlayTimeOffset = 0;
            }
            PlayReadyFlag = true;
            TimerStopFlag = false;
        }

        // 再生一時停止・停止
        public void MusicPauseStop(bool EditorFocusInhibit = false)
        {
            // With pause mode on, a playing song is paused: the time played is added to
            // PlayTimeOffset, so 12.3 s played after a 5 s offset stores 17.3 s. Otherwise all
            // times are cleared and the controls return to their stopped state.
            this.EditorFocusInhibit = EditorFocusInhibit;
            if (PauseValid)
            {
                PauseValid = false;
                Button_Stop.Text = PianoRollWindow.Button_Stop.Text = "⏹";
                if (PauseButtonEnable)
                {
                    // PauseButtonEnable = true の場合、従来の再生 / 停止二値機能は一時停止として立ち振る舞い、
                    // 今回再生していた時間を保持して、次に再生を開始する場合、その再生時間から再開する。
                    Button_Play.Text = PianoRollWindow.Button_Play.Text = "▷";
                    PlayTimeOffset = PlayTime + PlayTimeOffset;
                    PlayTime = 0;
                    PastPlayTime = 0;
                }
            }
            else
            {
                // 停止
                PlayTime = 0;
                PastPlayTime = 0;
                PlayTimeOffset = 0;
                Button_Play.Text = PianoRollWindow.Button_Play.Text = "▶";
                PianoRollWindow.Button_AutoScroll.ForeColor = Color.Black;
            }
            // The label and seek bar are refreshed before the stream is released; the seek step
            // inside only runs when PlayTime is above 0.5 at this point.
            PlayWithSetTime(false, false);
            MusicStop();
        }

        // 再生停止
        private void MusicStop()
        {
            // Does nothing when no stream exists, so buttons and status are left untouched while
            // nothing is playing.
            if (BassStream == 0) return;
            _ = Bass.BASS_ChannelStop(BassStream);
            _ = Bass.BASS_StreamFree(BassStream);
            PlayTimeStopWatch.Stop();
            BassStream = 0;
            PlayHighlight = false;
            // Only the time label and seek bar are refreshed, since the stream has just been
            // freed.
            PlayWithSetTime(true);
            // PlayWaitCount is set one above FrameRate and TimerStopFlag is raised together with
            // it.
            PlayWaitCount = FrameRate + 1;
            TimerStopFlag = true;
            ResetTrackColor();
            // Fast forward and rewind are disabled in the menu, on this form and in the piano roll
            // until they are enabled again.
            SubMenu_MusicFastForward.Enabled =
            SubMenu_MusicRewind.Enabled =
            Button_FastForward.Enabled =
            Button_Rewind.Enabled =
            PianoRollWindow.Button_FastForward.Enabled =
            PianoRollWindow.Button_Rewind.Enabled = false;
            string Msg = "停止";
            if (WithoutCompile) Msg += "（再コンパイル無効）";
            UpdateStatus(Msg, "");
        }

        // 再生時間表示と曲位置操作を同時に行う
        public void PlayWithSetTime(bool LabelOnly = false, bool MusicPlay = true, bool AlwaysSetPosition = false)
        {
            // Shows PlayTime plus PlayTimeOffset as hours to tenths of a second in both windows;
            // 75.25 s appears as "00:01:15.2".
            TimeSpan PlayTimeSpan = new TimeSpan(0, 0, 0, 0, (int)((PlayTime + PlayTimeOffset) * 1000));
            PianoRollWindow.PlayTimeLabel.Text = PlayTimeLabel.Text = PlayTimeSpan.ToString(@"hh\:mm\:ss\.f");
            SetSeekbarSize(AlwaysSetPosition);
            if (!LabelOnly)
            {
                if (MusicPlay)
                {
                    Bass.BASS_ChannelPlay(BassStream, false);
                    PlayStartPosition = Bass.BASS_ChannelGetPosition(BassStream);
                }
                // The stream is moved only when asked, or when more than half a second has been
                // played: it is paused, the time is turned into a byte position, the position is
                // set and playback resumes.
                if (AlwaysSetPosition || (PlayTime > 0.5d))
                {
                    Bass.BASS_ChannelPause(BassStream);
                    long TimeInBytes = Bass.BASS_ChannelSeconds2Bytes(BassStream, PlayTime);
                    Bass.BASS_ChannelSetPosition(BassStream, TimeInBytes);
                    Bass.BASS_ChannelPlay(BassStream, false);
                    // After a seek the played time becomes the base offset, and the stopwatch
                    // restarts to measure the stream time elapsed from there.
                    PlayTimeOffset = PlayTime;
                    PlayTimeStopWatch.Restart();
                    PlayStartPosition = Bass.BASS_ChannelGetPosition(BassStream);
                }
            }
        }

        // WAV ファイル生成
        private void GenerateWavFile(string WavFile = "output.wav")
        {
            // Decodes the compiled file without playing it and writes a 44100 Hz 16-bit stereo
            // WAV, with both size fields filled in after the data.
            MusicStop();
            // BASS_STREAM_DECODE creates a stream that is read with ChannelGetData rather than
            // sent to the output device.
            int DecodeStream = BassWinamp.BASS_WINAMP_StreamCreate(TempFilePath, BASSFlag.BASS_STREAM_DECODE);
            if (DecodeStream == 0)
            {
                UpdateStatus("デコードエラー : " + Bass.BASS_ErrorGetCode().ToString(), "");
                MessageBoxHelper.Show("WAV ファイル生成用のストリームを生成できませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Bass.BASS_ChannelPlay(DecodeStream, false);
            bool WavSaved = false;
            try
            {
                using (FileStream FileStream = new FileStream(WavFile, FileMode.Create))
                {
                    // ヘッダを適当に書いておく
                    BinaryWriter w = new BinaryWriter(FileStream);
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // Written as 0 and patched after the data loop, like the data size written
                    // after "data".
                    w.Write(0);
                    w.Write(Encoding.ASCII.GetBytes("WAVE"));
                    w.Write(Encoding.ASCII.GetBytes("fmt "));   // fmt チャンク
                    w.Write(16);                               // chunkSize
                    w.Write((short)1);                         // format
                    w.Write((short)2);                         // channelCount
                    w.Write(44100);                            // sample rate
                    w.Write(176400);                           // byte rate = sample rate * block size
                    w.Write((short)4);                         // block size 2(channel) * 2(byte in a sample) 
                    w.Write((short)16);                        // bit per sample
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(0);

                    // data を全部バイトストリームで格納する
                    int ReadLength = 0;
                    byte[] ByteData = new byte[4096], WriteData = new byte[ByteData.Length * 2];
                    int NowWritePosition = 0, NowFrame = 0;
                    // The target length is in samples per channel: 5994 frames gives 100 s, or
                    // 4,410,000 samples. A looping song is rendered for twice that length, and any
                    // other song gets 5 extra seconds (220,500 samples).
                    double TotalTime = (Compiler.c.TotalFrame / 59.94) * 44100;
                    if (Compiler.c.InfinityLoop) TotalTime *= 2;
                    else TotalTime += 44100 * 5;
                    double SeekRate = SeekbarBack.Width / TotalTime;
                    // Four output bytes make one stereo sample, so the loop stops when that count
                    // reaches the target or when the decoder returns no more data.
                    while (NowWritePosition / 4 < TotalTime)
                    {
                        ReadLength = Bass.BASS_ChannelGetData(DecodeStream, ByteData, ByteData.Length);
                        if (ReadLength <= 0) break;
                        int ByteCount = 0;
                        // Each 2-byte sample from the decode stream is written twice, so one input
                        // sample becomes a left and a right sample. This doubles the output, which
                        // is why WriteData is twice as long as ByteData and twice ReadLength
                        // bytes are written.
                        for (int i = 0; i < ReadLength; i += 2)
                        {
                            WriteData[ByteCount++] = ByteData[i];
                            WriteData[ByteCount++] = ByteData[i + 1];
                            WriteData[ByteCount++] = ByteData[i];
                            WriteData[ByteCount++] = ByteData[i + 1];
                        }
                        w.Write(WriteData, 0, ReadLength * 2);
                        NowWritePosition += ReadLength * 2;
                        // The seek bar is redrawn on the first pass and every 200,000th pass after
                        // it, and cleared when the loop ends.
                        if (NowFrame % 200000 == 0) // バーの更新間隔
                        {
                            Seekbar.Width = (int)(NowFrame * SeekRate);
                            Refresh();
                        }
                        NowFrame++;
                    }
                    Seekbar.Width = 0;

                    // さっきサイズを触ってなかったので、書く
                    // Offset 4 is the RIFF size field written as 0 above, right after "RIFF".
                    FileStream.Seek(4, SeekOrigin.Begin);
                    // The RIFF size counts everything after its own field: the data bytes plus 36
                    // header bytes, which is the 44-byte header minus 8.
                    w.Write(NowWritePosition + 36);
                    // Offset 40 is the size field that follows "data" in the 44-byte header.
                    FileStream.Seek(40, SeekOrigin.Begin);
                    w.Write(NowWritePosition);
                }
                WavSaved = true;
            }
            catch (Exception ex)
            {
                UpdateStatus("ファイル生成エラー : " + ex.Message, "");
                MessageBoxHelper.Show(ex.Message + "\nWAV ファイルを生成できませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // The decode stream is stopped and freed whether or not writing succeeded; only a
            // complete write reaches the success message.
            Bass.BASS_ChannelStop(DecodeStream);
            Bass.BASS_StreamFree(DecodeStream);
            PlayTimeStopWatch.Stop();
            if (!WavSaved) return;
            UpdateStatus("WAV ファイル保存完了", Path.GetFileName(WavFile));
            EnableInformation();
            MessageBoxHelper.Show(Path.GetFileName(WavFile) + " を保存しました。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        #endregion
    }
}
