using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace evveto
{
	public partial class Compiler
	{
		public Core c;
		public CompileVoice cv;      //@@命令コンパイル
		public CompileMML cm;
		public CompileRhythmMML cr;

		public Evveto Evveto;

		/// <summary>
		/// Keeps the owning form so Compile can read the voice and rhythm editors at compile time.
		/// </summary>
		public Compiler(Evveto Evveto)
		{
			this.Evveto = Evveto;
		}

		/// <summary>
		/// MML をコンパイルして 音源データ をつくる
		/// </summary>
		public bool Compile(string Text, int CaretOffset = -1, bool SoloPlay = false, bool MutePlay = false, string MMLFilePath = null)
		{
			// A fresh Core per call, so no state from an earlier compile carries over.
			c = new Core();
			cv = new CompileVoice(c);
			cm = new CompileMML(c);
			cr = new CompileRhythmMML(c);

			c.MMLFilePath = MMLFilePath;

			// Registers the 16 voices from the voice editor first; a voice later found in a file
			// is only registered if its slot is still unregistered.
			for (int i = 0; i < 16; i++)
			{
				c.VoiceData.Add(new byte[0]);
				c.VoiceDataUsePM.Add(0);
				c.VoiceDataUseHENVHarfVolume.Add(false);
				string MML = Evveto.VoiceEditWindow.GenerateMML(i);
				cv.Registration(MML);
				if (ErrorCheck())
				{
					return false;
				}
			}

			// 編集中のリズム音色ごとに コンパイル
			foreach (System.Collections.Generic.KeyValuePair<char, string> RhythmData in Evveto.RhythmVoiceEditWindow.RhythmDataList)
			{
				cv.Registration("@R:" + RhythmData.Key + "=" + RhythmData.Value);
				if (ErrorCheck())
				{
					return false;
				}
			}


			// コンパイルタイミング調整のために MML から 行データ を参照する
			StringReader sr = new StringReader(Text);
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
			// The default -1 is always below Text.Length, so the caret line is located even when
			// no caret is given.
			if (CaretOffset < Text.Length)
			{
				// 編集中の行の先頭の見出し文字の後ろを調べる 
				int LineStartIndex = 0;
				for (int i = 0; i < CaretOffset; i++)
				{
					if (Text[i] == '\n')
					{
						TargetLineNumber++;
						// LineStartIndex lands on the newline itself, so TargetIndex counts from
						// that character.
						LineStartIndex = i;
					}
				}
				if (CaretOffset - LineStartIndex >= 0)
				{
					TargetIndex = Text.Substring(LineStartIndex, CaretOffset - LineStartIndex).Length - 1;
				}
			}

			// トラックの分解
			TrackSeparete(MMLLine, TargetIndex, TargetLineNumber,
				SoloPlay , MutePlay );

			if (ErrorCheck())
			{
				return false;
			}

			// File-supplied voices fill only the slots the editor did not register.
			if (c.VoiceMMLFromFile.Count > 0)
			{
				for (int i = 0; i < c.VoiceMMLFromFile.Count; i++)
				{
					if (!c.RegisteredVoice[i])
					{
						cv.Registration(c.VoiceMMLFromFile[i]);
					}
				}
			}
			if (c.RhythmVoiceMMLFromFile.Count > 0)
			{
				for (int i = 0; i < c.RhythmVoiceMMLFromFile.Count; i++)
				{
					// Index 3 is the rhythm code character after "@R:", and it is read only when
					// the length is above 2.
					if (c.RhythmVoiceMMLFromFile[i].Length > 2 &&
						c.RegisteredRhythmCode.IndexOf(c.RhythmVoiceMMLFromFile[i][3]) < 0)
					{
						cv.Registration(c.RhythmVoiceMMLFromFile[i]);
					}
				}
			}

			// トラックの時刻と ループ時刻を計算する
			c.RhythmVolume = new int[c.StoreRhythmCode.Length];
			// The first pass collects times, and the second pass compiles with those times known.
			c.PreCompile = true;
			c.GetTimeCompile = true;
			CompileTracks();
			c.GetTimeCompile = false;
			CompileTracks();

			if (ErrorCheck())
			{
				return false;
			}


			// 最大ループ数を取得するためにコンパイルする
			if (c.InfoCompile)
			{
				CompileTracks();
				if (ErrorCheck())
				{
					return false;
				}
			}

			// 指定位置を再生するとき、トラックの位置を確定する
			if (CaretOffset < -1)
			{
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

			// Volumes and the fade count are reset, so the final pass starts from the same state
			// as the earlier passes.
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
			c.InfinityLoop = false;
			for (int t = 0; t < 4; t++)
			{
				// A BeforeLoopFrame of -1 means no loop. Otherwise the track length is its frames
				// plus the pre-loop frames.
				if (c.BeforeLoopFrame[t, 0] > -1)
				{
					c.InfinityLoop = true;
				}

				int len = c.TrackFrame[t, 0] + c.BeforeLoopFrame[t, 0];

				if (c.TotalFrame < len)
				{
					c.TotalFrame = len;
				}
			}
			// A fade-out cancels the infinite loop and adds the longest track per extra loop, e.g.
			// 600 frames with a count of 3 adds 1200.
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
		/// Clears ErrorString only on success, so a failing stage keeps the text to highlight.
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
			int SearchStart = Line.IndexOf(Command);
			int ReturnIndex = SearchStart;
			if (SearchStart < 0 || Jindex < SearchStart)
			{
				return Jindex;
			}

			// 左端にリズムが指定されていたら スキップ処理を行わない
			string[] LeftSymbol = Line.Split(new char[] { ' ', '\t' });
			// When the leading field holds 'R', the Command position is returned as is.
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
			if (c.SEUseAddress == null || c.SEUseAddress.Count == 0)
			{
				return;
			}


			int gi = 0;
			foreach (int SEAddress in c.SEUseAddress)
			{
				c.LineNumber = c.SEUseLine[gi];
				// [SE番号] を SEAddres テーブルから探す 番号指定
				int Number = c.SEUseNumber[gi];
				c.ErrorParameter("!S", Number);

				// SE numbers are limited to 1..99, and an SEAddress entry below 0 means undefined.
				if (Number < 1 || Number > 99)
				{
					c.RangeNotice("効果音の番号", 1, 99);
					return;
				}

				if (c.SEAddress[Number] < 0)
				{
					c.Message = Number + " 番の効果音は定義されていません。";
					return;
				}

				int s = c.SEAddress[Number] + SEAddressOffset;

				c.BGMData[SEAddress + 1] = (byte)(s & 255);
				c.BGMData[SEAddress + 2] = (byte)(s / 256);

				gi++;
			}
		}

		/// <summary>
		/// マクロの展開処理
		/// $から数字0～9とアルファベット大文字を数値とみなせる間は
		/// 全て数値を含んだ一つの文字列とみなして判定する
		/// </summary>
		public void MacroDeploy(int TrackNumber = -1, int IndexOffset = 0)
		{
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
				c.Index++;
				char code = c.Read1();
				// Names may use only 0-9 and A-Z, so lowercase ends a name.
				if (c.Index >= c.LineBuffer.Length || 
					code < '0' || (code > '9' && code < 'A') || code > 'Z')
				{
					break;
				}
				Symbol += code;
			}

			c.UseMacroCount++;
			// Each expansion counts toward a limit of 5000, which stops macros that call each
			// other from expanding forever.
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
			// Catches a direct A↔B cycle only. Lookups of undefined sub-macros are ignored here.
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

			// Removes the '$' plus the name, so MacroPosition now points at the start of the
			// inserted body.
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
				MacroPointData LastPoint = c.MacroPoint[c.MacroPoint.Count - 1];

				int EndPosition = MacroPosition + IndexOffset;
				// An expansion that starts inside the last recorded span on the same track extends
				// that span instead of adding a new one.
				if (LastPoint.TrackNumber == TrackNumber && LastPoint.StartIndex <= EndPosition && LastPoint.EndIndex >= EndPosition)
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
		/// Lists macro names after each '$'. An empty name is listed for a bare '$'.
		/// </summary>
		private List<string> ContainsMacroName(string MML)
		{
			// The trailing space ends a name that sits at the end of the text.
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
								// Re-reads a '$' that ends one name, so it starts the next name.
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
	}
}
