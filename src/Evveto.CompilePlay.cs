/*
 * Compiles the MML in the editor, writes the result as KSS to a temporary file and starts
 * playback, then rebuilds the jump and seek markers from the compile result. Before playback it
 * repeats looped notes and bar lines on the piano roll and shows any parameter or frame-count
 * logs; showing those logs cancels playback. Other handlers compile again and save the result as
 * BSAVE song, definition or sound-effect data with an assembly listing, or as KSS. The rest seek
 * within playback and toggle editor and menu options. `Compiler.c` holds the last compile result
 * that all of these read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Un4seen.Bass;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;

namespace evveto
{
    public partial class Evveto : Form
    {
		#region コンパイル＆演奏
		//================================================================================
		// （M）コンパイル＆演奏
		//================================================================================
		//--------------------------------------------------------------------------------
		// （M）演奏
		//--------------------------------------------------------------------------------
		public void CompilePlay(int JumpPoint = 0, bool SoloPlay = false, bool MutePlay = false, bool EditorFocusInhibit = false)
		{
			this.EditorFocusInhibit = EditorFocusInhibit;
			// The MML is saved before compiling, so the last text survives even if the compile or
			// the binary build throws.
			SaveLastMMLFile();
			CompileProcessing = true;
			// Records the document length at compile start. It is captured before any compile work
			// is done.
			CompileStartTextLength = Editor.Document.TextLength;
			CompileTimeStopWatch.Restart();
			// Per-track play-line state is reset for four tracks. `-1` in `PastPlayTrackLine`
			// marks that no line has been highlighted yet.
			PlayLineIndex = new int[4];
			PastPlayTrackLine = new int[] { -1, -1, -1, -1 };
			//
			// 先頭から演奏するときは JumpPoint に 0 を設定
			//
			if (Button_Play.Text == "▷") JumpPoint = 0;
			//
			bool Success = true;
			//
			if (!WithoutCompile || Compiler.c == null)
			{
				// Compiles when recompiling is enabled, or when there is no earlier result yet.
				// Otherwise `Success` stays true and the previous `Compiler.c` is replayed
				// unchanged.
				Success = Compile(JumpPoint, SoloPlay, MutePlay);
				//
				if (Success)
				{
					try
					{
						// Builds the KSS image and writes it to `TempFilePath`. Any exception from
						// building or writing lands in the catch below and cancels playback.
						BinarySave(TempFilePath, MakeKSS());
						//
						for (int xTrack = 0; xTrack < 4; xTrack++)
						{
							// Copies are gathered in a separate list and added after the
							// `foreach`, because adding to `PianoRollNotes` while enumerating it
							// would throw. Copies get `Track + 4` (4 to 7), so passes for later
							// tracks 0 to 3 never copy them again.
							List<PianoRollNote> AddingPianoRollNotes = new List<PianoRollNote>();
							foreach (PianoRollNote pRNote in Compiler.c.PianoRollNotes)
							{
								// ピアノロールを繰り返し表示（ノート）
								if (pRNote.Track == xTrack && Compiler.c.LoopAddress[xTrack] > 0 && pRNote.StartPoint >= Compiler.c.BeforeLoopFrame[xTrack, 0])
								{
									// ループ区間
									for (int x = 1; x < 100; x++)
									{
										// Each pass shifts the note by one more loop length.
										// Example: `StartPoint` 200, `TrackFrame` 480 and
										// `TotalFrame` 1000 give copies at 680 and 1160. The copy
										// at 1160 is still added before the break, because the
										// break only happens once a copy has passed 1120. At most
										// 99 copies are made per note.
										PianoRollNote RepeatNote = new PianoRollNote
										{
											Track = pRNote.Track + 4,
											NoteNumber = pRNote.NoteNumber,
											StartNote = pRNote.StartNote,
											StartPoint = pRNote.StartPoint + Compiler.c.TrackFrame[xTrack, 0] * x,
											GateTime = pRNote.GateTime,
										};
										AddingPianoRollNotes.Add(RepeatNote);
										// The cut-off is `TotalFrame + 120`, so copies reach a
										// little past the end of the song. The copy that crosses
										// it has already been added.
										if (RepeatNote.StartPoint > Compiler.c.TotalFrame + 120) break;
									}
								}
							}
							// Appends the note copies for this track only after its enumeration
							// has finished.
							Compiler.c.PianoRollNotes.AddRange(AddingPianoRollNotes);
							// Bar lines get the same repetition as notes. Their copies carry only
							// track, note number and start point; `StartNote` and `GateTime` keep
							// their default values.
							List<PianoRollNote> AddingPianoRollBars = new List<PianoRollNote>();
							foreach (PianoRollNote pRBar in Compiler.c.PianoRollBars)
							{
								// ピアノロールを繰り返し表示（小節）
								if (pRBar.Track == xTrack && Compiler.c.LoopAddress[xTrack] > 0 && pRBar.StartPoint >= Compiler.c.BeforeLoopFrame[xTrack, 0])
								{
									// ループ区間
									for (int x = 1; x < 100; x++)
									{
										PianoRollNote RepeatBar = new PianoRollNote
										{
											Track = pRBar.Track + 4,
											NoteNumber = pRBar.NoteNumber,
											StartPoint = pRBar.StartPoint + Compiler.c.TrackFrame[xTrack, 0] * x,
										};
										AddingPianoRollBars.Add(RepeatBar);
										if (RepeatBar.StartPoint > Compiler.c.TotalFrame + 120) break;
									}
								}
							}
							// Appends the bar-line copies once enumeration of `PianoRollBars` is
							// done.
							Compiler.c.PianoRollBars.AddRange(AddingPianoRollBars);
						}
						// The loop copies above read each track's own frames, before
						// UpdateInformation swaps them for #TRACK-REV.
						UpdateInformation();
						//
						// パラメータ情報があれば、情報ウィンドウに出力
						//
						if (Compiler.c.ParameterText != null && Compiler.c.ParameterText.Count > 0)
						{
							// Joins every parameter line with CRLF, so the text ends with a
							// trailing line break.
							var ParamText = "";
							foreach (var Parameter in Compiler.c.ParameterText) ParamText += Parameter + "\r\n";
							UpdateStatus("パラメータ情報出力 (@I)", ParamText);
							ParameterViewWindow.Editor.Document.Text = ParamText;
							// The parameter window is shown first. The main form is then brought
							// back, activated and the editor focused, so typing continues in the
							// MML.
							ParameterViewWindow.BringToFront();
							ParameterViewWindow.Show();
							this.BringToFront();
							this.Focus();
							this.Activate();
							Editor.TextArea.Focus();
							// Parameter output counts as a result of its own: playback is not
							// started.
							Success = false;
						}
						else
						{
							// With no parameter output, the window is reset to fixed help text, so
							// stale values from an earlier compile are not left showing.
							ParameterViewWindow.Editor.Document.Text = "; 各トラックのパラメータを知りたい位置で\n; 「 @I 」を実行すると、このウィンドウに\n; 主要なパラメータが出力されます。";
						}
						//
						if (Compiler.c.Address > 15)
						{
							//
							// コンパイルログ
							//
							var Log = "";
							// Each log line is put in front of what is already collected, so the
							// order comes out reversed. Voice lines `[v1, v2]` and info lines
							// `[i1, i2]` give `i2, i1, v2, v1`.
							if (Compiler.c.VoiceInfoText != null)
							{
								foreach (var log in Compiler.c.VoiceInfoText) Log = log + "\r\n" + Log;
							}
							if (Compiler.c.InfoText != null)
							{
								foreach (var log in Compiler.c.InfoText) Log = log + "\r\n" + Log;
							}
							if (Log != "")
							{
								// The compile log is only posted when at least one line was
								// collected.
								UpdateStatus("", Log);
							}
							//
							// 録音開始点から録音終了点までのフレーム数＆@Fまでのフレーム数
							//
							// 指定トラックが「B, C, A」の様にサウンドトラック A 以外を先に記述している
							// 場合、ログに出力されるフレーム情報とコンパイル順が逆になってしまう倒錯
							// が発生します。
							// 全トラックにわたるフレーム情報なので、全トラックの出力時には
							// もはや分かりませんな、ウフフ…
							//
							if (Compiler.c.ReverseTrack[0] > -1 && Compiler.c.ReverseTrack[1] > -1)
							{
								// When the tracks were compiled in reverse order, the @F0 and @F1
								// values, the plain @F values and the @F3 texts are swapped between the two
								// tracks named by ReverseTrack. This keeps the frame report tied
								// to the right track. It only happens when both entries are at or
								// above 0.
								int RecordStart1, RecordStart2;
								RecordStart1 = Compiler.c.AtF_Frame[0][Compiler.c.ReverseTrack[0]];
								RecordStart2 = Compiler.c.AtF_Frame[0][Compiler.c.ReverseTrack[1]];
								Compiler.c.AtF_Frame[0][Compiler.c.ReverseTrack[0]] = RecordStart2;
								Compiler.c.AtF_Frame[0][Compiler.c.ReverseTrack[1]] = RecordStart1;
								int RecordEnd1, RecordEnd2;
								RecordEnd1 = Compiler.c.AtF_Frame[1][Compiler.c.ReverseTrack[0]];
								RecordEnd2 = Compiler.c.AtF_Frame[1][Compiler.c.ReverseTrack[1]];
								Compiler.c.AtF_Frame[1][Compiler.c.ReverseTrack[0]] = RecordEnd2;
								Compiler.c.AtF_Frame[1][Compiler.c.ReverseTrack[1]] = RecordEnd1;
								int AtFFrame1, AtFFrame2;
								AtFFrame1 = Compiler.c.AtF_Frame[2][Compiler.c.ReverseTrack[0]];
								AtFFrame2 = Compiler.c.AtF_Frame[2][Compiler.c.ReverseTrack[1]];
								Compiler.c.AtF_Frame[2][Compiler.c.ReverseTrack[0]] = AtFFrame2;
								Compiler.c.AtF_Frame[2][Compiler.c.ReverseTrack[1]] = AtFFrame1;
								string AnalyzeText1, AnalyzeText2;
								AnalyzeText1 = Compiler.c.FrameAnalyzeText[Compiler.c.ReverseTrack[0]];
								AnalyzeText2 = Compiler.c.FrameAnalyzeText[Compiler.c.ReverseTrack[1]];
								Compiler.c.FrameAnalyzeText[Compiler.c.ReverseTrack[0]] = AnalyzeText2;
								Compiler.c.FrameAnalyzeText[Compiler.c.ReverseTrack[1]] = AnalyzeText1;
							}
							//
							var AtFLog = "";
							{
								// Builds two reports, record span and `@F` position, which share
								// one message box.
								var RecordFrameLog = "";
								//
								// 録音開始から録音終了点までのフレーム数
								//
								for (int n = 0; n < 4; n++)
								{
									// A negative frame means that marker was not reached on that
									// track. The span is only reported when both start and end are
									// set.
									if (Compiler.c.AtF_Frame[0][n] >= 0 && Compiler.c.AtF_Frame[1][n] >= 0)
									{
										// `Math.Abs` makes the order of start and end irrelevant.
										// `"D7"` pads to seven digits: start 300 and end 1500 give
										// "0001200".
										var xFrame = Math.Abs(Compiler.c.AtF_Frame[1][n] - Compiler.c.AtF_Frame[0][n]);
										RecordFrameLog += "\tトラック " + Compiler.c.TrackCode[n] + "\t" + xFrame.ToString("D7") + "\r\n";
									}
								}
								// The heading is added only when at least one track reported a
								// span.
								if (RecordFrameLog != "") RecordFrameLog = "指定トラックの @F0 ～ @F1 のフレーム数は次の通りです。\r\n\r\n" + RecordFrameLog + "";

								var AtFFrameLog = "";
								//
								// 先頭から @F コマンドまでのフレーム数
								//
								for (int n = 0; n < 4; n++)
								{
									// Only tracks whose `@F` frame is 0 or more are listed, with
									// the same seven-digit padding.
									if (Compiler.c.AtF_Frame[2][n] >= 0)
									{
										AtFFrameLog += "\tトラック " + Compiler.c.TrackCode[n] + "\t" + Compiler.c.AtF_Frame[2][n].ToString("D7") + "\r\n";
									}
								}
								if (AtFFrameLog != "")
								{
									// When both reports exist, a blank-line gap is appended to the
									// first so that the two sections are separated in the combined
									// text.
									if (RecordFrameLog != "") RecordFrameLog += "\n\n";
									AtFFrameLog = "指定トラックの先頭から @F コマンドまでのフレーム数は次の通りです。\r\n\r\n" + AtFFrameLog + "";
								}
								if (RecordFrameLog != "" || AtFFrameLog != "")
								{
									// Either report stops playback. Its text is kept in `AtFLog`
									// for the status area.
									MessageBoxHelper.Show(RecordFrameLog + AtFFrameLog, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
									AtFLog = AtFLog + RecordFrameLog + AtFFrameLog;
									Success = false;
								}

								var AnalyzeFrameLog = "";
								//
								// @F3 から 8 個分の音符のフレーム数
								//
								for (int n = 0; n < 4; n++)
								{
									// Tracks with an empty analysis text are skipped.
									if (Compiler.c.FrameAnalyzeText[n] != "")
									{
										AnalyzeFrameLog += "\tトラック " + Compiler.c.TrackCode[n] + "\r\n" + Compiler.c.FrameAnalyzeText[n] + "\r\n";
									}
								}
								if (AnalyzeFrameLog != "")
								{
									AnalyzeFrameLog = "指定トラックの @F3 から 8 個分の音符のフレーム数は次の通りです。\r\n\r\n" + AnalyzeFrameLog + "";
									// The analysis gets its own message box. It is joined to any
									// earlier frame report with a blank line.
									MessageBoxHelper.Show(AnalyzeFrameLog, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
									if (AtFLog != "") AtFLog += "\r\n\r\n";
									AtFLog += AnalyzeFrameLog;
									Success = false;
								}

								// The status area is only updated when any frame or analysis text
								// was produced.
								if (AtFLog != "") UpdateStatus("演奏停止 / @F ログ出力", AtFLog);
							}
						}
						else
						{
							// When `Address` is not above 15, the result is treated as having no
							// playable data and playback is skipped.
							UpdateStatus("演奏データなし", "");
							Success = false;
						}
					}
					catch (Exception ex)
					{
						// Any exception in the block above is reported as a binary build failure,
						// its message is shown, and playback is not started.
						UpdateStatus("バイナリ生成エラー検出", "");
						Success = false;
						MessageBoxHelper.Show(ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
			//
			if (Success)
			{
				//
				if (WithoutCompile)
				{
					// With recompiling disabled, the current playback is stopped before the stored
					// result is played again.
					MusicStop();
				}
				//
				if (Button_Play.Text != "▷" || !PauseButtonEnable)
				{
					// Play time is reset unless the button shows the paused symbol and pausing is
					// enabled. In that case playback resumes from the paused position.
					PlayTime = 0;
					PastPlayTime = 0;
					PlayTimeOffset = 0;
				}
				//
				Button_Play.Text = PianoRollWindow.Button_Play.Text = "▶";
				// The piano roll receives the bar lines and notes after the loop copies were
				// added, so the repeats are drawn.
				PianoRollWindow.SetTitle(MMLFilePath);
				PianoRollWindow.SetBars(Compiler.c.PianoRollBars);
				PianoRollWindow.SetNotes(Compiler.c.PianoRollNotes);
				// 演奏開始時はピアノロールを右端にスクロール
				PianoRollWindow.SetAutoScroll(true);
				if (SubMenu_PianoRollEnableAfterCompile.Checked) ShowPianoRoll();
				//
				this.EditorFocusInhibit = !SubMenu_CompileAfterFocusMMLEditor.Checked;
				MusicPlay(JumpPoint);
				// When `BassStream` is 0 after `MusicPlay`, the method returns here and none of
				// the steps below run.
				if (BassStream == 0) return;
			}
			if (SubMenu_CompileAfterFocusMMLEditor.Checked) Editor.TextArea.Focus();
			// Markers are cleared both on success and when playback was skipped, before they are
			// rebuilt.
			ClearMarker();
			//
			//	マーカージャンプ先位置
			//
			if (!Compiler.c.FastForwardMode)
			{
				// Markers are rebuilt only when not in fast-forward mode. Each marker is made
				// twice, once for the main window (`false`) and once for the piano roll (`true`).
				JumpMarkerList = new MarkerList();
				PianoRollWindow.JumpMarkerList = new MarkerList();
				for (int xJline = 1; xJline < 6; xJline++)
				{
					// Only indices 1 to 5 are read, and a start time of 0 means that jump marker
					// is not set. Since `xJline` is always above 0 here, labels run from "J1" to
					// "J5".
					var theTick = Compiler.c.JumpStartTime[xJline];
					if (theTick != 0)
					{
						JumpMarkerList.Add(new Marker(this, theTick, "J" + (xJline > 0 ? xJline.ToString() : ""), Compiler.c.JumpStartLine[xJline], null, false));
						PianoRollWindow.JumpMarkerList.Add(new Marker(this, theTick, "J" + (xJline > 0 ? xJline.ToString() : ""), Compiler.c.JumpStartLine[xJline], null, true));
					}
				}
				SeekMarkerList = new MarkerList();
				PianoRollWindow.SeekMarkerList = new MarkerList();
				// Each seek marker entry supplies time (`Value`) and name (`Key`). The key also
				// looks up the editor line in `SeekMarkerLine`.
				foreach (var XSeekMarker in Compiler.c.SeekMarker)
				{
					SeekMarkerList.Add(new Marker(this, XSeekMarker.Value, XSeekMarker.Key, Compiler.c.SeekMarkerLine[XSeekMarker.Key], XSeekMarker.Key, false));
					PianoRollWindow.SeekMarkerList.Add(new Marker(this, XSeekMarker.Value, XSeekMarker.Key, Compiler.c.SeekMarkerLine[XSeekMarker.Key], XSeekMarker.Key, true));
				}
			}
			// Marks the compile as finished and stops the compile-time stopwatch.
			CompileProcessing = false;
			CompileTimeStopWatch.Stop();
		}
		//--------------------------------------------------------------------------------
		// （M）マーカークリア
		//--------------------------------------------------------------------------------
		private void ClearMarker()
		{
			// `?.` lets this run before any marker list has been created.
			JumpMarkerList?.Clear();
			SeekMarkerList?.Clear();
			PianoRollWindow.JumpMarkerList?.Clear();
			PianoRollWindow.SeekMarkerList?.Clear();
		}
		//--------------------------------------------------------------------------------
		// （M）再生位置の早送り／早戻し
		//--------------------------------------------------------------------------------
		public void MusicFastForwardRewind(int PlayTimeAdd)
		{
			// Seeking needs a compile result with a length above zero frames.
			if (Compiler != null && Compiler.c != null && Compiler.c.TotalFrame > 0)
			{
				// The song length in play-time units is `TotalFrame / 59.94`, less 0.1. Songs
				// under 96 frames (limit below 1.5) cannot be seeked.
				var SeekLimit = (Compiler.c.TotalFrame / 59.94 - 0.1);
				if (SeekLimit < 1.5) return;
				//
				PlayTimeStopWatch.Stop();
				// The play timer is re-enabled so that the position keeps advancing after the
				// seek.
				TimerStopFlag = false;
				PlayTimer.Enabled = true;
				// Folds any pending offset into the new position. Example: `PlayTime` 95, offset 0
				// and step 10 give 105; compared with `PastPlayTime` 95 that is more than 2 away,
				// so it becomes 95 + 10.
				PlayTime += PlayTimeOffset + PlayTimeAdd;
				// PastPlayTime is the position at the last play-timer tick or seek. A result more
				// than 2 s away from it means no tick has run since the last seek (PlayTime still
				// holds that target), so quick repeated presses step from the last target.
				if (PlayTimeAdd != 0 && Math.Abs(PlayTime - PastPlayTime) > 2)
				{
					PlayTime = PastPlayTime + PlayTimeAdd;
				}
				PastPlayTime = PlayTime;
				PlayTimeOffset = 0;
				// Rewinding below 0.6 is held at 0.6. For example, 1 minus 5 gives 0.6.
				if (PlayTime < 0.6) PlayTime = 0.6;
				// Past the limit, the whole song length moves into `PlayTimeOffset` and `PlayTime`
				// restarts at 0. With 5994 frames, limit 99.9, a target of 105 sets the offset to
				// 100.
				if (PlayTime > SeekLimit)
				{
					PlayTimeOffset = Compiler.c.TotalFrame / 59.94;
					PlayTime = 0;
				}
				// The stopwatch restarts from the new position before playback is re-seeked.
				PlayTimeStopWatch.Restart();
				PlayWithSetTime(false, true, false);
			}
		}
		#endregion
		#region BASIC/KSS ファイル保存
		//================================================================================
		// （M）BASIC/KSS ファイル保存
		//================================================================================
		//--------------------------------------------------------------------------------
		// （S）BSAVE ファイル保存
		//--------------------------------------------------------------------------------
		private void Click_BsaveFile(object sender, EventArgs e)
		{
			// Each save compiles again, so the file always matches the current editor text.
			if (Compile())
			{
				// Data compiled with fast-forward enabled is refused for BSAVE output.
				if (Compiler.c.FastForward)
				{
					MessageBoxHelper.Show("#FAST-FORWARD ヘッダ指定時、J コマンドを含む曲データは BSAVE 形式では保存できません。\n#FAST-FORWARD ヘッダ、または J コマンドを削除してから保存してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					UpdateStatus("バイナリ保存失敗", "");
					return;
				}
				// A compiler status containing the checked word also blocks saving and is shown to
				// the user.
				if (Compiler.c.Status != null && Compiler.c.Status.Contains("リピート"))
				{
					MessageBoxHelper.Show(Compiler.c.Status + "\nBSAVE 形式で保存する際は修正が必要となります。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					UpdateStatus("バイナリ保存失敗", "");
					return;
				}
				var sfd = new SaveFileDialog();
				sfd.Filter = "BSAVE 形式バイナリデータ (*.EVVETO;*.BIN;*.OBJ)|*.EVVETO;*.BIN;*.OBJ|すべてのファイル(*.*)|*.*";
				sfd.FilterIndex = 1;
				sfd.Title = "名前を付けて BSAVE 形式で保存";
				// The default name is the MML name in upper case with `.EVVETO`. A name set in the
				// compile result overrides it, and gets `.EVVETO` only when it has no dot. "SONG"
				// becomes "SONG.EVVETO", while "SONG.BIN" is kept.
				if (MMLFilePath != null) sfd.FileName = Path.GetFileNameWithoutExtension(MMLFilePath).ToUpper() + ".EVVETO";
				if (Compiler.c.BsaveFileName != null && Compiler.c.BsaveFileName != "")
				{
					string FName = Compiler.c.BsaveFileName;
					if (FName.IndexOf('.') < 0) FName += ".EVVETO";
					sfd.FileName = FName;
				}
				sfd.RestoreDirectory = true;
				var TopMostBackup = TopMost;
				// The form is made topmost while the dialog is open and restored afterwards,
				// whether or not the user saved.
				TopMost = true;
				if (sfd.ShowDialog(this) == DialogResult.OK)
				{
					BinarySave(sfd.FileName, MakeBsaveFile());
					UpdateStatus("バイナリ保存完了", Path.GetFileName(sfd.FileName));
				}
				TopMost = TopMostBackup;
			}
		}

		//--------------------------------------------------------------------------------
		// （S）定義データ BSAVE ファイル保存
		//--------------------------------------------------------------------------------
		private void Click_BsaveDefineFile(object sender, EventArgs e)
		{
			if (Compile())
			{
				// When `VoiceBinData` is null, the definitions are embedded in the song data and
				// there is nothing separate to save.
				if (Compiler.c.VoiceBinData == null)
				{
					MessageBoxHelper.Show("定義データは曲データに内包されています。\n定義データを保存するには、#ADDRESS-DEFINE を設定して、曲データから定義データを切り離してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				var sfd = new SaveFileDialog();
				sfd.Filter = "BSAVE 形式バイナリ定義データ (*.NDD;*.BIN;*.OBJ)|*.NDD;*.BIN;*.OBJ|すべてのファイル(*.*)|*.*";
				sfd.FilterIndex = 1;
				sfd.Title = "名前を付けて定義データを BSAVE 形式で保存";
				if (MMLFilePath != null) sfd.FileName = Path.GetFileNameWithoutExtension(MMLFilePath).ToUpper() + ".NDD";
				if (Compiler.c.BsaveFileName != null && Compiler.c.BsaveFileName != "")
				{
					// A name without a dot gets `.NDD`. An `.EVVETO` extension, in any case, is
					// swapped for `.NDD`, so "song.evveto" becomes "song.NDD". Other extensions
					// are kept. The first dot in the name decides where the extension starts.
					string FName = Compiler.c.BsaveFileName;
					if (FName.IndexOf('.') < 0) FName += ".NDD";
					else if (FName.Substring(FName.IndexOf('.')).ToUpper() == ".EVVETO") FName = FName.Substring(0, FName.IndexOf('.')) + ".NDD";
					sfd.FileName = FName;
				}
				sfd.RestoreDirectory = true;
				var TopMostBackup = TopMost;
				TopMost = true;
				if (sfd.ShowDialog(this) == DialogResult.OK)
				{
					BinarySave(sfd.FileName, MakeBsaveDefineFile());
					UpdateStatus("バイナリ保存完了", Path.GetFileName(sfd.FileName));
				}
				TopMost = TopMostBackup;
			}
		}

		//--------------------------------------------------------------------------------
		// （S）効果音 BSAVE ファイル保存 ＋ アセンブリソース保存
		//--------------------------------------------------------------------------------
		private void Click_BsaveSEFile(object sender, EventArgs e)
		{
			if (Compile())
			{
				// Without sound-effect data, nothing is saved.
				if (Compiler.c.SEData == null)
				{
					MessageBoxHelper.Show("効果音データが存在しません。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				//
				MessageBoxHelper.Show((Compiler.c.SEAddressAbsolute > 0) ?
					"各効果音のアドレスは、ログとアセンブリソースに出力します。\n\n#ADDRESS-SE ヘッダにより絶対アドレスが指定されているため、相対アドレステーブルは出力しません。" :
					"データの先頭に効果音の個数と各効果音の相対アドレステーブルを付加して出力します。\n#ADDRESS-SE ヘッダ未指定につき、相対アドレスでの出力となります。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
				//
				var sfd = new SaveFileDialog();
				sfd.Filter = "BSAVE 形式バイナリ効果音データ (*.NDS;*.BIN;*.OBJ)|*.NDS;*.BIN;*.OBJ|すべてのファイル(*.*)|*.*";
				sfd.FilterIndex = 1;
				sfd.Title = "名前を付けて効果音データを BSAVE 形式で保存";
				if (MMLFilePath != null) sfd.FileName = Path.GetFileNameWithoutExtension(MMLFilePath).ToUpper() + ".NDS";
				if (Compiler.c.BsaveFileName != null && Compiler.c.BsaveFileName != "")
				{
					string FName = Compiler.c.BsaveFileName;
					// Names are derived as for definition data, but with `.NDS`.
					if (FName.IndexOf('.') < 0) FName += ".NDS";
					else if (FName.Substring(FName.IndexOf('.')).ToUpper() == ".EVVETO") FName = FName.Substring(0, FName.IndexOf('.')) + ".NDS";
					sfd.FileName = FName;
				}
				sfd.RestoreDirectory = true;
				var TopMostBackup = TopMost;
				TopMost = true;
				if (sfd.ShowDialog(this) == DialogResult.OK)
				{
					// Topmost is restored before writing, because more message boxes follow. It is
					// restored again at the end of the method.
					TopMost = TopMostBackup;
					BinarySave(sfd.FileName, MakeBsaveSEFile());
					UpdateStatus("バイナリ保存完了", Path.GetFileName(sfd.FileName));
					//
					// アセンブリ M80 互換ソースファイル作成
					//
					string FilePath;
					// The listing goes next to the binary, named after it with `_SE.ASM`. "FX.NDS"
					// gives "FX_SE.ASM".
					FilePath = Path.Combine(Path.GetDirectoryName(sfd.FileName), Path.GetFileNameWithoutExtension(sfd.FileName)) + "_SE.ASM";
					bool AsmSave = true;
					// An existing listing is only overwritten after confirmation. Declining still
					// builds the address log, which is posted at the end.
					if (File.Exists(FilePath))
					{
						if (MessageBoxHelper.Show("バイナリファイルを保存しました。\nさらに、アセンブリソースファイルを保存します。\n\n" + Path.GetFileName(FilePath) + " は既に存在します。\n上書きしますか？", "アセンブリソースの保存の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
						{
							MessageBoxHelper.Show(Path.GetFileName(sfd.FileName) + "（バイナリ）のみ保存しました。\n" + Path.GetFileName(FilePath) + "（アセンブリソース）は保存しませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
							AsmSave = false;
						}
					}
					// `xAdrs` walks the data bytes from `SEAddressAbsolute`, so `xAdrs -
					// SEAddressAbsolute` is always the byte index `n`.
					int xAdrs = Compiler.c.SEAddressAbsolute;
					string s = ";====== NDP用効果音データ\n\n";
					string LogText = "";
					int SETableLen = 0;
					if (Compiler.c.SEAddressAbsolute > 0)
					{
						// With an absolute address, the listing starts with an `ORG` at that
						// address as five hex digits.
						s += "\tORG\t" + xAdrs.ToString("X5") + "H";
					}
					else
					{
						LogText = "#ADDRESS-SEヘッダが設定されていないため、各効果音の位置は相対アドレスで出力します。\n";
						s += ";" + LogText + ";また、先頭に相対アドレステーブルを付加します。";
						// Only non-negative entries in `SEAddress` count as effects.
						int XCount = 0;
						foreach (int xv in Compiler.c.SEAddress)
						{
							if (xv >= 0) XCount++;
						}
						s += "\n\n\n;------ 個数\n\nSE_NUM:\n\tDB\t" + XCount.ToString() + "\n\n\n;------ テーブル (相対アドレス)\n\nSE_TBL:\n";
						// The table holds one count byte plus two bytes per entry, so the data
						// starts `XCount * 2 + 1` bytes in. Three effects give 7, and offsets 0,
						// 10 and 25 become `DW 0007H`, `0011H` and `0020H`.
						SETableLen = XCount * 2 + 1;
						foreach (int xv in Compiler.c.SEAddress)
						{
							if (xv >= 0) s += "\tDW\t" + (xv + SETableLen).ToString("X4") + "H\n";
						}
					}
					s += "\n\n;------ データ";
					// Every data byte either starts a new labelled line, when an effect begins at
					// its index, or is appended to the current line after a comma.
					for (int n = 0; n < Compiler.c.SEData.Length; n++)
					{
						int XIndex = 0;
						bool CommaEnable = false;
						foreach (int SEOffset in Compiler.c.SEAddress)
						{
							// Labels use the entry's position in `SEAddress`, counting negative
							// entries too, so the numbers match the effect slots and not only the
							// existing effects.
							if (SEOffset == xAdrs - Compiler.c.SEAddressAbsolute)
							{
								s = s + "\n\nSE" + XIndex.ToString() + ":\t; ";
								LogText += "!S" + XIndex.ToString() + " : ";
								if (Compiler.c.SEAddressAbsolute > 0)
								{
									s += xAdrs.ToString("X5");
									LogText += xAdrs.ToString("X5");
								}
								else
								{
									// With `SEAddressAbsolute` at 0, the address shown is the byte
									// index plus the table length. Byte 10 with a 7-byte table
									// shows "+0011H".
									s += "+" + (xAdrs + SETableLen).ToString("X4");
									LogText += "+" + (xAdrs + SETableLen).ToString("X4");
								}
								s = s + "H\nDB\t" + Compiler.c.SEData[n].ToString();
								LogText += "H\n";
								CommaEnable = true;
							}
							XIndex++;
						}
						if (!CommaEnable) s = s + "," + Compiler.c.SEData[n].ToString();
						// Advances the address for the next byte, whether or not a label was
						// written.
						xAdrs++;
					}
					if (AsmSave)
					{
						// The listing is written only if the user allowed it or no file existed.
						File.WriteAllText(FilePath, s);
						UpdateStatus("アセンブリソース保存完了", Path.GetFileName(FilePath));
						MessageBoxHelper.Show(Path.GetFileName(sfd.FileName) + "（バイナリ）と " + Path.GetFileName(FilePath) + "（アセンブリソース）を保存しました。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					// The per-effect address log is posted even when the listing was not written.
					UpdateStatus("効果音アドレス", LogText);
				}
				TopMost = TopMostBackup;
			}
		}

		//--------------------------------------------------------------------------------
		// （S）新規 KSS 保存
		//--------------------------------------------------------------------------------
		private void Click_SaveNewKSSFile(object sender, EventArgs e)
		{
			if (Compile())
			{
				// KSS output refuses fast-forward data in the same way as BSAVE.
				if (Compiler.c.FastForward)
				{
					MessageBoxHelper.Show("#FAST-FORWARD ヘッダ指定時、J コマンドを含む曲データは KSS 形式では保存できません。\n#FAST-FORWARD ヘッダ、または J コマンドを削除してから保存してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					UpdateStatus("KSS バイナリ保存失敗", "");
					return;
				}
				var sfd = new SaveFileDialog();
				sfd.Filter = "KSS 形式 (*.KSS)|*.KSS|すべてのファイル(*.*)|*.*";
				sfd.FilterIndex = 1;
				sfd.Title = "名前を付けて KSS 形式で保存";
				// Unlike BSAVE, the default KSS name keeps the MML name's case and uses a
				// lower-case extension.
				if (MMLFilePath != null) sfd.FileName = Path.GetFileNameWithoutExtension(MMLFilePath) + ".kss";
				sfd.RestoreDirectory = true;
				var TopMostBackup = TopMost;
				TopMost = true;
				if (sfd.ShowDialog(this) == DialogResult.OK)
				{
					BinarySave(sfd.FileName, MakeKSS());
					UpdateStatus("KSS バイナリ保存完了", Path.GetFileName(sfd.FileName));
				}
				TopMost = TopMostBackup;
			}
		}

		//--------------------------------------------------------------------------------
		// （S）KSS 上書き保存
		//--------------------------------------------------------------------------------
		private void Click_OverwriteKSSFile(object sender, EventArgs e)
		{
			if (Compile())
			{
				if (Compiler.c.FastForward)
				{
					MessageBoxHelper.Show("#FAST-FORWARD ヘッダ有効時、J コマンドを含む曲データは KSS 形式では保存できません。\n#FAST-FORWARD ヘッダ、または J コマンドを削除してから保存してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					UpdateStatus("KSS バイナリ保存失敗", "");
					return;
				}
				// Overwriting needs a saved MML path to derive the output name from.
				if (MMLFilePath == null)
				{
					MessageBoxHelper.Show("MML ファイル名が設定されていません。\nMML を保存してから実行してください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					UpdateStatus("KSS バイナリ保存失敗 (ファイル名未設定)", "");
					return;
				}
				// The KSS goes next to the MML with its extension replaced, so "C:\mml\song.mml"
				// gives "C:\mml\song.kss". There is no dialog and no overwrite prompt.
				var OutputFilePath = Path.ChangeExtension(MMLFilePath, "kss");
				BinarySave(OutputFilePath, MakeKSS());
				UpdateStatus("KSS バイナリ保存完了", Path.GetFileName(OutputFilePath));
				EnableInformation();
			}
		}
		#endregion
		#region Click イベント処理
		//================================================================================
		// （M）Click イベント処理
		//================================================================================
		//--------------------------------------------------------------------------------
		// （S）演奏を停止（Ｆ３キー）
		//--------------------------------------------------------------------------------
		public void Click_MusicStop(object sender, EventArgs e)
		{
			// Stop shares `MusicPauseStop` with pause. The `false` argument selects stopping.
			MusicPauseStop(false);
		}

		//--------------------------------------------------------------------------------
		// （S）フォント一つ戻す（Ｆ６キー）
		//--------------------------------------------------------------------------------
		private void Click_FontSizeDown(object sender, EventArgs e)
		{
			// Keys step the font by 0.5, while the menu items step it by 4.
			ChangeFontSize(Editor.FontSize - 0.5);
		}
		private void Click_FontSizeDownMenu(object sender, EventArgs e)
		{
			ChangeFontSize(Editor.FontSize - 4);
		}

		//--------------------------------------------------------------------------------
		// （S）フォント一つ進む（Ｆ７キー）
		//--------------------------------------------------------------------------------
		private void Click_FontSizeUp(object sender, EventArgs e)
		{
			ChangeFontSize(Editor.FontSize + 0.5);
		}
		private void Click_FontSizeUpMenu(object sender, EventArgs e)
		{
			ChangeFontSize(Editor.FontSize + 4);
		}

		//--------------------------------------------------------------------------------
		// （S）フォント初期値（Ｆ８キー）
		//--------------------------------------------------------------------------------
		private void Click_FontSizeReset(object sender, EventArgs e)
		{
			// Resets the editor font size to 14.
			ChangeFontSize(14);
		}

		//--------------------------------------------------------------------------------
		// （S）フレームレート
		//--------------------------------------------------------------------------------
		private void Click_FrameRate(object sender, EventArgs e)
		{
			// The frame-rate index comes from the last character of the menu item's name. Names
			// must end in a digit, or `int.Parse` throws. "…2" selects index 2.
			if (!(sender is ToolStripMenuItem tSRItem)) return;

			FrameRate = int.Parse(tSRItem.Name.Substring(tSRItem.Name.Length - 1, 1));
			SetFrameRate();
		}
		public void SetFrameRate()
		{
			// The play timer interval is taken from `FrameRateList`. Only the menu item at the
			// chosen index among the four is checked, so a digit outside 0 to 3 leaves none
			// checked.
			PlayTimer.Interval = FrameRateList[FrameRate];
			for (int n = 0; n < 4; n++)
				SubMenu_FrameRate[n].Checked = (n == FrameRate);
		}
		#endregion
		#region Changeed イベント処理
		//================================================================================
		// （M）Changeed イベント処理
		//================================================================================
		//--------------------------------------------------------------------------------
		// （S）テキスト内容が編集されたときの処理
		//--------------------------------------------------------------------------------
		private void MML_TextChanged(object sender, EventArgs e)
		{
			// Any edit turns off play-position highlighting once and restores the normal track
			// colours.
			if (PlayHighlight)
			{
				PlayHighlight = false;
				ResetTrackColor();
			}
			//
			SetEdited(true);
			SetTitle(MMLFilePath);
			// With recompiling disabled, editing re-shows that status, since playback keeps using
			// the old compile.
			if (WithoutCompile) UpdateStatus(WithoutCompileStatus, "");

			// The sub viewer gets a full copy of the text on every change, but only while it is
			// visible.
			if (SubMMLViewerWindow.Visible) SubMMLViewerWindow.Editor.Document.Text = Editor.Text;
		}
		#endregion
		#region  イベント処理
		//================================================================================
		// （M）ウィンドウイベント処理
		//================================================================================
		//--------------------------------------------------------------------------------
		// （S）ウィンドウサイズ再設定処理
		//--------------------------------------------------------------------------------
		private void EVVETO_Resize(object sender, EventArgs e)
		{
			// Sizes and location are stored only in the Normal state, so maximized or minimized
			// bounds never replace the restore size.
			SetSize();
			if (WindowState == FormWindowState.Normal)
			{
				NormalClientSize = ClientSize;
				NormalLocation = Location;
			}
		}
		#endregion
		#region メニュークリックイベント処理
		//================================================================================
		// （M）メニュークリックイベント処理
		//================================================================================
		//--------------------------------------------------------------------------------
		// （S）シンタックスハイライト
		//--------------------------------------------------------------------------------
		private void Click_Highlight(object sender, EventArgs e)
		{
			SyntaxHighlight = !SyntaxHighlight;
			SetSyntaxHighlight();
		}
		//--------------------------------------------------------------------------------
		// （S）音名・休符のみ色付け
		//--------------------------------------------------------------------------------
		private void Click_NoteOnly(object sender, EventArgs e)
		{
			// Turning note-only colouring on or off also forces syntax highlighting on before it
			// is reapplied.
			SubMenu_NoteOnly.Checked = !SubMenu_NoteOnly.Checked;
			SyntaxHighlight = true;
			SetSyntaxHighlight();
		}

		//--------------------------------------------------------------------------------
		// （S）一時停止ボタンを有効／無効化
		//--------------------------------------------------------------------------------
		private void Click_PauseEnable(object sender, EventArgs e)
		{
			PauseButtonEnable = !PauseButtonEnable;
			SetPauseEnable();
		}

		//--------------------------------------------------------------------------------
		// （S）再コンパイル無効化オプション
		//--------------------------------------------------------------------------------
		private void Click_WithoutCompile(object sender, EventArgs e)
		{
			// The menu check and the status text follow the new state of the recompile option.
			WithoutCompile = !WithoutCompile;
			SubMenu_WithoutCompile.Checked = WithoutCompile;
			UpdateStatus(WithoutCompile ? WithoutCompileStatus : "再コンパイル有効", "");
		}

		//--------------------------------------------------------------------------------
		// （S）BIN フォーマット出力時、ヘッダ出力オプション
		//--------------------------------------------------------------------------------
		private void Click_OutputMetaData(object sender, EventArgs e)
		{
			// This option lives only in the menu item's check state, which is read elsewhere when
			// output is built.
			SubMenu_OutputMetaData.Checked = !SubMenu_OutputMetaData.Checked;
		}
		//--------------------------------------------------------------------------------
		// （S）行番号を表示
		//--------------------------------------------------------------------------------
		private void Click_ShowLineNumber(object sender, EventArgs e)
		{
			// The stored flag is inverted ("off"), so the check mark and both editors get its
			// negation.
			ShowOffEditorLineNumber = !ShowOffEditorLineNumber;
			SubMenu_ShowLineNumber.Checked = !ShowOffEditorLineNumber;
			Editor.ShowLineNumbers = !ShowOffEditorLineNumber;
			Editor2.ShowLineNumbers = !ShowOffEditorLineNumber;
		}
		//--------------------------------------------------------------------------------
		// （S）改行コードを表示
		//--------------------------------------------------------------------------------
		private void Click_ShowEnterMark(object sender, EventArgs e)
		{
			ShowEnterMark = !ShowEnterMark;
			SubMenu_ShowEnterMark.Checked = ShowEnterMark;
			// End-of-line marks are applied to both editors together.
			Editor.Options.ShowEndOfLine = ShowEnterMark;
			Editor2.Options.ShowEndOfLine = ShowEnterMark;
		}

		//--------------------------------------------------------------------------------
		// （S）演奏場所を見えるようにする
		//--------------------------------------------------------------------------------
		private void Click_VisiblePlayLine(object sender, EventArgs e)
		{
			VisiblePlayLine = !VisiblePlayLine;
			SubMenu_VisiblePlayLine.Checked = VisiblePlayLine;
			// The play-line label follows the option directly.
			PlayLineLabel.Visible = VisiblePlayLine;
		}

		//--------------------------------------------------------------------------------
		// （S）演奏中の行をハイライト
		//--------------------------------------------------------------------------------
		private void Click_ShowPlayTrack(object sender, EventArgs e)
		{
			ShowOffPlayTrack = !ShowOffPlayTrack;
			SubMenu_ShowPlayTrack.Checked = !ShowOffPlayTrack;
			// Turning play-track highlighting off resets track colours at once. Turning it on
			// waits for the next update.
			if (ShowOffPlayTrack)
			{
				ResetTrackColor();
			}
		}

		//--------------------------------------------------------------------------------
		// （S）タブマークを表示
		//--------------------------------------------------------------------------------
		private void Click_ShowTabMark(object sender, EventArgs e)
		{
			ShowTabMark = !ShowTabMark;
			SubMenu_ShowTabMark.Checked = ShowTabMark;
			// Tab marks are applied to both editors together.
			Editor.Options.ShowTabs = ShowTabMark;
			Editor2.Options.ShowTabs = ShowTabMark;
		}

		//--------------------------------------------------------------------------------
		// （S）２画面エディタ切り替え
		//--------------------------------------------------------------------------------
		private void Click_DualEditor(object sender, EventArgs e)
		{
			SubMenu_DualEditor.Checked = !SubMenu_DualEditor.Checked;
			// The main editor takes focus before the dual layout is rebuilt.
			Editor.TextArea.Focus();
			UpdateDualMode();
		}

		//--------------------------------------------------------------------------------
		// （S）ステータス表示を有効化
		//--------------------------------------------------------------------------------
		private void Click_Information(object sender, EventArgs e)
		{
			SubMenu_Information.Checked = !SubMenu_Information.Checked;
			// The layout is recalculated because the status area changes the space available.
			SetSize();
		}

		//--------------------------------------------------------------------------------
		// （S）カーソル位置の情報の有効化
		//--------------------------------------------------------------------------------
		private void Click_InformationEnable(object sender, EventArgs e)
		{
			// Only the check state is toggled; it is read elsewhere.
			SubMenu_InformationEnable.Checked = !SubMenu_InformationEnable.Checked;
		}

		//--------------------------------------------------------------------------------
		// （S）無効化オプション
		//--------------------------------------------------------------------------------
		private void Click_InformationDisable(object sender, EventArgs e)
		{
			// Only the check state is toggled; it is read elsewhere.
			SubMenu_InformationDisable.Checked = !SubMenu_InformationDisable.Checked;
		}

        //--------------------------------------------------------------------------------
        // （S）ピアノロールで演奏状態表示
        //--------------------------------------------------------------------------------
        private void Click_PianoRoll(object sender, EventArgs e)
        {
            // Opens the piano roll on demand, independent of the after-compile option.
            ShowPianoRoll();
        }

		//--------------------------------------------------------------------------------
		// （S）演奏時にピアノロールを表示オプション
		//--------------------------------------------------------------------------------
		private void Click_PianoRollEnable(object sender, EventArgs e)
		{
			// `CompilePlay` reads this check to decide whether to open the piano roll after
			// compiling.
			SubMenu_PianoRollEnableAfterCompile.Checked = !SubMenu_PianoRollEnableAfterCompile.Checked;
		}
		#endregion
	}
}
