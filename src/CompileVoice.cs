/*
 * Compiles one definition line of the source into byte or integer tables kept on the shared Core:
 * volume voices, ADSR-generated voices, rhythm voices, pitch envelopes, vibratos, note and
 * arpeggio envelopes, and volume, Q and @Q sequences. Registration first expands bracketed repeats
 * into c.LineBuffer, resets c.Index to 0, picks a handler from the header letters and calls it.
 * Each handler reads forward through c.Index with Core's NumberRead and CheckNextCharacter helpers
 * and reports problems through c.Message, c.ErrorString and c.ErrorLine. After reading the whole
 * definition it writes its table into Core. GenerateBinaryVoice later writes the tables Core marks
 * as used into one output track, along with the text logs that VoiceDataOutputLog kept in
 * c.VoiceInfoMML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace evveto
{
    public class CompileVoice
    {
        /// <summary>
        /// Shared compiler state. The line buffer and its cursor, the error fields, and all tables
        /// these methods fill or read live on this Core, so the class keeps no state of its own.
        /// </summary>
        public Core c;
        public CompileVoice(Core Core)
        {
            c = Core;
        }
        /// <summary>
        /// Entry point for one definition line. LineNumber is zero-based, and handlers report
        /// LineNumber + 1. ComChr selects the family: '@' for @-definitions, or V or Q in either
        /// case for the VS and QS sequences. RegisterFlagSet decides whether voice and rhythm
        /// definitions are recorded for later duplicate checks. The method rewrites the line into
        /// c.LineBuffer with repeats expanded and leaves the rest of the parse to the chosen
        /// handler.
        /// </summary>
        public void Registration(string Line, int LineNumber, char ComChr = '@', bool RegisterFlagSet = false)
        {
            // Only the text before the first '=' is the header. A line without '=' is rejected at
            // once, and its line number is made one-based.
            string[] sp = Line.Split('=');
            if (sp.Length < 2)
            {
                c.Message = ComChr + " での定義に = がありません。";
                c.ErrorString = "@";
                c.ErrorLine = ++LineNumber;
                return;
            }

            // LineBuffer gets everything from the first '=' on, including the '=' itself, because
            // sp[0].Length is the offset of that character. The header is put back in front after
            // the repeat pass.
            c.LineBuffer = Line.Substring(sp[0].Length);
            // Repeat state: inRepeat is true between '[' and ']', nRepeat holds a count read right
            // after '[', and sRepeat gathers the bracketed text. Line is reused as the output of
            // this pass.
            bool inRepeat = false;
            int nRepeat = 2;
            string sRepeat = "";
            Line = "";
            c.Index = 0;
            while (c.Index < c.LineBuffer.Length)
            {
                // Each character is copied through unless it opens or closes a repeat. c.Index
                // moves on by one at the bottom of every pass.
                var chr = c.Read1();
                c.ErrorString = chr.ToString();
                switch (chr)
                {
                    case '[':
                        {
                            // Only one level of repeat is allowed inside a definition. A second
                            // '[' before ']' stops the whole line.
                            if (inRepeat)
                            {
                                c.Message = "音色定義内ではリピートのネストはできません。";
                                c.ErrorLine = ++LineNumber;
                                return;
                            }

                            inRepeat = true;
                            // A count may follow '[' directly. When none is there, the value comes
                            // back at or below -32769, and the ']' case treats that as absent.
                            nRepeat = c.NumberRead(false, true);
                            sRepeat = "";
                            break;
                        }

                    case ']':
                        {
                            if (chr != ']')
                            {
                                break;
                            }

                            if (!inRepeat)
                            {
                                c.Message = "「 [ 」の外で「 ] 」が使用されています。";
                                c.ErrorLine = ++LineNumber;
                                return;
                            }

                            inRepeat = false;
                            int Count;
                            // Count comes from the number after '[' if one was given, otherwise
                            // from a number after ']', and is 2 when neither exists. Only the
                            // count after ']' is range-checked (0 to 255). A count of 0 drops the
                            // bracketed text altogether.
                            if (nRepeat <= -32769)
                            {
                                Count = c.NumberRead(false, true);
                                if (Count <= -32769)
                                    Count = 2;
                                else if (Count < 0 || Count > 255)
                                {
                                    c.RangeNotice("音色定義内でのリピートの回数", 0, 255);
                                    c.ErrorLine = ++LineNumber;
                                    return;
                                }
                            }
                            else
                                Count = nRepeat;
                            // The body is appended Count times, with its commas turned into spaces
                            // and a space after each copy. For example, a body of "5,4" with Count
                            // 3 adds "5 4 5 4 5 4 " to Line.
                            for (int RepCnt = 0; RepCnt <= Count - 1; RepCnt++)
                                Line = Line + sRepeat.Replace(',', ' ') + " ";
                            break;
                        }

                    default:
                        {
                            if (inRepeat)
                                sRepeat += chr.ToString();
                            else
                                Line += chr.ToString();
                            break;
                        }
                }

                c.Index++;
            }

            // Blanks are removed from the header only, so "@ 1" and "@1" parse the same. The
            // trailing blanks of the expanded body are trimmed, so handlers that test c.Index
            // against LineBuffer.Length stop on the last real character.
            sp[0] = sp[0].Replace("\t", "").Replace(" ", "");
            c.LineBuffer = (sp[0] + Line).TrimEnd();
            c.Index = 0;
            // x picks the handler. 0 is a plain @n voice, and -1 means no handler, which is where
            // every non-@ family starts. Each CheckNextCharacter that matches overwrites x, so if
            // more than one matched, the last test in this chain decides.
            int x = ComChr == '@' ? 0 : -1;
            if (ComChr == '@')
            {
                if (c.CheckNextCharacter('R'))
                {
                    x = 1;
                }

                if (c.CheckNextCharacter('E'))
                {
                    x = 2;
                }

                if (c.CheckNextCharacter('P'))
                {
                    x = 3;
                }

                if (c.CheckNextCharacter('M'))
                {
                    x = 4;
                }

                if (c.CheckNextCharacter('N'))
                {
                    x = 5;
                }

                if (c.CheckNextCharacter('A'))
                {
                    x = 6;
                }

                if (c.CheckNextCharacter('Q'))
                {
                    x = 9;
                }

                // @V is rejected with a message that points to the VS form. The error line is set
                // here directly because no handler runs.
                if (c.CheckNextCharacter('V'))
                {
                    {
                        c.Message = "音量シーケンスは 「 @V 」 から 「 VS 」 に変わりました。" + "\n" + "@ を付けずに、「 VS＜番号＞ = ＜パラメータ＞ 」 で定義してください。";
                        c.ErrorString = "@V";
                        c.ErrorLine = LineNumber + 1;
                        return;
                    }
                }
            }
            else if (c.CheckNextCharacter('S'))
            {
                if (ComChr.ToString().ToUpper() == "V")
                {
                    x = 7;
                }

                if (ComChr.ToString().ToUpper() == "Q")
                {
                    x = 8;
                }
            }

            // Handlers go on from c.Index where the header checks left it. Plain voices, @E and @R
            // pass RegisterFlagSet on; the envelope and sequence handlers keep their own
            // registration records.
            switch (x)
            {
                case 0:
                {
                    {
                        RegisterVoice(LineNumber, RegisterFlagSet);
                        break;
                    }
                }

                case 1:
                {
                    RegisterRhythmVoice(LineNumber, RegisterFlagSet);
                    break;
                }

                case 2:
                {
                    RegisterADSR(LineNumber, RegisterFlagSet);
                    break;
                }

                case 3:
                {
                    RegisterPitchEnvelope(LineNumber);
                    break;
                }

                case 4:
                {
                    RegisterVibrato(LineNumber);
                    break;
                }

                case 5:
                {
                    RegisterNoteEnvelope(LineNumber);
                    break;
                }

                case 6:
                {
                    RegisterArpeggioEnvelope(LineNumber);
                    break;
                }

                case 7:
                {
                    RegisterVolumeSequence(LineNumber);
                    break;
                }

                case 8:
                {
                    RegisterQuantizeSequence(LineNumber);
                    break;
                }

                case 9:
                {
                    RegisterAtQuantizeSequence(LineNumber);
                    break;
                }
            }
        }

        private void RegisterVoice(int LineNumber, bool RegisterFlagSet = false)
        {
            // ErrorLine is set to the one-based line before anything else, so every early return
            // below reports this line. Only the success path at the end resets it to -1.
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@";
            int VoiceNumber = c.NumberRead(false, true);
            if (VoiceNumber < 0)
            {
                c.RangeNotice("音色番号", 0, 15, "番号が正しく設定されていません。");
                return;
            }

            c.ErrorString = "@" + VoiceNumber.ToString();
            if (VoiceNumber > 15)
            {
                c.RangeNotice("音色番号", 0, 15, "16 以上の音色番号は使用できません。");
                return;
            }

            // Voice numbers share c.RegisteredVoice with @E envelopes, so an @ and an @E with the
            // same number collide here unless c.SkipDefine is set.
            if (!c.SkipDefine && c.RegisteredVoice[VoiceNumber])
            {
                c.Message = VoiceNumber.ToString() + " 番の音色は既に " + c.RegisteredVoiceLineNumber[VoiceNumber].ToString() + " 行目で定義されています。";
                return;
            }

            // The registered flag takes RegisterFlagSet even when it is false. The line number is
            // stored only when the flag is true, and it replaces any earlier entry for the same
            // number.
            c.RegisteredVoice[VoiceNumber] = RegisterFlagSet;
            if (RegisterFlagSet)
            {
                if (c.RegisteredVoiceLineNumber.ContainsKey(VoiceNumber))
                {
                    c.RegisteredVoiceLineNumber.Remove(VoiceNumber);
                }

                c.RegisteredVoiceLineNumber.Add(VoiceNumber, LineNumber);
            }

            c.CheckNextCharacter('=');
            c.Index++;
            c.ErrorString += " =";
            int volume = -1;
            // LastLevel holds the last emitted volume level, which is the start point for '=' ramps
            // and the fallback level at the end of the line.
            int LastLevel = 15;
            // ExtraFrames counts extra frames of the same level (0 to 9) that have not been written
            // yet. volume is the pending level, or -1 when there is none.
            int ExtraFrames = 0;
            // A character's index in this string is its value: 0 to 15 for the upper-case hex
            // digits, and 16 or more for separators, which are accepted and otherwise ignored.
            string LevelCharacters = "0123456789ABCDEF,.|/ ";
            // Data is built in emission order. The first VI and the first numbered @P also insert
            // a two-byte header at the front, which shifts every byte already written.
            var Data = new List<byte>();
            // Loop turns true at 'L'. Point then counts the bytes written after L; without a loop
            // it stays 1. It ends up in the low nibble of the closing byte.
            bool Loop = false;
            int Point = 1;
            bool Read = true;
            bool isVin = false;   // VIコマンド直後から次のコマンド解析までの間に追記を行わないようにするためのフラグ
            bool hasVIdata = false;
            int vIntervalValue = 0;
            int iStart = -1;
            bool hasPitData = false;
            while (Read)
            {
                // Read goes false once the buffer is used up. That last pass writes the tail and
                // the closing byte, then leaves the loop with break.
                Read = c.Index < c.LineBuffer.Length;
                if (!Read)
                {
                    // At the end a pending level is written. If the last thing parsed was a
                    // command that set isVin, LastLevel is written after it, so the table does not
                    // end on that command. When there is no level to fall back on (LastLevel -1),
                    // a rest byte 160 is written instead.
                    if (isVin || volume > -1)
                    {
                        if (volume < 0)
                        {
                            volume = LastLevel;
                        }

                        if (volume < 0)
                        {
                            Data.Add(160);
                        }
                        else
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                        }

                        if (Loop)
                        {
                            Point++;
                        }
                    }

                    // 240 + Point must stay within one byte, so at most 15 bytes may follow L.
                    if (Point > 15)
                    {
                        c.Message = "ループポイントは最後尾から 15 バイト以内にする必要があります。";
                        c.ErrorString += " … L";
                        return;
                    }

                    if (Data.Count == 0)
                    {
                        c.Message = "音色データは省略できません。";
                        return;
                    }

                    if (Data[Data.Count - 1] == 160)
                    {
                        if ((iStart + 1) == Data.Count)
                        {
                            bool notReplaced = true;
                            for (int i = Data.Count - 2; i >= 0; i -= 1)
                            {
                                if (Data[i] < 160)
                                {
                                    Data[Data.Count - 1] = (byte)((Data[i] & 0xF));
                                    notReplaced = false;
                                    break;
                                }
                            }

                            if (notReplaced)
                            {
                                Data.Add(0);
                            }
                        }
                    }

                    // The closing byte is 240 + Point. Example: "5 L 3 4" writes 5, then 3 and 4
                    // after L, so Point is 2 and the table is 5, 3, 4, 242. Without L the closing
                    // byte is 241.
                    Data.Add((byte)(240 + Point));
                    break;
                }

                // isVin is cleared for every character. It survives only when the command that set
                // it is the last thing in the buffer.
                isVin = false;
                char chr = c.Read1();
                // ':' holds the pending level for n frames, written as runs of 10 frames (byte 144
                // + level) plus one byte for what is left.
                if (chr == ':')
                {
                    c.ErrorString += " … :";
                    if (volume < 0)
                    {
                        c.Message = "音色定義内での 「 : 」 は指定音量を指定フレーム数ぶん維持するコマンドとなります、" + "\n" + "0～F:＜フレーム数＞ の書式で設定してください。";
                        return;
                    }

                    // A pending run of the same level is flushed first, less its last frame, which
                    // is the level held for n frames.
                    if (ExtraFrames > 0)
                    {
                        Data.Add((byte)(((ExtraFrames - 1) * 16 + volume) & 255));
                        if (Loop)
                            Point++;
                        ExtraFrames = 0;
                    }

                    int Count = c.NumberRead();
                    c.Index++;
                    // Count becomes n - 1 extra frames. For "F:20", Count is 19, which gives 159
                    // (10 frames) and then 9 * 16 + 15 = 159 (10 more), 20 frames in all. A zero
                    // or missing count ends below 0 and is rejected.
                    Count -= 1;
                    if (Count < 0)
                    {
                        c.Message = "音色定義内での 「 : 」 は指定音量を指定フレーム数ぶん維持するコマンドとなります、" + "\n" + "0～F:＜フレーム数＞ の書式で設定してください。";
                        return;
                    }

                    while (Count > 9)
                    {
                        Data.Add((byte)((144 + volume) & 255));
                        if (Loop)
                            Point++;
                        Count -= 10;
                    }

                    Data.Add((byte)((Count * 16 + volume) & 255));
                    if (Loop)
                        Point++;
                    // After ':' the level is no longer pending, and a following '=' ramp starts
                    // from it.
                    LastLevel = volume;
                    volume = -1;
                }
                else if (chr == '=')
                {
                    // '=' ramps from LastLevel to the pending level over n frames. Any run of the
                    // pending level is written out first, with all its frames.
                    c.ErrorString += " … =";
                    if (ExtraFrames > 0)
                    {
                        Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                        if (Loop)
                            Point++;
                        ExtraFrames = 0;
                    }

                    int Length = c.NumberRead();
                    Length -= 1;
                    c.Index++;
                    // After the decrement Length is n - 1, so a ramp shorter than 3 frames is an
                    // error.
                    if (Length < 2)
                    {
                        c.Message = "3 フレーム以上を指定してください。";
                        return;
                    }

                    // LastLevel is -1 after H, and the ramp then starts from 0.
                    if (LastLevel < 0)
                    {
                        LastLevel = 0;
                    }

                    // Each is the fall per step, kept in decimal so that fractions add up exactly.
                    // A byte is cut whenever the truncated value changes. Example: LastLevel 15
                    // with pending 0 and "=4" gives Length 3 and Each 5, and writes 15, 10 and 5.
                    // The pending 0 is not cleared and is written by the next flush.
                    decimal Each = (decimal)(LastLevel - volume) / Length;
                    decimal Value = LastLevel;
                    for (int x = 0; x <= Length - 1; x++)
                    {
                        Value -= Each;
                        // A byte is emitted when the level changes or when the run already spans
                        // 10 frames (ExtraFrames above 8).
                        if (LastLevel != (int)Value || ExtraFrames > 8)
                        {
                            // Addition binds tighter than &, so this is (ExtraFrames * 16 +
                            // LastLevel) & 255, the same layout as the other level bytes.
                            Data.Add((byte)((ExtraFrames * 16) + LastLevel & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                            LastLevel = (int)Value;
                        }
                        else
                        {
                            ExtraFrames++;
                        }
                    }
                }
                else
                {
                    // The cursor moves past the command character here. Several branches below
                    // step it back by one before reading their argument.
                    c.Index++;
                    // L writes the pending level with its run, then restarts Point at 0, so every
                    // later byte counts toward the loop length.
                    if (chr == 'L')
                    {
                        if (volume > -1)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            LastLevel = volume;
                            volume = -1;
                        }

                        Point = 0;
                        Loop = true;
                        ExtraFrames = 0;
                    }
                    else if (chr == 'V')
                    {
                        // Only VI may start with V here. Volume sequences are defined on their own
                        // VS lines.
                        if (c.Read1() != 'I')
                        {
                            c.Message = "「 V 」で始まるコマンドは、音色定義内では VI コマンドのみ使用できます。";
                            return;
                        }

                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                            volume = -1;
                        }

                        // The interval is stored as sign and magnitude: -3 becomes 3 | 128 = 131,
                        // and +3 stays 3. VoiceDataOutputLog reverses this when printing.
                        int interval = c.NumberRead();
                        if (interval < -127 || interval > 127)
                        {
                            c.RangeNotice("音量遷移インターバル値", -127, 127);
                            c.ErrorParameter("VI", interval);
                            return;
                        }

                        if (interval < 0)
                        {
                            interval = -interval;
                            interval = interval | 128;
                        }

                        // Each VI writes 165 and its interval. The first VI also puts 165, 0 at
                        // the very front, so the table opens with a VI of 0.
                        Data.Add(165);
                        Data.Add((byte)interval);
                        if (!hasVIdata)
                        {
                            Data.Insert(0, 165);
                            Data.Insert(1, 0);
                            hasVIdata = true;
                        }

                        if (c.CheckNextCharacter(','))
                        {
                            c.Message = "VI コマンドの第 2 パラメータは音量定義内では使用できません。";
                            return;
                        }

                        // Two bytes were written, so the loop length grows by 2. isVin makes sure
                        // a level byte follows if the line ends here.
                        if (Loop)
                            Point += 2;
                        c.Index += 1;
                        isVin = true;
                    }
                    else if (chr == 'I')
                    {
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                            volume = -1;
                        }

                        c.Index -= 1;
                        int iValue = c.NumberRead();
                        if (iValue < -127 || iValue > 127)
                        {
                            c.RangeNotice("音量遷移インターバル値", -127, 127);
                            c.ErrorParameter("I", iValue);
                            return;
                        }

                        if (iStart >= 0)
                        {
                            c.Message = "I コマンドはひとつの音色定義内で 1 回のみ使用できます。" + "\n" + "2回以上は VI コマンドを使用してください。";
                            return;
                        }

                        if (iValue != 0)
                        {
                            vIntervalValue = iValue;
                            if (Loop)
                            {
                                // Inside a loop, iStart is measured from the loop start.
                                iStart = Data.Count() - Point;   // 音量数ではなくデータ数になります
                            }
                            else
                            {
                                // Outside a loop, iStart is the absolute index of the next byte to
                                // be written.
                                iStart = Data.Count();
                            }
                        }

                        c.Index += 1;
                        isVin = true;
                    }
                    else if (chr == '@')
                    {
                        // Envelope selections inside a voice (@P, @M, @N, @A) first write any
                        // pending level, so the selection lands between level bytes.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            // A pending single level is written and counted like the flush path
                            // above, and it is the level held at the end.
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                            LastLevel = volume;
                        }

                        volume = -1;
                        c.Index -= 1;
                        char Type = default;
                        if (c.CheckNextCharacter('P'))
                        {
                            Type = 'P';
                        }
                        else if (c.CheckNextCharacter('M'))
                        {
                            Type = 'M';
                        }
                        else if (c.CheckNextCharacter('N'))
                        {
                            Type = 'N';
                        }
                        else if (c.CheckNextCharacter('A'))
                        {
                            Type = 'A';
                        }

                        // Type keeps its default '\0' when none of P, M, N or A follows. That
                        // fails this test and leads to the syntax error.
                        if (Type > ' ')
                        {
                            int EnvelopeNumber;
                            int EnvelopeType = 0;
                            int Option = 0;
                            // '-' or 255 clears the envelope. With c.DefaultOn, a missing number
                            // means the same.
                            if (c.CheckNextCharacter('-'))
                            {
                                EnvelopeNumber = 255;
                                c.ErrorString = "@-";
                            }
                            else
                            {
                                EnvelopeNumber = c.NumberRead();
                                if (c.DefaultOn && EnvelopeNumber <= -32769)
                                    EnvelopeNumber = 255;
                                if (EnvelopeNumber < 255)
                                {
                                    c.ErrorParameter("@" + Type.ToString(), EnvelopeNumber);
                                }
                                else
                                {
                                    c.ErrorString = "@";
                                }

                                // The allowed numbers are 0 to 15 and 255. && binds tighter than
                                // ||, so the test reads EnvelopeNumber < 0 || (EnvelopeNumber > 15
                                // && EnvelopeNumber != 255).
                                if (EnvelopeNumber < 0 || EnvelopeNumber > 15 && EnvelopeNumber != 255)
                                {
                                    c.Message = "@" + Type.ToString() + " コマンドの値は 0 ～ 15、「 - 」 または 255 です。" + "\n" + "「 - 」 または 255 で指定が解除されます。";
                                    return;
                                }
                            }

                            switch (Type)
                            {
                                case 'A':
                                case 'N':
                                    {
                                        // @N and @A share NoteEnvelopeData and both write 164. A
                                        // numbered envelope must already hold data, and it is
                                        // marked used so GenerateBinaryVoice writes it out.
                                        if (EnvelopeNumber < 255)
                                        {
                                            c.UseNoteEnvelope[EnvelopeNumber] = true;
                                            if (c.NoteEnvelopeData[EnvelopeNumber].Length == 0)
                                            {
                                                c.Message = EnvelopeNumber.ToString() + " 番のノートエンベロープは定義されていません。";
                                                return;
                                            }
                                        }

                                        Data.Add(164);
                                        break;
                                    }

                                case 'P':
                                    {
                                        if (EnvelopeNumber < 255)
                                        {
                                            // For @P the slot must be a pitch envelope (type 1).
                                            // Type 0 means undefined and type 2 is a vibrato.
                                            c.UsePitchEnvelope[EnvelopeNumber] = true;
                                            if (c.PitchEnvelopeType[EnvelopeNumber] == 0)
                                            {
                                                c.Message = "@" + Type.ToString() + EnvelopeNumber + " は定義されていません。";
                                                return;
                                            }

                                            if (c.PitchEnvelopeType[EnvelopeNumber] == 2)
                                            {
                                                c.Message = EnvelopeNumber.ToString() + " 番はビブラートとして定義されています。";
                                                return;
                                            }

                                            // The first numbered @P puts 162, 0 at the front of
                                            // the table; @M never does.
                                            if (!hasPitData)
                                            {
                                                Data.Insert(0, 162);
                                                Data.Insert(1, 0);
                                                hasPitData = true;
                                            }
                                        }

                                        Data.Add(162);
                                        if (EnvelopeNumber < 16)
                                        {
                                            // The slot's shape type is multiplied by 32, which
                                            // adds 0 or 32 for the shapes this class sets.
                                            EnvelopeType = c.PitchEnvelopeShapeType[EnvelopeNumber] * 32;
                                        }

                                        // VoiceDataUsePM records, per voice, which kind was
                                        // selected last: 1 for @P and 2 for @M.
                                        c.VoiceDataUsePM[VoiceNumber] = 1;
                                        break;
                                    }

                                case 'M':
                                    {
                                        if (EnvelopeNumber < 255)
                                        {
                                            c.UsePitchEnvelope[EnvelopeNumber] = true;
                                            if (c.PitchEnvelopeType[EnvelopeNumber] == 0)
                                            {
                                                c.Message = "@" + Type.ToString() + EnvelopeNumber + " は定義されていません。";
                                                return;
                                            }

                                            if (c.PitchEnvelopeType[EnvelopeNumber] == 1)
                                            {
                                                c.Message = EnvelopeNumber.ToString() + " 番はピッチエンベロープとして定義されています。";
                                                return;
                                            }
                                        }

                                        Data.Add(162);
                                        if (EnvelopeNumber < 16)
                                        {
                                            EnvelopeType = c.PitchEnvelopeShapeType[EnvelopeNumber] * 32;
                                        }

                                        c.VoiceDataUsePM[VoiceNumber] = 2;
                                        break;
                                    }

                                case 'O':
                                    {
                                        break;
                                    }
                            }

                            // An optional second parameter for @P or @M, 0 or 1, goes into bit 7
                            // of the parameter byte. The error text describes it as whether the
                            // pitch is restored at key-off.
                            if (c.CheckNextCharacter(','))
                            {
                                if (Type == 'M' || Type == 'P')
                                {
                                    Option = c.NumberRead();
                                    if (Option < 0 || Option > 1)
                                    {
                                        c.Message = "@" + Type.ToString() + " の第 2 パラメータには 0 か 1 を指定してください。" + "\n" + "\n" + "キーオフ時にピッチを戻すかどうかの指定となります。" + "\n" + "(0: 戻さない 1: 戻す)";
                                        c.ErrorParameter(c.ErrorString += ",", Option);
                                        return;
                                    }

                                    Option *= 128;
                                }
                            }

                            // The parameter byte is ((number + 1) & 255) plus the shape and the
                            // option, so 255 becomes 0 (clear) and 0 to 15 become 1 to 16.
                            // Example: @P3,1 with shape 0 gives 4 + 0 + 128 = 132, and @M2 with
                            // shape 1 gives 3 + 32 = 35.
                            Data.Add((byte)(((EnvelopeNumber + 1 & 255) + EnvelopeType) + Option));
                            if (Loop)
                                Point += 2;
                            c.Index += 1;
                            isVin = true;
                        }
                        else
                        {
                            c.Message = "@ コマンドの文法エラーです。";
                            c.ErrorString = "@";
                            return;
                        }
                    }
                    else if (chr == 'R')
                    {
                        // R writes any pending level first, then one rest byte (160) per frame.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                        }

                        volume = -1;
                        c.Index -= 1;
                        int Length = 1;
                        // The default length is 1. ':' gives 1 to 64, and an absent number after
                        // ':' also means 1.
                        if (c.CheckNextCharacter(':'))
                        {
                            Length = c.NumberRead(true, true);
                            if (Length <= -32769)
                                Length = 1;
                            if (Length < 1 || Length > 64)
                            {
                                c.RangeNotice("R:", 1, 64);
                                return;
                            }
                        }

                        for (int RCmdCnt = 0; RCmdCnt <= Length - 1; RCmdCnt++)
                        {
                            Data.Add(160);
                            if (Loop)
                                Point++;
                        }

                        c.Index += 1;
                    }
                    else if (chr == 'N')
                    {
                        // N writes the noise value as 208 + n, n from 0 to 31. LastLevel takes the
                        // pending level, which is -1 when none was pending.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                        }

                        LastLevel = volume;
                        volume = -1;
                        c.Index -= 1;
                        int noise = c.NumberRead();
                        if (noise < 0 || noise > 31)
                        {
                            c.RangeNotice("ノイズ周波数", 0, 31);
                            c.ErrorParameter("N", noise);
                            return;
                        }

                        Data.Add((byte)(208 + noise));
                        if (Loop)
                        {
                            Point++;
                        }

                        c.Index += 1;
                        // isVin is set only while Point is below 2. Outside a loop Point stays 1,
                        // so a line ending on N there always gets a level byte after it.
                        if (Point < 2)
                        {
                            isVin = true;
                        }
                    }
                    else if (chr == 'S')
                    {
                        // S writes 176 + the hardware envelope pattern (0 to 15) and records the
                        // pattern for this voice in c.VoiceHardwareEnvelope. LastLevel is not
                        // touched.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                        }

                        volume = -1;
                        c.Index -= 1;
                        int envelope = c.NumberRead();
                        if (envelope < 0 || envelope > 15)
                        {
                            c.RangeNotice("ハードエンベロープ", 0, 15);
                            c.ErrorParameter("S", envelope);
                            return;
                        }

                        Data.Add((byte)((176 + envelope)));
                        if (Loop)
                        {
                            Point++;
                        }

                        c.VoiceHardwareEnvelope[VoiceNumber] = envelope;
                        c.Index += 1;
                    }
                    else if (chr == '*')
                    {
                        // * writes the mixer mode as 192 + m, m from 0 to 3. LastLevel takes the
                        // pending level, as with N.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                        }

                        LastLevel = volume;
                        volume = -1;
                        c.Index -= 1;
                        int mixer = c.NumberRead();
                        if (mixer < 0 || mixer > 3)
                        {
                            c.RangeNotice("ミックスモード", 0, 3, "\n" + "0 : Off" + "\n" + "1 : Tone" + "\n" + "2 : Noise" + "\n" + "3 : Tone + Noise");
                            c.ErrorParameter("m", mixer);
                            return;
                        }

                        Data.Add((byte)((192 + mixer)));
                        if (Loop)
                        {
                            Point++;
                        }

                        c.Index += 1;
                        if (Point < 2)
                        {
                            isVin = true;
                        }
                    }
                    else if (chr == 'H')
                    {
                        // H writes a two-byte pair. H+ gives 193, 163. H or H- gives 161, 193 and
                        // flags the voice in VoiceDataUseHENVHarfVolume.
                        if (ExtraFrames > 0)
                        {
                            Data.Add((byte)((ExtraFrames * 16 + volume) & 255));
                            if (Loop)
                                Point++;
                            ExtraFrames = 0;
                        }
                        else if (volume > -1)
                        {
                            Data.Add((byte)(volume & 255));
                            if (Loop)
                                Point++;
                        }

                        // LastLevel becomes -1, so the end-of-line flush falls back to a rest byte
                        // (160) unless a level is given later.
                        LastLevel = -1;
                        volume = -1;
                        c.Index -= 1;
                        // '+' selects the first pair. Otherwise an optional '-' is stepped over
                        // and the second pair is used.
                        if (c.CheckNextCharacter('+'))
                        {
                            Data.Add(193);
                            Data.Add(163);
                        }
                        else
                        {
                            c.CheckNextCharacter('-');
                            Data.Add(161);
                            Data.Add(193);
                            c.VoiceDataUseHENVHarfVolume[VoiceNumber] = true;
                        }

                        if (Loop)
                            Point += 2;
                        c.Index += 1;
                        isVin = true;
                    }
                    else
                    {
                        // Anything else must be a level digit or a separator. An unknown character
                        // ends the line with a syntax error that quotes the character just read.
                        int Index = LevelCharacters.IndexOf(chr);
                        if (Index < 0)
                        {
                            c.Message = "音色定義の文法エラーです。";
                            c.ErrorString += " … " + c.Read1(c.Index - 1).ToString();
                            return;
                        }

                        // A level digit either extends the run of the pending level or writes that
                        // run and starts a new one. Example: "555" leaves volume 5 with
                        // ExtraFrames 2, which is written at the end as 2 * 16 + 5 = 37, three
                        // frames.
                        if (Index <= 15)
                        {
                            // Repeating the same level adds to the run, up to 10 frames
                            // (ExtraFrames 9). After that a new byte starts.
                            if (Index == volume && ExtraFrames < 9)
                            {
                                ExtraFrames++;
                                LastLevel = volume;
                            }
                            else
                            {
                                if (volume > -1)
                                {
                                    Data.Add((byte)((ExtraFrames * 16) + volume & 255));
                                    if (Loop)
                                        Point++;
                                    LastLevel = volume;
                                }
                                ExtraFrames = 0;
                            }

                            // A separator (index 16 or more) leaves the pending level and its run
                            // untouched, so "5 5" counts as one run.
                            volume = Index;
                        }
                    }
                }
            }

            if (iStart >= 0)
            {
                int Clock = 0;
                var ExpandedData = new List<byte>();
                // RepCnt starts as the loop length taken from the closing byte's low nibble. It is
                // raised by one for each multi-frame byte that leaves Clock at or past it.
                int RepCnt = Data.Last() & 0xF;
                bool isParam = false;
                foreach (var item in Data)
                {
                    // Bytes before iStart, command bytes (160 and up) and the parameter byte after
                    // 162, 164 or 165 are copied as they are. isParam is true only for the byte
                    // right after one of those three codes.
                    if (Clock < iStart || item > 159 || isParam)
                    {
                        isParam = !isParam && (item == 162 || item == 164 || item == 165);
                        ExpandedData.Add(item);
                        Clock += 1;
                    }
                    else if (item < 160)
                    {
                        int Count;
                        // A level byte with high nibble h becomes h + 1 single-frame bytes of its
                        // level, so 37 becomes 5, 5, 5.
                        Count = item / 16 + 1;
                        for (int RAddLoop = 0; RAddLoop <= Count - 1; RAddLoop++)
                        {
                            ExpandedData.Add((byte)((item & 0xF)));
                            Clock += 1;
                        }

                        if (Clock >= RepCnt)
                            if (Count > 1)
                                RepCnt += 1;
                    }
                }

                Clock = 0;
                int LevCnt = 0;
                int LevVal = 0;
                int i;
                bool isNext = true;
                var SteppedData = new List<byte>();
                // outOfIndex is the last index before the closing byte. Walking past it jumps back
                // to the first of the last RepCnt frames before the closer, so the walk keeps
                // cycling until the fade ends it.
                int outOfIndex = ExpandedData.Count - 2;
                while (true)
                {
                    if (Clock > outOfIndex)
                    {
                        Clock = outOfIndex - RepCnt + 1;
                    }

                    // If that jump lands before the start, the walk restarts at 0.
                    if (Clock < 0)
                    {
                        Clock = 0;
                    }

                    int refByt = ExpandedData[Clock];
                    // Frames before iStart - 1 are copied unchanged. From there on, each level
                    // frame is shifted.
                    if (Clock < (iStart - 1))
                    {
                        SteppedData.Add((byte)refByt);
                        Clock += 1;
                    }
                    else
                    {
                        // Codes 161 to 174 interrupt the step count for the next byte, so a
                        // command's parameter byte is not treated as a level.
                        if (refByt > 160 && refByt < 175)
                        {
                            isNext = false;
                        }
                        else if (refByt < 16 || !isNext)
                        {
                            // LevCnt counts level frames. Every |vIntervalValue| of them, LevVal
                            // moves one step: down for a negative I, up for a positive one.
                            // Example: I-2 on a looped level 15 gives 15, 14, 14, 13, 13 and so
                            // on, down to 0, where the walk stops.
                            if (isNext)
                            {
                                LevCnt += 1;
                                if (LevCnt >= Math.Abs(vIntervalValue))
                                {
                                    LevCnt = 0;
                                    if (vIntervalValue < 0)
                                    {
                                        LevVal -= 1;
                                    }
                                    else
                                    {
                                        LevVal += 1;
                                    }
                                }

                                // The shifted level is clamped to 0 to 15. Once LevVal itself
                                // leaves -15 to 15, the walk stops without writing this frame.
                                i = refByt + LevVal;
                                if (i < 0)
                                {
                                    i = 0;
                                }

                                if (i > 15)
                                {
                                    i = 15;
                                }

                                if (LevVal < -15 || LevVal > 15)
                                {
                                    break;
                                }
                                else
                                {
                                    refByt = (byte)(i);
                                }
                            }
                            else
                            {
                                // A byte reached with isNext false is a command's parameter. It is
                                // copied as is, and stepping resumes with the next byte.
                                isNext = true;
                            }
                        }

                        SteppedData.Add((byte)(refByt));
                        // A falling fade stops at the first frame that reaches 0. A rising fade
                        // stops only when LevVal passes 15.
                        if (LevVal < 0 && refByt == 0)
                        {
                            break;
                        }

                        Clock += 1;
                    }
                }

                // Trailing pairs whose first byte is a command code from 161 to 174 are removed,
                // so the rebuilt table does not end on a command and its parameter.
                while (SteppedData.Count > 2)
                {
                    int refByt = SteppedData[SteppedData.Count - 2];
                    if (refByt <= 160 || refByt >= 175)
                    {
                        break;
                    }

                    SteppedData.RemoveAt(SteppedData.Count - 1);
                    SteppedData.RemoveAt(SteppedData.Count - 1);
                }

                // Packing works one byte behind. Previous is handled when the next item is seen,
                // it starts at 255 to mean nothing yet, and the 255 appended to SteppedData
                // flushes the last real byte. Point is reused here as the count of extra frames.
                var PackedData = new List<byte>();
                Point = 0;
                isNext = false;
                uint Previous = 255;
                SteppedData.Add(255);
                foreach (byte item in SteppedData)
                {
                    if (Previous < 255)
                    {
                        if (Previous < 16)
                        {
                            // A level equal to the previous one extends the run. Once the run
                            // passes 10 frames, 10 of them are written as 144 + level and the
                            // count restarts. Example: 5, 5, 5 followed by something else packs to
                            // 37.
                            if (isNext && Previous == item)
                            {
                                Point += 1;
                                if (Point > 9)
                                {
                                    Point = 0;
                                    PackedData.Add((byte)(Previous + 144));
                                }
                            }
                            else
                            {
                                // The byte after any command byte is written alone and unchanged
                                // (isNext false), which keeps parameter bytes intact.
                                if (isNext)
                                {
                                    PackedData.Add((byte)(Point * 16 + Previous));
                                }
                                else
                                {
                                    PackedData.Add((byte)(Previous));
                                }

                                Point = 0;
                                isNext = true;
                            }
                        }
                        else
                        {
                            PackedData.Add((byte)(Previous));
                            isNext = false;
                        }
                    }

                    Previous = item;
                }

                // The rebuilt table closes with 241, the same closing byte as a table without L.
                // The fade walk has already unrolled any loop.
                PackedData.Add(241);
                Data = PackedData;
                // Unrolling can push the table past 255 bytes. A larger |n| holds each step for
                // more frames and makes the table longer.
                if (Data.Count > 255)
                {
                    c.Message = "I コマンドの影響により、" + VoiceNumber.ToString() + " 番の音色データが 255 バイトを超えています。" + "\n" + "I コマンドの値を小さくする、または VI コマンドの使用で対策可能です。";
                    return;
                }
            }

            if (Data.Count > 255)
            {
                c.Message = VoiceNumber.ToString() + " 番の音色データが 255 バイトを超えています。";
                return;
            }

            // A closing byte of exactly 240 means nothing followed L.
            if (Data[Data.Count - 1] == 240)
            {
                c.Message = VoiceNumber.ToString() + " 番の音色データ内の L コマンド以降にデータがありません。";
                c.ErrorString = "@" + VoiceNumber.ToString() + " = ... L";
                return;
            }

            // On success the table replaces any earlier one for this number, its text form is
            // logged, and ErrorLine -1 marks the line as done.
            c.VoiceData[VoiceNumber] = Data.ToArray();
            VoiceDataOutputLog(Data, LineNumber, VoiceNumber);
            c.ErrorLine = -1;
        }

        private void VoiceDataOutputLog(List<byte> VoiceData, int LineNumber, int VoiceNumber)
        {
            string t;
            bool isVin;
            bool isPerMode;
            bool isPitchT;
            int PitchOption;
            // A line number above 0 labels the entry with that line; other entries get a fixed
            // editor label.
            t = "[" + (LineNumber > 0 ? LineNumber + "行目" : "ボイスエディタ") + "] 音色定義 : @" + VoiceNumber.ToString() + "=";
            int BytePosition = 0;
            isVin = false;
            isPerMode = false;
            isPitchT = false;
            int PType = 1;
            int LoopPosition;
            // Terminators above 241 carry a loop. LoopPosition is the 1-based byte index where 'L' is
            // printed.
            if (VoiceData[VoiceData.Count - 1] > 241)
            {
                // Example: for the table 5, 3, 4, 242, LoopPosition is 4 - 2 = 2, so 'L' is
                // printed before the second byte and the text reads 5L34.
                LoopPosition = VoiceData.Count - (VoiceData[VoiceData.Count - 1] & 0xF);
            }
            else
            {
                LoopPosition = -1;
            }

            foreach (var Data in VoiceData)
            {
                // VI interval: values from 128 up hold a negative magnitude, so 131 prints -3.
                if (isVin)
                {
                    if (Data < 128)
                    {
                        t += Data.ToString() + " ";
                    }
                    else
                    {
                        t += (-Data + 128).ToString() + " ";
                    }

                    isVin = false;
                }
                else if (isPerMode)
                {
                    // A zero parameter is a cleared envelope. PType starts at 1 and otherwise
                    // keeps the type of the last numbered envelope printed, so "PPM"[PType] gives
                    // P for type 0 or 1 and M for type 2.
                    if (Data < 1)
                    {
                        t = t + "@" + "PPM"[PType] + "-";
                    }
                    else
                    {
                        // Subtracting one and keeping the low nibble undoes the number + 1
                        // encoding and drops the shape and option bits: 35 gives 34 & 15 = 2.
                        int EnvelopeNumber = Data - 1 & 0xF;
                        PType = c.PitchEnvelopeType[EnvelopeNumber];
                        if (PType == 1)
                        {
                            t += "@P";
                        }
                        else
                        {
                            t += "@M";
                        }

                        t += EnvelopeNumber >= 0 ? EnvelopeNumber.ToString() : "-";
                        // Bit 7 is the second @P/@M parameter and prints as ",1".
                        PitchOption = Data & 128;
                        if (PitchOption > 0)
                        {
                            t += ",1";
                        }
                    }

                    t += " ";
                    isPerMode = false;
                }
                else if (isPitchT)
                {
                    if (Data < 1)
                    {
                        t += "@N-";
                    }
                    else
                    {
                        int EnvelopeNumber = Data - 1 & 0xF;
                        t = t + "@N" + (EnvelopeNumber >= 0 ? EnvelopeNumber.ToString() : "-");
                    }

                    t += " ";
                    isPitchT = false;
                }
                else
                {
                    BytePosition += 1;
                    if (BytePosition == LoopPosition)
                    {
                        t += "L";
                    }

                    if (Data < 16)
                    {
                        t = t + "0123456789ABCDEF"[Data];
                    }
                    else if (Data < 160)
                    {
                        t = t + "0123456789ABCDEF"[Data & 0xF];
                        // A multi-frame byte prints as level:frames, where frames is the high
                        // nibble + 1, so 37 prints 5:3.
                        t = t + ":" + (Data / 16 + 1).ToString() + " ";
                    }
                    else if (Data >= 176 && Data <= 191)
                    {
                        t = t + "S" + (Data & 0xF).ToString() + " ";
                    }
                    else if (Data >= 192 && Data <= 195)
                    {
                        t = t + "*" + (Data & 0x3).ToString() + " ";
                    }
                    else if (Data >= 208 && Data <= 239)
                    {
                        // 208 + 16 is 224, a multiple of 32, so (Data + 16) & 0x1F equals Data -
                        // 208. Byte 213 prints N5.
                        t = t + "N" + ((Data + 16) & 0x1F).ToString() + " ";
                    }
                    else
                    {
                        switch (Data)
                        {
                            case 160:
                                {
                                    t += "R";
                                    break;
                                }

                            case 162:
                                {
                                    isPerMode = true;
                                    break;
                                }

                            case 164:
                                {
                                    isPitchT = true;
                                    break;
                                }

                            case 165:
                                {
                                    t += "VI";
                                    isVin = true;
                                    break;
                                }

                            default:
                                {
                                    // Other codes below 240 print as " ? ". The closing byte, 240
                                    // or more, prints nothing.
                                    if (Data < 240)
                                    {
                                        t = t + " ? ";
                                    }

                                    break;
                                }
                        }
                    }
                }
            }

            int ind;
            // An existing entry whose text contains "@n=" is replaced, so redefining a number,
            // including by @E, keeps one log entry per number.
            ind = c.VoiceInfoMML.FindIndex(item => item.Contains("@" + VoiceNumber.ToString() + "="));
            if (ind < 0)
            {
                c.VoiceInfoMML.Add(t);
            }
            else
            {
                c.VoiceInfoMML[ind] = t;
            }
        }

        private void RegisterADSR(int LineNumber, bool RegisterFlagSet)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@E";
            int EnvelopeNumber = c.NumberRead(false, true);
            if (EnvelopeNumber < 0)
            {
                c.RangeNotice("エンベロープ番号", 0, 15, "番号が正しく設定されていません。");
                return;
            }

            c.ErrorString = "@E" + EnvelopeNumber.ToString();
            if (EnvelopeNumber > 15)
            {
                c.RangeNotice("エンベロープ番号", 0, 15, "16 以上のエンベロープ番号は使用できません。");
                return;
            }

            c.CheckNextCharacter('=');
            if (!c.SkipDefine && c.RegisteredVoice[EnvelopeNumber])
            {
                c.Message = EnvelopeNumber.ToString() + " 番の音色は既に " + c.RegisteredVoiceLineNumber[EnvelopeNumber].ToString() + " 行目で定義されています。";
                return;
            }

            c.RegisteredVoice[EnvelopeNumber] = RegisterFlagSet;
            if (RegisterFlagSet)
            {
                if (c.RegisteredVoiceLineNumber.ContainsKey(EnvelopeNumber))
                {
                    c.RegisteredVoiceLineNumber.Remove(EnvelopeNumber);
                }

                c.RegisteredVoiceLineNumber.Add(EnvelopeNumber, LineNumber);
            }

            var Data = new List<byte>();
            // AR must be at least 1, so the attack has at most 62 steps. Each parameter must be
            // followed by a comma, and blanks are allowed before it.
            int AttackRate = c.NumberRead(false, true);
            if (AttackRate < 1 || AttackRate > 31)
            {
                c.RangeNotice("アタックレート", 1, 31);
                return;
            }

            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "AR, DR, SR, SL を設定してください。";
                return;
            }

            int DecayRate = c.NumberRead(false, true);
            if (DecayRate < 0 || DecayRate > 31)
            {
                c.RangeNotice("ディケイレート", 0, 31);
                return;
            }

            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "AR, DR, SR, SL を設定してください。";
                return;
            }

            int SustainRate = c.NumberRead(false, true);
            if (SustainRate < 0 || SustainRate > 31)
            {
                c.RangeNotice("サスティンレート", 0, 31);
                return;
            }

            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "AR, DR, SR, SL を設定してください。";
                return;
            }

            int SustainLevel = c.NumberRead(false, true);
            if (SustainLevel < 0 || SustainLevel > 15)
            {
                c.RangeNotice("サスティンレベル", 0, 15);
                return;
            }

            if (c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが多すぎます。" + "\n" + "AR, DR, SR, SL の 4 パラメータを設定してください。" + "\n" + "リリースは トラック 1 ～ 3 の @R で設定できます。";
                return;
            }

            // Attack: 64 - 2*AR steps of 15 / steps each, truncated to bytes. AR 31 gives 2 steps,
            // writing 7 (from 7.5) and then 15.
            double rvalue = 0d;
            for (int i = 0; i <= 64 - (AttackRate * 2) - 1; i++)
            {
                rvalue += 15d / (64 - (AttackRate * 2));
                Data.Add((byte)(rvalue));
            }

            // If the floating sum ends just below 15, one exact 15 is added and rvalue is set to
            // 15.
            if (rvalue < 15d)
            {
                rvalue = 15d;
                Data.Add(15);
            }

            // The decay stops at the first value below SL and writes SL itself. Example: AR 31, DR
            // 28, SL 8 gives 16 steps of 0.9375, writing 14, 13, 12, 11, 10, 9 and 8. The next
            // value, 7.5, is below 8, so 8 is added.
            if (DecayRate > 0)
            {
                for (int i = 0; i <= 128 - (DecayRate * 4) - 1; i++)
                {
                    rvalue -= 15d / (128 - (DecayRate * 4));
                    if (rvalue < SustainLevel)
                    {
                        break;
                    }

                    Data.Add((byte)(rvalue));
                }

                if (rvalue < SustainLevel)
                {
                    rvalue = SustainLevel;
                    Data.Add((byte)SustainLevel);
                }
            }

            // The sustain keeps falling until the value drops below 1, then writes a final 0. With
            // SR 0 there is no sustain phase, and the table ends on the last attack or decay
            // level.
            if (rvalue > 0d && SustainRate > 0)
            {
                do
                {
                    rvalue -= 15d / (128 - (SustainRate * 4));
                    if (rvalue < 1d)
                    {
                        break;
                    }

                    Data.Add((byte)(rvalue));
                }
                while (true);
                Data.Add(0);
            }

            // prevCnt starts at 255 so the first comparison, which always matches Data[0], wraps
            // the byte to 0 in the default unchecked context. From then on it counts extra frames
            // of prev.
            var PackedData = new List<byte>();
            var prev = Data[0];
            var prevCnt = (byte)255;
            foreach (byte Value in Data)
            {
                if (Value == prev)
                {
                    prevCnt += 1;
                    // When a run reaches 12 frames (prevCnt 11), 10 of them are written as 144 +
                    // level and prevCnt drops to 1 for the 2 frames left.
                    if (prevCnt > 10)
                    {
                        PackedData.Add((byte)((144 + prev)));
                        prevCnt -= 10;
                    }
                }
                else
                {
                    // A new value writes the finished run as prevCnt * 16 + prev. For the example
                    // above the packed table is 7, 15, 14, 13, 12, 11, 10, 9, 24 (level 8 for two
                    // frames), then 241.
                    PackedData.Add((byte)(prevCnt * 16 + prev));
                    prevCnt = 0;
                    prev = Value;
                }
            }

            PackedData.Add((byte)(prevCnt * 16 + prev));
            PackedData.Add(241);
            if (PackedData.Count > 255)
            {
                c.Message = "エンベロープ " + EnvelopeNumber.ToString() + " 番のデータが 255 バイトを超えています。";
                return;
            }

            // The ADSR result overwrites the voice slot with the same number and is logged like a
            // voice.
            c.VoiceData[EnvelopeNumber] = PackedData.ToArray();
            VoiceDataOutputLog(PackedData, LineNumber, EnvelopeNumber);
            c.ErrorLine = -1;
        }

        private void RegisterRhythmVoice(int LineNumber, bool RegisterFlagSet = false)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@R";
            // ':' must follow @R, with at least one more character in the buffer.
            if (!(c.CheckNextCharacter(':') && c.Index < c.LineBuffer.Length))
            {
                c.Message = "リズム音色名が正しく指定されていません。";
                return;
            }

            c.Index++;
            char NameCode = c.Read1();
            int storeIndex = c.StoreRhythmCode.IndexOf(NameCode);
            if (storeIndex < 0)
            {
                c.ErrorString = c.ErrorString + ":" + NameCode.ToString();
                if (NameCode == '=')
                {
                    c.Message = "リズム音色名は省略できません。";
                    return;
                }

                // A new name must be a single upper-case letter from A to Z. A name of '=' means
                // the name was left out, and that is tested first.
                int index = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(NameCode);
                if (index < 0)
                {
                    c.Message = "リズム音色名に使用できない文字が指定されています。" + "\n" + "\n" + "・使用可能文字" + "\n" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    return;
                }

                if (c.StoreRhythmCode.Length > 26)
                {
                    c.Message = "定義できるリズム音色名は最大 26 種類です。";
                    return;
                }

                c.StoreRhythmCode += NameCode.ToString();
            }

            // Duplicates are detected through c.RegisteredRhythmCode, which grows only when
            // RegisterFlagSet is true. c.SkipDefine turns the check off.
            if (!c.SkipDefine && c.RegisteredRhythmCode.Contains(NameCode))
            {
                c.Message = "リズム音色「 " + NameCode + " 」 は既に " + c.RegisteredRhythmCodeLineNumber[NameCode].ToString() + " 行目で定義されています。";
                return;
            }

            if (RegisterFlagSet)
            {
                c.RegisteredRhythmCode += NameCode.ToString();
                if (c.RegisteredRhythmCodeLineNumber.ContainsKey(NameCode))
                {
                    c.RegisteredRhythmCodeLineNumber.Remove(NameCode);
                }

                c.RegisteredRhythmCodeLineNumber.Add(NameCode, LineNumber);
            }

            c.CheckNextCharacter('=');
            c.Index++;
            var Data = new List<byte>();
            while (c.Index < c.LineBuffer.Length)
            {
                char chr = c.Read1();
                switch (chr)
                {
                    case ',':
                    case '.':
                    case '/':
                    case '|':
                        {
                            // Each separator between items becomes byte 16.
                            Data.Add(16);
                            break;
                        }

                    case '*':
                        {
                            int Mix;
                            Mix = c.NumberRead();
                            // Mixer mode m becomes 32 + m, m from 0 to 3.
                            switch (Mix)
                            {
                                case 0:
                                    {
                                        Data.Add(32);
                                        break;
                                    }

                                case 1:
                                    {
                                        Data.Add(33);
                                        break;
                                    }

                                case 2:
                                    {
                                        Data.Add(34);
                                        break;
                                    }

                                case 3:
                                    {
                                        Data.Add(35);
                                        break;
                                    }

                                default:
                                    {
                                        c.RangeNotice("ミックスモード", 0, 3, "\n" + "0 : Off" + "\n" + "1 : Tone" + "\n" + "2 : Noise" + "\n" + "3 : Tone + Noise");
                                        c.ErrorParameter(c.ErrorString += " … *", Mix);
                                        return;
                                    }
                            }

                            break;
                        }

                    case ':':
                        {
                            int Pitch = c.NumberRead();
                            if (Pitch < 0 || Pitch > 4095)
                            {
                                c.RangeNotice("ピッチ", 0, 4095);
                                c.ErrorParameter(c.ErrorString += " … :", Pitch);
                                return;
                            }

                            // ':' takes a 12-bit value, written as code 2, the high byte and the
                            // low byte. 1000 gives 2, 3, 232.
                            Data.Add(2);
                            Data.Add((byte)(Pitch / 256));
                            Data.Add((byte)(Pitch & 255));
                            break;
                        }

                    case 'N':
                        {
                            int Frequency = c.NumberRead();
                            if (Frequency < 0 || Frequency > 31)
                            {
                                c.RangeNotice("ノイズ周波数", 0, 31);
                                c.ErrorParameter(c.ErrorString += " … N", Frequency);
                                return;
                            }

                            // N writes 6 followed by the noise value. V below writes 1 followed by
                            // the volume.
                            Data.Add(6);
                            Data.Add((byte)(Frequency));
                            break;
                        }

                    case 'V':
                        {
                            int Volume = c.NumberRead();
                            if (Volume < 0 || Volume > 15)
                            {
                                c.RangeNotice("音量", 0, 15);
                                c.ErrorParameter(c.ErrorString += " … V", Volume);
                                return;
                            }

                            Data.Add(1);
                            Data.Add((byte)(Volume));
                            break;
                        }

                    case 'S':
                        {
                            int EnvType = c.NumberRead();
                            if (EnvType < 0 || EnvType > 15)
                            {
                                c.RangeNotice("エンベロープパターン", 0, 15);
                                c.ErrorParameter(c.ErrorString += " … S", EnvType);
                                return;
                            }

                            // S writes 13 with the pattern, then the pair 1, 16.
                            Data.Add(13);
                            Data.Add((byte)(EnvType));
                            Data.Add(1);
                            Data.Add(16);
                            break;
                        }

                    case 'M':
                        {
                            int EnvTime = c.NumberRead();
                            if (EnvTime < 0 || EnvTime > 65535)
                            {
                                c.RangeNotice("エンベロープ周期", 0, 65535);
                                c.ErrorParameter(c.ErrorString += " … M", EnvTime);
                                return;
                            }

                            // M splits a 16-bit period into 11 with the low byte and 12 with the
                            // high byte, so 300 gives 11, 44, 12, 1.
                            Data.Add(11);
                            Data.Add((byte)(EnvTime & 255));
                            Data.Add(12);
                            Data.Add((byte)(EnvTime / 256));
                            break;
                        }
                    case '\t':
                    case ' ':
                        {
                            break;
                        }

                    default:
                        {
                            c.Message = "リズム音色定義の文法エラーです。";
                            c.ErrorString += " … " + c.Read1().ToString();
                            return;
                        }
                }

                // Message is non-null only after an error, so the loop stops at the first problem.
                if (c.Message != null)
                {
                    break;
                }

                c.Index++;
            }

            if (Data.Count == 0)
            {
                c.Message = "リズム音色データは省略できません。";
                c.ErrorString += ":" + NameCode + "=";
                return;
            }

            // 255 closes the rhythm table. The empty check above ensures the table has at least
            // one item before it.
            Data.Add(255);
            if (storeIndex < 0)
            {
                c.RhythmVoiceData.Add(Data.ToArray());
            }
            else
            {
                c.RhythmVoiceData[storeIndex] = Data.ToArray();
            }

            c.ErrorLine = -1;
        }

        private void RegisterPitchEnvelope(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@P";
            int EnvelopeNumber = c.NumberRead(false, true);
            if (EnvelopeNumber < 0)
            {
                c.RangeNotice("ピッチエンベロープ番号", 0, 15, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString = "@P" + EnvelopeNumber.ToString();
            if (EnvelopeNumber > 15)
            {
                c.RangeNotice("ピッチエンベロープ番号", 0, 15, "16 以上のピッチエンベロープ番号は使用できません。");
                return;
            }

            // A number already used by either kind is refused unless c.SkipDefine is set. The
            // message says which kind owns it.
            if (!c.SkipDefine && c.PitchEnvelopeRegisterLine[EnvelopeNumber] > 0)
            {
                if (c.PitchEnvelopeType[EnvelopeNumber] == 1)
                {
                    c.Message = EnvelopeNumber.ToString() + " 番のピッチエンベロープは既に " + c.PitchEnvelopeRegisterLine[EnvelopeNumber].ToString() + " 行目で定義されています。";
                    return;
                }

                if (c.PitchEnvelopeType[EnvelopeNumber] == 2)
                {
                    c.Message = "定義番号 " + EnvelopeNumber.ToString() + " 番は既に " + c.PitchEnvelopeRegisterLine[EnvelopeNumber].ToString() + " 行目のビブラート定義で使用されています。" + "\n" + "（ピッチエンベロープとビブラートの定義番号は共用となります）";
                    return;
                }
            }

            var Data = new List<byte>();
            int Point = 2;
            bool Repeat = false;
            bool Read = true;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            if (c.CheckNextCharacter('W'))
            {
                int Weight = c.NumberRead(true, false);
                if (Weight < 0 || Weight > 255)
                {
                    c.RangeNotice("ピッチエンベロープのウェイト値", 0, 255);
                    c.ErrorParameter(c.ErrorString += " = W", Weight);
                    return;
                }

                // Weight w is stored as w + 1, and 255 as 0. Without W the first byte is 1, the
                // same as W0.
                Data.Add((byte)(Weight != 255 ? Weight + 1 : 0));
                if (!(c.CheckNextCharacter(',') || c.CheckNextCharacter('\t') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('.') || c.CheckNextCharacter('|') || c.CheckNextCharacter('/')))
                {
                    c.Message = "パラメータが不足しています。";
                    return;
                }

                c.SkipSpace();
            }
            else
            {
                Data.Add(1);
            }

            // Empty fields between commas are filled with 0 before any value is read, so "1,,3"
            // reads as 1, 0, 3.
            ProcessDoubleComma();
            while (Read)
            {
                // L marks the loop start and sets Point to 1, and each later frame adds one.
                // Without L, Point stays 2.
                if (c.CheckNextCharacter('L'))
                {
                    Repeat = true;
                    Point = 1;
                    Read = true;
                }
                else
                {
                    int Pitch = c.NumberRead(false, false);
                    if (Pitch < -127 || Pitch > 127)
                    {
                        c.RangeNotice("ピッチエンベロープのピッチ", -127, 127);
                        c.ErrorParameter(c.ErrorString += " … ", Pitch);
                        return;
                    }

                    int Length = 1;
                    if (c.CheckNextCharacter('_'))
                    {
                        Length = c.NumberRead(false, false);
                        if (Length < 1 || Length > 127)
                        {
                            c.RangeNotice("ピッチエンベロープのフレーム数", 1, 127);
                            c.ErrorParameter(c.ErrorString += " … ", Length);
                            return;
                        }
                    }

                    for (int i = 0; i <= Length - 1; i++)
                    {
                        // Each of the Length frames stores -Pitch as a byte, so pitch 3 becomes
                        // 253 and -3 becomes 3. Example: "L 1_3" gives 1, 255, 255, 255, 128 and
                        // Point 1 + 3 = 4. Counting back 4 from the last byte lands on the first
                        // 255.
                        Data.Add((byte)(-Pitch));
                    }

                    if (Repeat)
                        Point += Length;
                    // Reading goes on only while a separator follows the value. An L leaves Read
                    // as it was.
                    Read = c.CheckNextCharacter(',') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|');
                }

                // Runs of any separator are skipped, in any order.
                while (c.CheckNextCharacter(' ') || c.CheckNextCharacter(',') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|') || c.CheckNextCharacter('\t'))
                {
                }
            }

            // Anything left unread is a character that is neither a value nor a separator. The
            // message quotes the character after the cursor.
            if (c.Index < c.LineBuffer.Length)
            {
                c.Index++;
                c.Message = "定義データの文法エラーです。";
                if (c.Index < c.LineBuffer.Length)
                {
                    c.ErrorString = c.ErrorString + " … " + c.LineBuffer[c.Index].ToString();
                }

                return;
            }

            // 128 is followed by Point. With no L, Point 2 lands on the last pitch byte, so that
            // value repeats: [1, a, b, 128, 2] loops on b.
            Data.Add(128);
            c.ErrorString += " = … L";
            if (Point > 255)
            {
                c.Message = "ループポイント以降のデータを 255 バイト以内にしてください。";
            }

            // A Point below 2 means L with no frames after it.
            if (Point < 2)
            {
                c.Message = "ループポイント以降にデータがありません。";
            }

            Data.Add((byte)(Point));
            if (Data.Count > 255)
            {
                c.Message = "ピッチエンベロープ " + EnvelopeNumber.ToString() + " 番のデータが 255 バイトを超えています。";
                return;
            }

            // A pitch envelope's shape type is 0. @P inside a voice copies the shape into its
            // parameter byte.
            c.PitchEnvelopeData[EnvelopeNumber] = Data.ToArray();
            c.PitchEnvelopeType[EnvelopeNumber] = 1; // Pitch
            c.PitchEnvelopeShapeType[EnvelopeNumber] = 0;
            c.PitchEnvelopeRegisterLine[EnvelopeNumber] = LineNumber;
            c.ErrorLine = -1;
        }

        private void RegisterVibrato(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@M";
            int EnvelopeNumber = c.NumberRead(false, true);
            if (EnvelopeNumber < 0)
            {
                c.RangeNotice("ビブラート番号", 0, 15, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString += EnvelopeNumber.ToString();
            if (EnvelopeNumber > 15)
            {
                c.RangeNotice("ビブラート番号", 0, 15, "16 以上のビブラート番号は使用できません。");
                return;
            }

            if (!c.SkipDefine && c.PitchEnvelopeRegisterLine[EnvelopeNumber] > 0)
            {
                if (c.PitchEnvelopeType[EnvelopeNumber] == 1)
                {
                    c.Message = "定義番号 " + EnvelopeNumber.ToString() + " 番は既に " + c.PitchEnvelopeRegisterLine[EnvelopeNumber].ToString() + " 行目のピッチエンベロープ定義で使用されています。" + "\n" + "（ピッチエンベロープとビブラートの定義番号は共用となります）";
                    return;
                }

                if (c.PitchEnvelopeType[EnvelopeNumber] == 2)
                {
                    c.Message = EnvelopeNumber.ToString() + " 番のビブラートは既に " + c.PitchEnvelopeRegisterLine[EnvelopeNumber].ToString() + " 行目で定義されています。";
                    return;
                }
            }

            c.CheckNextCharacter('=');
            int Delay = c.NumberRead(false, true);
            if (Delay < 0 || Delay > 255)
            {
                c.RangeNotice("delay", 0, 255, "パラメータの並び順は <Delay>, <Frame>, <Depth>, <Type> です。");
                return;
            }

            // Delay is stored plus one, so Delay 0 becomes byte 1.
            Delay++;
            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "<Delay>, <Frame>, <Depth>, <Type> を設定してください。";
                return;
            }

            int Frame = c.NumberRead(false, true);
            if (Frame < 1 || Frame > 63)
            {
                c.RangeNotice("frame", 1, 63, "パラメータの並び順は <Delay>, <Frame>, <Depth>, <Type> です。");
                return;
            }

            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "<Delay>, <Frame>, <Depth>, <Type> を設定してください。";
                return;
            }

            int Depth = c.NumberRead(false, true);
            if (Depth < 1 || Depth > 127)
            {
                c.RangeNotice("depth", 1, 127, "パラメータの並び順は <Delay>, <Frame>, <Depth>, <Type> です。");
                return;
            }

            c.SkipSpace();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "パラメータが不足しています。" + "\n" + "<Delay>, <Frame>, <Depth>, <Type> を設定してください。";
                return;
            }

            int Type = c.NumberRead(false, true);
            if (Type < 0 || Type > 11)
            {
                c.RangeNotice("type", 0, 11, "パラメータの並び順は <Delay>, <Frame>, <Depth>, <Type> です。");
                return;
            }

            // DAdd -32769 means no AddDepth. DAddCount is the number of cycles generated, 1 unless
            // the extra parameters are given.
            int DAdd = -32769;
            int DAddCount = 1;
            bool Repeat = false;
            if (c.CheckNextCharacter(','))
            {
                // The extra parameters are accepted for types 0, 2, 4, 6, 8, 9, 10 and 11, and
                // refused for 1, 3, 5 and 7.
                if ((Type % 2) > 0 && Type != 9 && Type != 11)
                {
                    c.Message = "第 5 パラメータ以降は三角波・サイン波タイプのビブラートでのみ設定可能です。";
                    return;
                }

                Repeat = true;
                // With AddDepth given, the defaults are 4 cycles and looping on the last cycle
                // (Repeat true).
                DAddCount = 4;
                DAdd = c.NumberRead(false, true);
                if ((DAdd < -30 && DAdd > -32769) || DAdd > 30)
                {
                    c.RangeNotice("第 5 パラメータ <AddDepth>", -30, 30, "振幅 1 回ごとに、この値ずつ深さを加減算します。");
                    return;
                }

                if (c.CheckNextCharacter(','))
                {
                    DAddCount = c.NumberRead(false, true);
                    if ((DAddCount < 1 && DAddCount > -32769) || DAddCount > 10)
                    {
                        c.RangeNotice("第 6 パラメータ <AddCount>", 1, 10, "深さを加減算しながら振幅を繰り返す回数です。");
                        return;
                    }

                    // AddCount n produces n + 1 cycles, the first at the base depth.
                    DAddCount += 1;
                    if (c.CheckNextCharacter(','))
                    {
                        int Loopmode = c.NumberRead(false, true);
                        if ((Loopmode < 0 && Loopmode > -32769) || Loopmode > 1)
                        {
                            c.RangeNotice("第 6 パラメータ <LoopMode>", 0, 1, "0 なら最後の振幅の深さを維持し、1 なら最初の振幅の深さに戻します。");
                            return;
                        }

                        // LoopMode 1 loops back to the first cycle. 0 or an absent value loops on
                        // the last cycle.
                        Repeat = Loopmode != 1;
                        if (c.CheckNextCharacter(','))
                        {
                            c.Message = "パラメータが多すぎます。" + "\n" + "<Delay>, <Frame>, <Depth>, <Type> (, <AddDepth>, <AddCount>, <LoopMode>) を設定してください。";
                            return;
                        }
                    }
                }

                // At least two cycles are made when AddDepth is given. An AddDepth of 0 or an
                // absent one falls back to one cycle without Repeat.
                if (DAddCount < 2)
                {
                    DAddCount = 2;
                }

                if (DAdd == 0 || DAdd == -32769)
                {
                    DAddCount = 1;
                    Repeat = false;
                }
            }

            var Data = new List<byte>() { (byte)Delay };
            switch (Type)
            {
                case 0:
                case 2:
                    {
                        // Triangle: a is the change per frame. One cycle is Frame steps up to
                        // Depth, Frame steps down to 0, Frame steps down to -Depth and Frame steps
                        // back up, 4 * Frame values in all. Example, Frame 2 and Depth 4: 2, 4, 2,
                        // 0, -2, -4, -2, 0. Type 2 inverts the signs.
                        double a = Depth / (double)Frame;
                        if (Type == 2)
                        {
                            a = -a;
                        }

                        for (int Rep = 0; Rep <= DAddCount - 1; Rep++)
                        {
                            double b = 0d;
                            for (int i = 0; i <= Frame - 1; i++)
                            {
                                b += a;
                                Data.Add((byte)(b));
                            }

                            for (int i = 0; i <= 1; i++)
                            {
                                for (int j = 0; j <= Frame - 1; j++)
                                {
                                    b -= a;
                                    Data.Add((byte)(b));
                                }

                                if (i == 0)
                                {
                                    b = 0d;
                                }
                            }

                            for (int i = 0; i <= Frame - 1; i++)
                            {
                                b += a;
                                Data.Add((byte)(b));
                            }

                            // After each cycle the depth moves by AddDepth, is clamped to 0 to
                            // 127, and the step is recomputed.
                            if (DAdd > -32769)
                            {
                                Depth += DAdd;
                                if (Depth < 0)
                                {
                                    Depth = 0;
                                }

                                if (Depth > 127)
                                {
                                    Depth = 127;
                                }

                                a = Depth / (double)Frame;
                                if (Type == 2)
                                {
                                    a = -a;
                                }
                            }
                        }

                        Data.Add(128);
                        // Repeat loops on the last cycle: Point = 4 * Frame + 1 counts back over
                        // that cycle plus the 128 byte. Otherwise Point = Data.Count - 1 lands on
                        // the first byte after Delay and loops the whole table.
                        int Point;
                        if (Repeat)
                        {
                            Point = Frame * 4 + 1;
                        }
                        else
                        {
                            Point = Data.Count - 1;
                        }

                        // Point must fit in one byte.
                        if (Point > 255)
                        {
                            c.Message = "ビブラートのループサイズが 255 バイトを超えています。" + "\n" + "AddDepthCount を減らす、LoopToBegining を 0 にする等の方法でループサイズを縮めてください。";
                            return;
                        }

                        Data.Add((byte)Point);
                        // Shape type 1 for the wave types and 0 for the step types. @P and @M
                        // inside a voice add it to their parameter byte as 32 per unit.
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 1;
                        break;
                    }

                case 1:
                case 3:
                    {
                        if (Type == 3)
                        {
                            Depth = -Depth;
                        }

                        // Step type: Depth / 2 + 1, Frame zeros, -Depth, Frame zeros, then Depth.
                        // Type 3 negates Depth first.
                        Data.Add((byte)(Depth / 2 + 1));
                        for (int i = 0; i <= Frame - 1; i++)
                        {
                            Data.Add(0);
                        }

                        Data.Add((byte)(-Depth));
                        for (int i = 0; i <= Frame - 1; i++)
                        {
                            Data.Add(0);
                        }

                        Data.Add((byte)(Depth));
                        Data.Add(128);
                        // Data.Count - 2 after the 128 puts the loop start at index 2, the first
                        // zero after the opening pair.
                        Data.Add((byte)(Data.Count - 2));
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 0;
                        break;
                    }

                case 4:
                case 6:
                    {
                        // One-sided triangle: Frame steps up to Depth and Frame steps back to 0, 2
                        // * Frame values per cycle. Type 6 inverts the signs.
                        double a = Depth / (double)Frame;
                        if (Type == 6)
                        {
                            a = -a;
                        }

                        for (int Rep = 0; Rep <= DAddCount - 1; Rep++)
                        {
                            double b = 0d;
                            for (int i = 0; i <= Frame - 1; i++)
                            {
                                b += a;
                                Data.Add((byte)(b));
                            }

                            for (int i = 0; i <= Frame - 1; i++)
                            {
                                b -= a;
                                Data.Add((byte)(b));
                            }

                            if (DAdd > -32769)
                            {
                                Depth += DAdd;
                                if (Depth < 0)
                                {
                                    Depth = 0;
                                }

                                if (Depth > 127)
                                {
                                    Depth = 127;
                                }

                                a = Depth / (double)Frame;
                                if (Type == 6)
                                {
                                    a = -a;
                                }
                            }
                        }

                        Data.Add(128);
                        int Point;
                        if (Repeat)
                        {
                            // 2 * Frame + 1 covers the last cycle plus the 128 byte.
                            Point = Frame * 2 + 1;
                        }
                        else
                        {
                            Point = Data.Count - 1;
                        }

                        if (Point > 255)
                        {
                            c.Message = "ビブラートのループサイズが 255 バイトを超えています。" + "\n" + "AddDepthCount を減らす、LoopToBegining を 0 にする等の方法でループサイズを縮めてください。";
                            return;
                        }

                        Data.Add((byte)Point);
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 1;
                        break;
                    }

                case 5:
                case 7:
                    {
                        // Square type: Depth, Frame zeros, -Depth, Frame zeros. The loop,
                        // Data.Count - 1, covers everything after the delay byte. Type 7 negates
                        // Depth first.
                        if (Type == 7)
                        {
                            Depth = -Depth;
                        }

                        Data.Add((byte)Depth);
                        for (int i = 0; i <= Frame - 1; i++)
                        {
                            Data.Add(0);
                        }

                        Data.Add((byte)(-Depth));
                        for (int i = 0; i <= Frame - 1; i++)
                        {
                            Data.Add(0);
                        }

                        Data.Add(128);
                        Data.Add((byte)(Data.Count - 1));
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 0;
                        break;
                    }

                case 8:
                case 9:
                    {
                        // Sine: Frame grows by one and a = π / Frame, so a cycle is 2 * Frame
                        // samples of sin(b) * Depth starting at 0. Type 9 negates each sample.
                        Frame += 1;
                        double a = Math.PI / Frame;
                        for (int Rep = 0; Rep <= DAddCount - 1; Rep++)
                        {
                            double b = 0d;
                            for (int i = 0; i <= (Frame * 2) - 1; i++)
                            {
                                double wave = Math.Sin(b) * Depth;
                                if (Type == 8)
                                {
                                    Data.Add((byte)wave);
                                }
                                else
                                {
                                    Data.Add((byte)(-wave));
                                }

                                b += a;
                            }

                            if (DAdd > -32769)
                            {
                                Depth += DAdd;
                                if (Depth < 0)
                                {
                                    Depth = 0;
                                }

                                if (Depth > 127)
                                {
                                    Depth = 127;
                                }
                            }
                        }

                        Data.Add(128);
                        int Point;
                        if (Repeat)
                        {
                            Point = Frame * 2 + 1;
                        }
                        else
                        {
                            Point = Data.Count - 1;
                        }

                        if (Point > 255)
                        {
                            c.Message = "ビブラートのループサイズが 255 バイトを超えています。" + "\n" + "AddDepthCount を減らす、LoopToBegining を 0 にする等の方法でループサイズを縮めてください。";
                            return;
                        }

                        Data.Add((byte)Point);
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 1;
                        break;
                    }

                case 10:
                case 11:
                    {
                        // Raised sine: the depth is halved and the phase starts at 3π/2, so each
                        // sample is half-depth * (sin + 1), rising from 0 to the full depth and
                        // back. b wraps at 2π. Type 11 negates each sample.
                        Frame += 1;
                        double a = Math.PI / Frame;
                        Depth /= 2;
                        for (int Rep = 0; Rep <= DAddCount - 1; Rep++)
                        {
                            double b = (3d * Math.PI) / 2d;
                            for (int i = 0; i <= (Frame * 2) - 1; i++)
                            {
                                double wave = (Math.Sin(b) * Depth) + Depth;
                                if (Type == 10)
                                {
                                    Data.Add((byte)wave);
                                }
                                else
                                {
                                    Data.Add((byte)(-wave));
                                }

                                b += a;
                                if (b >= (2d * Math.PI))
                                {
                                    b -= 2d * Math.PI;
                                }
                            }

                            if (DAdd > -32769)
                            {
                                Depth += DAdd;
                                if (Depth < 0)
                                {
                                    Depth = 0;
                                }

                                if (Depth > 127)
                                {
                                    Depth = 127;
                                }
                            }
                        }

                        Data.Add(128);
                        int Point;
                        if (Repeat)
                        {
                            Point = Frame * 2 + 1;
                        }
                        else
                        {
                            Point = Data.Count - 1;
                        }

                        if (Point > 255)
                        {
                            c.Message = "ビブラートのループサイズが 255 バイトを超えています。" + "\n" + "AddDepthCount を減らす、LoopToBegining を 0 にする等の方法でループサイズを縮めてください。";
                            return;
                        }

                        Data.Add((byte)Point);
                        c.PitchEnvelopeShapeType[EnvelopeNumber] = 1;
                        break;
                    }
            }

            // This final check covers every cycle; only the loop size was checked above.
            if (Data.Count > 255)
            {
                c.Message = "ビブラート " + EnvelopeNumber.ToString() + " 番のデータが 255 バイトを超えています。" + "\n" + "AddDepthCount を減らす、LoopToBegining を 0 にする等の方法でサイズを縮めてください。";
                return;
            }

            // Vibratos mark the slot as type 2, which @P in a voice refuses and @M accepts.
            c.PitchEnvelopeData[EnvelopeNumber] = Data.ToArray();
            c.PitchEnvelopeType[EnvelopeNumber] = 2; // vibrato
            c.PitchEnvelopeRegisterLine[EnvelopeNumber] = LineNumber;
            c.ErrorLine = -1;
        }

        private void RegisterNoteEnvelope(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@N";
            int EnvelopeNumber = c.NumberRead(false, true);
            if (EnvelopeNumber < 0)
            {
                c.RangeNotice("ノートエンベロープ番号", 0, 15, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString += EnvelopeNumber.ToString();
            if (EnvelopeNumber > 15)
            {
                c.RangeNotice("ノートエンベロープ番号", 0, 15, "16 以上のノートエンベロープ番号は使用できません。");
                return;
            }

            // A slot counts as defined when its data is not empty. Its line comes from
            // RegisteredNoteEnvelopeLineNumber.
            if (!c.SkipDefine && c.NoteEnvelopeData[EnvelopeNumber].Length != 0)
            {
                c.Message = EnvelopeNumber.ToString() + " 番のノートエンベロープは既に " + c.RegisteredNoteEnvelopeLineNumber[EnvelopeNumber].ToString() + " 行目で定義されています。";
                return;
            }

            var Data = new List<byte>();
            int Point = 2;
            bool Repeat = false;
            bool Read = true;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            // Unlike the other lists, empty fields are refused here: ",," or two commas with one
            // space, tab, |, . or / between them stops the line.
            foreach (string Separator in new[] { "", " ", "\t", "|", ".", "/" })
            {
                if (c.LineBuffer.Contains("," + Separator + ","))
                {
                    c.Message = "ノートエンベロープでは、カンマを複数並べることはできません。";
                    c.ErrorString += ",,";
                    return;
                }
            }

            while (Read)
            {
                if (c.CheckNextCharacter('L'))
                {
                    Repeat = true;
                    Point = 1;
                    Read = true;
                }
                else
                {
                    int Value = c.NumberRead(false, false);
                    if (Value < -95 || Value > 95)
                    {
                        c.RangeNotice("ノートエンベロープの値", -95, 95);
                        c.ErrorParameter(c.ErrorString += " … ", Value);
                        return;
                    }

                    // Example: "0 L 4 7" stores 0, 4, 7, 128, 3. Counting back 3 from the last
                    // byte lands on the 4.
                    if (Repeat)
                    {
                        Point += 1;
                    }

                    Data.Add((byte)(Value));
                    Read = c.CheckNextCharacter(',') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|');
                }

                while (c.CheckNextCharacter(' ') || c.CheckNextCharacter(',') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|') || c.CheckNextCharacter('\t'))
                {
                }
            }

            if (c.Index < c.LineBuffer.Length)
            {
                c.Index++;
                c.Message = "定義データの文法エラーです。";
                if (c.Index < c.LineBuffer.Length)
                {
                    c.ErrorString = c.ErrorString + " … " + c.LineBuffer[c.Index].ToString();
                }

                return;
            }

            Data.Add(128);
            if (Repeat)
            {
                c.ErrorString += " = … L";
                if (Point > 255)
                {
                    c.Message = "ループポイント以降のデータを 255 バイト以内にしてください。";
                }

                if (Point < 2)
                {
                    c.Message = "ループポイント以降にデータがありません。";
                }
            }

            // Without L the last byte is 0 instead of a loop count.
            Data.Add(Repeat ? (byte)Point : (byte)0);
            if (Data.Count > 255)
            {
                c.Message = "ノートエンベロープ " + EnvelopeNumber.ToString() + " 番のデータが 255 バイトを超えています。";
                return;
            }

            c.NoteEnvelopeData[EnvelopeNumber] = Data.ToArray();
            if (c.RegisteredNoteEnvelopeLineNumber.ContainsKey(EnvelopeNumber))
            {
                c.RegisteredNoteEnvelopeLineNumber.Remove(EnvelopeNumber);
            }

            c.RegisteredNoteEnvelopeLineNumber.Add(EnvelopeNumber, LineNumber);
            c.ErrorLine = -1;
        }

        private void RegisterArpeggioEnvelope(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@A";
            int EnvelopeNumber = c.NumberRead(false, true);
            if (EnvelopeNumber < 0)
            {
                c.RangeNotice("ノートエンベロープ番号", 0, 15, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString += EnvelopeNumber.ToString();
            if (EnvelopeNumber > 15)
            {
                c.RangeNotice("ノートエンベロープ番号", 0, 15, "16 以上のノートエンベロープ番号は使用できません。");
                return;
            }

            if (!c.SkipDefine && c.NoteEnvelopeData[EnvelopeNumber].Length != 0)
            {
                c.Message = EnvelopeNumber.ToString() + " 番のノートエンベロープは既に " + c.RegisteredNoteEnvelopeLineNumber[EnvelopeNumber].ToString() + " 行目で定義されています。";
                return;
            }

            var Data = new List<byte>();
            int Point = 2;
            bool Repeat = false;
            int Octave = 0;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            while (true)
            {
                // The cursor moves before each read. A character value of 0 ends the list.
                c.Index++;
                char Note = c.Read1();
                if (Note == 0)
                {
                    break;
                }

                if (Note != ' ')
                {
                    if (Note != ',')
                    {
                        if (Note != '.')
                        {
                            if (Note != '\t')
                            {
                                if (Note != '/')
                                {
                                    if (Note != '|')
                                    {
                                        if (Note == 'L')
                                        {
                                            Repeat = true;
                                            Point = 1;
                                        }
                                        else if (Note == c.Command_OctaveDown)
                                        {
                                            Octave -= 1;
                                        }
                                        else if (Note == c.Command_OctaveUp)
                                        {
                                            Octave += 1;
                                        }
                                        else
                                        {
                                            // The spaces in this string put each letter at its
                                            // semitone: C 0, D 2, E 4, F 5, G 7, A 9, B 11. Spaces
                                            // in the input never reach this lookup because they
                                            // are skipped above.
                                            int NoteNum = "C D EF G A B".IndexOf(Note);
                                            if (NoteNum == -1)
                                            {
                                                c.Message = "ノートエンベロープの書式エラーです。";
                                                c.ErrorString = c.ErrorString + " … " + Note.ToString();
                                                return;
                                            }

                                            if (c.CheckNextCharacter('+'))
                                            {
                                                NoteNum += 1;
                                            }

                                            if (c.CheckNextCharacter('-'))
                                            {
                                                NoteNum -= 1;
                                            }

                                            // Octave changes persist for later notes: after one
                                            // octave-up, E+ gives 12 + 4 + 1 = 17.
                                            int Value = Octave * 12 + NoteNum;
                                            if (Value < -96 || Value > 96)
                                            {
                                                c.Message = "ノートエンベロープの音程が ±96 を超えています。";
                                                c.ErrorString = c.ErrorString + " … " + Note.ToString();
                                                return;
                                            }

                                            if (Repeat)
                                            {
                                                Point += 1;
                                            }

                                            Data.Add((byte)(Value));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (Data.Count == 0)
            {
                c.Message = "ノートエンベロープの音程は省略できません。";
                c.ErrorString += "=";
                return;
            }

            Data.Add(128);
            if (Repeat)
            {
                c.ErrorString += " = … L";
                if (Point > 255)
                {
                    c.Message = "ループポイント以降のデータを 255 バイト以内にしてください。";
                }

                if (Point < 2)
                {
                    c.Message = "ループポイント以降にデータがありません。";
                }
            }

            Data.Add(Repeat ? (byte)Point : (byte)0);
            if (Data.Count > 255)
            {
                c.Message = "ノートエンベロープ " + EnvelopeNumber.ToString() + " 番のデータが 255 バイトを超えています。";
                return;
            }

            c.NoteEnvelopeData[EnvelopeNumber] = Data.ToArray();
            if (c.RegisteredNoteEnvelopeLineNumber.ContainsKey(EnvelopeNumber))
            {
                c.RegisteredNoteEnvelopeLineNumber.Remove(EnvelopeNumber);
            }

            c.RegisteredNoteEnvelopeLineNumber.Add(EnvelopeNumber, LineNumber);
            c.ErrorLine = -1;
        }

        /// <summary>
        /// Parses "VSn = ..." into volume sequence n (0 to 31) as a list of ints. Plain values 0 to
        /// 15 are absolute. A leading + or - stores 16 or 32 plus the value as a relative step. The
        /// list ends with the negated number of values after L when looping, or with 255 otherwise.
        /// </summary>
        private void RegisterVolumeSequence(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "VS";
            int SequenceNumber = c.NumberRead(false, true);
            if (SequenceNumber < 0)
            {
                c.RangeNotice("音量シーケンス番号", 0, 31, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString += SequenceNumber.ToString();
            if (SequenceNumber > 31)
            {
                c.RangeNotice("音量シーケンス番号", 0, 31, "32 以上のシーケンス番号は使用できません。");
                return;
            }

            if (!c.SkipDefine && c.RegisteredVolumeSequence[SequenceNumber])
            {
                c.Message = SequenceNumber.ToString() + " 番の音量シーケンスは既に " + c.RegisteredVolumeSequenceLineNumber[SequenceNumber].ToString() + " 行目で定義されています。";
                return;
            }

            var Data = new List<int>();
            bool Repeat = false;
            int Point = 0;
            bool Read = true;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            ProcessDoubleComma();
            while (Read)
            {
                if (c.CheckNextCharacter('L'))
                {
                    Repeat = true;
                    Read = true;
                }
                else
                {
                    // Prefix is 1 for + and 2 for -. -3 is stored as 2 * 16 + 3 = 35 and +3 as 19.
                    // Any zero, signed or not, is stored as 0.
                    int Prefix = 0;
                    if (c.CheckNextCharacter('+'))
                    {
                        Prefix = 1;
                    }
                    else if (c.CheckNextCharacter('-'))
                    {
                        Prefix = 2;
                    }

                    int Value = c.NumberRead(true, false);
                    if (Value <= -32769)
                    {
                        c.Message = "音量シーケンスの値は省略できません。";
                        return;
                    }

                    if (Value < 0 || Value > 15)
                    {
                        c.Message = "音量シーケンスの値は 0 ～ 15、または -15 ～ +15 です。" + "\n" + "符号なしで直接指定、符号を付けると相対指定になります。";
                        c.ErrorParameter(c.ErrorString += " … ", Value);
                        return;
                    }
                    if (Value > 0)
                    {
                        Data.Add(Prefix * 16 + Value);
                    }
                    else
                    {
                        Data.Add(0);
                    }

                    if (Repeat)
                    {
                        Point += 1;
                    }
                }

                Read = c.CheckNextCharacter(',') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|');
                while (c.CheckNextCharacter(' ') || c.CheckNextCharacter(',') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|') || c.CheckNextCharacter('\t'))
                {
                }
            }

            if (c.Index < c.LineBuffer.Length)
            {
                c.Index++;
                c.Message = "定義データの文法エラーです。";
                if (c.Index < c.LineBuffer.Length)
                {
                    c.ErrorString = c.ErrorString + " … " + c.LineBuffer[c.Index].ToString();
                }

                return;
            }

            // A looping list closes with a negative entry, so "5 L 4 3" ends with -2. The entries
            // are ints, so this cannot be mistaken for 255.
            if (Repeat)
            {
                if (Point < 1)
                {
                    c.Message = "ループポイント以降にデータがありません。";
                    c.ErrorString += " = … L";
                }

                Data.Add(-Point);
            }
            else
            {
                Data.Add(255);
            }

            // The list object itself is stored. The flag and the line number are updated,
            // replacing any earlier record for this number.
            c.VolumeSequenceData[SequenceNumber] = Data;
            c.RegisteredVolumeSequence[SequenceNumber] = true;
            if (c.RegisteredVolumeSequenceLineNumber.ContainsKey(SequenceNumber))
            {
                c.RegisteredVolumeSequenceLineNumber.Remove(SequenceNumber);
            }

            c.RegisteredVolumeSequenceLineNumber.Add(SequenceNumber, LineNumber);
            c.ErrorLine = -1;
        }

        /// <summary>
        /// Parses "QSn = ..." into Q sequence n (0 to 31). Values run from 0 to 8, and the list
        /// closes with the negated count of values after L, or with 255, in the same layout as
        /// volume sequences.
        /// </summary>
        private void RegisterQuantizeSequence(int LineNumber)
        {
            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@Q";
            int Number = c.NumberRead(false, true);
            if (Number < 0)
            {
                c.RangeNotice("Q シーケンス番号", 0, 31, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString = "@Q" + Number.ToString();
            if (Number > 31)
            {
                c.RangeNotice("Q シーケンス番号", 0, 31, "32 以上のシーケンス番号は使用できません。");
                return;
            }

            if (!c.SkipDefine && c.RegisteredQuantizeSequence[Number])
            {
                c.Message = Number.ToString() + " 番の Q シーケンスは既に " + c.RegisteredQuantizeSequenceLineNumber[Number].ToString() + " 行目で定義されています。";
                return;
            }

            var Data = new List<int>();
            bool Repeat = false;
            int Point = 0;
            bool Read = true;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            ProcessDoubleComma();
            while (Read)
            {
                if (c.CheckNextCharacter('L'))
                {
                    Repeat = true;
                    Read = true;
                }
                else
                {
                    int Value = c.NumberRead(false, false);
                    if (Value <= -32769)
                    {
                        c.Message = "Q シーケンスの値は省略できません。";
                        return;
                    }

                    if (Value < 0 || Value > 8)
                    {
                        c.RangeNotice("Q シーケンスの値", 0, 8);
                        c.ErrorParameter(c.ErrorString += " … ", Value);
                        return;
                    }

                    Data.Add(Value);
                    if (Repeat)
                    {
                        Point += 1;
                    }
                }

                Read = c.CheckNextCharacter(',') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|');
                while (c.CheckNextCharacter(' ') || c.CheckNextCharacter(',') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|') || c.CheckNextCharacter('\t'))
                {
                }
            }

            if (c.Index < c.LineBuffer.Length)
            {
                c.Index++;
                c.Message = "定義データの文法エラーです。";
                if (c.Index < c.LineBuffer.Length)
                {
                    c.ErrorString = c.ErrorString + " … " + c.LineBuffer[c.Index].ToString();
                }

                return;
            }

            if (Repeat)
            {
                if (Point < 1)
                {
                    c.Message = "ループポイント以降にデータがありません。";
                    c.ErrorString += " = … L";
                }

                Data.Add(-Point);
            }
            else
            {
                Data.Add(255);
            }

            c.QuantizeSequenceData[Number] = Data;
            c.RegisteredQuantizeSequence[Number] = true;
            if (c.RegisteredQuantizeSequenceLineNumber.ContainsKey(Number))
            {
                c.RegisteredQuantizeSequenceLineNumber.Remove(Number);
            }

            c.RegisteredQuantizeSequenceLineNumber.Add(Number, LineNumber);
            c.ErrorLine = -1;
        }

        private void RegisterAtQuantizeSequence(int LineNumber)
        {
            // The header must continue with S after @Q.
            if (!c.CheckNextCharacter('S'))
            {
                c.Message = "@Q では定義できません。" + "\n" + "@QS で定義してください。";
                c.ErrorString = "@Q";
                return;
            }

            c.ErrorLine = ++LineNumber;
            c.ErrorString = "@QS";
            int Number = c.NumberRead(false, true);
            if (Number < 0)
            {
                c.RangeNotice("@Q シーケンス番号", 0, 31, "番号が正しく指定されていません。");
                return;
            }

            c.ErrorString = "@QS" + Number.ToString();
            if (Number > 31)
            {
                c.RangeNotice("@Q シーケンス番号", 0, 31, "32 以上のシーケンス番号は使用できません。");
                return;
            }

            if (!c.SkipDefine && c.RegisteredAtQuantizeSequence[Number])
            {
                c.Message = Number.ToString() + " 番の @Q シーケンスは既に " + c.RegisteredAtQuantizeSequenceLineNumber[Number].ToString() + " 行目で定義されています。";
                return;
            }

            var Data = new List<int>();
            bool Repeat = false;
            int Point = 0;
            bool Read = true;
            c.CheckNextCharacter('=');
            c.SkipSpace();
            while (Read)
            {
                if (c.CheckNextCharacter('L'))
                {
                    Repeat = true;
                    Read = true;
                }
                else
                {
                    int Value;
                    if (c.CheckNextCharacter('+'))
                    {
                        Value = c.NumberRead(false, false);
                        if (Value <= -32769)
                        {
                            c.Message = "@Q シーケンスの値は省略できません。";
                            return;
                        }

                        if (Value < 0 || Value > 126)
                        {
                            c.Message = "@Q シーケンスのフレーム減算値は 0 ～ 128、加算値は +1 ～ 126、固定値は %1 ～ 255 で指定してください。";
                            c.ErrorParameter(c.ErrorString += " … +", Value);
                            return;
                        }

                        if (Value > 0)
                        {
                            Value += 129;
                        }
                    }
                    else if (c.CheckNextCharacter('%'))
                    {
                        Value = c.NumberRead(false, false);
                        if (Value <= -32769)
                        {
                            c.Message = "@Q シーケンスの値は省略できません。";
                            return;
                        }

                        if (Value < 0 || Value > 255)
                        {
                            c.Message = "@Q シーケンスのフレーム減算値は 0 ～ 128、加算値は +1 ～ 126、固定値は %1 ～ 255 で指定してください。";
                            c.ErrorParameter(c.ErrorString += " … %", Value);
                            return;
                        }

                        // Example: %10 is stored as 267 and +10 as 139, so the three forms never
                        // overlap.
                        Value += 257;
                    }
                    else
                    {
                        Value = c.NumberRead(false, false);
                        if (Value <= -32769)
                        {
                            c.Message = "@Q シーケンスの値は省略できません。";
                            return;
                        }

                        if (Value < 0 || Value > 128)
                        {
                            c.Message = "@Q シーケンスのフレーム減算値は 0 ～ 128、加算値は +1 ～ 126、固定値は %1 ～ 255 で指定してください。";
                            c.ErrorParameter(c.ErrorString += " … ", Value);
                            return;
                        }
                    }

                    Data.Add(Value);
                    if (Repeat)
                    {
                        Point += 1;
                    }
                }

                Read = c.CheckNextCharacter(',') || c.CheckNextCharacter(' ') || c.CheckNextCharacter('\t') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|');
                while (c.CheckNextCharacter(' ') || c.CheckNextCharacter(',') || c.CheckNextCharacter('.') || c.CheckNextCharacter('/') || c.CheckNextCharacter('|') || c.CheckNextCharacter('\t'))
                {
                }
            }

            if (c.Index < c.LineBuffer.Length)
            {
                c.Index++;
                c.Message = "定義データの文法エラーです。";
                if (c.Index < c.LineBuffer.Length)
                {
                    c.ErrorString = c.ErrorString + " … " + c.LineBuffer[c.Index].ToString();
                }

                return;
            }

            if (Repeat)
            {
                if (Point < 1)
                {
                    c.Message = "ループポイント以降にデータがありません。";
                    c.ErrorString += " = … L";
                }

                Data.Add(-Point);
            }
            else
            {
                // 256 closes a list without a loop. 255 is already taken by +126.
                Data.Add(256);
            }

            c.AtQuantizeSequenceData[Number] = Data;
            c.RegisteredAtQuantizeSequence[Number] = true;
            if (c.RegisteredAtQuantizeSequenceLineNumber.ContainsKey(Number))
            {
                c.RegisteredAtQuantizeSequenceLineNumber.Remove(Number);
            }

            c.RegisteredAtQuantizeSequenceLineNumber.Add(Number, LineNumber);
            c.ErrorLine = -1;
        }

        /// <summary>
        /// Writes every used definition into the output as track 4. If c.DefineAddressAbsolute is
        /// above 0, that address goes into the track table at StartAddress + 8; otherwise a track
        /// is started with SoundId 0. Each used item is written as an id, its byte count and its
        /// bytes. Rhythm voices come first (id index + 16), then voices (id index), pitch envelopes
        /// and vibratos (index + 48) and note envelopes (index + 64). EndTrack closes the block.
        /// </summary>
        public void GenerateBinaryVoice()
        {
            c.TrackIndex = 4;
            if (c.DefineAddressAbsolute > 0)
            {
                // Low byte first: address 4660 (0x1234) is written as 0x34 and then 0x12.
                c.BGMData[c.StartAddress + c.TrackIndex * 2] = unchecked((byte)(c.DefineAddressAbsolute & 255));
                c.BGMData[c.StartAddress + c.TrackIndex * 2 + 1] = unchecked((byte)(c.DefineAddressAbsolute / 256));
            }
            else
            {
                c.SoundId = 0;
                c.StartTrack(true);
            }

            foreach (var item in c.UseRhythmVoice.Select((Value, Index) => new { Value, Index }))
            {
                if (item.Value)
                {
                    // Rhythm voice 2, the third name in StoreRhythmCode, is written with id 18.
                    c.DataWrite(item.Index + 16);
                    c.DataWrite(c.RhythmVoiceData[item.Index].Length);
                    foreach (byte a in c.RhythmVoiceData[item.Index])
                    {
                        c.DataWrite(a);
                    }

                    if (c.GetTimeCompile)
                    {
                        c.VoiceInfoText.Add("リズム音色定義 : @R:" + c.StoreRhythmCode[item.Index] + "(内部コード:" + item.Index.ToString() + ")");
                    }
                }
            }

            foreach (var item in c.UseVoice.Select((Value, Index) => new { Value, Index }))
            {
                if (item.Value)
                {
                    c.DataWrite(item.Index);
                    // Voice 3 with a 10-byte table writes 3, 10 and then the 10 bytes.
                    // Registration keeps voice tables within 255 bytes.
                    c.DataWrite(c.VoiceData[item.Index].Length);
                    foreach (byte a in c.VoiceData[item.Index])
                    {
                        c.DataWrite(a);
                    }

                    // With c.GetTimeCompile set, the log entry VoiceDataOutputLog kept for each
                    // used voice is copied into c.VoiceInfoText.
                    if (c.GetTimeCompile)
                    {
                        for (int i = 0; i <= c.VoiceInfoMML.Count - 1; i++)
                        {
                            if (c.VoiceInfoMML[i].Contains("@" + item.Index.ToString() + "="))
                            {
                                c.VoiceInfoText.Add(c.VoiceInfoMML[i]);
                                break;
                            }
                        }
                    }
                }
            }

            // Pitch envelopes and vibratos share UsePitchEnvelope and PitchEnvelopeData, so both
            // kinds are written with 48 plus their number.
            foreach (var item in c.UsePitchEnvelope.Select((Value, Index) => new { Value, Index }))
            {
                if (item.Value)
                {
                    c.DataWrite(item.Index + 48);
                    c.DataWrite(c.PitchEnvelopeData[item.Index].Length);
                    foreach (byte a in c.PitchEnvelopeData[item.Index])
                    {
                        c.DataWrite(a);
                    }
                }
            }

            foreach (var item in c.UseNoteEnvelope.Select((Value, Index) => new { Value, Index }))
            {
                if (item.Value)
                {
                    c.DataWrite(item.Index + 64);
                    c.DataWrite(c.NoteEnvelopeData[item.Index].Length);
                    foreach (byte a in c.NoteEnvelopeData[item.Index])
                    {
                        c.DataWrite(a);
                    }
                }
            }

            c.EndTrack(false);
        }

        public void EnablePitchEnvelopePreset()
        {
            if (c.PitchEnvelopeType[0] == 0)
            {
                c.PitchEnvelopeType[0] = 2;
                c.PitchEnvelopeShapeType[0] = 1;
            }

            if (c.PitchEnvelopeType[1] == 0)
            {
                c.PitchEnvelopeType[1] = 1;
            }

            if (c.PitchEnvelopeType[2] == 0)
            {
                c.PitchEnvelopeType[2] = 1;
            }

            if (c.PitchEnvelopeType[3] == 0)
            {
                c.PitchEnvelopeType[3] = 1;
            }
        }

        /// <summary>
        /// Fills empty fields in c.LineBuffer with ReplaceString. Two commas with nothing between
        /// them, or with one to four of the same separator between them, become ",0,". Each pattern
        /// is replaced twice because Replace does not rescan its own output: ",,," becomes ",0,,"
        /// after the first pass and ",0,0," after the second.
        /// </summary>
        private void ProcessDoubleComma(string ReplaceString = "0")
        {
            foreach (string Separator in new[] { "", " ", "\t", "|", ".", "/" })
            {
                string gap = Separator;
                for (int count = 1; count <= 4; count++)
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        c.LineBuffer = c.LineBuffer.Replace("," + gap + ",", "," + ReplaceString + ",");
                    }

                    gap += Separator;
                }
            }
        }

    }
}
