/*
 * Compiles MML text into sound data in c.BGMData. Compile builds a new Core and sub-compilers,
 * registers the editor's 16 voices and rhythm voices, then TrackSeparete strips comments, marks
 * the caret with '\f', joins {…} blocks, handles header, macro, effect and voice lines, and
 * collects each track's MML tagged with '\0' plus a four-digit line number. Included voices not
 * yet defined are registered next, and CompileTracks runs two or three preliminary passes with
 * PreCompile set and then one final pass. Every step reports errors through c.Message, and Compile
 * stops at the first one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace evveto
{
	public partial class Compiler
	{
		/// <summary>
		/// These are replaced on every Compile call and all three sub-compilers share the same
		/// Core, so results of an earlier compile are gone once a new one starts.
		/// </summary>
		public Core c;
		public CompileVoice cv;      //@@命令コンパイル
		public CompileMML cm;
		public CompileRhythmMML cr;

		public Evveto Evveto;

		public Compiler(Evveto Evveto)
		{
			this.Evveto = Evveto;
		}

		/// <summary>
		/// MML をコンパイルして 音源データ をつくる
		/// </summary>
		public bool Compile(string Text, int CaretOffset = -1, bool SoloPlay = false, bool MutePlay = false, string MMLFilePath = null)
		{
			// A new Core per call means headers, macros, track flags and voice tables start from
			// whatever Core's constructor sets, never from the previous song.
			c = new Core();
			cv = new CompileVoice(c);
			cm = new CompileMML(c);
			cr = new CompileRhythmMML(c);
			cv.EnablePitchEnvelopePreset();

			c.MMLFilePath = MMLFilePath;

			// The sixteen voice slots are filled from the voice editor before any MML is read, so
			// voice lines in the MML are registered after these during TrackSeparete.
			for (int i = 0; i < 16; i++)
			{
				c.VoiceData.Add(new byte[0]);
				c.VoiceDataUsePM.Add(0);
				c.VoiceDataUseHENVHarfVolume.Add(false);
				string MML = Evveto.VoiceEditWindow.GenerateMML(i);
				cv.Registration(MML, -1);
				if (ErrorCheck())
				{
					return false;
				}
			}

			// 編集中のリズム音色ごとに コンパイル
			foreach (System.Collections.Generic.KeyValuePair<char, string> RhythmData in Evveto.RhythmVoiceEditWindow.RhythmDataList)
			{
				// Editor rhythm voices go through the same text syntax as MML definitions,
				// "@R:<code>=<data>".
				cv.Registration("@R:" + RhythmData.Key + "=" + RhythmData.Value, -1);
				if (ErrorCheck())
				{
					return false;
				}
			}


			// コンパイルタイミング調整のために MML から 行データ を参照する
			StringReader sr = new StringReader(Text);
			// MMLLine keeps every line, blank ones included, and LinesIndex gets each line's
			// length in the same order.
			List<string> MMLLine = new List<string>();
			c.LinesIndex = new List<int>();
			int CaretIndex = 0;
			while (sr.Peek() > -1)
			{
				string Line = sr.ReadLine();
				MMLLine.Add(Line);
				c.LinesIndex.Add(Line.Length);
				CaretIndex += Line.Length + 1;
			}
			sr.Close();

			// パートごとに分解
			int TargetIndex = -1;
			int TargetLineNumber = 0;
			// The caret may stand at the very end of the text; the default -1 gives TargetIndex -1,
			// so no cursor mark is set.
			if (CaretOffset <= Text.Length)
			{
				// 編集中の行の先頭の見出し文字の後ろを調べる 
				int LineStartIndex = -1;
				for (int i = 0; i < CaretOffset; i++)
				{
					if (Text[i] == '\n')
					{
						TargetLineNumber++;
						// LineStartIndex lands on the newline itself (-1 before the first line), so
						// TargetIndex is the caret's column.
						LineStartIndex = i;
					}
				}
				// Worked example: text "ab\ncd" with caret 4 finds the newline at 2, so
				// TargetLineNumber is 1 and TargetIndex is 4 - 2 - 1 = 1, the column between 'c'
				// and 'd'. For CaretOffset below -1 the difference is negative and TargetIndex
				// stays -1, so no caret mark is inserted.
				if (CaretOffset - LineStartIndex >= 0)
				{
					TargetIndex = CaretOffset - LineStartIndex - 1;
				}
			}

			// トラックの分解
			TrackSeparete(MMLLine, TargetIndex, TargetLineNumber,
				SoloPlay , MutePlay );

			if (ErrorCheck())
			{
				return false;
			}

			// Voices from #INCLUDE files only fill slots not already registered by the editor or
			// the MML; RegisteredVoice is indexed by the entry's position in VoiceMMLFromFile.
			if (c.VoiceMMLFromFile.Count > 0)
			{
				for (int i = 0; i < c.VoiceMMLFromFile.Count; i++)
				{
					if (!c.RegisteredVoice[i])
					{
						cv.Registration(c.VoiceMMLFromFile[i], -1);
					}
				}
			}
			if (c.RhythmVoiceMMLFromFile.Count > 0)
			{
				for (int i = 0; i < c.RhythmVoiceMMLFromFile.Count; i++)
				{
					// Index 3 is the rhythm code character after "@R:", and it is read only when
					// the length is above 3.
					if (c.RhythmVoiceMMLFromFile[i].Length > 3 &&
						c.RegisteredRhythmCode.IndexOf(c.RhythmVoiceMMLFromFile[i][3]) < 0)
					{
						cv.Registration(c.RhythmVoiceMMLFromFile[i], -1);
					}
				}
			}

			// トラックの時刻と ループ時刻を計算する
			c.RhythmVolume = new int[c.StoreRhythmCode.Length];
			// First preliminary pass with GetTimeCompile set, then a second with it cleared;
			// PreCompile stays true for both and for the optional third. Each CompileTracks call
			// starts from a new BGMData, so only the final pass's bytes remain.
			c.PreCompile = true;
			c.GetTimeCompile = true;
			CompileTracks();
			if (ErrorCheck())
			{
				return false;
			}
			c.GetTimeCompile = false;
			CompileTracks();

			if (ErrorCheck())
			{
				return false;
			}


			// 最大ループ数を取得するためにコンパイルする
			if (c.InfoCompile)
			{
				// The third preliminary pass runs only when something in the earlier passes set
				// InfoCompile.
				CompileTracks();
				if (ErrorCheck())
				{
					return false;
				}
			}

			// 指定位置を再生するとき、トラックの位置を確定する
			if (CaretOffset < -1)
			{
				// CaretOffset below -1 carries a jump number: -2 is jump 0, -3 is jump 1. With
				// SoloPlay only tracks whose SetJumpNumber[t, ix] is set will play; with MutePlay
				// exactly those are silenced. This replaces any TrackEnable set earlier by the
				// caret line or #MUTE/#SOLO.
				int ix = -CaretOffset - 1;
				if (SoloPlay)
				{
					c.TrackEnable = new bool[] { false, false, false, false };
					for (int t = 0; t < 4; t++)
					{
						if (c.SetJumpNumber[t, ix])
						{
							c.TrackEnable[t] = true;
						}
					}
				}
				if (MutePlay)
				{
					c.TrackEnable = new bool[] { true, true, true, true };
					for (int t = 0; t < 4; t++)
					{
						if (c.SetJumpNumber[t, ix])
						{
							c.TrackEnable[t] = false;
						}
					}
				}
			}

			// The preliminary passes may have changed these, so the final pass starts with every
			// rhythm volume at 15 and FadeOutLoopCount at 0.
			for (int i = 0; i < c.RhythmVolume.Length; i++) c.RhythmVolume[i] = 15;
			c.FadeOutLoopCount = 0;

			c.PreCompile = false;
			CompileTracks();     // 音源データ生成
			if (ErrorCheck())
			{
				return false;
			}

			// 総演奏時間を求める
			c.TotalFrame = 0;
			// TotalFrame is the largest TrackFrame plus BeforeLoopFrame where that is not
			// negative; any track with BeforeLoopFrame above -1 marks the song as looping.
			// Example: track A 300 with 120 gives 420, track B 500 with -1 gives 500, so
			// TotalFrame is 500.
			c.InfinityLoop = false;
			for (int t = 0; t < 4; t++)
			{
				if (c.BeforeLoopFrame[t, 0] > -1)
				{
					c.InfinityLoop = true;
				}

				int len = c.TrackFrame[t, 0] + Math.Max(c.BeforeLoopFrame[t, 0], 0);

				if (c.TotalFrame < len)
				{
					c.TotalFrame = len;
				}
			}
			// A fade-out count makes the song finite and adds (count - 1) copies of the longest
			// TrackFrame. Example: TotalFrame 500, longest TrackFrame 300, count 3 gives 500 + 600
			// = 1100.
			if (c.FadeOutLoopCount > 0)
			{
				c.InfinityLoop = false;
				int MaxTrackFrame = 0;
				for (int t = 0; t < 4; t++)
				{
					if (c.TrackFrame[t, 0] > MaxTrackFrame)
					{
						MaxTrackFrame = c.TrackFrame[t, 0];
					}
				}
				c.TotalFrame += MaxTrackFrame * (c.FadeOutLoopCount - 1);
			}
			return true;
		}

		/// <summary>
		/// True when a step left a message. Otherwise ErrorString is cleared, because steps set it
		/// before knowing whether they fail, as ReadHeader does for every header.
		/// </summary>
		private bool ErrorCheck()
		{
			if (c.Message != null)
			{
				return true;
			}
			c.ErrorString = "";
			return false;
		}

		/// <summary>
		/// コメントの除外
		/// </summary>
		private string CommentProcess(string Symbol, string Text)
		{
			// Only the first occurrence of Symbol and only the first quoted section are
			// considered. With ';': 'a;b' becomes 'a'; 'x"a;b"' is unchanged because the ';' lies
			// inside the quotes; 'x"a";b' becomes 'x"a"'.
			int SymbolIndex = Text.IndexOf(Symbol);
			if (SymbolIndex >= 0)
			{
				string[] SplitQuat = Text.Split('"');
				if (SplitQuat.Count() > 0)
				{
					if (SymbolIndex < SplitQuat[0].Length)
					{
						Text = Text.Substring(0, SymbolIndex);
					}
					else if (SplitQuat.Count() > 1 && SymbolIndex > SplitQuat[0].Length + SplitQuat[1].Length)
					{
						Text = Text.Substring(0, SymbolIndex);
					}
				}
				else
				{
					Text = Text.Substring(0, SymbolIndex);
				}
			}
			return Text;
		}

		/// <summary>
		/// JindexをSkipSearchの無い位置に移動する
		/// </summary>
		/// <param name="Command">検索するコマンド文字列</param>
		/// <param name="SkipMML">読み飛ばす文字の並び</param>
		/// <param name="Line">MMLの行文字列</param>
		/// <param name="Jindex">現在の位置</param>
		private int JindexSkipSearch(string Command, string SkipMML, string Line, int Jindex)
		{
			// Returns Jindex unchanged when Command is absent or starts after it; otherwise
			// returns one past the first non-skip character after Command, when that is at or
			// after Jindex. Example: Line "1  cde", Command "1", SkipMML " \t", Jindex 1: spaces
			// at 1 and 2 are skipped, 'c' at 3 stops the scan, and 4 is returned.
			int SearchStart = Line.IndexOf(Command);
			int ReturnIndex = SearchStart;
			if (SearchStart < 0 || Jindex < SearchStart)
			{
				return Jindex;
			}

			// 左端にリズムが指定されていたら スキップ処理を行わない
			string[] LeftSymbol = Line.Split(new char[] { ' ', '\t' });
			// A first blank-separated token containing 'R' returns the command's own position; a
			// line starting with a blank yields an empty first token and is not affected.
			if (LeftSymbol[0].IndexOf('R') > -1)
			{
				return SearchStart;
			}

			int TargetStart = SearchStart + Command.Length;
			for (int i = TargetStart; i < Line.Length; i++)
			{
				bool skip = false;
				for (int s = 0; s < SkipMML.Length; s++)
				{
					if (Line[i] == SkipMML[s])
					{
						skip = true;
						break;
					}
				}
				ReturnIndex = i;
				if (!skip) break;
			}

			// ReturnIndex の位置が Jindex の場所より移動している時は、ReturnIndex + 1 を返す
			if (Jindex <= ReturnIndex)
			{
				return ReturnIndex + 1;
			}
			return Jindex;
		}

		/// <summary>
		/// 効果音の定義位置を 効果音の使用箇所に書き込む
		/// </summary>
		private void WriteSEAddress(int SEAddressOffset = 0)
		{
			// SEUseAddress, SEUseLine and SEUseNumber are parallel lists read with the same index.
			// Each use site gets the effect's offset plus SEAddressOffset in the two bytes after
			// it, low byte first: SEAddress[5] = 0x20 with offset 0x3000 writes 0x20 then 0x30.
			// The first bad number stops the patching.
			if (c.SEUseAddress == null || c.SEUseAddress.Count == 0)
			{
				return;
			}


			int i = 0;
			foreach (int UseAddress in c.SEUseAddress)
			{
				c.LineNumber = c.SEUseLine[i];
				// [SE番号] を SEAddres テーブルから探す 番号指定
				int Number = c.SEUseNumber[i];
				c.ErrorParameter("!S", Number);

				if (Number < 1 || Number > 99)
				{
					c.RangeNotice("効果音の番号", 1, 99);
					return;
				}

				// CompileTracks fills SEAddress with -1 for all 100 numbers, so -1 means no effect
				// with that number was compiled.
				if (c.SEAddress[Number] < 0)
				{
					c.Message = Number + " 番の効果音は定義されていません。";
					return;
				}

				int s = c.SEAddress[Number] + SEAddressOffset;

				c.BGMData[UseAddress + 1] = (byte)(s & 255);
				c.BGMData[UseAddress + 2] = (byte)(s / 256);

				i++;
			}
		}

		/// <summary>
		/// マクロの展開処理
		/// $から数字0～9とアルファベット大文字を数値とみなせる間は
		/// 全て数値を含んだ一つの文字列とみなして判定する
		/// </summary>
		public void MacroDeploy(int TrackNumber = -1, int IndexOffset = 0)
		{
			// TrackSeparete calls this repeatedly, each time with c.Index on the first '$' left in
			// LineBuffer; because the body replaces the reference in place, macros named inside a
			// body are expanded on later calls.
			string Symbol = "";

			// 前から詰める必要あり
			if (c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t'))
			{
				c.Message = "$ と マクロ名との間に空白を含めることはできません。";
				c.ErrorString = "$";
				return;
			}

			int MacroPosition = c.Index;
			while (true)
			{
				// The index moves before each read; the name ends at the first character outside
				// 0–9 and A–Z or at the end of the buffer, so lowercase letters end a name.
				c.Index++;
				char code = c.Read1();
				if (c.Index >= c.LineBuffer.Length || 
					code < '0' || (code > '9' && code < 'A') || code > 'Z')
				{
					break;
				}
				Symbol += code;
			}

			c.UseMacroCount++;
			// UseMacroCount grows over the whole song, so deep or endless nesting stops after 5000
			// expansions.
			if (c.UseMacroCount > 5000)
			{
				c.Message = "1 曲中で使用できるマクロの回数は最大 5,000 回です。" +
							"\n" +
							"マクロ同士の相互呼び出しにより、無限ループしている恐れがあります。";
				c.ErrorString = "$";
				return;
			}

			if (Symbol == "")
			{
				c.Message = "マクロ名が指定されていません。";
				c.ErrorString = "$";
				return;
			}

			// マクロ名の取得
			string MacroMML;
			c.MacroMML.TryGetValue(Symbol, out MacroMML);
			if (MacroMML == null)
			{
				c.Message = "マクロ名 「 " + Symbol + " 」 は定義されていません。";
				c.ErrorString = "$" + Symbol;
				return;
			}

			// マクロ内での	相互呼び出しの検出
			List<string> ContainMacros = ContainsMacroName(MacroMML);
			foreach (string SubMacroName in ContainMacros)
			{
				try
				{
					if (ContainsMacroName(c.MacroMML[SubMacroName]).Contains(Symbol))
					{
						c.Message = "マクロ $" + Symbol
										 + " と $" + SubMacroName
										 + " の相互呼び出しにより、無限ループしています。";
						c.ErrorString = "$" + Symbol;
						break;
					}
				}
				catch { }
			}

			// Removes '$' plus the name and inserts the body at the same spot; c.Index is not
			// moved, and the caller searches again from the buffer start.
			c.LineBuffer = c.LineBuffer.Remove(MacroPosition, Symbol.Length + 1).Insert(MacroPosition, MacroMML);

			// 曲中でのマクロの展開箇所とそのマクロの行番号を記録 => テキストエディターで再生が止まっている箇所をハイライトするため
			MacroPointData Point = new MacroPointData();
			Point.Name = Symbol;
			Point.StartIndex = MacroPosition + IndexOffset;
			Point.EndIndex = MacroPosition + IndexOffset + MacroMML.Length + 1;
			Point.TrackNumber = TrackNumber;

			int MacroLine;
			c.MacroLine.TryGetValue(Symbol, out MacroLine);
			Point.MacroLine = MacroLine;

			// 同じマクロに連続する位置が渡ってきたときは、マクロ展開箇所を延長する
			if (c.MacroPoint.Count > 0)
			{
				// When the last span on the same track covers this position, this expansion
				// happened inside that earlier body, so the earlier span is lengthened by the net
				// growth instead. Example: '$A' replaced by "CDE" adds 3 - 1 - 1 = 1.
				MacroPointData LastPoint = c.MacroPoint[c.MacroPoint.Count - 1];

				int StartPosition = MacroPosition + IndexOffset;
				if (LastPoint.TrackNumber == TrackNumber && LastPoint.StartIndex <= StartPosition && LastPoint.EndIndex > StartPosition + 1)
				{
					int AddLength = MacroMML.Length - 1 - Symbol.Length;
					c.MacroPoint[c.MacroPoint.Count - 1].EndIndex += AddLength;
					return;
				}
			}

			// リストに追加
			c.MacroPoint.Add(Point);
		}

		/// <summary>
		/// Lists every name after a '$', in order and with repeats. The appended space closes a
		/// name at the very end. On a '$' that ends a name, i-- reads it again as a new start, so
		/// "$A$B" gives A and B; a '$' followed by a non-name character gives an empty entry.
		/// </summary>
		private List<string> ContainsMacroName(string MML)
		{
			MML += " ";
			List<string> Macros = new List<string>();
			string Symbol = "";

			bool Searching = false;
			for (int i = 0; i < MML.Length; i++)
			{
				// $1, $ABC等のマクロのみを判定するためにフラグを使用
				char Code = MML[i];
				if (Code == '$' && !Searching)
				{
					Searching = true;
				}
				else
				{
					if (Searching)
					{
						if (i > MML.Length - 1 || Code < '0' || (Code > '9' && Code < 'A') || Code > 'Z')
						{
							Macros.Add(Symbol);
							Searching = false;
							Symbol = "";

							if (Code == '$')
							{
								i--;
								continue;
							}
						}
					}

					if (Searching)
					{
						Symbol += Code;
					}
				}
			}

			return Macros;
		}
		// TrackSeparete が分けた R, 1, 2, 3 の MML と、効果音番号ごとの MML
		private string[] TrackMML;
		/// <summary>
		/// Song tracks start as empty strings and are always compiled; an effect's track stays null
		/// when no line names it, and CompileSound skips it.
		/// </summary>
		private SortedDictionary<int, string[]> SEMML;

		/// <summary>
		/// MML をトラックごとに分解し、定義行・ヘッダ・マクロを処理する
		/// </summary>
		internal void TrackSeparete(List<string> MMLLine, int TargetIndex, int TargetLineNumber, bool SoloPlay, bool MutePlay)
		{
			TrackMML = new string[] { "", "", "", "" };
			SEMML = new SortedDictionary<int, string[]>();
			c.TrackNameLength = new List<int>();
			// Group 1 is one to four of 1, 2, 3, R, r after leading blanks, and must be followed
			// by a blank, the '\f' caret mark or the line end. "  R1 cde" matches "  R1"; "R1cde"
			// does not match at all.
			var TrackPrefix = new System.Text.RegularExpressions.Regex(@"^[\t ]*([123Rr]{1,4})(?=[\t \f]|$)");

			// コメントを除き、カーソル位置に '\f' を入れる
			List<string> Lines = new List<string>();
			bool InComment = false;
			for (int i = 0; i < MMLLine.Count; i++)
			{
				string Line = "";
				string Rest = MMLLine[i];
				while (Rest != "")
				{
					int p = Rest.IndexOf(InComment ? "*/" : "/*");
					if (!InComment)
					{
						Line += p < 0 ? Rest : Rest.Substring(0, p);
					}
					Rest = p < 0 ? "" : Rest.Substring(p + 2);
					InComment = p < 0 ? InComment : !InComment;
				}
				// ';' comments are cut first, then '//', each keeping a marker that sits inside
				// the first quoted section.
				Line = CommentProcess("//", CommentProcess(";", Line));
				var Match = TrackPrefix.Match(Line);
				// One entry per source line, 0 when there is no track name, so it can be indexed
				// by line number - 1 as LineColorizer does.
				c.TrackNameLength.Add(Match.Success ? Match.Length : 0);
				// Only the caret line, and only if it starts with a track name, gets '\f'. The
				// mark is moved past the name and blanks, then past digits, '.', '^' and '%' so a
				// number is not split. Example: "1 c16 d" with caret at column 3 moves to 5,
				// giving "1 c16\f d".
				if (i == TargetLineNumber && TargetIndex >= 0 && Match.Success)
				{
					// トラック名と空白の上のカーソルは、最初の MML の文字の位置にする
					int Jindex = Math.Min(TargetIndex, Line.Length);
					int Skipped = JindexSkipSearch(Match.Groups[1].Value, " \t", Line, Jindex);
					Jindex = Skipped > Jindex ? Skipped - 1 : Jindex;
					while (Jindex < Line.Length && "0123456789.^%".IndexOf(Line[Jindex]) >= 0)
					{
						Jindex++;
					}
					Line = Line.Insert(Math.Max(Jindex, Match.Length), "\f");
					// カーソル行のトラックだけを鳴らす / 消す
					if (SoloPlay || MutePlay)
					{
						for (int t = 0; t < 4; t++)
						{
							// XOR with MutePlay: solo enables exactly the named tracks and mute
							// disables exactly those. For "13" with SoloPlay: R off, 1 on, 2 off,
							// 3 on.
							c.TrackEnable[t] = MutePlay ^ Match.Groups[1].Value.ToUpper().Contains("R123"[t]);
						}
					}
				}
				Lines.Add(Line);
			}

			for (int i = 0; i < Lines.Count; i++)
			{
				// { … } で囲まれた複数行はひとつの文
				int First = i;
				// A line with '{' is joined by spaces with the following lines up to the first one
				// containing '}'; only the first and last pieces lose their braces.
				// MultiLineStartLine maps each continuation line to the first line, and i ends on
				// the last line, so ErrorLine points there.
				List<string> Pieces = new List<string> { Lines[i] };
				if (Lines[i].Contains("{"))
				{
					Pieces[0] = Lines[i].Replace("{", "");
					while (!Lines[i].Contains("}"))
					{
						if (++i >= Lines.Count)
						{
							c.Message = "「 { 」に対応する「 } 」がありません。";
							c.ErrorString = "{";
							c.ErrorLine = First + 1;
							return;
						}
						Pieces.Add(Lines[i]);
						c.MultiLineStartLine[i + 1] = First + 1;
					}
					Pieces[Pieces.Count - 1] = Pieces[Pieces.Count - 1].Replace("}", "");
				}
				string Text = string.Join(" ", Pieces).Trim(' ', '\t');
				string Upper = Text.ToUpper().Replace('\t', ' ');
				c.ErrorLine = i + 1;
				if (Text == "")
				{
					continue;
				}
				// The first character picks the kind of statement, tested in this order; Upper,
				// the upper-cased text with tabs as spaces, is used for every definition body.
				if (Text[0] == '#')
				{
					ReadHeader(Text);
				}
				else if (Text[0] == '$' || Text[0] == '?')
				{
					// $名前=MML はマクロ、?名前=MML,MML,… はステップマクロの定義
					int e = Upper.IndexOf('=');
					// The name is the text between the lead character and '=', trimmed, so "$ab =
					// C" defines AB with the body " C".
					string Name = e < 0 ? "" : Upper.Substring(1, e - 1).Trim();
					if (Name == "" || Name.Any(ch => ch < '0' || (ch > '9' && ch < 'A') || ch > 'Z'))
					{
						c.Message = (Text[0] == '$' ? "マクロ" : "ステップマクロ") + "の定義は 「 " + Text[0] + "＜名前＞=＜MML＞ 」 の書式で、名前には 0～9, A～Z を使用できます。";
						c.ErrorString = Text;
						return;
					}
					if (Text[0] == '$')
					{
						// Redefining a name replaces the earlier body and line.
						c.MacroMML[Name] = Upper.Substring(e + 1);
						c.MacroLine[Name] = First + 1;
					}
					else
					{
						c.StepMacroMML[Name] = Upper.Substring(e + 1).Split(',').ToList();
					}
				}
				else if (Upper.StartsWith("!S"))
				{
					// !S番号=トラック名 MML は効果音の定義
					int e = Upper.IndexOf('=');
					int Number;
					// The number lies between "!S" and '='. "!S5=R1 C" gives number 5 and adds "
					// C" to tracks R and 1 of effect 5; later lines with the same number add to
					// the same effect.
					var Match = TrackPrefix.Match(e < 0 ? "" : Upper.Substring(e + 1));
					if (e < 0 || !int.TryParse(Upper.Substring(2, e - 2), out Number) || !Match.Success)
					{
						c.Message = "効果音の定義は 「 !S＜番号＞=＜トラック名＞ ＜MML＞ 」 の書式です。";
						c.ErrorString = "!S";
						return;
					}
					if (Number < 1 || Number > 99)
					{
						c.RangeNotice("効果音の番号", 1, 99);
						c.ErrorString = "!S" + Number;
						return;
					}
					if (!SEMML.ContainsKey(Number))
					{
						SEMML[Number] = new string[4];
					}
					AddTrackMML(SEMML[Number], Match.Groups[1].Value, First, new List<string> { Upper.Substring(e + 1 + Match.Length) });
				}
				else if (Upper[0] == '@' || Upper.StartsWith("VS") || Upper.StartsWith("QS"))
				{
					cv.Registration(Upper, i, Text[0], true);
					if (c.Message != null)
					{
						return;
					}
				}
				else
				{
					// The track name is cut from the first piece only; the other pieces of a {…}
					// block go to the same tracks, each tagged with its own line.
					var Match = TrackPrefix.Match(Pieces[0]);
					if (!Match.Success)
					{
						c.Message = "行頭にトラック名 (R, 1, 2, 3) がありません。";
						c.ErrorString = Text.Split(' ', '\t')[0];
						return;
					}
					Pieces[0] = Pieces[0].Substring(Match.Length);
					AddTrackMML(TrackMML, Match.Groups[1].Value, First, Pieces);
				}
				if (c.Message != null)
				{
					return;
				}
			}
			// From here on, error lines come from the '\0' tags inside the track text.
			c.ErrorLine = 0;

			// マクロを展開する
			foreach (string[] Tracks in new[] { TrackMML }.Concat(SEMML.Values))
			{
				for (int t = 0; t < 4; t++)
				{
					c.LineBuffer = Tracks[t] ?? "";
					int p;
					while ((p = c.LineBuffer.IndexOf('$')) >= 0)
					{
						c.Index = p;
						MacroDeploy(t);
						if (c.Message != null)
						{
							c.TrackIndex = t;
							c.ErrorLine = c.LineBuffer.LastIndexOf('\0', p) >= 0 ? int.Parse(c.LineBuffer.Substring(c.LineBuffer.LastIndexOf('\0', p) + 1, 4)) : 0;
							return;
						}
					}
					Tracks[t] = Tracks[t] == null ? null : c.LineBuffer;
				}
			}

			// Applies #TRACK after macro expansion, swapping two of song tracks 1–3; effects are
			// not swapped. Both entries must be above 0.
			if (c.ReverseTrack[0] > 0 && c.ReverseTrack[1] > 0)
			{
				string Temp = TrackMML[c.ReverseTrack[0]];
				TrackMML[c.ReverseTrack[0]] = TrackMML[c.ReverseTrack[1]];
				TrackMML[c.ReverseTrack[1]] = Temp;
			}
		}

		/// <summary>
		/// トラック名の各トラックに、行番号 ('\0' + 4 桁) を付けた MML を加える
		/// </summary>
		private void AddTrackMML(string[] Tracks, string Names, int First, List<string> Pieces)
		{
			foreach (char Name in Names.ToUpper().Distinct())
			{
				int t = "R123".IndexOf(Name);
				for (int k = 0; k < Pieces.Count; k++)
				{
					Tracks[t] += "\0" + (First + k + 1).ToString("D4") + Pieces[k].ToUpper().Replace('\t', ' ');
				}
			}
		}

		/// <summary>
		/// # で始まるヘッダを読む。名前の区切りの - と _ は省略できる
		/// </summary>
		private void ReadHeader(string Text)
		{
			// The header name is everything up to the first blank; after upper-casing and removing
			// '-' and '_' it is matched by prefix, so "#TEMPO" and "#TEMP" both set the tempo.
			string[] sp = Text.Split(new[] { ' ', '\t' }, 2);
			string Name = sp[0].ToUpper().Replace("-", "").Replace("_", "");
			string Value = sp.Length > 1 ? sp[1].Trim() : "";
			// Surrounding double quotes are removed only when both ends have one.
			if (Value.Length > 1 && Value.StartsWith("\"") && Value.EndsWith("\""))
			{
				Value = Value.Substring(1, Value.Length - 2);
			}
			// Set for every header, which is why ErrorCheck clears it when no message follows.
			c.ErrorString = sp[0];
			decimal Number;
			// A value that is not a number leaves Number 0, which numeric headers then range-check
			// as 0. #TIMEBASE 24 stores 3600 / 24 = 150 as InitialTempo, and a 0 is divided as 1.
			decimal.TryParse(Value, out Number);
			// The five metadata headers fill MetaData slots 0–4 in this order.
			string[] Meta = { "#TITL", "#COMP", "#ARRA", "#PROG", "#MEMO" };
			for (int i = 0; i < Meta.Length; i++)
			{
				if (Name.StartsWith(Meta[i]))
				{
					c.MetaData[i] = Value;
					return;
				}
			}
			// Prefixes are tested in order, so a longer name sharing a prefix must come first, as
			// #KEYSIGN does before #KEYS.
			if (Name.StartsWith("#BSAV")) c.BsaveFileName = Value;
			else if (Name.StartsWith("#ADDRESSD")) c.DefineAddressAbsolute = ReadAddress(Value);
			else if (Name.StartsWith("#ADDRESSS")) c.SEAddressAbsolute = ReadAddress(Value);
			else if (Name.StartsWith("#ADJUSTPI")) c.AdjustPianoRoll = (int)Number;
			else if (Name.StartsWith("#RHYTHMA")) c.UseRhythmAllAlphabet = true;
			else if (Name.StartsWith("#RESETV")) c.DefaultVibrato = 1;
			else if (Name.StartsWith("#RESETP")) c.DefaultPitchEnvelope = 1;
			else if (Name.StartsWith("#SKIPSE")) c.SkipSE = true;
			else if (Name.StartsWith("#SKIPD")) c.SkipDefine = true;
			else if (Name.StartsWith("#SKIPF")) c.SkipF = true;
			else if (Name.StartsWith("#DEFA")) c.DefaultOn = false;
			else if (Name.StartsWith("#FAST")) c.FastForwardMode = true;
			else if (Name.StartsWith("#SHAR")) c.SharpFrameMode = true;
			else if (Name.StartsWith("#JUMP")) c.JumpOffset = (double)Number;
			else if (Name.StartsWith("#SEEK")) c.StartTime = (double)Number;
			else if (Name.StartsWith("#RAND") || Name.StartsWith("#SEED")) c.SetRandomSeed((int)Number);
			else if (Name.StartsWith("#OCTA"))
			{
				c.Command_OctaveDown = '>';
				c.Command_OctaveUp = '<';
			}
			else if (Name.StartsWith("#MUTE") || Name.StartsWith("#SOLO"))
			{
				for (int t = 0; t < 4; t++)
				{
					// Headers are read after the caret line set its solo or mute flags, so
					// #MUTE/#SOLO replaces them; #MUTE turns off the named tracks and #SOLO leaves
					// only those on.
					c.TrackEnable[t] = Name.StartsWith("#MUTE") ^ Value.ToUpper().Contains("R123"[t]);
				}
			}
			else if (Name.StartsWith("#TRAC"))
			{
				var Tracks = Value.Where(ch => ch >= '1' && ch <= '3').ToArray();
				if (Tracks.Length != 2)
				{
					c.Message = "入れ替えるトラックを 2 つ (1 ～ 3) 指定してください。";
					return;
				}
				// Only the digits 1–3 in the value count: "#TRACK 1,3" gives {1, 3}, and any other
				// count of such digits is an error.
				c.ReverseTrack = new[] { Tracks[0] - '0', Tracks[1] - '0' };
			}
			else if (Name.StartsWith("#KEYSIGN"))
			{
				c.LineBuffer = Value.ToUpper().Replace(" ", "").Replace("\t", "");
				c.Index = -1;
				c.InitialKeySign = c.SetKeySignSub();
			}
			else if (Name.StartsWith("#TEMP")) c.InitialTempo = HeaderValue("テンポ", Number, 1, 999);
			else if (Name.StartsWith("#TIME")) c.InitialTempo = 3600 / Math.Max(HeaderValue("タイムベース", Number, 4, 100), 1);
			else if (Name.StartsWith("#TRAN")) c.InitialKeyShift = (int)HeaderValue("トランスポーズの値", Number, -84, 84);
			else if (Name.StartsWith("#KEYS")) c.InitialRelativeKeyShift = (int)HeaderValue("相対トランスポーズの値", Number, -24, 24);
			else if (Name.StartsWith("#REPE")) c.InitialRepeatMode = (int)HeaderValue("リピートモード", Number, 0, 2);
			else if (Name.StartsWith("#VOF")) c.InitialVolumeOffset = (int)HeaderValue("音量オフセット値", Number, -15, 15);
			else if (Name.StartsWith("#RVO"))
			{
				int Offset = (int)HeaderValue("リリース音量オフセット値", Number, -15, 15);
				// One offset is copied into all five ReleaseVolumeOffset entries.
				for (int t = 0; t < 5; t++) c.ReleaseVolumeOffset[t] = Offset;
			}
			else if (Name.StartsWith("#INCL")) IncludeVoice(Value);
			else c.Message = "ヘッダ 「 " + sp[0] + " 」 は存在しません。";
		}

		/// <summary>
		/// Out-of-range numbers are reported through RangeNotice but still returned unchanged.
		/// </summary>
		private decimal HeaderValue(string Name, decimal Number, int Min, int Max)
		{
			if (Number < Min || Number > Max)
			{
				c.RangeNotice(Name, Min, Max);
			}
			return Number;
		}

		/// <summary>
		/// 10 進数、または &amp;H / 0x で始まる 16 進数のアドレス
		/// </summary>
		private int ReadAddress(string Value)
		{
			// "&H1000", "0x1000" and "4096" all give 4096. A value that fails to parse leaves
			// Address 0 and raises the range notice.
			string Hex = Value.ToUpper().StartsWith("&H") || Value.ToUpper().StartsWith("0X") ? Value.Substring(2) : null;
			int Address;
			if (!(Hex != null ? int.TryParse(Hex, System.Globalization.NumberStyles.HexNumber, null, out Address) : int.TryParse(Value, out Address)) || Address < 0 || Address > 0xffff)
			{
				c.RangeNotice("アドレス", 0, 0xffff);
			}
			return Address;
		}

		/// <summary>
		/// #INCLUDE-VOICE の音色ファイル (.ndv) またはリズム音色ファイル (.ndr) を読み込む
		/// </summary>
		private void IncludeVoice(string FileName)
		{
			// Relative to the MML file's folder, or to the current directory when no file path is
			// set.
			string FilePath = Path.Combine(c.MMLFilePath == null ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(c.MMLFilePath), FileName);
			if (!File.Exists(FilePath))
			{
				c.Message = "ファイル 「 " + FileName + " 」 が見つかりません。";
				return;
			}
			string[] FileLines = File.ReadAllText(FilePath).Replace("\r", "").Split('\n');
			// Any file not ending in .ndv, in any letter case, is taken as rhythm voices: its
			// non-blank lines are stored as they are and registered later in Compile.
			if (!FilePath.ToLower().EndsWith(".ndv"))
			{
				c.RhythmVoiceMMLFromFile.AddRange(FileLines.Where(l => l.Trim() != ""));
				return;
			}
			// 1 行 1 音色 「 ループ開始,ループ終了,音量の 16 進数 」 (VoiceEditor と同じ形式)
			for (int i = 0; i < 16 && i < FileLines.Length; i++)
			{
				string[] Items = FileLines[i].Split(',');
				int LoopStart, LoopEnd;
				if (Items.Length < 3 || !int.TryParse(Items[0], out LoopStart) || !int.TryParse(Items[1], out LoopEnd))
				{
					c.Message = "音色ファイル 「 " + FileName + " 」 が壊れています。";
					return;
				}
				// Data is padded with '0' to reach the loop end, and characters after the loop end
				// are dropped. Example: line "2,4,0123456" gives "@0=01L234"; "2,4,12" pads to
				// "12000" and gives "@0=12L000".
				string Data = Items[2].Trim().PadRight(Math.Max(LoopStart, LoopEnd) + 1, '0');
				c.VoiceMMLFromFile.Add("@" + i + "=" + Data.Substring(0, Math.Min(LoopStart, LoopEnd)) + "L" + Data.Substring(Math.Min(LoopStart, LoopEnd), Math.Abs(LoopEnd - LoopStart) + 1));
			}
		}

		/// <summary>
		/// 1 パス分のコンパイル。曲のトラック、定義データ、効果音の順に BGMData へ書き込む
		/// </summary>
		internal void CompileTracks()
		{
			// ヘッダ: トラック R, 1, 2, 3 と定義データへのオフセット、11 バイト目 bit0 はループなし
			c.BGMData = new byte[0x4000];
			// Every pass starts from a zeroed 0x4000-byte buffer with data written from address
			// 12, and resets effect and pitch state, so passes never add to each other.
			c.BGMData[11] = 1;
			c.Address = 12;
			c.StartAddress = 0;
			c.SoundId = 0;
			c.VoiceBinData = null;
			c.SEData = null;
			c.SEAddress = Enumerable.Repeat(-1, 100).ToArray();
			c.SEUseAddress.Clear();
			c.SEUseLine.Clear();
			c.SEUseNumber.Clear();
			c.ParameterText.Clear();
			c.SelectStepMacroName = new string[4, 3];
			c.HardwareEnvelopeOctave = 3;
			c.HardwareEnvelopeDetune = 0;
			c.HardwareEnvelopeKeyShift = 0;
			c.UseRhythmTrackAtC = 2;
			c.InitializePitchTable();
			if (!CompileSound(TrackMML))
			{
				return;
			}

			// Voice data follows the song tracks. With an absolute #ADDRESSD address it is copied
			// to VoiceBinData and cleared from BGMData, and Address rewinds so effects start where
			// it was.
			int DefineStart = c.Address;
			cv.GenerateBinaryVoice();
			if (c.DefineAddressAbsolute > 0)
			{
				c.VoiceBinData = c.BGMData.Skip(DefineStart).Take(c.Address - DefineStart).ToArray();
				Array.Clear(c.BGMData, DefineStart, c.VoiceBinData.Length);
				c.Address = DefineStart;
			}

			// 効果音: 番号ごとに R, 1, 2, 3 のオフセット (8 バイト) とトラックのデータ
			// 効果音の行は再生行とピアノロールに記録しない
			int[] LoopAddress = (int[])c.LoopAddress.Clone();
			// Saved before effects compile and restored afterwards, together with LoopAddress, so
			// the song's values are what later code sees.
			bool GetTimeCompile = c.GetTimeCompile;
			c.GetTimeCompile = false;
			int SEStart = c.Address;
			foreach (var SE in SEMML)
			{
				if (c.SkipSE)
				{
					break;
				}
				c.SoundId = SE.Key;
				c.StartAddress = c.Address;
				// Each effect starts with an 8-byte block, and SEAddress stores its offset from
				// SEStart: the first effect is 0, and if it takes 40 bytes the next is 40.
				c.SEAddress[SE.Key] = c.Address - SEStart;
				c.Address += 8;
				if (!CompileSound(SE.Value))
				{
					return;
				}
			}
			c.LoopAddress = LoopAddress;
			c.GetTimeCompile = GetTimeCompile;
			c.SoundId = 0;
			c.StartAddress = 0;
			// Effect bytes are copied to SEData and Address rewinds to SEStart; they remain in
			// BGMData unless #ADDRESSS gave an absolute address, in which case they are cleared.
			if (c.Address > SEStart)
			{
				c.SEData = c.BGMData.Skip(SEStart).Take(c.Address - SEStart).ToArray();
				c.Address = SEStart;
				if (c.SEAddressAbsolute > 0)
				{
					Array.Clear(c.BGMData, SEStart, c.SEData.Length);
				}
			}
			if (c.Message == null)
			{
				// Use sites are patched with the absolute effect address when set, else with
				// SEStart, the effects' position inside BGMData.
				WriteSEAddress(c.SEAddressAbsolute > 0 ? c.SEAddressAbsolute : SEStart);
			}
			if (c.Message != null)
			{
				c.ErrorLine = c.LineNumber;
			}
			c.FastForward = c.FastForwardMode && c.UseJ.Any(u => u);
		}

		/// <summary>
		/// トラック 0 をリズム、1 ～ 3 を PSG としてコンパイルする。効果音で使わないトラックは飛ばす
		/// </summary>
		private bool CompileSound(string[] Tracks)
		{
			// Track 0 uses the rhythm compiler and 1–3 the PSG compiler, each between StartTrack
			// and EndTrack; the first error records c.LineNumber as ErrorLine and skips the rest.
			for (int t = 0; t < 4; t++)
			{
				if (Tracks[t] == null)
				{
					continue;
				}
				c.TrackIndex = t;
				c.LineBuffer = Tracks[t];
				c.StartTrack(false);
				if (t == 0)
				{
					cr.Compile();
				}
				else
				{
					cm.Compile();
				}
				if (c.Message != null)
				{
					c.ErrorLine = c.LineNumber;
					return false;
				}
				c.EndTrack(true);
			}
			return c.Message == null;
		}
	}
}
