/*
 * Batch-compiles a set of MML files into KSS or EVVETO binaries and, in KSS mode, optionally
 * writes an m3u or m3u8 playlist describing the results. CompileMultiFiles drives each file
 * through Compiler.Compile, then MakeKSS or MakeBsaveFile and BinarySave, and logs progress
 * through UpdateStatus. While compiling it builds one playlist line per successful file with
 * GetTimeText and GetMainLoopTrack, and it writes playlists through SaveTextFile. The compiler
 * results are read from the shared Compiler.c object right after each compile, so that data has to
 * be read before the next file is compiled. SetHelpWord fills the HelpWord table that maps MML
 * tokens to help page names.
 */
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Resources;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using AvalonEditB;
using AvalonEditB.CodeCompletion;
using AvalonEditB.Document;
using AvalonEditB.Indentation.CSharp;
using AvalonEditB.Folding;
using AvalonEditB.Highlighting;

namespace evveto
{
    // フォームアプリケーション ====================================================================
    public partial class Evveto : Form
    {
        // 複数ファイルの一括コンパイル処理
        public void CompileMultiFiles(string[] Files, int Mode = 0)
        {
            // アルファベット順に並び替え
            Array.Sort(Files);

            // Mode = 0 ... ドロップされたファイルの一括コンパイル処理 … KSS か EVVETO か選べる
            // Mode = 1 ... KSS ファイル出力による一括コンパイル処理 … プレイリストも作成できる
            // Mode = 2 ... EVVETO ファイル出力による一括コンパイル処理
            bool TopMostBackup;
            // Any Mode below 1 asks the user for the format; Mode 0 shows the dropped-files
            // wording and a negative Mode shows the selected-files wording.
            if (Mode < 1)
            {   // ピアノロールの TopMost を一時的に解除
                // The piano roll window loses TopMost while the dialog is open and gets its
                // previous state back through SetTopMost afterwards.
                TopMostBackup = PianoRollWindow.TopMost;
                PianoRollWindow.TopMost = false;

                // メッセージを表示して KSS か EVVETO かを選ぶ
                string Select = CustomMessageBox.Show("" +
                    (Mode == 0 ? "複数の MML ファイルがドロップされました。\"一括コンパイルを開始" :
                        "選択されたすべての MML ファイルを一括コンパイル") + "します。\n" +
                    "（J コマンド、@F コマンド、 @I コマンドはスキップされます）\n" +
                    "\n出力したいファイル形式を選択してください。",
                    AppTitle, "KSS ファイル", "EVVETO ファイル");

                // An answer other than the two button labels, for example closing the dialog,
                // leads to the return below before anything is compiled.
                PianoRollWindow.SetTopMost(TopMostBackup);

                // KSS ファイル
                if (Select == "KSS ファイル") Mode = 1;
                // EVVETO ファイル
                else if (Select == "EVVETO ファイル") Mode = 2;
                // キャンセル
                else return;
            }

            // コンパイル作業用タイマー起動
            UpdateStatus("一括コンパイル開始", "");
            // The stopwatch times the whole batch, from here until the final report.
            CompileTimeStopWatch.Restart();

            // コンパイル対象のファイルごとにループさせ、コンパイルし、KSS もしくは EVVETO ファイルを出力する
            int Success = 0, Error = 0;
            // ErrorFiles collects one line per failed file for the summary. PlayListFiles gets an
            // entry only when a file succeeds, so its order matches the lines added to PlayList.
            List<string> ErrorFiles = new List<string>();
            List<string> PlayListFiles = new List<string>();
            // PlayList begins with a blank line, and each successful file adds one line ending in
            // CRLF.
            string PlayList = "\r\n";
            foreach (string FilePath in Files)
            {
                // Each file is handled inside its own try, so a read or compile exception is
                // logged and counted and the loop moves on to the next file.
                try
                {
                    // MML ファイルを開いて内容を取得
                    string Smml = File.ReadAllText(FilePath);

                    // MML のコンパイル（一括コンパイルからの処理フラグを設ける）
                    CompileProcessing = true;

                    // コンパイル直前の文字列長を取得
                    CompileStartTextLength = Editor.Document.TextLength;

                    // A true return is not enough for success: a non-empty Compiler.c.Message is
                    // also handled as a compile error.
                    if (Compiler.Compile(Smml, -1, false, false, FilePath))
                    {
                        // コンパイル成功

                        if (Compiler.c.Message == null || Compiler.c.Message == "")
                        {
                            // エラーがない場合には、バイナリ生成へ
                            try
                            {
                                // Mode 1 writes a .kss file next to the MML file under the same
                                // name, replacing an existing file of that name; any other mode
                                // reaching this point writes an EVVETO file.
                                if (Mode == 1)
                                {   // KSS ファイルの生成
                                    string FileName = Path.ChangeExtension(FilePath, "kss");
                                    BinarySave(FileName, MakeKSS());
                                    UpdateStatus("コンパイル成功 / KSS ファイル出力", FileName);
                                    Success++;
                                }
                                else
                                {   // EVVETO ファイル出力モード（ファイル名の決定は #BSAVE に従って決定）
                                    // ↓ #BSAVE がない場合には同名 (拡張子だけ EVVETO) にする
                                    string OutputFileName = FilePath;
                                    if (Compiler.c.BsaveFileName != null && Compiler.c.BsaveFileName != "")
                                    {
                                        OutputFileName = Compiler.c.BsaveFileName;
                                        // A #BSAVE name without a dot gets ".EVVETO" so that
                                        // ChangeExtension below does not cut off part of the name.
                                        if (OutputFileName.IndexOf('.') < 0) OutputFileName += ".EVVETO";
                                    }
                                    // The output always goes into the MML file's folder: any
                                    // directory part of the #BSAVE name is dropped and the name is
                                    // upper-cased with an EVVETO extension. For example "song.txt"
                                    // becomes "SONG.EVVETO".
                                    string FileName = Path.GetDirectoryName(FilePath) + "\\" +
                                        Path.GetFileName(Path.ChangeExtension(OutputFileName, "EVVETO")).ToUpper();

                                    // Like the KSS branch, one successful write adds one to
                                    // Success and then builds a playlist line.
                                    BinarySave(FileName, MakeBsaveFile());
                                    UpdateStatus("コンパイル成功 / EVVETO ファイル出力", FileName);
                                    Success++;
                                }

                                // プレイリスト要素を作る
                                PlayList += Path.ChangeExtension(Path.GetFileName(FilePath), "kss") + "::KSS, " +
                                    "0, ";
                                // For example, a looping song with only a title gives
                                // "song.kss::KSS, 0, Title, 00:02:00, 00:00:30-,,2". Each empty
                                // metadata field is left out, and an empty title becomes
                                // "(Untitled)". The line always names the .kss file, even in
                                // EVVETO mode, but the playlist is written only in Mode 1.
                                PlayList += Compiler.c.MetaData[0] == "" ? "(Untitled)" : Compiler.c.MetaData[0];
                                PlayList += Compiler.c.MetaData[1] == "" ? "" : " - Composed by " + Compiler.c.MetaData[1];
                                PlayList += Compiler.c.MetaData[2] == "" ? "" : " - Arranged by " + Compiler.c.MetaData[2];
                                PlayList += Compiler.c.MetaData[3] == "" ? "" : " - Programmed by " + Compiler.c.MetaData[3];
                                // TotalFrame is converted to hh:mm:ss, and the trailing comma
                                // closes the length field.
                                PlayList += ", " + GetTimeText(Compiler.c.TotalFrame) + ",";
                                int MainLoopTrack = GetMainLoopTrack();
                                // The loop-start time comes from the chosen track's
                                // BeforeLoopFrame. When GetMainLoopTrack returns -1, for a
                                // non-looping song or when no track qualifies, this field stays
                                // empty.
                                PlayList += MainLoopTrack < 0 ? "" :
                                    " " + GetTimeText(Compiler.c.BeforeLoopFrame[MainLoopTrack, 0]) + "-";
                                // The last field is 2 when Compiler.c.InfinityLoop is set and 1
                                // otherwise.
                                PlayList += Compiler.c.InfinityLoop ? ",,2\r\n" : ",,1\r\n";
                                PlayListFiles.Add(FilePath);
                            }
                            catch (Exception ex)
                            {
                                // A failure while building or saving the binary is counted as an
                                // error. Its list entry gets a suffix that marks it as an
                                // exception, so it can be told apart from a compile error.
                                UpdateStatus("バイナリ生成エラー検出", FilePath + "\n" + ex.Message);
                                ErrorFiles.Add(FilePath + " （例外を検出）");
                                Error++;
                            }
                        }
                        else
                        {
                            // コンパイルエラー
                            GenerateErrorMessage(false, Path.GetFileName(FilePath));
                            // GenerateErrorMessage is called with false and the file's short name
                            // before the full path goes into the error list.
                            ErrorFiles.Add(FilePath);
                            Error++;
                        }
                    }
                    else
                    {
                        // コンパイルエラー
                        GenerateErrorMessage(false, Path.GetFileName(FilePath));
                        ErrorFiles.Add(FilePath);
                        Error++;
                    }
                    // CompileProcessing is cleared after every file. The outer catch clears it as
                    // well, so an exception cannot leave the flag set.
                    CompileProcessing = false;
                }
                catch (Exception ex)
                {
                    // This catch handles exceptions from reading the file or from Compile.
                    // Binary-generation exceptions are handled by the inner catch.
                    CompileProcessing = false;
                    UpdateStatus("例外発生", FilePath + "\n" + ex.Message);
                    ErrorFiles.Add(FilePath + " （例外発生）");
                    Error++;
                }
            }

            // 経過時間測定おしまい
            CompileTimeStopWatch.Stop();

            // 結果を報告して終わり
            UpdateStatus("一括コンパイル完了（" + (CompileTimeStopWatch.ElapsedMilliseconds / 1000.0).ToString() + " 秒）",
                "全" + (Success + Error).ToString() + "ファイル / 成功:" + Success.ToString() + "ファイル / 失敗:" +
                Error.ToString() + "ファイル");
            // EnableInformation runs before the summary appears, so the information area's
            // visibility is set from its menu option.
            EnableInformation();
            string Mes =
                "一括コンパイルを実行しました。\n（全 " + (Success + Error).ToString() + " ファイル中 成功 " +
                Success.ToString() + " ファイル / 失敗 " + Error.ToString() + " ファイル）";
            // The failed paths are listed only when at least one file failed, and the detailed
            // reasons stay in the log.
            if (Error > 0)
            {
                Mes += "\n\n次のファイルがエラーとなっています。\n（エラーの内容はログ出力をご確認ください）";
                foreach (string E in ErrorFiles) Mes += "\n" + E;
            }

            // ファイル出力モードなら、ここで処理終了
            if (Mode != 1)
            {
                // In EVVETO mode the summary is the last step, because no playlist is offered.
                MessageBoxHelper.Show(Mes, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // プレイリストファイルを出力する（ダイアログを表示して、流儀を選ぶ）
            Mes += "\n\nプレイリストも保存しますか？";
            // The summary and the playlist question are shown together in one Yes/No dialog. Any
            // answer other than Yes ends the method.
            if (MessageBoxHelper.Show(Mes, AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // プレイリストファイル保存確認ダイアログを出す
            TopMostBackup = PianoRollWindow.TopMost;
            PianoRollWindow.TopMost = false;

            // Chara holds the chosen character-set label and Style holds the chosen layout label.
            // Each one is compared below against the exact button text.
            var (Chara, Style) = PlaylistMessageBox.Show(AppTitle);
            PianoRollWindow.SetTopMost(TopMostBackup);

            // ダイアログがキャンセルだったら何もしない
            if (Chara == "キャンセル" || Style == "キャンセル")
            {
                MessageBoxHelper.Show("プレイリストの作成をキャンセルしました。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // m3u または m3u8 作成
            bool OkFlag = false;
            // In split mode, each successful MML file gets its own playlist next to it: .m3u for
            // Shift JIS and .m3u8 for any other choice.
            if (Style == "1 曲ずつ別のプレイリストに分割する")
            {   // 1 曲ごとにプレイリスト作成
                // FCount advances in step with PlayListFiles, so file N is paired with playlist
                // line N.
                int FCount = 0;
                // PlayList starts with "\r\n", so after splitting on '\n' entry 0 is an empty line
                // and song N sits at index N; FCount is incremented before use for that reason.
                string[] PL = PlayList.Split('\n');
                // A save failure for one file is logged and the loop continues. OkFlag ends up
                // true if at least one file was saved.
                foreach (string FilePath in PlayListFiles)
                {
                    FCount++;
                    try
                    {
                        string FileName = Path.ChangeExtension(FilePath, Chara == "シフト JIS" ? "m3u" : "m3u8");
                        // Each file gets a blank line followed by its single entry. The encoding
                        // is UTF-8 with BOM only when that exact label was chosen; any other label
                        // selects Shift JIS in SaveTextFile.
                        SaveTextFile(FileName, "\r\n" + PL[FCount], Chara == "UTF-8（BOM付き）");
                        OkFlag = true;
                    }
                    catch (Exception ex)
                    {
                        UpdateStatus("m3u ファイル保存エラー検出", ex.Message);
                    }
                }
            }
            else
            {   // ダイアログが OK になったらプレイリスト作成
                // In the single-playlist style the user picks one path. The suggested name is
                // "playlist_" followed by the current date and time.
                SaveFileDialog Sfd = new SaveFileDialog();
                Sfd.Title = "プレイリストを保存";
                Sfd.Filter = "プレイリスト (*.m3u;*.m3u8;*.txt)|*.m3u;*.m3u8;*.txt|すべてのファイル(*.*)|*.*";
                Sfd.FileName = "playlist_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Sfd.FilterIndex = 1;
                Sfd.RestoreDirectory = true;

                // ダイアログ表示中は一時的に最前面に表示する
                TopMostBackup = TopMost;
                // The form is made topmost while the dialog is open and gets its previous TopMost
                // value back on both the cancel path and the OK path.
                TopMost = true;
                if (Sfd.ShowDialog(this) != DialogResult.OK)
                {   // キャンセル
                    TopMost = TopMostBackup;
                    return;
                }
                TopMost = TopMostBackup;

                try
                {
                    // Saving a .m3u8 file with Shift JIS chosen needs confirmation, and the
                    // encoding is then switched to UTF-8 with BOM. Cancelling ends the method
                    // without the final message.
                    if (Path.GetExtension(Sfd.FileName).ToLower() == ".m3u8" && Chara == "シフト JIS")
                    {
                        if (MessageBoxHelper.Show("m3u8 でシフト JIS が選択されています。\nUTF-8（BOM付き）に変換して保存します。", AppTitle,
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                            return;
                        Chara = "UTF-8（BOM付き）";
                    }
                    // The whole PlayList string is written, including its leading blank line.
                    SaveTextFile(Sfd.FileName, PlayList, Chara == "UTF-8（BOM付き）");
                    OkFlag = true;
                }
                catch (Exception ex)
                {
                    UpdateStatus("プレイリスト用ファイル保存エラー検出", ex.Message);
                }
            }
            // The closing message reports whether a playlist was saved, based on OkFlag.
            MessageBoxHelper.Show("プレイリストを保存" + (OkFlag ? "しま" : "できませんで") + "した。",
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }




        // 情報エリアの表示を反映
        private void EnableInformation()
        {
            // The Information menu item takes the check state of the enable option. SetSize is
            // then called after the state has changed.
            SubMenu_Information.Checked = SubMenu_InformationEnable.Checked;
            SetSize();
        }

        
        // ステータスストリップもしくは情報エリアに、処理状況を書き込む
        public void UpdateStatus(string Text = "", string LogText = "")
        {
            // 必要なところだけ書きかえ
            if (LogText == "" && Text == "") return;

            // The log text has CR and LF trimmed from both ends. Each double CRLF is replaced by a
            // single one in one pass, and one CRLF is added at the end.
            if (LogText != "")
            {
                LogText = LogText.Trim('\r', '\n').Replace("\r\n\r\n", "\r\n");
                LogText = LogText + "\r\n";
            }
            // The status strip shows the text with every CR and LF removed. The logged copy only
            // loses trailing line breaks.
            if (Text != "")
            {
                Status.Text = Text.Replace("\r", "").Replace("\n", "");
                Text = Text.TrimEnd('\r', '\n');
            }

            // 日時を付け、一部の語の後ろの空白を詰める
            Text = "[" + DateTime.Now.ToString() + "] " +
            Text.Replace("MML ", "MML").Replace("KSS ", "KSS").Replace("WAV ", "WAV") +
            "\r\n" + LogText + "\r\n";

            // The new entry is put in front of the existing log, so the newest entry is always at
            // the top. Moving the caret to offset 0 and calling BringCaretToView scrolls the log
            // there.
            InformationArea.InformationText.Text = Text + InformationArea.InformationText.Text;
            // 最上部にスクロールさせる
            InformationArea.InformationText.CaretOffset = 0;
            // Focus goes back to the editor after each update unless EditorFocusInhibit is set.
            InformationArea.InformationText.TextArea.Caret.BringCaretToView();

            // フォーカスを当初のエディタに戻す
            if (!EditorFocusInhibit) Editor.TextArea.Focus();
        }

        // 時間数を時：分：秒フォーマットに整形する
        private string GetTimeText(double Frame)
        {
            // The frame count is divided by 59.94 to get seconds. For example, 3600 frames gives
            // 60.06 s, so Hour is 0, Minute is 1 and Second is 0, and the result is "00:01:00".
            double Time = Frame / 59.94;
            // Each part is truncated rather than rounded, and hours are not limited, so a length
            // of 100 hours or more prints three digits.
            int Hour = (int)(Time / 3600.0), Minute = (int)(Time % 3600.0 / 60.0), Second = (int)(Time % 60.0);
            return string.Format("{0:D2}:{1:D2}:{2:D2}", Hour, Minute, Second);
        }

        // ループする場合、最長の演奏時間を示すトラックを返す（ループしない場合は（-1））
        private int GetMainLoopTrack()
        {
            // Without an infinite loop there is no loop start to report, so -1 is returned.
            if (!Compiler.c.InfinityLoop) return -1;
            int LoopFrame = -1, Track = -1;
            // Only tracks 0 to 3 are checked. A track counts only if its BeforeLoopFrame is at
            // least 0, and among those the largest TrackFrame wins. The strict comparison keeps
            // the lower track number on a tie.
            for (int T = 0; T < 4; T++)
            {
                if (Compiler.c.BeforeLoopFrame[T, 0] >= 0 && Compiler.c.TrackFrame[T, 0] > LoopFrame)
                {
                    LoopFrame = Compiler.c.TrackFrame[T, 0];
                    Track = T;
                }
            }
            // The result stays -1 if no checked track has a non-negative BeforeLoopFrame.
            return Track;
        }


        // EVVETO Labo.（もともとの開発サイト）を開く
        private void OpenEVVETOWebSite()
        {
            // URL オープンして、ブラウザが開かなかったらエラーメッセージを出す処理
            try
            {
                // Any exception from starting the process is caught, and a short message box
                // replaces it.
                Process.Start("http://labo.example/web/");
            }
            catch (Exception)
            {
                MessageBoxHelper.Show("開けませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }


        
        // テキストファイルの書き出し
        private void SaveTextFile(string FilePath, string Text, bool UTF8BomMode = true)
        {
            // The write happens inside a try, so success and failure both go into the log.
            try
            {
                // UTF-8（BOM 付き）または シフト JIS
                Encoding Enc = UTF8BomMode ? new UTF8Encoding(true) : Encoding.GetEncoding("shift_jis");
                
                // The second argument false makes StreamWriter replace an existing file instead of
                // appending to it. The using block closes the file even when Write throws.
                using (StreamWriter SW = new StreamWriter(FilePath, false, Enc))
                {
                    SW.Write(Text);
                }
                // The log line names the encoding that was used, followed by the file path.
                UpdateStatus("ファイル出力完了 (" + (UTF8BomMode ? "UTF-8[BOM]" : "Shift_JIS") + ")", FilePath);
            }
            catch (Exception ex)
            {
                UpdateStatus("ファイル出力エラー", ex.Message);
                // The exception is rethrown after logging, so callers such as CompileMultiFiles
                // can also log it and leave their success flag unset.
                throw;
            }
        }


        // HelpWord 配列の設定
        private void SetHelpWord()
        {
            // Every call replaces HelpWord with a new table. Keys go from '#' directives down to
            // single characters, and several spellings share one help page. A key repeated inside
            // this initializer makes Dictionary.Add throw when the method runs.
            HelpWord = new Dictionary<string, string> {
                { "#ADJUST-PI", "h_adjustpianoroll" },
                { "#ADDRESS-D", "h_address-define" }, { "#ADDRESS_D", "h_address-define" },
                { "#ADDRESSD", "h_address-define" },
                { "#ADDRESS-S", "h_address-se" }, { "#ADDRESS_S", "h_address-se" }, { "#ADDRESSS", "h_address-se" },
                { "#RHYTHM-A", "h_rhythm_atoz" }, { "#RHYTHM_A", "h_rhythm_atoz" }, { "#RHYTHMAT", "h_rhythm_atoz" },
                { "#RESET-V", "h_resetvib" },
                { "#RESET-P", "h_resetpitchenv" },
                { "#SKIP-SE", "h_skipse" }, { "#SKIP_SE", "h_skipse" }, { "#SKIPSE", "h_skipse" },
                { "#SKIP-D", "h_skipdefine" }, { "#SKIP_D", "h_skipdefine" }, { "#SKIPD", "h_skipdefine" },
                { "#SKIP-F", "h_skipf" }, { "#SKIP_F", "h_skipf" }, { "#SKIPF", "h_skipf" },
                { "#ARRA", "h_arranger"},
                { "#COMP", "h_composer"},
                { "#DEFA", "h_default-off"},
                { "#FAST", "h_fast-forward"},
                { "#JUMP", "h_jump-offset"},
                { "#KEYS", "h_keyshift"},
                { "#KEY-", "h_key-sign"}, { "#KEY_", "h_key-sign"},
                { "#MEMO", "h_memo"},
                { "#MUTE", "h_mute"},
                { "#OCTA", "h_octave-rev"},
                { "#PROG", "h_programmer"},
                { "#RAND", "h_random-seed"},
                { "#REPE", "h_repeat-mode"},
                { "#RV-O", "h_rv-offset"}, { "#RV_O", "h_rv-offset"},
                { "#SOLO", "h_solo"},
                { "#SEEK", "h_seektime"},
                { "#SHAR", "h_sharp-frame"},
                { "#SEED", "h_seed" },
                { "#TEMP", "h_tempo"},
                { "#TRAC", "h_track-rev"},
                { "#TIME", "h_timebase"},
                { "#TRAN", "h_transpose"},
                { "#TITL", "h_title"},
                { "#V-OF", "h_v-offset"}, { "#V_OF", "h_v-offset"},
                { "#INCL", "h_includevoice"},
                { "#BSAV", "h_bsave" },
            
                { "VI-", "viminus"}, { "VI+", "viplus"},
                { "@RV", "at_rv"},
                { "@RR", "at_rr"},
                { "@RL", "at_rl"},
                { "@RA", "at_ra"},
                { "@RN", "at_rn"},
                { "@RD", "at_rd"},
                { "@FO", "at_fo"},
                { "@RM", "at_rm"},
                { "@D>", "at_d_f"}, { "@D+", "at_d_p"}, { "@D<", "at_d_b"}, { "@DR", "at_dr"},
                { "@ON", "at_on"},
                { "@OF", "at_off"},
                { "@NO", "at_no"},
                { "@MD", "at_md"},
                { "@R:", "voicer"},
                { "@Q%", "at_qmin"}, { "@Q+", "at_qplus"},
                { "LA-", "la_minus" },
                { "@AS", "arp_slur" },
                { "@AR", "arp_rest" },
                { "@QA", "at_qa" },
                { "@QS", "_/quantizeseq/at_qs" },
                { "P_Q", "p_q" }, { "P_R", "p_r" }, { "P_W", "p_w" },
                { "/*", "comment_multiline" },
                { "*/", "comment_multiline" },
            
                { "@F", "at_f"},
                { "@I", "at_i"},
                { "@L", "at_l"},
                { "@T", "at_t"},
                { "@Q", "at_q"},
                { "@K", "at_k"},
                { "@E", "_/voice2/at_voice"},
                { "@-", "at_voiceoff"},
                { "V+", "vplus"},
                { "V-", "vminus"},
                { "VO", "vo"},
                { "VI", "viplus"},
                { "KS", "ks"},
                { "@P", "_/pitchenv/at_p"},
                { "@M", "_/modulation/at_m"},
                { "@N", "_/noteenv1/at_n"},
                { "@A", "_/noteenv2/at_n"},
                { "@R", "_/voicer/at_r"},
                { "@D", "at_d"},
                { "@C", "at_c"},
                { "@G", "glissmode"},
                { "M+", "mplus"},
                { "M-", "mminus"},
                { "L-", "lminus"},
                { "LA", "la"},
                { "MO", "mo"},
                { "MC", "mnote" },
                { "MD", "mnote" },
                { "ME", "mnote" },
                { "MF", "mnote" },
                { "MG", "mnote" },
                { "MA", "mnote" },
                { "MB", "mnote"},
                { "MK", "mk"},
                { "VA", "va"},
                { "VS", "_/volumeseq/vs"},
                { "QA", "qa"},
                { "QS", "_/quantizeseq/qs"},
                { "M\\", "mdetune"},
                { "J=", "j_str"},
                { "TS", "ts"},
                { "!S", "_/se_register/se"},
                { "H-", "henv_harf"}, { "H+", "henv_unison"},
                { "//", "comment"},
            
                { "T", "t"},
                { "C", "note"},
                { "D", "note"},
                { "E", "note"},
                { "F", "note"},
                { "G", "note"},
                { "A", "note"},
                { "B", "note"},
                { "R", "sub/r"},
                { "L", "l"},
                { ".", "dot" },
                { "^", "tie" },
                { "&", "slur" },
                { "(", "legato_on" },
                { ")", "legato_off" },
                { "+", "plus"},
                { "-", "minus"},
                { "=", "equal"},
                { "%", "percent"},
                { "O", "o"},
                { "<", "o_down" },
                { ">", "o_up" },
                { "Q", "q"},
                { "@", "_/voice1/at_voice"},
                { "V", "v"},
                { "P", "p"},
                { "_", "p2"},
                { "[", "repeat" },
                { "/", "sub/slash" },
                { "]", "repeat" },
                { "*", "mixmode" },
                { "N", "n"},
                { "~", "random"},
                { "S", "s"},
                { "M", "m"},
                { "Y", "y"},
                { "K", "k"},
                { "J", "j"},
                { "$", "_/macro/macroread" },
                { "?", "_/stepmacro/stepmacroselect" },
                { "X", "stepmacroread"},
                { "{", "multiline" },
                { "}", "multiline" },
                { ":", "sub/colon" },
                { "|", "bar" },
                { ";", "comment" },
                { "'", "sub/apos" },
                { "\\", "detune" },
                { "\"", "arpeggio" },
            };
        }
    }

}
