/*
 * Handles user input for the MML editor form: seekbar clicks, editor focus and font shortcuts,
 * dual-editor toggling, periodic auto-saving and the playback timer. A seekbar click converts the
 * click position into a play time, then either repositions playback in progress or starts it, and
 * finally moves the caret to the source line for that time. PlayTimer_Tick is a small state
 * machine driven by shared fields: it counts down PlayWaitCount, honours TimerStopFlag, runs
 * one-time setup when PlayReadyFlag is set, and otherwise advances the play time and loops at the
 * end of the song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Drawing;
using AvalonEditB.Document;
using AvalonEditB.Rendering;
using AvalonEditB.Editing;
using AvalonEditB.Highlighting;
using Un4seen.Bass;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using System.Windows.Forms;

namespace evveto
{
    public partial class Evveto : Form
    {
        #region シークバー

        /// <summary>シークバーでマウスクリック（ドラッグ）時の処理</summary>
        public void Seekbar_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (Compiler != null && Compiler.c != null && Compiler.c.TotalFrame > 0)
            {
                bool MainMode = true;
                Label SeekObject = sender as Label;
                // A sender that is not a Label, or a Label named "Main", uses the main form's
                // seekbar; any other Label is treated as the piano roll's seekbar.
                if (SeekObject != null && SeekObject.Name != "Main") MainMode = false;

                PianoRollWindow.SetAutoScroll(true);

                // The click ratio scales the song length in seconds; for example, TotalFrame 3600
                // and a click at x=150 on a 300-pixel bar gives 16.7/1000*3600*0.5 = 30.06
                // seconds.
                if (MainMode) PlayTime = 16.7 / 1000 * Compiler.c.TotalFrame * ((float)e.X / (float)SeekbarBack.Width);
                else PlayTime = 16.7 / 1000 * Compiler.c.TotalFrame * ((float)e.X / (float)PianoRollWindow.SeekbarBack.Width);

                // 一時停止モードで一時停止→■を押す→再生の場合は演奏開始地点を移動後の演奏時間分を取るようにしないと■を押す前の位置（つまり一時停止した地点）に戻ってしまう
                if (PauseButtonEnable && !PauseValid) PlayTimeOffset = PlayTime;

                Button_Play.Text = PianoRollWindow.Button_Play.Text = "▶";

                // 一時停止モードで演奏一時停止→シークバークリックで演奏再開した際に、演奏一時停止を解除しても演奏一時停止解除までの経過時間でリセットされてしまう問題への対策
                PastPlayTime = PlayTime;

                // 演奏中にシークバーを操作した際は、PlayWithSetTime()で位置を設定する
                if (PlayTimer.Enabled == true) PlayWithSetTime(false, true, true);

                // 一旦停止している場合や、まったく聞いたことがない場合は演奏を開始する
                else MusicPlay(0);

                if (MainMode)
                {
                    // Clicks within 6 pixels of the previous click keep the counter, so repeated
                    // clicks on one spot make the starting track cycle 1, 2, 3, 0.
                    if (Math.Abs(SeekbarMouseDownPoint - e.X) > 6) SeekTrackIndex = 0;  // マウスクリック座標の移動が大きかったら初期化する
                    SeekbarMouseDownPoint = e.X;    // シークバーのマウスクリック座標
                }
                else
                {
                    if (Math.Abs(PianoRollWindow.SeekbarMouseDownPoint - e.X) > 6) SeekTrackIndex = 0;  // マウスクリック座標の移動が大きかったら初期化する
                    PianoRollWindow.SeekbarMouseDownPoint = e.X;    // シークバーのマウスクリック座標
                }

                SeekTrackIndex++;  // マウスクリックの度にインクリメント
                if (SeekTrackIndex > 3) SeekTrackIndex = 0;

                // Tracks are tried from SeekTrackIndex up to 3, and the first track whose found
                // index has a matching line number wins.
                for (int i = SeekTrackIndex; i < 4; i++)
                {
                    List<double> LineList = Compiler.c.LinePlayTime[i];

                    // LineListの各項目をIndex番目を基準に、現在のIndexとIndex+1番目の広さを決める（その範囲にPlayTimeがあるのか、最後の項目は終わりまで）
                    var SelectIndex = LineList
                        .Select((value, index) => (value, index))
                        .FirstOrDefault(pair => LineList[pair.index] <= PlayTime && (pair.index == LineList.Count - 1 || PlayTime < LineList[pair.index + 1]))
                        .index;

                    // If no entry contains PlayTime, or the list is empty, FirstOrDefault returns
                    // a default tuple, so SelectIndex falls back to 0.
                    if (SelectIndex < Compiler.c.LinePlayLineNumber[i].Count)
                    {
                        int selectLine = Compiler.c.LinePlayLineNumber[i][SelectIndex];  // SelectIndexからエディタ上の行数を計算

                        // The caret moves in whichever editor has focus, defaulting to the main
                        // editor.
                        if (!Editor2.TextArea.IsFocused)
                        {
                            Editor.ScrollTo(selectLine, 0);
                            Editor.TextArea.Caret.Location = new TextLocation(selectLine, 0);
                        }
                        else
                        {
                            Editor2.ScrollTo(selectLine, 0);
                            Editor2.TextArea.Caret.Location = new TextLocation(selectLine, 0);
                        }
                        break;
                    }
                }
            }
            else
            {
                MessageBoxHelper.Show("一度 MML をコンパイルするとシークバーを操作できるようになります。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        #endregion

        #region イベントハンドラ

        private void Editor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Tab moves focus in order of preference: second editor in dual mode, then the sub MML
            // viewer, then the sandbox.
            if (e.Key == Key.Tab)
            {
                if (SubMenu_DualEditor.Checked) Editor2.TextArea.Focus();
                else if (SubMMLViewerWindow.Visible) EnableSubMMLViewerWindow();
                else if (SandboxMMLEditor.Visible) EnableSandbox();

            }
        }

        private void Editor2_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                // From the second editor, Tab goes to the viewer or sandbox when shown, otherwise
                // back to the main editor.
                if (SubMMLViewerWindow.Visible) EnableSubMMLViewerWindow();
                else if (SandboxMMLEditor.Visible) EnableSandbox();
                else Editor.TextArea.Focus();
            }
        }

        #endregion


        #region 複数行エディタイベント
        private void Editor_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl plus the wheel changes the font size by 0.5 per event; marking the event
            // handled stops the editor from also scrolling.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (e.Delta < 0) ChangeFontSize(Editor.FontSize - 0.5);
                if (e.Delta > 0) ChangeFontSize(Editor.FontSize + 0.5);
                e.Handled = true;
            }
        }
        #endregion

        public void Evveto_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) MusicPauseStop(false);

            // While the information-disable option is on, any key except Alt and 5 hides the
            // information panel and relayouts the form.
            if (SubMenu_InformationDisable.Checked == true && e.KeyCode != Keys.Menu && e.KeyCode != Keys.D5)
            {
                SubMenu_Information.Checked = false;
                SetSize();
            }

            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    // Pressing the shortcut for the ratio already in use turns dual mode off; any
                    // other case selects that ratio (0 to 2) and turns dual mode on.
                    case Keys.D2: if (SubEditorMagnification == 0 && SubMenu_DualEditor.Checked) SubMenu_DualEditor.Checked = false; else { SubEditorMagnification = 0; SubMenu_DualEditor.Checked = true; } UpdateDualMode(); break;       // Ctrl + 2 : 2画面モード切替（1 : 1/2）
                    case Keys.D3: if (SubEditorMagnification == 1 && SubMenu_DualEditor.Checked) SubMenu_DualEditor.Checked = false; else { SubEditorMagnification = 1; SubMenu_DualEditor.Checked = true; } UpdateDualMode(); break;       // Ctrl + 3 : 2画面モード切替（1 : 1/3）
                    case Keys.D4: if (SubEditorMagnification == 2 && SubMenu_DualEditor.Checked) SubMenu_DualEditor.Checked = false; else { SubEditorMagnification = 2; SubMenu_DualEditor.Checked = true; } UpdateDualMode(); break;       // Ctrl + 4 : 2画面モード切替（1 : 1/4）
                }
            }
        }

        private void UpdateDualMode()
        {
            Redraw(false);

            if (SubMenu_DualEditor.Checked)
            {
                // SubEditorMagnification 0, 1 or 2 is shown as 1/2, 1/3 or 1/4.
                UpdateStatus("2 画面編集モード (1/" + (SubEditorMagnification + 2).ToString() + ") - Ctrl+Tab キーでフォーカス移動", "");
            }
            else
            {
                UpdateStatus("ノーマル編集モード", "");
            }

            // The status update and relayout are wrapped between Redraw(false) and Redraw(true).
            SetSize();

            Redraw(true);
        }

        //***********************************************　小物　******************************************************

        private bool CheckInScreen(Control ctl)
        {
            // Only the control's top-left point is tested against the bounds of the screen that
            // Screen.GetBounds picks for it, and the right and bottom edges count as inside.
            Rectangle b = Screen.GetBounds(ctl);
            if (ctl.Location.X < b.Left) return false;
            if (ctl.Location.X > b.Left + b.Width) return false;
            if (ctl.Location.Y < b.Top) return false;
            if (ctl.Location.Y > b.Top + b.Height) return false;

            return true;
        }

        /// <summary>オートセーブの処理</summary>
        private void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // The file name is appended directly to this path, so the path must end with a
            // directory separator.
            string AutoSavePath = GetAutoSavePath();

            // オートセーブディレクトリがない場合は作る
            if (!Directory.Exists(AutoSavePath)) Directory.CreateDirectory(AutoSavePath);

            try
            {
                // オートセーブファイル名を決める（日付_時刻.mml）
                string SaveFileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mml";

                // An empty document is not saved, so no empty auto-save files are created.
                if (Editor.Document.Text != null && Editor.Document.Text != "")
                {
                    File.WriteAllText(AutoSavePath + SaveFileName, Editor.Document.Text);

                    // 保存したファイルのパスをコンフィグファイルに書き込み
                    SaveLastMMLFile();
                }
            }
            catch { }

            // ディレクトリ内のファイル一覧
            string[] AutoSaveFiles = Directory.GetFiles(AutoSavePath);
            // Deletion failures are swallowed, so this counter stops the loop after 101 passes
            // even if the file count never drops.
            int RetryCount = 0;  // オートセーブファイルを削除できなかった時の無限ループ防止

            // もし31個以上のファイルがある場合は古いファイルを削除する
            while (AutoSaveFiles.Length > 30)
            {
                // オートセーブファイルの日時を比較して古いファイルから消していく
                Array.Sort(AutoSaveFiles);
                // Timestamp names sort in time order, so index 0 is the oldest; with 33 files,
                // three passes delete three files and leave 30.
                try
                {
                    File.Delete(AutoSaveFiles[0]);
                }
                catch { }

                AutoSaveFiles = Directory.GetFiles(AutoSavePath);

                RetryCount++;
                if (RetryCount > 100) return;
            }
        }

        private void PlayTimer_Tick(object sender, EventArgs e)
        {
            // Each tick while PlayWaitCount is positive only decrements it, which delays all other
            // work by that many ticks.
            if (PlayWaitCount > 0)
            {
                PlayWaitCount--;
                return;
            }

            if (TimerStopFlag == true)
            {
                TimerStopFlag = false;
                PlayTimer.Enabled = false;
                return;
            }

            // One-time start-up work runs on the first tick after playback is prepared, then
            // resets the stopwatch and returns.
            if (PlayReadyFlag == true)
            {
                PlayWithSetTime(false, true, false);

                PlayStatus = false;
                SubMenu_MusicFastForward.Enabled = true;
                SubMenu_MusicRewind.Enabled = true;
                Button_FastForward.Enabled = true;
                Button_Rewind.Enabled = true;

                PianoRollWindow.Button_FastForward.Enabled = true;
                PianoRollWindow.Button_Rewind.Enabled = true;

                PlayLineMode = new int[100000];
                // Line highlighting is enabled only if the document length still matches its
                // length when compiling began.
                PlayHighlight = CompileStartTextLength == Editor.Document.TextLength;
                PlayReadyFlag = false;

                string StatusText = "再生";
                if (Compiler.c.Status != null) StatusText += " : " + Compiler.c.Status;

                if (!WithoutCompile) StatusText += "（コンパイル時間 : " + (CompileTimeStopWatch.ElapsedMilliseconds / 1000d).ToString() + " 秒）";

                StatusText += "\n総演奏時間 " + GetTimeText(Compiler.c.TotalFrame);

                int MainLoopTrack = GetMainLoopTrack();
                // The loop start point is shown only when GetMainLoopTrack returns a track index
                // of 0 or more.
                if (MainLoopTrack >= 0) StatusText += " / ループ開始点 " + GetTimeText(Compiler.c.BeforeLoopFrame[MainLoopTrack, 0]);

                UpdateStatus(StatusText, "");

                SetMarkerLocation(true, true);

                PlayTimeStopWatch.Reset();
                return;
            }

            PlayTime = PlayTimeStopWatch.Elapsed.TotalSeconds;
            // PlayTimeOffset holds the position playback started from, so the absolute song
            // position is elapsed time plus that offset.
            PastPlayTime = PlayTime + PlayTimeOffset;  // 早送り／早戻しの基準となる現在位置

            if (PlayHighlight && !ShowOffPlayTrack) SetPlayTrack();

            // Until the audio channel has moved 1000 bytes past its start position, timing is
            // held; the first tick after that restarts the stopwatch so elapsed time counts from
            // audible output.
            if (Bass.BASS_ChannelGetPosition(BassStream) < PlayStartPosition + 1000) { PlayStatus = false; return; }
            else if (PlayStatus == false) { PlayTimeStopWatch.Restart(); PlayStatus = true; return; }

            // 曲の再生位置が終端（16.7msで1区切り）に達した場合はリピートをかける
            if (PlayTime + PlayTimeOffset >= Compiler.c.TotalFrame / 59.94)
            {
                // The end is TotalFrame / 59.94 seconds; for example, 3596 frames gives about 60
                // seconds before playback wraps to the start.
                ResetMusicPosition(false);
            }

            PlayWithSetTime(true, true, false);

            // The piano roll receives the same absolute position.
            PianoRollWindow.SetPosition(PlayTime + PlayTimeOffset);
        }
    }
}
