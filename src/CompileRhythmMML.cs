/*
 * Compiles one line of rhythm-track MML into track bytes. Compile walks the line one character at
 * a time. A character registered in StoreRhythmCode becomes a rhythm key-on through RhythmKeyOn;
 * anything else goes to NormalCommand. Handlers share the Core's Index, Message and data buffers.
 * Each handler must leave Index on the last character it consumed, because Compile advances past
 * it and stops once Message is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace evveto {
	public class CompileRhythmMML : CompileMML {
		public CompileRhythmMML(Core Core) : base(Core) {
		}
		public void Compile() {
			c.Index = 0;
			while(c.Index < c.LineBuffer.Length) {
				char Char = c.Read1(-1);
				// An apostrophe skips the voice lookup, so that letters defined as voices can
				// still reach their ordinary commands.
				if(Char == '\'') {
					c.Index++;
					NormalCommand(true);
				} else {
					int Index = c.StoreRhythmCode.IndexOf(Char);
					if(Index > -1) {
						// These letters clash with existing commands, so they count as voices only
						// under the all-alphabet header.
						if("JLRTVXY".IndexOf(Char) >= 0 && !c.UseRhythmAllAlphabet) {
							c.Message = "「 " + Char + " 」 にリズム音色を定義する場合は #RHYTHM-ATOZ ヘッダを併用してください。\n\nヘッダを併用すると、既存のコマンドと重複する文字でもリズム音色として定義できます。\n\n定義した文字は基本的にリズム音として認識されるようになりますが、既存の " + Char + " コマンドなども 「 '" + Char + " 」 のようにアポストロフィを付けて記述すれば使用可能です。";
							c.ErrorString = "@R:" + Char + " =";
							// Points the error at the line where the voice was registered, not at
							// the current line.
							c.RegisteredRhythmCodeLineNumber.TryGetValue(Char, out c.LineNumber);
						} else {
							RhythmKeyOn(Index);
							c.UseRhythmVoice[Index] = true;
						}
					} else
						NormalCommand();
				}
				if(c.Message != null)
					break;
				c.Index++;
			}
		}
		void NormalCommand(bool FixedNormal = false) {
			char Char = c.Read1(-1);
			switch(Char) {
				case '\0':
					SetPlayLine();
					break;
				case '\f':
					c.ExecJ6();
					break;
				case 'R':
					RhythmKeyOn(-1);
					break;
				case 'T':
					SetTempo();
					break;
				case 'L':
					SetLength();
					break;
				case 'V':
					SetRhythmVolume();
					break;
				case 'Y':
					SetYCommand();
					break;
				case '[':
					// && binds before ||, so the repeat is expanded in place in three cases:
					// during time or info compiles, or outside precompile when the track's repeat
					// mode is not positive. In every other case a repeat block is opened.
					if(c.GetTimeCompile || c.InfoCompile || !c.PreCompile && c.RepeatMode[c.TrackIndex]<=0)
						c.RepeatDeploy();
					else
						RepeatStart(true);
					break;
				case '/':
					RepeatEscape(true);
					break;
				case ']':
					RepeatEnd(true);
					break;
				case '@':
					AtCommandRhythm();
					break;
				case 'J':
					SetJump(0);
					break;
				case '?':
					SelectStepMacro();
					break;
				case 'X':
					StepMacro();
					break;
				case '|':
					AddBar();
					break;
				case ' ':
					break;
				default:
					c.ErrorString = c.Read1(-1).ToString();
					c.Message = "文法エラーです。";
					// The extra hint about an undefined voice is added only for an uppercase
					// letter that didn't come through the apostrophe escape.
					if(!FixedNormal && "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Contains(c.Read1(-1)))
						c.Message += "\n「 " + c.ErrorString + " 」 のリズム音色が定義されていません。";
					break;
			}
		}
		void RhythmKeyOn(int NoteNumber) {
			// A muted track or a rest writes 0 in place of the voice byte. The length bytes still
			// follow, so timing is kept. For example, voice 2 writes 34 and draws piano-roll note
			// 98.
			if(NoteNumber > -1 && !c.Mute[c.TrackIndex]) {
				c.DataWrite(NoteNumber + 32);
				c.SetRhythmTrack[c.UseRhythmTrackAtC] = true;
				c.AddPianoRollNote(NoteNumber % 12 + 96, null, 3, 3);
			} else
				c.DataWrite(0);
			List<byte> LengthBytes = c.SetNoteLength(true);
			if(c.Message != null)
				return;
			foreach(byte Byte in LengthBytes)
				c.DataWrite(Byte);
			if(c.FrameAnalyzeCount[c.TrackIndex] > 0) {
				// The length bytes are summed as frames for the analysis text.
				int Frames = LengthBytes.Sum(i => i);
				string Text = "\t" + (NoteNumber < 0 ? 'R' : c.StoreRhythmCode[NoteNumber]);
				Text += " % " + Frames + "\n";
				c.FrameAnalyzeText[c.TrackIndex] += Text;
				c.FrameAnalyzeCount[c.TrackIndex]++;
				// The counter climbs by one per logged note. When it passes 8 it resets to 0, and
				// logging then stops until the counter is set again elsewhere.
				if(c.FrameAnalyzeCount[c.TrackIndex] > 8)
					c.FrameAnalyzeCount[c.TrackIndex] = 0;
			}
		}
		void AtCommandRhythm() {
			bool Success = false;
			// The sub-commands are tried in a fixed order, and the first one that succeeds ends
			// the search.
			if(Success == false && c.CheckNextCharacter('C'))
				Success = SetInterruptTrack();
			if(Success == false && c.CheckNextCharacter('F'))
				Success = AtFCommand();
			if(Success == false && c.CheckNextCharacter('I'))
				Success = AtICommand();
			if(Success == false && c.CheckNextCharacter('L'))
				Success = SetLoopPoint();
			if(Success == false && c.CheckNextCharacter('O'))
				Success = SetMute();
			if(Success == false && c.CheckNextCharacter('R'))
				Success = AtRCommand(true);
			if(Success == false && c.CheckNextCharacter('T'))
				Success = SetTimebase();
			if(Success)
				return;
			c.Message = "リズムトラックで使用できないコマンドです。";
		}
		public void SetRhythmVolume() {
			c.Index++;
			if(c.Index >= c.LineBuffer.Length) {
				c.Message = "V コマンドの値が指定されていません。";
				return;
			}
			char Char = c.Read1(-1);
			int Index = c.StoreRhythmCode.IndexOf(Char);
			int Volume;
			// Per-voice forms use opcodes offset by the voice index: 96 for increase, 64 for
			// decrease and 160 for set. Each opcode is followed by one value byte.
			if(Index > -1) {
				//	Vr～
				c.Index++;
				if(c.Index >= c.LineBuffer.Length) {
					c.Message = "V" + Char + " コマンドの値が指定されていません。";
					return;
				}
				char Next = c.Read1(-1);
				if(Next == '+') {
					//	Vr+n
					Volume = c.NumberRead(true, true);
					// A negative read is replaced by a step of 1.
					if(Volume < 0)
						Volume = 1;
					c.DataWrite(Index + 96);
					c.RhythmVolume[Index] += Volume;
				} else if(Next == '-') {
					//	Vr-n
					Volume = c.NumberRead(true, true);
					if(Volume < 0)
						Volume = 1;
					c.DataWrite(Index + 64);
					c.RhythmVolume[Index] -= Volume;
				} else {
					//	Vr
					c.Index--;
					Volume = c.NumberRead(true, true);
					if(Volume < 0 || Volume > 15) {
						c.RangeNotice("音量", 0, 15);
						c.ErrorParameter("V" + Char, Volume);
						return;
					}
					// The chip value is inverted from the written one, so V0 is written as 15 and
					// V15 as 0; RhythmVolume keeps the MML value that @I shows.
					Volume = 15 - Volume;
					c.DataWrite(Index + 160);
					c.RhythmVolume[Index] = 15 - Volume;
				}
				c.DataWrite(Volume);
				return;
			}
			if(Char >= 'A' && Char <= 'Z') {
				c.Message = "「 " + Char + " 」 はリズム音色名として定義されていません。";
				c.ErrorString = "V" + Char;
				return;
			}
			// The all-voice forms use the fixed opcodes 127, 95 and 191, and they clamp every
			// stored volume to 0..15.
			if(Char == '+') {
				//	V+n
				Volume = c.NumberRead(true, true);
				if(Volume < 0)
					Volume = 1;
				c.DataWrite(127);
				for(int i = 0; i < c.RhythmVolume.Length; i++) {
					c.RhythmVolume[i] += Volume;
					if(c.RhythmVolume[i] > 15)
						c.RhythmVolume[i] = 15;
				}
			} else if(Char == '-') {
				//	V-n
				Volume = c.NumberRead(true, true);
				if(Volume < 0)
					Volume = 1;
				c.DataWrite(95);
				for(int i = 0; i < c.RhythmVolume.Length; i++) {
					c.RhythmVolume[i] -= Volume;
					if(c.RhythmVolume[i] < 0)
						c.RhythmVolume[i] = 0;
				}
			} else {
				//	V
				c.Index--;
				Volume = c.NumberRead(true, true);
				if(Volume < 0 || Volume > 15) {
					c.RangeNotice("音量", 0, 15);
					c.ErrorParameter("V", Volume);
					return;
				}
				// For example, V12 writes 191 then 3, and every stored volume becomes 12.
				Volume = 15 - Volume;
				c.DataWrite(191);
				for(int i = 0; i < c.RhythmVolume.Length; i++)
					c.RhythmVolume[i] = 15 - Volume;
			}
			c.DataWrite(Volume);
		}
	}
}
