using System;
using System.Collections.Generic;
using System.Linq;

namespace evveto
{
    public class CompileMML
    {
        public Core c;
        public CompileMML(Core Core)
        {
            c = Core;
        }

        public void Compile()
        {
            c.Index = 0;
            while (c.Index < c.LineBuffer.Length)
            {
                var Code = c.Read1();

                switch (Code)
                {
                    case '\0':
                        SetPlayLine();
                        break;
                    case '\f':
                        c.ExecJ6();
                        break;
                    case 'C':
                        KeyOn(1);
                        break;
                    case 'D':
                        KeyOn(3);
                        break;
                    case 'E':
                        KeyOn(5);
                        break;
                    case 'F':
                        KeyOn(6);
                        break;
                    case 'G':
                        KeyOn(8);
                        break;
                    case 'A':
                        KeyOn(10);
                        break;
                    case 'B':
                        KeyOn(12);
                        break;
                    case 'O':
                        SetOctave();
                        break;
                    case '<':
                    case '>':
                        SetRelativeOctave(Code);
                        break;
                    case '"':
                        SetArpeggio();
                        break;
                    case '!':
                        PlaySE();
                        break;
                    case ' ':
                        break;
                    default:
                        if (c.PortamentoStartNote[c.TrackIndex] > 0)
                        {
                            c.Message = "ポルタメント指定の第 2 パラメータには c ～ b, o, >, < のみ使用できます。";
                            c.ErrorString = Code.ToString();
                        }
                        else if (c.GlissStartNote[c.TrackIndex] > 0)
                        {
                            c.Message = "グリッサンド指定の第 2 パラメータには c ～ b, o, >, < のみ使用できます。";
                            c.ErrorString = Code.ToString();
                        }
                        else if (c.RandomStartNote[c.TrackIndex] > 0)
                        {
                            c.Message = "ランダムノート指定では c ～ b, o, >, < のみ使用できます。";
                            c.ErrorString = Code.ToString();
                        }
                        else if (c.PortamentoNoteSetAndSaveOctave[c.TrackIndex] > 0)
                        {
                            c.Message = "ポルタメントノート指定では c ～ b, o, >, < のみ使用できます。";
                            c.ErrorString = Code.ToString();
                        }
                        else if (c.EnableArpeggio[c.TrackIndex] &&Code != 'R' && Code != 'J' && Code != '/')
                        {
                            c.Message = "アルペジオ内では c ～ b, r, o, >, <, / のみ使用できます。";
                            c.ErrorString = Code.ToString();
                        }
                        else
                        {
                            switch (Code)
                            {
                                case '&':
                                    break;
                                case 'R':
                                    KeyOn(0);
                                    break;
                                case 'T':
                                    SetTempo();
                                    break;
                                case 'L':
                                    SetLength();
                                    break;
                                case 'V':
                                    VCommand();
                                    break;
                                case '@':
                                    AtCommand();
                                    break;
                                case 'S':
                                    HardwareEnvelope();
                                    break;
                                case 'M':
                                    HardwareEnvelopePeriod();
                                    break;
                                case 'Q':
                                    SetQ();
                                    break;
                                case '\\':
                                    SetDetune();
                                    break;
                                case 'Y':
                                    SetYCommand();
                                    break;
                                case 'K':
                                    SetKCommand();
                                    break;
                                case 'P':
                                    SetPortamento();
                                    break;
                                case '*':
                                    SetMixMode();
                                    break;
                                case 'N':
                                    SetNoiseFrequency();
                                    break;
                                case 'J':
                                    SetJump(0);
                                    break;
                                case ')':
                                    c.DataWrite(0x84);
                                    c.LegatoOffFlagSet[c.TrackIndex] = true;
                                    break;
                                case '(':
                                    c.DataWrite(0x85);
                                    c.Legato[c.TrackIndex] = true;
                                    break;
                                case '[':
                                    if (!c.GetTimeCompile && !c.InfoCompile && c.SoundId == 0 && (c.PreCompile || c.RepeatMode[c.TrackIndex] > 0))
                                        RepeatStart(true, false);
                                    else
                                        c.RepeatDeploy();
                                    break;
                                case '/':
                                    var N = c.NumberRead();

                                    if (c.EnableArpeggio[c.TrackIndex])
                                    {
                                        if (c.ArpeggioPoint1[c.TrackIndex] < 0)
                                        {
                                            c.ArpeggioPoint1[c.TrackIndex] = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                                            if (N > 0)
                                                c.ArpeggioCount1[c.TrackIndex] = N;
                                        }
                                        else if (c.ArpeggioPoint2[c.TrackIndex] < 0)
                                        {
                                            c.ArpeggioPoint2[c.TrackIndex] = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                                            if (N > 0)
                                                c.ArpeggioCount2[c.TrackIndex] = N;
                                        }
                                        else
                                        {
                                            c.Message = "アルペジオ内で 3 個目の「 / 」が検出されました。";
                                            c.ErrorString = "/";
                                        }
                                    }
                                    else
                                        RepeatEscape();
                                    break;
                                case ']':
                                    RepeatEnd();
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
                                default:
                                    c.Message = "文法エラーです。";
                                    c.ErrorString = c.Read1().ToString();
                                    if (c.GetTimeCompile && "0123456789+-.^%# \t".IndexOf(c.ErrorString) >= 0)
                                    {
                                        c.Index = c.LineBuffer.IndexOf("\0", c.Index);
                                        if (c.Index >= 0)
                                        {
                                            SetPlayLine();
                                            c.Message = null;
                                        }
                                    }
                                    break;
                            }
                        }
                        break;
                }
                if (c.Message != null)
                    break;
                c.Index++;
            }
        }

        public void SetPlayLine()
        {
            c.LineNumber = int.Parse(c.LineBuffer.Substring(c.Index + 1, 4));
            if (c.GetTimeCompile)
            {
                c.LinePlayLineNumber[c.TrackIndex].Add(c.LineNumber);
                var BL = c.BeforeLoopFrame[c.TrackIndex, c.SoundId];
                c.LinePlayTime[c.TrackIndex].Add(((BL > 0 ? BL : 0) + c.TrackFrame[c.TrackIndex, c.SoundId]) / 59.94);
            }
            c.Index += 4;
        }

        void KeyOn(int NoteNumber)
        {
            c.SkipSpace();
            if (c.PitchEnvelopeNumber[c.TrackIndex] >= 0 && CheckUseHardwareEnvelopeVolumeHarf("@M/@P", "音符の手前で解除"))
                PitchEnvelopeOff();
            if (c.ReleaseRate[c.TrackIndex] > 0 && CheckUseHardwareEnvelopeVolumeHarf("リリース設定", "音符の手前で解除"))
            {
                c.DataWrite(0xa3);
                c.DataWrite(0x00);
                c.ReleaseRate[c.TrackIndex] = 0;
            }
            if (c.LegatoOffFlagSet[c.TrackIndex])
            {
                c.Legato[c.TrackIndex] = false;
                c.LegatoOffFlagSet[c.TrackIndex] = false;
            }

            if (NoteNumber > 0)
            {
                var Sign = c.KeySign[c.TrackIndex][NoteNumber];
                NoteNumber = 12 * (c.Octave[c.TrackIndex] - 1) + c.KeyShift[c.TrackIndex] + c.RelativeKeyShift[c.TrackIndex] + NoteNumber + Sign;
                var Key = 0;

                c.Index++;
                var NoteOn = false;
                var Continue = true;
                var AccidentalType = 0;

                while (Continue)
                {
                    if (c.Index >= c.LineBuffer.Length)
                    {
                        NoteOn = true;
                        break;
                    }

                    var CC = c.Read1();
                    switch (CC)
                    {
                        case '-':
                            if (AccidentalType > 0 && AccidentalType != 1)
                                Continue = false;
                            else
                            {
                                Key--;
                                AccidentalType = 1;
                            }
                            break;
                        case '+':
                            if (AccidentalType > 0 && AccidentalType != 2)
                                Continue = false;
                            else
                            {
                                Key++;
                                AccidentalType = 2;
                            }
                            break;
                        case '#':
                            if (!c.SharpFrameMode)
                            {
                                if (AccidentalType > 0 && AccidentalType != 3)
                                    Continue = false;
                                else
                                {
                                    Key++;
                                    AccidentalType = 3;
                                }
                            }
                            else
                                Continue = false;
                            break;
                        case '=':
                            NoteNumber -= Sign;
                            c.Index++;
                            Continue = false;
                            break;
                        default:
                            Continue = false;
                            break;
                    }
                    c.Index++;
                }
                c.Index--;
                if (!NoteOn)
                    c.Index--;

                NoteNumber += Key;
                if (NoteNumber < 1)
                {
                    c.Message = "音程が o1c を下回りました。";
                    c.ErrorString = c.Read1().ToString();
                }
                if (NoteNumber > 95)
                {
                    c.Message = "音程が o8a+ を上回りました。";
                    c.ErrorString = c.Read1().ToString();
                }
            }

            if (c.PortamentoNoteSetAndSaveOctave[c.TrackIndex] > 0)
            {
                if (c.PortamentoCommandSet[c.TrackIndex])
                {
                    c.DataWrite(0xa8);
                    c.DataWrite(NoteNumber);
                    c.Octave[c.TrackIndex] = c.PortamentoNoteSetAndSaveOctave[c.TrackIndex];
                    c.PortamentoNoteSetAndSaveOctave[c.TrackIndex] = 0;
                    return;
                }
                else
                {
                    c.Message = "ポルタメント開始音量は P コマンドを有効にした状態で設定する必要があります。";
                    c.ErrorString = "P_…" + c.Read1().ToString();
                    return;
                }
            }
            if (c.EnableArpeggio[c.TrackIndex])
            {
                c.ArpeggioNoteNumber[c.TrackIndex].Add(NoteNumber);
                return;
            }

            // 音色、ポルタメント、ゲートタイム、音長、その他を取得
            if (c.CheckNextCharacter('_'))
            {
                if (NoteNumber == 0)
                {
                    c.Message = "ポルタメントの開始音に休符が指定されています。";
                    c.ErrorString = "R_";
                    return;
                }
                c.PortamentoStartNote[c.TrackIndex] = NoteNumber;
                c.DetunePortamentoMode[c.TrackIndex] = c.CheckNextCharacter('\\');
                return;
            }
            if (c.CheckNextCharacter('\''))
            {
                if (NoteNumber == 0)
                {
                    c.Message = "グリッサンドの開始音に休符が指定されています。";
                    c.ErrorString = "R'";
                    return;
                }
                c.GlissStartNote[c.TrackIndex] = NoteNumber;
                return;
            }
            if (c.CheckNextCharacter('~'))
            {
                if (NoteNumber == 0)
                {
                    c.Message = "ランダムノートの開始音に休符が指定されています。";
                    c.ErrorString = "R~";
                    return;
                }
                c.RandomStartNote[c.TrackIndex] = NoteNumber;
                return;
            }

            var LengthData = c.SetNoteLength();
            if (c.Message != null)
                return;

            SetFirstVoice();

            bool GlissSlur = false;
            c.Index++;
            if (c.Read1() == '&')
            {
                if (!c.Slur[c.TrackIndex])
                {
                    if (c.GlissStartNote[c.TrackIndex] == 0)
                    {
                        if (!c.Legato[c.TrackIndex])
                            c.DataWrite(0x85);
                        c.Slur[c.TrackIndex] = true;
                    }
                    else
                        GlissSlur = true;
                }
            }
            else
            {
                if (c.Slur[c.TrackIndex])
                {
                    if (!c.Legato[c.TrackIndex])
                        c.DataWrite(0x84);
                    c.Slur[c.TrackIndex] = false;
                }
                c.Index--;
            }

            bool PostProcess = true;
            var PortamentoStartNote = c.PortamentoStartNote[c.TrackIndex];
            if (PortamentoStartNote > 0 && CheckUseHardwareEnvelopeVolumeHarf("ポルタメント", "通常の音符に置換"))
            {
                // ハードエンベロープ音色使用時は通常の音程変化に置換
                c.FrameAnalyzeNote[c.TrackIndex] = PortamentoStartNote;
                PortamentoStartNote = 0;
                c.PortamentoStartNote[c.TrackIndex] = 0;
            }
            if (PortamentoStartNote > 0)
            {
                if (c.PortamentoReverse[c.TrackIndex])
                {
                    // 方向反転（終点-始点）
                    var Temp = NoteNumber;
                    NoteNumber = PortamentoStartNote;
                    PortamentoStartNote = Temp;
                }

                var NL = LengthData.Sum((f) => f);
                if (NL <= c.PortamentoWait[c.TrackIndex])
                    NoteNumber = PortamentoStartNote;
                else
                {
                    if (c.PortamentoMode[c.TrackIndex] == 1)
                    {
                        NL = NL / 8 * c.QuantizeBackup[c.TrackIndex] - c.AtQuantizeBackup[c.TrackIndex];
                    }
                    c.FrameAnalyzeLength[c.TrackIndex] = NL;
                    var TR = Math.Abs(c.PitchTable[PortamentoStartNote - 1] - c.PitchTable[NoteNumber - 1]);
                    NL -= c.PortamentoWait[c.TrackIndex];

                    var TRC = (double) TR / NL;
                    c.AddPianoRollNote(NoteNumber, LengthData, 0, 0, PortamentoStartNote);

                    if (c.DetunePortamentoMode[c.TrackIndex])
                    {
                        var Analyze = "疑似ポルタメント展開 : ";
                        c.DetunePortamentoMode[c.TrackIndex] = false;
                        PostProcess = false;
                        if (c.PortamentoCommandSet[c.TrackIndex])
                        {
                            c.DataWrite(0x88);
                            c.DataWrite(0x00);
                            Analyze += "p0";
                        }
                        c.DataWrite(0x8f);
                        c.DataWrite(0x01);
                        if (c.PitchTable[PortamentoStartNote] > c.PitchTable[NoteNumber])
                            TRC = -TRC;
                        if (!c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                        {
                            c.DataWrite(0x85);
                            Analyze += " (";
                        }
                        c.DataWrite(PortamentoStartNote);
                        c.DataWrite(c.PortamentoWait[c.TrackIndex]);
                        if (c.PortamentoWait[c.TrackIndex] > 0)
                            Analyze = Analyze + " " + GetMMLFromNoteNumber(PortamentoStartNote).Trim() + "%" + c.PortamentoWait[c.TrackIndex].ToString();
                        var CT = 0.0;
                        var ODT = 0;
                        var ODF = 1;    // 次との違いを比較するために初期値 = 0 で判定しない
                        for (var i = 0; i < NL - 1; i++)
                        {
                            CT += TRC;
                            if (TRC < 0)
                            {
                                if (CT < -TR)
                                    CT = -TR;
                            }
                            else
                            {
                                if (CT > TR)
                                    CT = TR;
                            }

                            if (ODT != (int) CT)
                            {
                                ODT = (int) CT;
                                var DT = (int) (CT + c.Detune[c.TrackIndex]);
                                if (DT < -127 || DT > 127)
                                {
                                    var WordDetune = (short) CT + c.Detune[c.TrackIndex];

                                    c.DataWrite(0x8e);
                                    c.DataWrite(WordDetune & 0xff);
                                    c.DataWrite(WordDetune >> 8);
                                    Analyze = Analyze + " \\" + (-WordDetune).ToString();
                                }
                                else
                                {
                                    c.DataWrite(0x87);
                                    c.DataWrite(DT);
                                    Analyze = Analyze + " \\" + (-DT).ToString();
                                }
                                // ミュート中はノートを「R」に置換
                                c.DataWrite(c.Mute[c.TrackIndex] ? 0 : PortamentoStartNote);
                                c.DataWrite(ODF);
                                if (ODF > 0)
                                    Analyze = Analyze + " " + GetMMLFromNoteNumber(PortamentoStartNote).Trim() + "%" + ODF.ToString();
                                ODF = 1;
                            }
                            else
                                ODF++;
                        }
                        if (!c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                        {
                            c.DataWrite(0x84);
                            Analyze += " )";
                        }

                        // 最後に true のデチューン値を出力
                        if (c.Detune[c.TrackIndex] < -127 || c.Detune[c.TrackIndex] > 127)
                        {
                            var WordDetune = (short) c.Detune[c.TrackIndex];

                            c.DataWrite(0x8e);
                            c.DataWrite(WordDetune & 0xff);
                            c.DataWrite(WordDetune >> 8);
                            Analyze = Analyze + " \\" + (-WordDetune).ToString();
                        }
                        else
                        {
                            c.DataWrite(0x87);
                            c.DataWrite(c.Detune[c.TrackIndex]);
                            Analyze = Analyze + " \\" + (-c.Detune[c.TrackIndex]).ToString();
                        }
                        c.DataWrite(c.Mute[c.TrackIndex] ? 0 : NoteNumber);
                        c.DataWrite(ODF);
                        Analyze = Analyze + " " + GetMMLFromNoteNumber(NoteNumber).Trim() + "%" + ODF.ToString();

                        c.DataWrite(0x8f);
                        c.DataWrite(0x00);
                        if (c.PortamentoCommandSet[c.TrackIndex])
                        {
                            c.DataWrite(0x88);
                            c.DataWrite(c.Portamento[c.TrackIndex]);
                            Analyze = Analyze + " p" + c.Portamento[c.TrackIndex].ToString();
                        }
                        c.AddInfoText(Analyze);
                    }
                    else
                    {
                        if (c.PortamentoWait[c.TrackIndex] > 0)
                        {
                            // 待機時間を本当に待つ
                            if (!c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                                c.DataWrite(0x85);
                            c.DataWrite(PortamentoStartNote);
                            c.DataWrite(c.PortamentoWait[c.TrackIndex]);
                            if (!c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                                c.DataWrite(0x84);

                            LengthData = new List<byte>();
                            while (NL > 254)
                            {
                                LengthData.Add(255);
                                NL -= 255;
                            }
                            LengthData.Add((byte) NL);
                        }
                        c.DataWrite(0xa1);
                        if (TRC % 1 > 0)
                            TRC++;
                        if (TRC > 255)
                            TRC = 255;
                        c.DataWrite(0);
                        c.DataWrite((int) TRC);
                        // ミュート中はノートを「R」に置換
                        if (c.Mute[c.TrackIndex])
                            c.DataWrite(0);
                        else
                            c.DataWrite(PortamentoStartNote);
                    }
                }
                c.FrameAnalyzeNote[c.TrackIndex] = PortamentoStartNote;
                c.PortamentoStartNote[c.TrackIndex] = 0;
            }

            var GlissNote = c.GlissStartNote[c.TrackIndex];
            if (GlissNote > 0)
            {
                PostProcess = false;
                var Analyze = "グリッサンド展開 : ";
                c.AddPianoRollNote(NoteNumber, LengthData, 0, 0, GlissNote);
                var NL = LengthData.Sum((f) => f);
                var StepCount = Math.Abs(GlissNote - NoteNumber) + 1;
                var StepLength = (decimal) NL / StepCount;
                if (StepLength > 254)
                {
                    // 音長の制約
                    c.Message = "グリッサンドで 1 音あたりの長さが 254 フレームを超えています。\n音長を短くする、遷移の高低を広くする、などの対処が必要です。";
                    c.ErrorString = "\'";
                    return;
                }
                var StepFrames = (int) StepLength;
                var StepFraction = StepLength - StepFrames;
                var FractionSum = 0.0m;
                var Tot = 0;

                // 音を重複させる場合の条件がややこしいので別で処理
                if (c.GlissLegato[c.TrackIndex] && !c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                {
                    c.DataWrite(0x85);
                    Analyze += "(";
                }
                for (var i = 0; i < StepCount; i++)
                {
                    // 最後の音・余り処理
                    if (i == StepCount - 1)
                    {
                        if (GlissSlur)
                        {
                            // 後ろにスラーが指定されている場合はレガート
                            if (!c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                            {
                                c.Slur[c.TrackIndex] = true;
                                c.DataWrite(0x85);
                                Analyze += "(";
                            }
                        }
                        else if (c.GlissLegato[c.TrackIndex] && !GlissSlur && !c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                        {
                            c.DataWrite(0x84);
                            Analyze += ")";
                        }
                        Tot += StepFrames;
                        if (Tot < NL)
                        {
                            StepFrames += NL - Tot;
                            StepFraction = 0;
                            FractionSum = 0;
                        }
                    }
                    FractionSum += StepFraction;
                    if (FractionSum < 1)
                    {
                        Tot += StepFrames;
                        if (StepFrames > 0)
                        {
                            // HENV有効かつ周期設定済みならば周期を切り替える
                            if (c.HardwareEnvelopeAuto[c.TrackIndex] && GlissNote > 0)
                                SetHardwareEnvempolePeriod(NoteNumberToHardwareEnvelopePeriod(GlissNote - 1));
                            // ミュート中はノートを「R」に置換
                            c.DataWrite(c.Mute[c.TrackIndex] ? 0 : GlissNote);
                            c.DataWrite(StepFrames);
                            Analyze = Analyze + GetMMLFromNoteNumber(GlissNote).Trim() + "%" + StepFrames.ToString() + " ";
                        }
                    }
                    else
                    {
                        Tot += StepFrames + 1;
                        // HENV有効かつ周期設定済みならば周期を切り替える
                        if (c.HardwareEnvelopeAuto[c.TrackIndex] && GlissNote > 0)
                            SetHardwareEnvempolePeriod(NoteNumberToHardwareEnvelopePeriod(GlissNote - 1));
                        // ミュート中はノートを「R」に置換
                        c.DataWrite(c.Mute[c.TrackIndex] ? 0 : GlissNote);
                        c.DataWrite(StepFrames + 1);
                        Analyze = Analyze + GetMMLFromNoteNumber(GlissNote).Trim() + "%" + (StepFrames + 1).ToString() + " ";
                        FractionSum--;
                    }
                    if (GlissNote < NoteNumber)
                        GlissNote++;
                    else if (GlissNote > NoteNumber)
                        GlissNote--;
                }
                c.FrameAnalyzeNote[c.TrackIndex] = -c.GlissStartNote[c.TrackIndex];
                c.FrameAnalyzeLength[c.TrackIndex] = -NL;
                c.GlissStartNote[c.TrackIndex] = 0;
                c.AddInfoText(Analyze);
                ProcessF3Sub(NoteNumber, LengthData);
            }
            else
                KeyOnPostProcess(NoteNumber, LengthData, PostProcess);
        }

        int KeyOnPostProcess(int NoteNumber, List<byte> LengthData, bool PostProcess = true)
        {
            int Address = 0;

            // HENV 有効かつ周期設定済みならば周期を切り替える
            if (c.HardwareEnvelopeAuto[c.TrackIndex] && NoteNumber > 0)
                SetHardwareEnvempolePeriod(NoteNumberToHardwareEnvelopePeriod(NoteNumber - 1));

            // 音量シーケンス処理
            if (c.VolumeSequenceNumber[c.TrackIndex] < 255)
            {
                var VSV = c.VolumeSequenceData[c.VolumeSequenceNumber[c.TrackIndex]][c.VolumeSequenceCounter[c.TrackIndex]];

                // ジャンプ
                if (VSV < 0)
                {
                    c.VolumeSequenceCounter[c.TrackIndex] += VSV;
                    VSV = c.VolumeSequenceData[c.VolumeSequenceNumber[c.TrackIndex]][c.VolumeSequenceCounter[c.TrackIndex]];
                }

                if (VSV > 0)
                {
                    if (VSV < 16)
                    {
                        // 絶対指定
                        VSV += c.VolumeOffset[c.TrackIndex];
                        if (VSV < 0)
                            VSV = 0;
                        if (VSV > 15)
                            VSV = 15;
                        c.Volume[c.TrackIndex] = VSV;
                        c.DataWrite(0x6f - VSV);
                    }
                    else if (VSV < 32)
                    {
                        // 加算
                        c.Volume[c.TrackIndex] += VSV - 0x10;
                        if (c.Volume[c.TrackIndex] > 15)
                            c.Volume[c.TrackIndex] = 15;
                        c.DataWrite(0xc0 + VSV - 0x10);
                    }
                    else if (VSV < 48)
                    {
                        // 減算
                        c.Volume[c.TrackIndex] -= VSV - 0x20;
                        if (c.Volume[c.TrackIndex] < 0)
                            c.Volume[c.TrackIndex] = 0;
                        c.DataWrite(0xb0 + VSV - 0x20);
                    }
                    else
                        c.VolumeSequenceCounter[c.TrackIndex]--;
                }
                c.VolumeSequenceCounter[c.TrackIndex]++;
            }

            // クオンタイズシーケンス処理
            if (c.QuantizeSequenceNumber[c.TrackIndex] < 255)
            {
                var VSV = c.QuantizeSequenceData[c.QuantizeSequenceNumber[c.TrackIndex]][c.QuantizeSequenceCounter[c.TrackIndex]];

                // ジャンプ
                if (VSV < 0)
                {
                    c.QuantizeSequenceCounter[c.TrackIndex] += VSV;
                    VSV = c.QuantizeSequenceData[c.QuantizeSequenceNumber[c.TrackIndex]][c.QuantizeSequenceCounter[c.TrackIndex]];
                }

                // 絶対値は 8 と 超の値の場合のみ
                if (VSV > 0 && VSV < 255)
                {
                    // 8 を超えた値の代入
                    c.AddInfoText("Qシーケンスで、8を超える値が代入されました。動作は不定となります。");
                    c.DataWrite(0x86);
                    c.DataWrite(VSV);
                    c.Quantize[c.TrackIndex] = VSV;
                }
                else
                    c.QuantizeSequenceCounter[c.TrackIndex]--;
                c.QuantizeSequenceCounter[c.TrackIndex]++;
            }

            // 音符毎指定ゲートタイムシーケンス動作
            if (c.AtQuantizeSequenceNumber[c.TrackIndex] < 255)
            {
                var VSV = c.AtQuantizeSequenceData[c.AtQuantizeSequenceNumber[c.TrackIndex]][c.AtQuantizeSequenceCounter[c.TrackIndex]];

                // ジャンプ
                if (VSV < 0)
                {
                    c.AtQuantizeSequenceCounter[c.TrackIndex] += VSV;
                    VSV = c.AtQuantizeSequenceData[c.AtQuantizeSequenceNumber[c.TrackIndex]][c.AtQuantizeSequenceCounter[c.TrackIndex]];
                }
                if (VSV >= 0 && VSV < 256)
                {
                    c.DataWrite(0xa2);
                    c.DataWrite(VSV);
                    c.AtQuantize[c.TrackIndex] = VSV;
                }
                else if (VSV == 256)
                {
                    c.AtQuantizeSequenceCounter[c.TrackIndex]--;
                }
                else
                {
                    c.DataWrite(0xaa);
                    c.DataWrite(VSV - 257);
                    c.AtQuantize[c.TrackIndex] = VSV;
                }
                c.AtQuantizeSequenceCounter[c.TrackIndex]++;
            }

            if (PostProcess)
            {
                // 無音指定
                var RestFlag = false;
                if (c.RestNoteSpan[c.TrackIndex] > 0)
                {
                    c.RestNoteCount[c.TrackIndex]--;
                    if (c.RestNoteCount[c.TrackIndex] < 0)
                        c.RestNoteCount[c.TrackIndex] = c.RestNoteSpan[c.TrackIndex];
                    else
                        RestFlag = true;
                }

                if (NoteNumber > 0)
                {
                    var RandMax = c.RandomStartNote[c.TrackIndex];
                    if (RandMax > 0)
                    {
                        if (NoteNumber > RandMax)
                        {
                            var Temp = RandMax;
                            RandMax = NoteNumber;
                            NoteNumber = Temp;
                        }

                        NoteNumber = c.RandomParam.Next(NoteNumber, RandMax + 1);
                        c.RandomStartNote[c.TrackIndex] = 0;
                    }

                    // セルフディレイ設定の有無で処理を変更
                    c.PastNoteNumber[c.TrackIndex, 3] = c.PastNoteNumber[c.TrackIndex, 2];
                    c.PastNoteNumber[c.TrackIndex, 2] = c.PastNoteNumber[c.TrackIndex, 1];
                    c.PastNoteNumber[c.TrackIndex, 1] = c.PastNoteNumber[c.TrackIndex, 0];
                    c.PastNoteNumber[c.TrackIndex, 0] = NoteNumber;
                    c.SelfDelayContinueCount[c.TrackIndex] = c.SelfDelayCount[c.TrackIndex];

                    Address = c.Address;
                    // ミュート中はノートを「R」に置換
                    c.DataWrite(c.Mute[c.TrackIndex] || RestFlag ? 0 : NoteNumber);
                    foreach (var LD in LengthData)
                        c.DataWrite(LD);
                    c.PutNote[c.TrackIndex] = true;

                    if (c.ArpeggioFirstNoteFrameAddress[c.TrackIndex] < 0)
                        c.ArpeggioFirstNoteFrameAddress[c.TrackIndex] = c.Address - 1;

                    // ノートをピアノロールで記録できるように保存
                    c.AddPianoRollNote(NoteNumber, LengthData, 0, 0, 0);

                    // リリースボリュームのアフター指定の有無を確認 
                    if (c.ReleaseVolumeAfter[c.TrackIndex] >= 0)
                    {
                        c.DataWrite(0x8d);
                        c.DataWrite(15 - c.ReleaseVolume[c.TrackIndex]);
                        c.ReleaseVolumeAfter[c.TrackIndex] = -1;
                    }
                }
                else if (c.SelfDelayCount[c.TrackIndex] < 255 && c.SelfDelayContinueCount[c.TrackIndex] >= 0 && c.SelfDelayContinueCount[c.TrackIndex] < 255)
                {
                    // 前の音符を遷移させる
                    if (c.HardwareEnvelopeNumber[c.TrackIndex] > -1 && c.DelayVoiceNumber[c.TrackIndex] < 0)
                    {
                        c.Message = "ハードエンベロープとセルフディレイを併用する際は、@ コマンドの第 2 パラメータでセルフディレイ時の音色を指定する必要があります。";
                        c.ErrorString = "R";
                        return 0;
                    }

                    if (c.DelayVoiceNumber[c.TrackIndex] > -1)
                    {
                        if (c.HardwareEnvelopeNumber[c.TrackIndex] > -1 || c.VoiceNumber[c.TrackIndex] != c.DelayVoiceNumber[c.TrackIndex])
                        {
                            // 音程エンベロープ指定があったら設定
                            var DelayNum = c.DelayVoiceNumber[c.TrackIndex];
                            c.DataWrite(0x70 + DelayNum);
                            if (c.VoiceDataUsePM[DelayNum] > 0)
                                c.UsePitchEnvelopeType[c.TrackIndex] = c.VoiceDataUsePM[DelayNum];
                            // HENV 有効かつ混合モードがオフならば混合モードをオンにする
                            if (c.HardwareEnvelopeAuto[c.TrackIndex] && c.MixMode[c.TrackIndex] != 1)
                            {
                                c.DataWrite(0x81);
                                c.DataWrite(1);
                            }
                        }
                    }

                    if (c.HardwareEnvelopeNumber[c.TrackIndex] < 0)
                        c.DataWrite(0xbf - c.SelfDelayVolume[c.TrackIndex]);
                    else
                    {
                        var DelaySV = c.SelfDelayVolume[c.TrackIndex] + c.VolumeOffset[c.TrackIndex];
                        if (DelaySV < 0)
                            DelaySV = 0;
                        if (DelaySV > 15)
                            DelaySV = 15;
                        c.DataWrite(0x6f - DelaySV);
                        // いろいろと手間だが上げる
                    }

                    var NoteN = c.PastNoteNumber[c.TrackIndex, c.SelfDelayContinueCount[c.TrackIndex]];
                    if (NoteN == 0)
                    {
                        if (c.SelfDelayRestFill[c.TrackIndex])
                            NoteN = c.PastNoteNumber[c.TrackIndex, 0];
                    }

                    // HENV 有効ならば 0.5 オクターブ下げる
                    if (c.HardwareEnvelopeAuto[c.TrackIndex])
                    {
                        if (c.HardwareEnvelopeNumber[c.TrackIndex] == 10 || c.HardwareEnvelopeNumber[c.TrackIndex] == 14)
                        {
                            NoteN -= 12;
                            if (NoteN < 0)
                                NoteN = 0;
                        }
                    }

                    // ミュート中はノートを「R」に置換
                    Address = c.Address;
                    c.DataWrite(c.Mute[c.TrackIndex] ? 0 : NoteN);
                    foreach (var LD in LengthData)
                        c.DataWrite(LD);
                    if (c.HardwareEnvelopeNumber[c.TrackIndex] < 0)
                        c.DataWrite(0xcf - c.SelfDelayVolume[c.TrackIndex]);
                    if (c.DelayVoiceNumber[c.TrackIndex] > -1)
                    {
                        if (c.HardwareEnvelopeNumber[c.TrackIndex] > -1)
                        {
                            if (c.HardwareEnvelopeAuto[c.TrackIndex])
                            {
                                c.DataWrite(0xa0);
                                c.DataWrite(c.HardwareEnvelopePeriod[c.TrackIndex] & 0xff);
                                c.DataWrite(c.HardwareEnvelopePeriod[c.TrackIndex] / 256);
                                // HENV 有効かつ混合モードがオフならば復元する
                                if (c.MixMode[c.TrackIndex] != 1)
                                {
                                    c.DataWrite(0x81);
                                    c.DataWrite(c.MixMode[c.TrackIndex]);
                                }
                            }
                            c.DataWrite(0x90 + c.HardwareEnvelopeNumber[c.TrackIndex]);
                            c.DataWrite(c.HardwareEnvelopeVolumeDecayFrame[c.TrackIndex]);

                        }
                        else if (c.VoiceNumber[c.TrackIndex] != c.DelayVoiceNumber[c.TrackIndex])
                            c.DataWrite(0x70 + c.VoiceNumber[c.TrackIndex]);
                    }
                    c.SelfDelayContinueCount[c.TrackIndex]--;
                }
                else
                {
                    // 休符
                    Address = c.Address;
                    c.DataWrite(0x00);
                    foreach (var LD in LengthData)
                        c.DataWrite(LD);
                }
            }

            // 音符を出力後にクオンタイズタイムカウンタを処理
            if (c.QuantizeSequenceNumber[c.TrackIndex] == 255 && c.AtQuantizeSequenceNumber[c.TrackIndex] == 255)
            {
                if (c.QuantizeCount[c.TrackIndex] > 0)
                {
                    c.QuantizeCount[c.TrackIndex]--;
                    if (c.QuantizeCount[c.TrackIndex] == 0)
                    {
                        c.DataWrite(0x86);
                        c.DataWrite(c.Quantize[c.TrackIndex]);
                    }
                }
                if (c.AtQuantizeCount[c.TrackIndex] > 0)
                {
                    c.AtQuantizeCount[c.TrackIndex]--;
                    if (c.AtQuantizeCount[c.TrackIndex] == 0)
                    {
                        c.DataWrite(c.AtQuantize[c.TrackIndex] > 256 ? 0xaa : 0xa2);
                        c.DataWrite(c.AtQuantize[c.TrackIndex] > 256 ? c.AtQuantize[c.TrackIndex] - 257 : c.AtQuantize[c.TrackIndex]);
                    }
                }
            }
            ProcessF3Sub(NoteNumber, LengthData);
            return Address;
        }
        void ProcessF3Sub(int NoteNumber, List<byte> LengthData)
        {
            // F3 解析
            if (c.FrameAnalyzeCount[c.TrackIndex] > 0)
            {
                var Analyze = "\t";
                int Len;

                if (c.FrameAnalyzeLength[c.TrackIndex] > 0)
                {
                    Len = c.FrameAnalyzeLength[c.TrackIndex];
                    c.FrameAnalyzeLength[c.TrackIndex] = 0;
                }
                else
                    Len = LengthData.Sum(f => f);

                var Note = c.FrameAnalyzeNote[c.TrackIndex];
                var ET = Note < 0 ? "\'" : "_";
                if (Note < 0)
                    Note = -Note;
                if (Note > 0)
                {
                    // 前の音
                    c.FrameAnalyzeNote[c.TrackIndex] = 0;
                    Analyze = Analyze + GetMMLFromNoteNumber(Note) + ET + " ";
                }
                Analyze += GetMMLFromNoteNumber(NoteNumber);

                c.FrameAnalyzeText[c.TrackIndex] += "\t" + Analyze + " %" + Len.ToString() + "\r\n";
                c.FrameAnalyzeCount[c.TrackIndex]++;
                if (c.FrameAnalyzeCount[c.TrackIndex] > 8)
                    c.FrameAnalyzeCount[c.TrackIndex] = 0;
            }
        }
        string GetMMLFromNoteNumber(int NoteNumber)
        {
            NoteNumber--;
            if (NoteNumber < 0)
                return "　R";
            return "o" + (NoteNumber / 12 + 1).ToString() + "C C+D D+E F F+G G+A A+B ".Substring((NoteNumber - NoteNumber / 12 * 12) * 2, 2);
        }

        void SetFirstVoice()
        {
            if (!c.SetVoice[c.TrackIndex])
            {
                c.DataWrite(0x70);
                c.SetVoice[c.TrackIndex] = true;
                c.UseVoice[0] = true;
            }
        }

        void SetArpeggio()
        {
            if (c.EnableArpeggio[c.TrackIndex])
            {
                var LengthData = c.SetNoteLength(false);
                if (c.Message != null)
                {
                    c.ErrorString = "\" … \"";
                    return;
                }

                if (c.CheckNextCharacter(','))
                {
                    var Param = c.NumberRead(true);
                    if (c.DefaultOn && Param <= -32769)
                        Param = 0;
                    if (Param < 0 || Param > 6)
                    {
                        c.RangeNotice("アルペジオモード", 0, 6, "\n0: ノーマル\n1: リバース\n2: オルタネート (ノーマル)\n3: オルタネート (リバース)\n4: ランダム\n5: オルタネート2 (ノーマル)\n6: オルタネート2 (リバース)");
                        c.ErrorParameter("\" … \"", Param);
                        return;
                    }
                    c.ArpeggioMode[c.TrackIndex] = Param;
                }

                if (c.ArpeggioMode[c.TrackIndex] > 0)
                {
                    if (c.ArpeggioPoint1[c.TrackIndex] >= 0 || c.ArpeggioPoint2[c.TrackIndex] >= 0)
                    {
                        c.Message = "/ によるアルペジオ内のループポイント設定は、アルペジオモード 0 でのみ可能です。";
                        c.ErrorString = "\" … / … \"";
                        return;
                    }
                }
                var LegatoFlag = c.CheckNextCharacter('&');

                var TotalLength = LengthData.Sum((f) => f);
                var LastNoteMax = false;
                var Mod = c.FrameMod[c.TrackIndex];

                c.FrameMod[c.TrackIndex] = 0;
                SetFirstVoice();

                var VS = c.ArpeggioVolumeSequenceNumber[c.TrackIndex];
                if (VS >= 0 && VS <= 31)
                {
                    c.VolumeSequenceNumber[c.TrackIndex] = VS;
                    c.VolumeSequenceCounter[c.TrackIndex] = 0;
                    if (c.ArpeggioEndVolume[c.TrackIndex] == 0x01)
                    {
                        c.DataWrite(0xab);
                        c.DataWrite(0x03);
                        c.RestoreVolume[c.TrackIndex] = c.Volume[c.TrackIndex];
                    }
                }

                var QS = c.ArpeggioQuantizeSequenceNumber[c.TrackIndex];
                if (QS >= 0 && QS <= 31)
                {
                    c.QuantizeSequenceNumber[c.TrackIndex] = QS;
                    c.QuantizeSequenceCounter[c.TrackIndex] = 0;
                }

                var GS = c.ArpeggioAtQuantizeSequenceNumber[c.TrackIndex];
                if (GS >= 0 && GS <= 31)
                {
                    c.AtQuantizeSequenceNumber[c.TrackIndex] = GS;
                    c.AtQuantizeSequenceCounter[c.TrackIndex] = 0;
                }

                if (c.ArpeggioLegato[c.TrackIndex])
                {
                    if (!c.Slur[c.TrackIndex])
                        c.DataWrite(0x85);
                }
                else
                {
                    if (c.Slur[c.TrackIndex])
                        c.DataWrite(0x84);
                }
                c.Slur[c.TrackIndex] = false;

                // アルペジオ内の :（スタート）が登録された作成した heap 位置
                var NoteAddresses = new List<int>();

                var NoteIndex = 0;
                var Plus = 1;

                // 0.5 遷移での使用
                var AltFlag = false;

                // アルペジオ内ノートのモード別初期化処理
                switch (c.ArpeggioMode[c.TrackIndex])
                {
                    case 0:
                    case 2:
                    case 5:
                        NoteIndex = 0;
                        Plus = 1;
                        break;
                    case 1:
                    case 3:
                    case 6:
                        NoteIndex = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                        Plus = -1;
                        break;
                    case 4:
                        NoteIndex = c.RandomParam.Next(0, c.ArpeggioNoteNumber[c.TrackIndex].Count);
                        break;
                }

                while (true)
                {
                    // 音長の設定有無を先に確認
                    var Len = c.ArpeggioDefaultLength[c.TrackIndex][c.ArpeggioNoteLengthIndex[c.TrackIndex]];
                    if (Len == -1)
                    {
                        // @QL- 以降は周期
                        c.ArpeggioNoteLengthIndex[c.TrackIndex] = 0;
                        Len = c.ArpeggioDefaultLength[c.TrackIndex][c.ArpeggioNoteLengthIndex[c.TrackIndex]];
                    }
                    c.ArpeggioNoteLengthIndex[c.TrackIndex]++;
                    if (c.ArpeggioNoteLengthIndex[c.TrackIndex] > 15)
                        c.ArpeggioNoteLengthIndex[c.TrackIndex] = 0;

                    int NL;
                    if (Len < 1000)
                    {
                        var FM = 14400 / c.Tempo[c.TrackIndex] / Len;
                        NL = (int) FM;
                        c.FrameMod[c.TrackIndex] += FM - NL;
                    }
                    else
                        NL = (int) Len - 1000;

                    while (c.FrameMod[c.TrackIndex] >= 0.9m)
                    {
                        c.FrameMod[c.TrackIndex]--;
                        NL++;
                    }

                    TotalLength -= NL;
                    if (TotalLength < 1)
                    {
                        NL += TotalLength;
                        if (LegatoFlag)
                        {
                            if (!c.ArpeggioLegato[c.TrackIndex])
                                c.DataWrite(0x85);
                        }
                        else if (c.ArpeggioLegato[c.TrackIndex] && !c.Legato[c.TrackIndex])
                            c.DataWrite(0x84);

                        c.Slur[c.TrackIndex] = LegatoFlag;
                        LastNoteMax = true;
                    }

                    if (NL > 254)
                    {
                        c.Message = "アルペジオの音符 1 個あたりのフレーム数が 255 以上になりました。";
                        return;
                    }

                    if (NL > 0)
                    {
                        var LengthD = new List<byte>{(byte)NL};

                        if (LastNoteMax && NL == 1 && Len < 1000 && !c.PreCompile)
                        {
                            var LNL = c.BGMData[c.ArpeggioFirstNoteFrameAddress[c.TrackIndex]] + 1;
                            if (LNL > 254)
                            {
                                c.Message = "アルペジオの最後の音符が 255 フレーム 以上になりました。";
                                return;
                            }
                            c.BGMData[c.ArpeggioFirstNoteFrameAddress[c.TrackIndex]] = (byte) LNL;
                            if (c.BGMData[c.Address - 1] == 0x84)
                            {
                                c.BGMData[c.Address - 1] = c.BGMData[c.Address - 2];
                                c.BGMData[c.Address - 2] = c.BGMData[c.Address - 3];
                                c.BGMData[c.Address - 3] = 0x84;
                            }
                            else if (c.BGMData[c.Address - 3] == 0x84)
                            {
                                c.BGMData[c.Address - 1] = c.BGMData[c.Address - 2];
                                c.BGMData[c.Address - 2] = c.BGMData[c.Address - 3];
                                c.BGMData[c.Address - 3] = c.BGMData[c.Address - 4];
                                c.BGMData[c.Address - 4] = c.BGMData[c.Address - 5];
                                c.BGMData[c.Address - 5] = 0x84;
                            }
                        }
                        else
                        {
                            NoteAddresses.Add(KeyOnPostProcess(c.ArpeggioNoteNumber[c.TrackIndex][NoteIndex], LengthD));
                        }

                        c.AddTrackFrame(NL);
                    }

                    // ループポイントの終了時は飛ばす
                    if (c.ArpeggioMode[c.TrackIndex] == 0)
                    {
                        if (NoteIndex == c.ArpeggioPoint1[c.TrackIndex])
                        {
                            c.ArpeggioCount1[c.TrackIndex]--;
                            if (c.ArpeggioCount1[c.TrackIndex] > 0)
                                NoteIndex = -1;
                        }
                        if (NoteIndex == c.ArpeggioPoint2[c.TrackIndex])
                        {
                            c.ArpeggioCount2[c.TrackIndex]--;
                            if (c.ArpeggioCount2[c.TrackIndex] > 0)
                                NoteIndex = c.ArpeggioPoint1[c.TrackIndex];
                        }
                        if (NoteIndex == c.ArpeggioNoteNumber[c.TrackIndex].Count - 1)
                        {
                            if (c.ArpeggioPoint2[c.TrackIndex] < 0)
                                NoteIndex = c.ArpeggioPoint1[c.TrackIndex];
                            else
                                NoteIndex = c.ArpeggioPoint2[c.TrackIndex];
                        }
                    }

                    if (LastNoteMax)
                        break;

                    switch (c.ArpeggioMode[c.TrackIndex])
                    {
                        case 0:
                            NoteIndex += Plus;
                            if (NoteIndex >= c.ArpeggioNoteNumber[c.TrackIndex].Count)
                                NoteIndex = 0;
                            break;
                        case 1:
                            NoteIndex += Plus;
                            if (NoteIndex < 0)
                                NoteIndex = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                            break;
                        case 2:
                        case 3:
                            NoteIndex += Plus;
                            if (NoteIndex <= 0)
                            {
                                NoteIndex = 0;
                                Plus = 1;
                            }
                            if (NoteIndex >= c.ArpeggioNoteNumber[c.TrackIndex].Count - 1)
                            {
                                NoteIndex = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                                Plus = -1;
                            }
                            break;
                        case 4:
                            NoteIndex = c.RandomParam.Next(0, c.ArpeggioNoteNumber[c.TrackIndex].Count);
                            break;
                        case 5:
                        case 6:
                            NoteIndex += Plus;
                            if (NoteIndex <= 0)
                            {
                                NoteIndex = 0;
                                if (!AltFlag)
                                {
                                    Plus = 0;
                                    AltFlag = true;
                                }
                                else
                                {
                                    Plus = 1;
                                    AltFlag = false;
                                }
                            }
                            if (NoteIndex >= c.ArpeggioNoteNumber[c.TrackIndex].Count - 1)
                            {
                                NoteIndex = c.ArpeggioNoteNumber[c.TrackIndex].Count - 1;
                                if (!AltFlag)
                                {
                                    Plus = 0;
                                    AltFlag = true;
                                }
                                else
                                {
                                    Plus = -1;
                                    AltFlag = false;
                                }
                            }
                            break;
                    }
                }

                // アルペジオ外に戻す
                c.EnableArpeggio[c.TrackIndex] = false;
                c.FrameMod[c.TrackIndex] = Mod;

                var Count = 0;
                if (c.ArpeggioRest[c.TrackIndex] < 0)
                {
                    foreach (var NoteAddress in NoteAddresses)
                    {
                        Count++;
                        if (Count > NoteAddresses.Count + c.ArpeggioRest[c.TrackIndex])
                            c.BGMData[NoteAddress] = 0x00;
                    }
                }
                else if (c.ArpeggioRest[c.TrackIndex] > 0)
                {
                    foreach (var NoteAddress in NoteAddresses)
                    {
                        Count++;
                        if (Count > c.ArpeggioRest[c.TrackIndex])
                            c.BGMData[NoteAddress] = 0x00;   // ミュートモードによるための処置は不要
                    }
                }

                // アルペジオ終了時の音量指定
                var EADV = c.ArpeggioEndVolume[c.TrackIndex];
                if (EADV >= 0 && EADV <= 15)
                    VolumeSetAndSequenceOff(EADV, true);

                // アルペジオ終了時のクオンタイズ指定
                var GV = c.ArpeggioEndQuantize[c.TrackIndex];
                if (GV > 0 && GV <= 8)
                {
                    c.DataWrite(0x86);
                    c.DataWrite(GV);
                    c.QuantizeSequenceNumber[c.TrackIndex] = 255;
                    c.Quantize[c.TrackIndex] = GV;
                }

                // アルペジオ終了時のクオンタイズ指定
                var G2V = c.ArpeggioEndAtQuantize[c.TrackIndex];
                if (G2V >= 0 && G2V < 0xff)
                {
                    c.DataWrite(0xa2);
                    c.DataWrite(G2V);
                    c.AtQuantizeSequenceNumber[c.TrackIndex] = 255;
                    c.AtQuantize[c.TrackIndex] = G2V;
                }
            }
            else
            {
                c.EnableArpeggio[c.TrackIndex] = true;
                c.ArpeggioNoteNumber[c.TrackIndex].Clear();
                c.ArpeggioPoint1[c.TrackIndex] = -1;
                c.ArpeggioPoint2[c.TrackIndex] = -1;
                c.ArpeggioCount1[c.TrackIndex] = 1;
                c.ArpeggioCount2[c.TrackIndex] = 1;
                c.ArpeggioFirstNoteFrameAddress[c.TrackIndex] = -1;
            }
        }

        void PlaySE()
        {
            if (c.CheckNextCharacter('S'))
            {
                var SENumber = c.NumberRead();
                if (c.SkipSE)
                    return;
                if (c.SoundId > 0)
                {
                    c.Message = "効果音のネストはできません。";
                    c.ErrorParameter("!S", SENumber);
                    return;
                }
                c.SEUseAddress.Add(c.Address);
                c.SEUseLine.Add(c.LineNumber);
                c.SEUseNumber.Add(SENumber);
                c.DataWrite(0xac);
                c.DataWrite(0x00);
                c.DataWrite(0x00);
            }
            else
            {
                c.Message = @"! の書式が正しくありません。
効果音は !S<番号> で指定してください。";
            }
        }

        public void SetTempo()
        {
            if (c.CheckNextCharacter('S'))
            {
                var Param = c.NumberRead();
                if (Param < 0 || Param > 7)
                {
                    c.RangeNotice("スロー設定", 0, 7);
                    c.ErrorParameter("TS", Param);
                    return;
                }
                c.DataWrite(0xfd);
                c.DataWrite(Core.SlowParameter[Param]);
                return;
            }
            if (c.SetTimebase[c.TrackIndex])
            {
                c.Message = @"このトラックは既にタイムベース指定によってテンポが設定されています。
どちらか片方で設定してください。

タイムベースは 4 分音符のフレーム数で、設定すると自動的にテンポも決定されます。";
                c.ErrorString = "T";
                return;
            }
            var Param2 = c.DecimalNumberRead();
            if (c.DefaultOn && Param2 <= -32769)
                Param2 = 120;
            if (Param2 < 1 || Param2 > 999)
            {
                c.RangeNotice("テンポ", 1, 999);
                c.ErrorParameter("T", Param2);
                return;
            }
            c.Tempo[c.TrackIndex] = Param2;
            c.SetTempo[c.TrackIndex] = true;
        }

        public void SetLength()
        {
            if (c.CheckNextCharacter('A'))
            {
                SetArpeggioLength();
                return;
            }

            c.NoteLengthIndex[c.TrackIndex] = 0;
            if (c.CheckNextCharacter('-'))
                return;

            var LoopFlag = true;
            var LengthCounter = 0;
            while (LoopFlag)
            {
                if (LengthCounter > 15)
                {
                    c.Message = @"ひとつの L コマンドで定義できる音長シーケンスは最大 16 個です。";
                    c.ErrorString = "L";
                    return;
                }
                if (!c.CheckFrameMode())
                {
                    var NL = (decimal)c.NumberRead();
                    if (c.DefaultOn && NL <= -32769)
                    {
                        if (LengthCounter == 0)
                            NL = 4;
                        else
                            NL = c.DefaultLength[c.TrackIndex][LengthCounter - 1];
                    }

                    if (NL < 1)
                    {
                        c.Message = "音長として 0 が指定されています。";
                        c.ErrorString = "L0";
                        return;
                    }

                    c.DefaultLength[c.TrackIndex][LengthCounter] = NL;
                    // 音長加算はここでしか取得できない
                    c.DefaultLengthAddString[c.TrackIndex][LengthCounter] = SetDefaultLengthAddSub();
                    if (c.Message != null)
                        return;
                }
                else
                {
                    var NL = c.NumberRead();
                    if (NL < 1)
                    {
                        c.Message = "音長として 0 フレームが指定されています。";
                        c.ErrorString = "L";
                        return;
                    }
                    c.DefaultLength[c.TrackIndex][LengthCounter] = NL + 1000;
                    c.DefaultLengthAddString[c.TrackIndex][LengthCounter] = SetDefaultLengthAddSub();
                    if (c.Message != null)
                        return;
                }

                c.SkipSpace();
                LengthCounter++;

                if (!c.CheckNextCharacter(','))
                {
                    LoopFlag = false;
                    if (LengthCounter < 16)
                        c.DefaultLength[c.TrackIndex][LengthCounter] = -1;
                }
            }
        }

        public string SetDefaultLengthAddSub()
        {
            var Loop = true;
            var AddString = "";
            while (Loop)
            {
                c.Index++;
                var Ch = c.Read1();
                if ("0123456789+-^.%# \t".IndexOf(Ch) < 0)
                {
                    c.Index--;
                    Loop = false;
                }
                else
                {
                    AddString += Ch.ToString();
                }
            }
            return AddString;
        }

        public void SetArpeggioLength()
        {
            c.ArpeggioNoteLengthIndex[c.TrackIndex] = 0;
            if (c.CheckNextCharacter('-'))
                return;

            var LoopFlag = true;
            var LengthCounter = 0;
            while (LoopFlag)
            {
                if (LengthCounter > 15)
                {
                    c.Message = @"ひとつの LA コマンドで定義できる音長シーケンスは最大 16 個です。";
                    c.ErrorString = "LA";
                    return;
                }
                if (!c.CheckFrameMode())
                {
                    var NL = (decimal)c.NumberRead();
                    if (c.DefaultOn && NL <= -32769)
                    {
                        if (LengthCounter == 0)
                            NL = 16;
                        else
                            NL = c.ArpeggioDefaultLength[c.TrackIndex][LengthCounter - 1];
                    }

                    if (NL < 1)
                    {
                        c.Message = "音長として 0 が指定されています。";
                        c.ErrorString = "LA0";
                        return;
                    }

                    var DFlag = false;
                    while (c.CheckNextCharacter('.'))
                    {
                        if (!DFlag)
                            NL = 14400 / c.Tempo[c.TrackIndex] / NL;
                        NL = NL * 1.5m;
                        DFlag = true;
                    }
                    if (DFlag)
                        NL += 1000;
                    c.ArpeggioDefaultLength[c.TrackIndex][LengthCounter] = NL;
                }
                else
                {
                    var NL = c.NumberRead();
                    c.ArpeggioDefaultLength[c.TrackIndex][LengthCounter] = NL + 1000;
                    if (NL < 1)
                    {
                        c.Message = "0 フレーム以下は指定できません。";
                        c.ErrorString = "L";
                        return;
                    }
                }

                c.SkipSpace();
                LengthCounter++;

                if (!c.CheckNextCharacter(','))
                {
                    LoopFlag = false;
                    if (LengthCounter < 16)
                        c.ArpeggioDefaultLength[c.TrackIndex][LengthCounter] = -1;
                }
            }
        }

        void SetOctave()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 4;
            if (Param < 1 || Param > 8)
            {
                c.RangeNotice("オクターブ", 1, 8);
                c.ErrorParameter("O", Param);
            }
            c.Octave[c.TrackIndex] = Param;
        }

        void SetRelativeOctave(char Octave)
        {
            if (Octave == c.Command_OctaveDown)
            {
                c.Octave[c.TrackIndex]--;
                if (c.Octave[c.TrackIndex] < 1)
                {
                    c.Message = c.TrackName[c.TrackIndex] + "のオクターブ指定が 1 を 下回りました。";
                    c.ErrorString = c.Command_OctaveDown.ToString();
                }
            }
            else
            {
                c.Octave[c.TrackIndex]++;
                if (c.Octave[c.TrackIndex] > 8)
                {
                    c.Message = c.TrackName[c.TrackIndex] + "のオクターブ指定が 8 を 上回りました。";
                    c.ErrorString = c.Command_OctaveUp.ToString();
                }
            }
        }

        void VCommand()
        {
            if (c.Index >= c.LineBuffer.Length)
            {
                c.Message = "音量の値が指定されていません。";
                c.ErrorString = "V";
                return;
            }

            if (c.CheckNextCharacter('O'))
            {
                c.SkipSpace();
                var Param = c.NumberRead();
                if (Param <= -32769)
                {
                    if (c.DefaultOn)
                        Param = 0;
                    else
                    {
                        c.Message = "音量オフセット値が設定されていません。";
                        c.ErrorString = "VO";
                        return;
                    }
                }
                if (Param < -15 || Param > 15)
                {
                    c.RangeNotice("音量オフセット値", -15, 15);
                    c.ErrorParameter("VO", Param);
                    return;
                }
                c.VolumeOffset[c.TrackIndex] = Param;
                return;
            }
            if (c.CheckNextCharacter('I'))
            {
                c.SkipSpace();
                var Param = c.NumberRead();
                if (Param <= -32769)
                {
                    if (c.DefaultOn)
                        Param = 0;
                    else
                    {
                        c.Message = "音量オフセット値が設定されていません。";
                        c.ErrorString = "VI";
                        return;
                    }
                }
                if (Param < -127 || Param > 127)
                {
                    c.RangeNotice("音量遷移インターバル値", -127, 127);
                    c.ErrorParameter("VI", Param);
                    return;
                }
                c.DataWrite(0xa5);
                if (Param < 0)
                    c.DataWrite(-Param | 0b1000_0000);
                else
                    c.DataWrite(Param);
                c.vi[c.TrackIndex] = Param;
                if (c.CheckNextCharacter(','))
                {
                    var ParamMax = c.NumberRead();
                    if (c.DefaultOn && ParamMax <= -32769)
                        ParamMax = 0;
                    if (Param < 0)
                    {
                        c.Message = "VI コマンドで上限の音量を設定できるのは加算時のみです。";
                        c.ErrorParameter("VI", Param, ParamMax);
                        return;
                    }
                    if (ParamMax < 0 || ParamMax > 15)
                    {
                        c.RangeNotice("音量遷移インターバルで上限の音量", 0, 15, "0 にすると V コマンドの値になります。");
                        c.ErrorParameter("VI", Param, ParamMax);
                        return;
                    }
                    c.DataWrite(0xa7);
                    c.DataWrite(ParamMax);
                    c.viMax[c.TrackIndex] = ParamMax;
                }

                return;
            }

            if (c.CheckNextCharacter('A'))
            {
                if (c.CheckNextCharacter('-'))
                {
                    VolumeSequenceOff();
                    return;
                }

                var ParamA = c.NumberRead();
                if (ParamA <= -32769)
                    ParamA = 255;
                int ParamB;
                if (c.CheckNextCharacter(','))
                {
                    ParamB = c.NumberRead();
                    if (ParamB <= -32769)
                        ParamB = 255;
                }
                else
                    ParamB = 255;
                if (ParamA == 255)
                {
                    if (ParamB == 255)
                    {
                        VolumeSequenceOff();
                        return;
                    }
                    if (c.VolumeSequenceNumber[c.TrackIndex] > 31)
                    {
                        c.Message = @"VA コマンドの第 2 パラメータのみ指定することはできません。
第 1 パラメータで音量シーケンス番号を指定してください。";
                        c.ErrorString = "VA,";
                        return;
                    }
                    ParamA = c.VolumeSequenceNumber[c.TrackIndex];
                }
                if (ParamA < 0 || ParamA > 31 && ParamA != 255)
                {
                    c.RangeNotice("VA コマンドの第 1 パラメータは", 0, 31);
                    c.ErrorParameter("VA", ParamA);
                    return;
                }
                if (ParamA < 32 && !c.RegisteredVolumeSequence[ParamA])
                {
                    c.Message = ParamA.ToString() + " 番の音量シーケンスは定義されていません。";
                    c.ErrorParameter("VA", ParamA);
                    return;
                }
                if (ParamB < 0 || ParamB > 15 && ParamB != 255)
                {
                    c.RangeNotice("VA コマンドの第 2 パラメータ", 0, 15, "無指定、または 255 でアルペジオ終了時の音量設定を行いません。");
                    c.ErrorParameter("VA", ParamA, ParamB);
                    return;
                }
                c.ArpeggioVolumeSequenceNumber[c.TrackIndex] = ParamA;
                c.ArpeggioEndVolume[c.TrackIndex] = ParamB;
                return;
            }

            if (c.CheckNextCharacter('S'))
            { 
                if (c.CheckNextCharacter('-'))
                {
                    VolumeSequenceOff();
                    return;
                }
                var ParamS = c.NumberRead();

                if (c.DefaultOn && ParamS <= -32769)
                    ParamS = 256;

                c.ErrorParameter("VS", ParamS);

                if (c.CheckNextCharacter('='))
                {
                    c.Message = @"トラック内で音量シーケンスデータは定義できません。
改行してトラック外で定義する必要があります。";
                    c.ErrorString += "=";
                    return;
                }

                if (ParamS < 0 || ParamS > 31 && ParamS != 255 && ParamS != 256)
                {
                    c.Message = @"音量シーケンス番号は 0 ～ 31、「 - 」 または 255 です。
「 - 」 または 255 で解除されます。

また、「 VS 」 のみ実行するとカウンタを先頭に戻すことができます。";
                    return;
                }
                if (ParamS == 255)
                {
                    VolumeSequenceOff();
                    return;
                }
                if (ParamS < 256)
                {
                    if (ParamS < 32 && !c.RegisteredVolumeSequence[ParamS])
                    {
                        c.Message = ParamS.ToString() + " 番の音量シーケンスは定義されていません。";
                        return;
                    }
                    c.VolumeSequenceNumber[c.TrackIndex] = ParamS;
                }
                c.VolumeSequenceCounter[c.TrackIndex] = 0;
                return;
            }

            c.SkipSpace();
            c.Index++;

            switch (c.Read1())
            {
                case '+':
                    {
                        var ParamU = c.NumberRead(true);
                        if (ParamU < 0)
                        {
                            ParamU = 1;
                            while (c.CheckNextCharacter('+'))
                                ParamU++;
                        }
                        if (ParamU > 15)
                        {
                            c.Message = @"相対音量は V-15 ～ V+15 で指定してください。";
                            c.ErrorParameter("V+", ParamU);
                            return;
                        }
                        c.DataWrite(0xc0 + ParamU);
                        c.Volume[c.TrackIndex] += ParamU;
                        if (c.Volume[c.TrackIndex] > 15)
                            c.Volume[c.TrackIndex] = 15;
                        break;
                    }
                case '-':
                    {
                        var ParamD = c.NumberRead(true);
                        if (ParamD < 0)
                        {
                            ParamD = 1;
                            while (c.CheckNextCharacter('-'))
                                ParamD++;
                        }
                        if (ParamD > 15)
                        {
                            c.Message = @"相対音量は V-15 ～ V+15 で指定してください。";
                            c.ErrorParameter("V-", ParamD);
                            return;
                        }
                        c.DataWrite(0xb0 + ParamD);
                        c.Volume[c.TrackIndex] -= ParamD;
                        if (c.Volume[c.TrackIndex] < 0)
                            c.Volume[c.TrackIndex] = 0;
                        break;
                    }
                default:
                    {
                        c.Index--;

                        var ParamV = c.NumberRead(true);
                        if (c.DefaultOn && ParamV <= -32769)
                            ParamV = 15;
                        if (ParamV < 0 || ParamV > 15)
                        {
                            c.RangeNotice("音量", 0, 15);
                            c.ErrorParameter("V", ParamV);
                            return;
                        }
                        if (c.SetVolume[c.TrackIndex] && c.Volume[c.TrackIndex] == ParamV)
                        {
                            c.AddInfoText("V" + ParamV.ToString() + " : 重複指定の可能性があります。");
                        }
                        VolumeSetAndSequenceOff(ParamV);

                        c.SetVolume[c.TrackIndex] = true;
                        break;
                    }
            }
        }

        void VolumeSetAndSequenceOff(int Volume, bool VolumeRestore = false)
        {
            if (VolumeRestore && Volume == 1)
            {
                // 音量を復元する
                c.DataWrite(0xab);
                c.DataWrite(0b1000_0000 + 3);
                c.Volume[c.TrackIndex] = c.RestoreVolume[c.TrackIndex];
            }
            else
            {
                // 通常指定
                Volume += c.VolumeOffset[c.TrackIndex];
                if (Volume < 0)
                    Volume = 0;
                if (Volume > 15)
                    Volume = 15;
                c.DataWrite(0x6f - Volume);
                c.Volume[c.TrackIndex] = Volume;
            }

            // 音量シーケンスを解除
            c.VolumeSequenceNumber[c.TrackIndex] = 255;
        }

        void AtCommand()
        {
            var isEcho = false;

            if (!isEcho && c.CheckNextCharacter('R'))
                isEcho = AtRCommand();
            if (!isEcho && c.CheckNextCharacter('P'))
                isEcho = AtPCommand();
            if (!isEcho && c.CheckNextCharacter('M'))
                isEcho = AtMCommand();
            if (!isEcho && c.CheckNextCharacter('N'))
                isEcho = AtNCommand();
            if (!isEcho && c.CheckNextCharacter('A'))
                isEcho = AtACommand();
            if (!isEcho && c.CheckNextCharacter('L'))
                isEcho = SetLoopPoint();
            if (!isEcho && c.CheckNextCharacter('Q'))
                isEcho = SetQ2();
            if (!isEcho && c.CheckNextCharacter('D'))
                isEcho = SelfDelay();
            if (!isEcho && c.CheckNextCharacter('F'))
                isEcho = AtFCommand();
            if (!isEcho && c.CheckNextCharacter('I'))
                isEcho = AtICommand();
            if (!isEcho && c.CheckNextCharacter('O'))
                isEcho = SetMute();
            if (!isEcho && c.CheckNextCharacter('T'))
                isEcho = SetTimebase();
            if (!isEcho && c.CheckNextCharacter('C'))
                isEcho = SetInterruptTrack();
            if (!isEcho && c.CheckNextCharacter('G'))
                isEcho = SetGlissMode();
            if (!isEcho && c.CheckNextCharacter('K'))
                isEcho = SetRelativeKeyShift();
            if (!isEcho && c.CheckNextCharacter('V'))
                isEcho = AtVCommand();
            if (isEcho)
                return;

            // @S コマンドへの誤認を防止するために移動
            if (!isEcho && c.CheckNextCharacter('S'))
            {
                c.Message = @"@S コマンドは @RR コマンドに変更されました。";
                c.ErrorString = "@S";
                return;
            }


            if (c.CheckNextCharacter('E'))
                isEcho = true;

            int TN;
            if (c.CheckNextCharacter('-'))
                TN = 255;
            else if (c.CheckNextCharacter(','))
                TN = 256;
            else
                TN = c.NumberRead();

            if (TN <= -32769)
            {
                // 音色指定がないとき
                var A = -(TN - -32769);
                if (A >= 0x41 && A <= 0x5a)
                {
                    c.ErrorString = @"@" + ((char) A).ToString();
                    c.Message = c.ErrorString + "コマンドは存在しません。";
                    return;
                }
                c.Message = "@ コマンドの文法エラーです。";
                c.ErrorString = "@";
                return;
            }
            if (TN < 0x100)
            {
                if (TN == 255)
                {
                    c.DelayVoiceNumber[c.TrackIndex] = -1;
                    return;
                }
                else
                {
                    c.ErrorParameter(isEcho ? "@E" : "@", TN);
                    if (c.CheckNextCharacter('='))
                    {
                        c.Message = @"トラック内で音色データは定義できません。
改行してトラック外で定義する必要があります。";
                        c.ErrorString += "=";
                        return;
                    }

                    if (TN < 0 || TN > 15)
                    {
                        c.RangeNotice("音色番号", 0, 15);
                        return;
                    }
                    c.DataWrite(0x70 + TN);
                    c.UseVoice[TN] = true;
                    c.SetVoice[c.TrackIndex] = true;
                    c.VoiceNumber[c.TrackIndex] = TN;
                    c.DelayVoiceNumber[c.TrackIndex] = -1;
                    c.HardwareEnvelopeNumber[c.TrackIndex] = -1;

                    if (c.VoiceHardwareEnvelope[TN] < 0)
                        HardwareEnvelopeAutoSetting(false);

                    if (c.VoiceDataUseHENVHarfVolume[TN])
                        HardwareEnvelopeAutoSetting();
                }
            }
            if (TN == 256 || c.CheckNextCharacter(','))
            {
                TN = c.NumberRead();
                if (TN < 0 || TN > 15)
                {
                    c.RangeNotice("セルフディレイ中の音色番号", 0, 15);
                    c.ErrorParameter(isEcho ? "@E" : "@", TN);
                    return;
                }
                c.DelayVoiceNumber[c.TrackIndex] = TN;
                c.UseVoice[TN] = true;
            }
            if (c.PitchEnvelopeNumber[c.TrackIndex] >= 0 && CheckUseHardwareEnvelopeVolumeHarf("@M/@P", "音色指定時に解除"))
                PitchEnvelopeOff();
            if (c.Portamento[c.TrackIndex] > 0 && CheckUseHardwareEnvelopeVolumeHarf("ポルタメント", "音色指定時に解除"))
            {
                c.PortamentoCommandSet[c.TrackIndex] = false;
                c.Portamento[c.TrackIndex] = 0;
                c.DataWrite(0x88);
                c.DataWrite(0);
            }
        }

        bool SetReleaseRate()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 0;
            if (Param < 0 || Param > 255)
            {
                c.RangeNotice("リリース時間", 0, 255);
                c.ErrorParameter("@RR", Param);
                return true;
            }
            c.DataWrite(0xa3);
            c.DataWrite(Param);
            c.ReleaseRate[c.TrackIndex] = Param;
            return true;
        }

        bool AtVCommand()
        {
            c.Message = @"音量シーケンス関連のコマンドは、

・@V → VS
・@VA → VA

に変更となりました。
@ を付けずに上記のコマンドをご使用ください。";
            c.ErrorString = "@V";
            return true;
        }

        void VolumeSequenceOff()
        {
            c.ArpeggioVolumeSequenceNumber[c.TrackIndex] = 255;
            c.ArpeggioEndVolume[c.TrackIndex] = 255;
            c.VolumeSequenceNumber[c.TrackIndex] = 255;
            c.VolumeSequenceCounter[c.TrackIndex] = 0;
        }

        void QuantizeSequenceOff()
        {
            c.ArpeggioQuantizeSequenceNumber[c.TrackIndex] = 255;
            c.ArpeggioEndQuantize[c.TrackIndex] = 255;
            c.QuantizeSequenceNumber[c.TrackIndex] = 255;
            c.QuantizeSequenceCounter[c.TrackIndex] = 0;
        }
        void AtQuantizeSequenceOff()
        {
            c.ArpeggioAtQuantizeSequenceNumber[c.TrackIndex] = 255;
            c.ArpeggioEndAtQuantize[c.TrackIndex] = 255;
            c.AtQuantizeSequenceNumber[c.TrackIndex] = 255;
            c.AtQuantizeSequenceCounter[c.TrackIndex] = 0;
        }

        void HardwareEnvelope()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
            {
                Param = c.HardwareEnvelopeNumber[c.TrackIndex];
                if (Param <= 0)
                    Param = 0;
            }

            if (Param < 0 || Param > 15)
            {
                c.RangeNotice("ハードエンベロープタイプ", 0, 15);
                c.ErrorParameter("S", Param);
                return;
            }

            c.DataWrite(0x90 + Param);
            c.HardwareEnvelopeNumber[c.TrackIndex] = Param;
            int Param2 = 0;
            if (c.CheckNextCharacter(','))
            {
                if (c.CheckNextCharacter('L'))
                {
                    Param2 = c.SetNoteLength(false).Sum(fr => fr);
                    c.AddInfoText("Sコマンド第2パラメータ置換 : S" + Param.ToString() + "," + Param2.ToString());
                }
                else
                {
                    Param2 = c.NumberRead();
                }
                c.ErrorParameter("S", Param, Param2);
                if (Param2 < 0 || Param2 > 127)
                {
                    c.RangeNotice("音量半減フレーム数は", 0, 127);
                    return;
                }


                switch (Param)
                {
                    case 8:
                    case 10:
                    case 12:
                    case 14:
                        break;
                    default:
                        c.Message = @"音量半減フレーム数を設定する際は、ループ型のエンベロープを指定してください。

・S8	ノコギリ波　|＼|＼|＼|＼　（最大から）

・S12	ノコギリ波　／|／|／|／|　（最小から）

・S10	疑似三角波　＼／＼／＼（最大から）

・S14	疑似三角波　／＼／＼／（最小から）";
                        return;
                }

                HardwareEnvelopeAutoSetting();
            }
            c.DataWrite(Param2);
            c.HardwareEnvelopeVolumeDecayFrame[c.TrackIndex] = Param2;
            c.SetVoice[c.TrackIndex] = true;
        }

        void HardwareEnvelopeAutoSetting(bool Flag = true)
        {
            if (Flag)
            {
                for (var i = 0; i < c.HardwareEnvelopeAuto.Length; i++)
                    c.HardwareEnvelopeAuto[i] = i == c.TrackIndex;
            }
            else
                c.HardwareEnvelopeAuto[c.TrackIndex] = false;
        }

        void HardwareEnvelopePeriod()
        {
            if (c.CheckNextCharacter('+'))
            {
                if (c.HardwareEnvelopeNumber[c.TrackIndex] < 0)
                {
                    // ハードエンベロープ毎のディレイの役割もあるため、音色プリファイル未指定でハードエンベロープ音色の場合もエラー
                    if (c.VoiceNumber[c.TrackIndex] < 0 || c.VoiceHardwareEnvelope[c.VoiceNumber[c.TrackIndex]] < 0)
                    {
                        c.Message = "ハードエンベロープ無効時に M+ が使用されています。";
                        c.ErrorString = "M+";
                        return;
                    }
                }
                int[] TypeLoop = { 8, 10, 12, 14 };
                bool VolumeDecayAvailable = false;
                if (TypeLoop.Contains(c.HardwareEnvelopeNumber[c.TrackIndex]))
                    VolumeDecayAvailable = true;
                else if (c.VoiceNumber[c.TrackIndex] >= 0 && TypeLoop.Contains(c.VoiceHardwareEnvelope[c.VoiceNumber[c.TrackIndex]]))
                    VolumeDecayAvailable = true;
                if (!VolumeDecayAvailable)
                    c.AddInfoText("ハードエンベロープの非ループ波形で「M+」を指定しています。");

                HardwareEnvelopeAutoSetting();
            }
            else if (c.CheckNextCharacter('-'))
            {
                HardwareEnvelopeAutoSetting(false);
            }
            else if (c.CheckNextCharacter('O'))
            {
                // オクターブ指定
                c.ErrorString = "MO";
                var Octave = c.NumberRead();
                if (Octave <= -32769)
                {
                    if (c.DefaultOn)
                        Octave = 4;
                    else
                    {
                        c.Message = "ハードエンベロープ周期のオクターブ指定が正しくありません。";
                        return;
                    }
                }
                if (Octave < 1 || Octave > 8)
                {
                    c.RangeNotice("ハードエンベロープ周期のオクターブ指定", 1, 8);
                    c.ErrorString = "MO" + Octave.ToString();
                    return;
                }
                c.HardwareEnvelopeOctave = (Octave -= 1);
            }
            else if (c.CheckNextCharacter('\\'))
            {
                // デチューン指定
                c.ErrorString = "M\\";
                var Detune = c.NumberRead();
                if (Detune <= -32769)
                {
                    if (c.DefaultOn)
                        Detune = 0;
                    else
                    {
                        c.Message = "ハードエンベロープ周期のデチューン指定が正しくありません。";
                        return;
                    }
                }
                if (Detune < -1000 || Detune > 1000)
                {
                    c.RangeNotice("ハードエンベロープ周期のデチューン指定", -1000, 1000);
                    c.ErrorString = "M\\" + Detune.ToString();
                    return;
                }
                c.HardwareEnvelopeDetune = Detune;

            }
            else if (c.CheckNextCharacter('K'))
            {
                // 絶対移調
                var KeyShift = c.NumberRead();
                if (c.DefaultOn && KeyShift <= -32769)
                    KeyShift = 0;
                if (KeyShift < -84 || KeyShift > 84)
                {
                    c.RangeNotice("ハードエンベロープのトランスポーズ", -84, 84);
                    c.ErrorParameter("MK", KeyShift);
                    return;
                }
                c.HardwareEnvelopeKeyShift = KeyShift;
                if (c.HardwareEnvelopeVolumeDecayFrame[c.TrackIndex] > 0 && KeyShift != 0)
                    c.AddInfoText("Sの第2パラメータが1以上のときにMKコマンドが実行されました。基音が移調されます。");
            }
            else
            {
                c.HardwareEnvelopeAuto[c.TrackIndex] = false;

                c.SkipSpace();
                c.Index++;
                if (c.Index >= c.LineBuffer.Length)
                    return;
                int Param = "CDEFGAB".IndexOf(c.LineBuffer[c.Index]);
                if (Param < 0)
                {
                    c.Index--;
                    Param = c.NumberRead() + c.HardwareEnvelopeDetune;
                }
                else
                {
                    // 周期を再設定
                    int NN = c.NoteNumberTable[Param];

                    c.Index++;
                    if (c.Index < c.LineBuffer.Length)
                    {
                        switch (c.LineBuffer[c.Index])
                        {
                            case '+':
                                NN++;
                                break;
                            case '-':
                                NN--;
                                break;
                            default:
                                c.Index--;
                                break;
                        }
                    }
                    Param = NoteNumberToHardwareEnvelopePeriod(NN + c.HardwareEnvelopeOctave * 12 + c.KeyShift[c.TrackIndex]);
                    if (Param < 0)
                        return;
                }
                SetHardwareEnvempolePeriod(Param);

            }
        }

        /// <summary>
        /// ハードエンベロープ周期を設定
        /// </summary>
        /// <param name="Period"></param>
        void SetHardwareEnvempolePeriod(int Period)
        {
            if (Period < 0 || Period > 65535)
            {
                c.RangeNotice("ハードエンベロープ周期", 0, 65535);
                c.ErrorParameter("M", Period);
                return;
            }
            c.DataWrite(0xa0);
            c.DataWrite(Period & 0xff);
            c.DataWrite(Period / 256);
            c.HardwareEnvelopePeriod[c.TrackIndex] = Period;
        }
        int NoteNumberToHardwareEnvelopePeriod(int NoteNumber)
        {
            NoteNumber += c.HardwareEnvelopeKeyShift;

            if (NoteNumber < 0 || NoteNumber > 95)
            {
                c.Message = @"ハードエンベロープ周期の音程が 「 MO1 MC 」～「 MO8 MB- 」 の範囲を超えています。";
                return -1;
            }

            int Range = NoteNumber / 12;
            return (c.HardwareEnvelopePitchTable[NoteNumber - (Range * 12)] >> Range) - c.HardwareEnvelopeDetune;
        }

        void SetQ()
        {
            if (c.CheckNextCharacter('A'))
            {
                if (c.CheckNextCharacter('-'))
                {
                    QuantizeSequenceOff();
                }

                var ParamA = c.NumberRead();
                if (ParamA <= -32769)
                    ParamA = 255;
                int ParamB;
                if (c.CheckNextCharacter(','))
                {
                    ParamB = c.NumberRead();
                    if (ParamB <= -32769)
                        ParamB = 255;
                }
                else
                    ParamB = 255;
                if (ParamA == 255)
                {
                    if (ParamB == 255)
                    {
                        QuantizeSequenceOff();
                        return;
                    }
                    if (c.QuantizeSequenceNumber[c.TrackIndex] > 31)
                    {
                        c.Message = @"QA コマンドの第 2 パラメータのみ指定することはできません。
第 1 パラメータでシーケンス番号を指定してください。";
                        c.ErrorString = "QA,";
                        return;
                    }
                    ParamA = c.QuantizeSequenceNumber[c.TrackIndex];
                }
                if (ParamA < 0 || ParamA > 31 && ParamA != 255)
                {
                    c.RangeNotice("QA コマンドの第 1 パラメータは", 0, 31);
                    c.ErrorParameter("QA", ParamA);
                    return;
                }
                if (ParamA < 32 && !c.RegisteredQuantizeSequence[ParamA])
                {
                    c.Message = ParamA.ToString() + " 番のQシーケンスは定義されていません。";
                    c.ErrorParameter("QA", ParamA);
                    return;
                }
                if (ParamB < 0 || ParamB > 8 && ParamB != 255)
                {
                    c.RangeNotice("QA コマンドの第 2 パラメータ", 1, 8, "無指定、0、255 のいずれかでアルペジオ終了時のゲートタイム設定を行いません。");
                    c.ErrorParameter("QA", ParamA, ParamB);
                    return;
                }
                c.ArpeggioQuantizeSequenceNumber[c.TrackIndex] = ParamA;
                c.ArpeggioEndQuantize[c.TrackIndex] = ParamB;
                return;
            }

            if (c.CheckNextCharacter('S'))
            {
                if (c.CheckNextCharacter('-'))
                {
                    QuantizeSequenceOff();
                    return;
                }
                var ParamS = c.NumberRead();

                if (c.DefaultOn && ParamS <= -32769)
                    ParamS = 256;

                c.ErrorParameter("QS", ParamS);

                if (c.CheckNextCharacter('='))
                {
                    c.Message = @"トラック内でQシーケンスデータは定義できません。
改行してトラック外で定義する必要があります。";
                    c.ErrorString += "=";
                    return;
                }

                if (ParamS < 0 || ParamS > 31 && ParamS != 255 && ParamS != 256)
                {
                    c.Message = @"Qシーケンス番号は 0 ～ 31、「 - 」 または 255 です。
「 - 」 または 255 で解除されます。

また、「 QS 」 のみ実行するとカウンタを先頭に戻すことができます。";
                    return;
                }
                if (ParamS == 255)
                {
                    QuantizeSequenceOff();
                    return;
                }
                if (ParamS < 256)
                {
                    if (ParamS < 32 && !c.RegisteredQuantizeSequence[ParamS])
                    {
                        c.Message = ParamS.ToString() + " 番のQシーケンスは定義されていません。";
                        c.ErrorParameter("QS", ParamS);
                        return;
                    }
                    c.QuantizeSequenceNumber[c.TrackIndex] = ParamS;
                }
                c.QuantizeSequenceCounter[c.TrackIndex] = 0;
                return;
            }
            
            var Param = c.NumberRead(true);

            if (c.CheckNextCharacter('+'))
            {
                c.Message = @"Q コマンドで 「 + 」 は使用できません。
ゲートタイムのフレーム加算には @Q+ をご使用ください。";
                c.ErrorString += "Q+";
                return;
            }
            if (c.CheckNextCharacter('-'))
            {
                c.Message = @"Q コマンドで 「 - 」 は使用できません。
固定ゲートタイムには @Q% をご使用ください。";
                c.ErrorString += "Q-";
                return;
            }

            if (c.DefaultOn && Param <= -32769)
            {
                Param = 8;
                c.QuantizeNumber[c.TrackIndex] = 0;
                c.QuantizeCount[c.TrackIndex] = 0;
                c.AtQuantizeNumber[c.TrackIndex] = 0;
                c.AtQuantizeCount[c.TrackIndex] = 0;
                c.AtQuantize[c.TrackIndex] = 0;
                c.DataWrite(0xa2);
                c.DataWrite(0);
            }

            if (Param < 0 || Param > 8)
            {
                c.RangeNotice("ゲートタイム（クオンタイズ）", 0, 8);
                c.ErrorParameter("Q", Param);
                return;
            }
            if (c.SetQuantize[c.TrackIndex] && c.Quantize[c.TrackIndex] == Param)
            {
                c.AddInfoText("Q" + Param.ToString() + " : 重複指定の可能性があります。");
            }
            c.DataWrite(0x86);
            c.DataWrite(Param);

            c.QuantizeBackup[c.TrackIndex] = Param;
            c.SetQuantize[c.TrackIndex] = true;

            if (c.CheckNextCharacter(','))
            {
                int Param2 = c.NumberRead();
                if (Param2 < 0 || Param2 > 10)
                {
                    c.RangeNotice("ゲートタイム（クオンタイズ）を有効にする音数", 0, 10);
                    c.ErrorParameter("Q", Param, Param2);
                }
                c.QuantizeNumber[c.TrackIndex] = Param2;
                c.QuantizeCount[c.TrackIndex] = Param2;
            }
            else
            {
                c.QuantizeCount[c.TrackIndex] = c.QuantizeNumber[c.TrackIndex];
                if (c.QuantizeCount[c.TrackIndex] == 0)
                    c.Quantize[c.TrackIndex] = Param;
            }

            QuantizeSequenceOff();
        }
        bool SetQ2()
        {
            if (c.CheckNextCharacter('-'))
            {
                c.Message = @"固定ゲートタイムは 「 @Q- 」 から 「 @Q% 」 に変更となりました。";
                c.ErrorString = "@Q-";
                return true;
            }

            if (c.CheckNextCharacter('A'))
            {
                if (c.CheckNextCharacter('-'))
                {
                    AtQuantizeSequenceOff();
                }

                var ParamA = c.NumberRead();
                if (ParamA <= -32769)
                    ParamA = 255;
                int ParamB;
                if (c.CheckNextCharacter(','))
                {
                    ParamB = c.NumberRead();
                    if (ParamB <= -32769)
                        ParamB = 255;
                }
                else
                    ParamB = 255;
                if (ParamA == 255)
                {
                    if (ParamB == 255)
                    {
                        AtQuantizeSequenceOff();
                        return true;
                    }
                    if (c.AtQuantizeSequenceNumber[c.TrackIndex] > 31)
                    {
                        c.Message = @"@QA コマンドの第 2 パラメータのみ指定することはできません。
第 1 パラメータでシーケンス番号を指定してください。";
                        c.ErrorString = "@QA,";
                        return true;
                    }
                    ParamA = c.AtQuantizeSequenceNumber[c.TrackIndex];
                }
                if (ParamA < 0 || ParamA > 31 && ParamA != 255)
                {
                    c.RangeNotice("@QA コマンドの第 1 パラメータは", 0, 31);
                    c.ErrorParameter("@QA", ParamA);
                    return true;
                }
                if (ParamA < 32 && !c.RegisteredAtQuantizeSequence[ParamA])
                {
                    c.Message = ParamA.ToString() + " 番の@Qシーケンスは定義されていません。";
                    c.ErrorParameter("@QA", ParamA);
                    return true;
                }
                if (ParamB < 0 || ParamB > 255)
                {
                    c.RangeNotice("@QA コマンドの第 2 パラメータ", 0, 254, "無指定、または 255 でアルペジオ終了時のゲートタイム設定を行いません。");
                    c.ErrorParameter("@QA", ParamA, ParamB);
                    return true;
                }
                c.ArpeggioAtQuantizeSequenceNumber[c.TrackIndex] = ParamA;
                c.ArpeggioEndAtQuantize[c.TrackIndex] = ParamB;
                return true;
            }

            if (c.CheckNextCharacter('S'))
            {
                if (c.CheckNextCharacter('-'))
                {
                    AtQuantizeSequenceOff();
                    return true;
                }
                var ParamS = c.NumberRead();

                if (c.DefaultOn && ParamS <= -32769)
                    ParamS = 256;

                c.ErrorParameter("@QS", ParamS);

                if (c.CheckNextCharacter('='))
                {
                    c.Message = @"トラック内で@Qシーケンスデータは定義できません。
改行してトラック外で定義する必要があります。";
                    c.ErrorString += "=";
                    return true;
                }

                if (ParamS < 0 || ParamS > 31 && ParamS != 255 && ParamS != 256)
                {
                    c.Message = @"@Qシーケンス番号は 0 ～ 31、「 - 」 または 255 です。
「 - 」 または 255 で解除されます。

また、「 @QS 」 のみ実行するとカウンタを先頭に戻すことができます。";
                    return true;
                }
                else if (ParamS == 255)
                {
                    AtQuantizeSequenceOff();
                }
                else
                {
                    if (ParamS < 256)
                    {
                        if (ParamS < 32 && !c.RegisteredAtQuantizeSequence[ParamS])
                        {
                            c.Message = ParamS.ToString() + " 番の@Qシーケンスは定義されていません。";
                            c.ErrorParameter("@QS", ParamS);
                            return true;
                        }
                        c.AtQuantizeSequenceNumber[c.TrackIndex] = ParamS;
                    }
                    c.AtQuantizeSequenceCounter[c.TrackIndex] = 0;
                }
                return true;
            }

            int Param;
            if (c.CheckNextCharacter('%'))
            {
                Param = c.NumberRead();
                if (c.DefaultOn && Param <= -32769)
                {
                    Param = 0;
                    c.AtQuantizeNumber[c.TrackIndex] = 0;
                }
                if (Param < 0 || Param > 128)
                {
                    c.RangeNotice("固定ゲートタイム", 0, 128, "0 や「@Q%」のみの記述、またはQ/@Qコマンドを実行すると解除されます。");
                    c.ErrorParameter("@Q%", Param);
                    return true;
                }
                if (c.SetAtQuantize[c.TrackIndex] && (c.AtQuantize[c.TrackIndex] - 257) == Param)
                {
                    c.AddInfoText("@Q%" + Param.ToString() + " : 重複指定の可能性があります。");
                }
                c.DataWrite(0xaa);
                c.DataWrite(Param);
                c.AtQuantizeBackup[c.TrackIndex] = Param + 257;
                c.SetAtQuantize[c.TrackIndex] = true;
            }
            else
            {
                if (c.CheckNextCharacter('+'))
                {
                    Param = c.NumberRead(true);
                    if (c.DefaultOn && Param <= -32769)
                    {
                        Param = 0;
                        c.AtQuantizeNumber[c.TrackIndex] = 0;
                    }
                    if (Param < 0 || Param > 126)
                    {
                        c.RangeNotice("フレーム加算ゲートタイム", 0, 126);
                        c.ErrorParameter("@Q+", Param);
                        return true;
                    }
                    Param += 129;
                    if (c.SetAtQuantize[c.TrackIndex] && c.AtQuantize[c.TrackIndex] == Param)
                    {
                        c.AddInfoText("@Q+" + (Param - 129).ToString() + " : 重複指定の可能性があります。");
                    }
                }
                else
                {
                    Param = c.NumberRead();
                    if (c.DefaultOn && Param <= -32769)
                    {
                        Param = 0;
                        c.AtQuantizeNumber[c.TrackIndex] = 0;
                    }
                    if (Param < 0 || Param > 128)
                    {
                        c.RangeNotice("フレーム減算ゲートタイム", 0, 128);
                        c.ErrorParameter("@Q", Param);
                        return true;
                    }
                    if (c.SetAtQuantize[c.TrackIndex] && c.AtQuantize[c.TrackIndex] == Param)
                    {
                        c.AddInfoText("@Q" + Param.ToString() + " : 重複指定の可能性があります。");
                    }
                }
                c.DataWrite(0xa2);
                c.DataWrite(Param);

                c.AtQuantizeBackup[c.TrackIndex] = Param;
                c.SetAtQuantize[c.TrackIndex] = true;
            }
            if (c.CheckNextCharacter(','))
            {
                int Param2 = c.NumberRead();
                if (Param2 < 0 || Param2 > 10)
                {
                    c.RangeNotice("フレーム加減算ゲートタイムを有効にする音数", 0, 10);
                    c.ErrorParameter("Q", Param, Param2);
                }
                c.AtQuantizeNumber[c.TrackIndex] = Param2;
                c.AtQuantizeCount[c.TrackIndex] = Param2;
            }
            else
            {
                c.AtQuantizeCount[c.TrackIndex] = c.AtQuantizeNumber[c.TrackIndex];
                if (c.AtQuantizeCount[c.TrackIndex] == 0)
                    c.AtQuantize[c.TrackIndex] = c.AtQuantizeBackup[c.TrackIndex];
            }

            AtQuantizeSequenceOff();
            return true;
        }

        public bool AtFCommand()
        {
            if (c.CheckNextCharacter('O'))
            {
                int Param1 = c.NumberRead();
                if (c.DefaultOn && Param1 <= -32769)
                    Param1 = 20;
                if (Param1 < 1 || Param1 > 255)
                {
                    c.RangeNotice("フェードアウト", 1, 255);
                    c.ErrorParameter("@FO", Param1);
                    return true;
                }
                c.DataWrite(0xf0);
                c.DataWrite(Param1);
                int Param2;
                if (c.CheckNextCharacter(','))
                {
                    Param2 = c.NumberRead();
                    if (Param2 < 1 || Param2 > 255)
                    {
                        c.RangeNotice("フェードアウトまでのループ数", 1, 255);
                        c.ErrorParameter("@FO", Param1, Param2);
                        return true;
                    }
                }
                else
                    Param2 = 1;
                c.DataWrite(Param2);
                c.FadeOutLoopCount = Param2;
                return true;
            }

            var Frame = c.NumberRead();
            if (c.SkipF || c.PreCompile)
                return true;

            if (Frame <= -32769)
                Frame = 2;
            if (Frame < 0 || Frame > 3)
            {
                c.RangeNotice("フレーム数表示コマンド", 0, 3, "\nトラックごとに @F0 ～ @F1 の範囲の合計フレーム数を表示できます。\n@F（値を省略）または @F2 はトラックの先頭からの総フレーム数となります。\n\nまた、@F3 でそこから10個分の各音符のフレーム数を表示できます。");
                c.ErrorParameter("@F", Frame);
                return true;
            }
            if (Frame < 3)
            {
                if (c.AtF_Frame[Frame][c.TrackIndex] >= 0)
                {
                    c.Message = @"重複指定です。
このトラックでは既に @F" + (Frame == 2 ? " / @F2" : Frame.ToString()) + " コマンドが使用されています。";
                    c.ErrorParameter("@F", Frame);
                    return true;
                }
                c.AtF_Frame[Frame][c.TrackIndex] = c.GetFrame();
            }
            else
                c.FrameAnalyzeCount[c.TrackIndex] = 1;
            return true;
        }
        public bool AtICommand()
        {
            if (c.PreCompile && !c.GetTimeCompile)
            {
                // 音楽データのように MML から事前に解析が必要な情報を取得
                c.InfoCompile = true;
                return true;
            }
            if (!c.InfoCompile || c.GetTimeCompile)
                return true;

            var i = c.TrackIndex;
            var sg = c.TrackCode[i];
            c.ParameterText.Add("\n;====== " + c.TrackName[i] + " (" + ((c.BeforeLoopFrame[i, c.SoundId] < 0 ? 0 : c.BeforeLoopFrame[i, c.SoundId]) + c.TrackFrame[i, c.SoundId]).ToString() + "フレーム目) ======\n");
            var TempoLine = sg + "\tt" + c.Tempo[i].ToString();
            if (i > 0)
            {
                // 移調設定
                c.ParameterText.Add(";\t【基本】");
                var j = 0;
                var aks = "";
                var bks = "";
                foreach (var o in c.KeySign[i])
                {
                    if (o < 0)
                        aks += " ccddeffggaabb".Substring(j, 1);
                    if (o > 0)
                        bks += " ccddeffggaabb".Substring(j, 1);
                    j++;
                }
                if (aks != "")
                    TempoLine += " ks-" + aks;
                if (bks != "")
                    TempoLine += " ks+" + bks;
            }
            c.ParameterText.Add(TempoLine);

            if (i > 0)
            {
                var sgt = sg + "\to" + c.Octave[i].ToString();
                sgt += " q";
                if (c.QuantizeBackup[i] > 0 && c.QuantizeCount[i] > 0)
                    sgt = sgt + c.QuantizeBackup[i].ToString() + "," + c.QuantizeNumber[i].ToString();
                else
                    sgt += c.Quantize[i].ToString();
                sgt += " @q";
                if (c.AtQuantizeCount[i] > 0)
                {
                    if (c.AtQuantizeBackup[i] < 129)
                        sgt += c.AtQuantizeBackup[i].ToString();
                    else if (c.AtQuantizeBackup[i] < 256)
                        sgt += "+" + (c.AtQuantizeBackup[i] - 129).ToString();
                    else
                        sgt += "%" + (c.AtQuantizeBackup[i] - 257).ToString();
                    sgt = sgt + "," + c.AtQuantizeNumber[i].ToString();
                }
                else
                {
                    if (c.AtQuantize[i] < 129)
                        sgt += c.AtQuantize[i].ToString();
                    else if (c.AtQuantize[i] < 256)
                        sgt += "+" + (c.AtQuantize[i] - 129).ToString();
                    else
                        sgt += "%" + (c.AtQuantize[i] - 257).ToString();
                }


                sgt += " \\" + (-c.Detune[i]).ToString();
                var ng = (c.VoiceNumber[i] < 0 ? "" : c.VoiceNumber[i].ToString()) + (c.DelayVoiceNumber[i] < 0 ? "" : "," + c.DelayVoiceNumber[i].ToString());
                if (ng != "")
                    sgt += " @" + ng;
                sgt += " v" + c.Volume[i].ToString() + " vo" + (c.VolumeOffset[i] > 0 ? "+" : "") + c.VolumeOffset[i].ToString() + " vi" + (c.vi[i] > 0 ? "+" : "") + c.vi[i].ToString() + (c.viMax[i] < 0 ? "" : "," + c.viMax[i].ToString());
                c.ParameterText.Add(sgt);
            }

            c.ParameterText.Add(
                sg + "\t@c" + (c.UseRhythmTrackAtC + 1).ToString() +
                " @rm" + c.RepeatMode[i].ToString() +
                (i > 0 ? " @g" + (c.GlissLegato[i] ? "1" : "0") + " k" + c.KeyShift[i].ToString() + " @k" + c.RelativeKeyShift[i].ToString() + " p" + c.Portamento[i].ToString() : "")
            );

            c.ParameterText.Add(GenerateLengthMML(sg + "\tl") + "\n");

            if (i == 0)
            {
                // リズム
                var h = "";
                var k = 0;
                foreach (var l in c.RhythmVolume)
                {
                    h += "V" + c.StoreRhythmCode[k].ToString() + l.ToString() + " ";
                    k++;
                    if ((k % 7) == 0)
                        h += "\n";
                }
                foreach (var n in h.Split('\n'))
                {
                    c.ParameterText.Add("R\t" + n);
                }
                return true;
            }

            c.ParameterText.Add(";\t【エフェクト】");
            var EffectLine = sg + "\t" + (c.PitchEnvelopeNumber[i] < 0 ? "@p- @m-" : "@" + (c.PitchEnvelopeType[c.PitchEnvelopeNumber[i]] == 1 ? "p" : "m") + c.PitchEnvelopeNumber[i].ToString());
            EffectLine += " @n" + (c.NoteEnvelopeNumber[i] < 0 ? "-" : c.NoteEnvelopeNumber[i].ToString());
            EffectLine += " @rd" + (c.ReleaseDelay[i] < 1 ? "-" : c.ReleaseDelay[i].ToString() + (c.ReleaseDelayFrame[i] < 0 ? "" : "," + c.ReleaseDelayFrame[i].ToString()));
            EffectLine += " @d" + (c.SelfDelayCount[i] < 255 ? c.SelfDelayCount[i].ToString() + "," + c.SelfDelayVolume[i].ToString() : "-");
            c.ParameterText.Add(EffectLine);
            c.ParameterText.Add(sg + "\t@r" + c.ReleaseVolume[i].ToString() + "," + c.ReleaseRate[i].ToString() + "; (@rv" + c.ReleaseVolume[i].ToString() + " @rr" + c.ReleaseRate[i].ToString() + ")");

            c.ParameterText.Add("\n;\t【シーケンス】");
            c.ParameterText.Add(sg + "\tvs" + (c.VolumeSequenceNumber[i] < 255 ? c.VolumeSequenceNumber[i].ToString() : "-") + " qs" + (c.QuantizeSequenceNumber[i] < 255 ? c.QuantizeSequenceNumber[i].ToString() : "-") + " @qs" + (c.AtQuantizeSequenceNumber[i] < 255 ? c.AtQuantizeSequenceNumber[i].ToString() : "-"));

            c.ParameterText.Add("\n;\t【アルペジオ】");
            var ArpeggioLengthLine = sg + "\tla";
            foreach (var lne in c.ArpeggioDefaultLength[i])
            {
                if (lne == -1)
                    break;
                ArpeggioLengthLine = ArpeggioLengthLine + (lne < 1000 ? lne.ToString() : "%" + (lne - 1000).ToString()) + ",";
            }
            c.ParameterText.Add(ArpeggioLengthLine.Substring(0, ArpeggioLengthLine.Length - 1));
            c.ParameterText.Add(sg + "\t@as" + (c.ArpeggioLegato[i] ? "1" : "0") + " @ar" + c.ArpeggioRest[i].ToString());
            c.ParameterText.Add(sg + "\tva" + (c.ArpeggioVolumeSequenceNumber[i] < 255 ? c.ArpeggioVolumeSequenceNumber[i].ToString() : "-") + " qa" + (c.ArpeggioQuantizeSequenceNumber[i] < 255 ? c.ArpeggioQuantizeSequenceNumber[i].ToString() : "-") + " @qa" + (c.ArpeggioAtQuantizeSequenceNumber[i] < 255 ? c.ArpeggioAtQuantizeSequenceNumber[i].ToString() + (c.ArpeggioEndAtQuantize[c.TrackIndex] < 255 ? "," + c.ArpeggioEndAtQuantize[c.TrackIndex].ToString() : "") : "-"));

            return true;
        }
        public string GenerateLengthMML(string LengthMML = "L")
        {
            var n = 0;
            foreach (var lnl in c.DefaultLength[c.TrackIndex])
            {
                if (lnl == -1)
                    break;
                LengthMML = LengthMML + (lnl < 1000 ? lnl.ToString() : "%" + (lnl - 1000).ToString()) + c.DefaultLengthAddString[c.TrackIndex][n] + ",";
                n++;
            }

            return LengthMML.Substring(0, LengthMML.Length - 1);
        }

        void SetDetune()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 0;

            if (c.CheckNextCharacter('+'))
            {
                // 相対指定
                if (Param < -1000 || Param > 1000)
                {
                    c.RangeNotice("相対デチューン", -1000, 1000);
                    c.ErrorParameter("\\", Param);
                    return;
                }
                var WordDetune = (short) -Param;
                c.Detune[c.TrackIndex] -= Param;
                c.DataWrite(0x89);
                c.DataWrite(WordDetune & 0xff);
                c.DataWrite(WordDetune >> 8);
                return;
            }

            if (Param < -127 || Param > 128)
            {
                if (Param < -4000 || Param > 4000)
                {
                    c.RangeNotice("デチューン", -4000, 4000);
                    c.ErrorParameter("\\", Param);
                    return;
                }
                var WordDetune = (short) -Param;
                c.Detune[c.TrackIndex] = -Param;
                c.DataWrite(0x8e);
                c.DataWrite(WordDetune & 0xff);
                c.DataWrite(WordDetune >> 8);
                return;
            }

            c.DataWrite(0x87);
            c.DataWrite(-Param);
            c.Detune[c.TrackIndex] = -Param;
        }

        void SetPortamento()
        {
            int Param;

            if (c.CheckNextCharacter('_'))
            {
                if (c.CheckNextCharacter('Q'))
                {
                    if (c.CheckNextCharacter('-'))
                        Param = 0;
                    else if (c.CheckNextCharacter('+'))
                        Param = 1;
                    else
                        Param = c.NumberRead();

                    if (c.DefaultOn && Param <= -32769)
                        Param = 0;
                    if (Param < 0 || Param > 1)
                    {
                        c.RangeNotice("P_Q コマンド", 0, 1, "1 または「 + 」を設定すると、「 _ 」によるポルタメント時に Q コマンドや @Q コマンドの影響を受けるようになります。");
                        c.ErrorParameter("P_Q", Param);
                        return;
                    }
                    c.PortamentoMode[c.TrackIndex] = Param;
                }
                else if (c.CheckNextCharacter('R'))
                {
                    if (c.CheckNextCharacter('-'))
                        Param = 0;
                    else if (c.CheckNextCharacter('+'))
                        Param = 1;
                    else
                        Param = c.NumberRead();

                    if (c.DefaultOn && Param <= -32769)
                        Param = 0;
                    if (Param < 0 || Param > 1)
                    {
                        c.RangeNotice("P_R コマンド", 0, 1, "1 または「 + 」を設定すると、「 _ 」によるポルタメントの始点と終点が反転します。");
                        c.ErrorParameter("P_R", Param);
                        return;
                    }
                    c.PortamentoReverse[c.TrackIndex] = Param == 1;
                }
                else if (c.CheckNextCharacter('W'))
                {
                    // ポルタメント待機
                    if (c.CheckNextCharacter('-'))
                        Param = 0;
                    else
                        Param = c.NumberRead();

                    if (c.DefaultOn && Param <= -32769)
                        Param = 0;
                    if (Param < 0 || Param > 254)
                    {
                        c.RangeNotice("P_W コマンド", 0, 254);
                        c.ErrorParameter("P_W", Param);
                        return;
                    }
                    c.PortamentoWait[c.TrackIndex] = Param;
                }
                else
                {
                    c.PortamentoNoteSetAndSaveOctave[c.TrackIndex] = c.Octave[c.TrackIndex];
                }
                return;
            }
            if (c.CheckNextCharacter('-'))
                Param = 0;
            else
                Param = c.NumberRead();

            if (c.DefaultOn && Param <= -32769)
                Param = 0;
            if (Param < 0 || Param > 255)
            {
                c.RangeNotice("ポルタメント", 0, 255);
                c.ErrorParameter("P", Param);
                return;
            }
            if (CheckUseHardwareEnvelopeVolumeHarf("Pコマンド", "スキップ"))
                return;

            c.PortamentoCommandSet[c.TrackIndex] = Param > 0;
            c.Portamento[c.TrackIndex] = Param;
            c.DataWrite(0x88);
            c.DataWrite(Param);
        }

        public void SetJump(int Flag)
        {
            if (c.CheckNextCharacter('=') && c.CheckNextCharacter('"'))
            {
                var M = "";
                while (c.Index < c.LineBuffer.Length)
                {
                    c.Index++;
                    var Q = c.Read1();
                    if (Q == '"') break;
                    if (Q != '\0')
                        M += Q.ToString();
                }
                if (M == "")
                {
                    c.Message = "ジャンプマーカーの文字列が正しく設定されていません。";
                    c.ErrorString = "J=\"...";
                    return;
                }
                var RM = c.RepeatMode[c.TrackIndex] != 0 ? 1 : 0;
                var RF = 0;
                if (RM == 1)
                {
                    var R = c.RepeatNest[c.TrackIndex, RM];
                    if (R > 0)
                    {
                        R--;
                        RF = c.RepeatFrame1[c.TrackIndex, R, RM] + c.RepeatFrame2[c.TrackIndex, R, RM];
                    }
                }
                var MF = (c.TrackFrame[c.TrackIndex, 0] + Math.Max(c.BeforeLoopFrame[c.TrackIndex, 0], 0) + RF) / 59.94;

                if (c.SeekMarker.ContainsKey(M))
                {
                    c.SeekMarker[M] = MF;
                    c.SeekMarkerLine[M] = c.LineNumber;
                }
                else
                {
                    c.SeekMarker.Add(M, MF);
                    c.SeekMarkerLine.Add(M, c.LineNumber);
                }
            }
            else
            {
                var Param = c.NumberRead();

                if (c.FastForwardMode)
                {
                    if (Param > -32769)
                    {
                        c.Status = "#FAST-FORWARD の影響で J" + Param.ToString() + " は無効化されています。";
                        if (!c.UseJ[c.TrackIndex])
                            c.FastForwardTrack[c.TrackIndex] = false;
                        return;
                    }
                    c.DataWrite(0xfe);
                    c.DataWrite(Flag);
                    c.UseJ[c.TrackIndex] = true;
                    c.FastForwardTrack[c.TrackIndex] = true;
                    return;
                }

                if (c.DefaultOn && Param <= -32769)
                    Param = 0;

                if (Param < 0 || Param > 5)
                {
                    c.RangeNotice("J コマンドの値", 0, 5, "J0 ～ J5 が F5 ～ F10 キーに対応します。");
                    c.ErrorParameter("J", Param);
                    return;
                }

                c.UseJump = true;
                c.SetJumpNumber[c.TrackIndex, Param] = true;
                var RM = c.RepeatMode[c.TrackIndex] != 0 ? 1 : 0;
                var RF = 0;
                if (RM == 1)
                {
                    var R = c.RepeatNest[c.TrackIndex, RM];
                    if (R > 0)
                    {
                        R--;
                        RF = c.RepeatFrame1[c.TrackIndex, R, RM] + c.RepeatFrame2[c.TrackIndex, R, RM];
                    }
                }
                c.JumpStartTime[Param] = (c.TrackFrame[c.TrackIndex, 0] + Math.Max(c.BeforeLoopFrame[c.TrackIndex, 0], 0) + RF) / 59.94;
                c.JumpStartLine[Param] = c.LineNumber;
            }
        }

        public void SetYCommand()
        {
            c.DataWrite(0xfc);

            var A = c.NumberRead();
            if (A < 0 || A > 15)
            {
                c.RangeNotice("Y コマンドのレジスタ番号", 0, 15);
                c.ErrorParameter("Y", A);
                return;
            }
            c.DataWrite(A);
            c.ErrorString = "Y" + A.ToString();
            if (!c.CheckNextCharacter(','))
            {
                c.Message = "Y コマンドのデータ値がありません。";
                return;
            }
            var B = c.NumberRead();
            if (B < 0 || B > 255)
            {
                c.RangeNotice("Y コマンドのデータ値", 0, 255);
                c.ErrorParameter(c.ErrorString = c.ErrorString + ", ", B);
                return;
            }
            c.DataWrite(B);
        }

        public bool SelfDelay()
        {
            if (c.CheckNextCharacter('R'))
            {
                // セルフディレイ無音埋め
                int Param;
                if (c.CheckNextCharacter('+'))
                    Param = 1;
                else if (c.CheckNextCharacter('-'))
                    Param = 0;
                else
                    Param = c.NumberRead();

                if (Param < 0 || Param > 1)
                {
                    c.Message = @"セルフディレイの休符を埋めるかどうかの設定指定は 0 で OFF、1 で ON となります。";
                    c.ErrorParameter("@DR", Param);
                    return true;
                }
                c.SelfDelayRestFill[c.TrackIndex] = Param == 1;
                return true;
            }
            if (c.CheckNextCharacter('+') || c.CheckNextCharacter('>'))
            {
                // セルフディレイバッファを進める
                var Param = c.NumberRead();
                if (Param <= -32769)
                    Param = 1;

                if (Param < 1 || Param > 3)
                {
                    c.RangeNotice("セルフディレイのバッファを進める数", 1, 3);
                    c.ErrorParameter("@D>", Param);
                    return true;
                }
                for (var i = 0; i < Param; i++)
                {
                    c.PastNoteNumber[c.TrackIndex, 3] = c.PastNoteNumber[c.TrackIndex, 2];
                    c.PastNoteNumber[c.TrackIndex, 2] = c.PastNoteNumber[c.TrackIndex, 1];
                    c.PastNoteNumber[c.TrackIndex, 1] = c.PastNoteNumber[c.TrackIndex, 0];
                    c.PastNoteNumber[c.TrackIndex, 0] = 0;
                }
                return true;
            }
            if (c.CheckNextCharacter('<'))
            {
                var Param = c.NumberRead();
                if (Param <= -32769)
                    Param = 1;

                // セルフディレイバッファを戻す
                if (Param < 1 || Param > 3)
                {
                    c.RangeNotice("セルフディレイのバッファを戻す数", 1, 3);
                    c.ErrorParameter("@D<", Param);
                    return true;
                }
                c.SelfDelayContinueCount[c.TrackIndex] += Param;
                if (c.SelfDelayContinueCount[c.TrackIndex] > 3)
                    c.SelfDelayContinueCount[c.TrackIndex] = 3;
                return true;
            }

            // ここからセルフディレイの使用設定
            int Param2;
            if (c.CheckNextCharacter('-'))
                Param2 = 255;
            else
                Param2 = c.NumberRead();

            if (c.DefaultOn && Param2 <= -32769)
                Param2 = 255;

            if (Param2 < 255)
            {
                if (Param2 < 0 || Param2 > 2)
                {
                    c.Message = @"セルフディレイで戻す音符の数は 0 ～ 2、「 - 」 または 255 です。
「 - 」 または 255 でセルフディレイが解除されます。";
                    c.ErrorParameter("@D", Param2);
                    return true;
                }
            }
            c.SelfDelayCount[c.TrackIndex] = Param2;
            if (Param2 == 255)
                return true;

            c.ErrorString = "@D" + Param2.ToString();
            if (!c.CheckNextCharacter(','))
            {
                if (c.DefaultOn)
                    c.SelfDelayVolume[c.TrackIndex] = 12;
                else
                    c.Message = "セルフディレイの音量が設定されていません。\n第 2 パラメータで設定してください。";
                return true;
            }
            Param2 = c.NumberRead();
            if (c.DefaultOn && Param2 <= -32769)
                Param2 = 12;
            if (Param2 < 0 || Param2 > 15)
            {
                c.RangeNotice("セルフディレイの音量は", 0, 15, "15 で現在と同じ音量、1 で最小音量、0 でセルフディレイ解除となります。");
                c.ErrorParameter(c.ErrorString = c.ErrorString + ", ", Param2);
                return true;
            }
            if (Param2 == 0)
            {
                c.SelfDelayCount[c.TrackIndex] = 255;
                return true;
            }
            c.SelfDelayVolume[c.TrackIndex] = Param2;
            return true;
        }
        public bool AtRCommand(bool RhythmTrack = false)
        {
            // リピートモード
            if (c.CheckNextCharacter('M'))
            {
                if (c.SoundId > 0)
                {
                    c.Message = "効果音のデータ内では @RM コマンドは使用できません。";
                    c.ErrorString = "@RM";
                    return true;
                }
                var Param = c.NumberRead();
                if (c.DefaultOn && Param <= -32769)
                    Param = 0;
                if (Param < 0 || Param > 2)
                {
                    c.RangeNotice("リピートモードの値は", 0, 2, "\n0: コンパイル時に展開し、ドライバのリピート機能は使用しない\n1: ドライバのリピート機能を使用（フレーム補正せずにエラー検出）\n2: ドライバのリピート機能を使用（1 フレーム未満の端数は切り捨て）");
                    c.ErrorParameter("@RM", Param);
                    return true;
                }
                if (!c.PreCompile)
                    c.RepeatMode[c.TrackIndex] = Param;
                return true;
            }

            if (c.CheckNextCharacter('S'))
            {
                var Param = c.NumberRead();

                if (c.DefaultOn && Param <= -32769)
                    Param = 0;
                if (Param < 0 || Param > 9999)
                {
                    c.RangeNotice("乱数のシード値", 0, 9999, "0 でコンパイルのたびに異なる値となります。");
                    c.ErrorParameter("@RS", Param);
                    return true;
                }
                c.SetRandomSeed(Param);
                return true;
            }

            if (RhythmTrack)
            {
                c.ErrorString = "@R";   
                return false;
            }

            if (c.CheckNextCharacter('D'))
            {
                SetReleaseDelay();
                return true;
            }

            if (c.CheckNextCharacter('V'))
            {
                int Param;
                if (c.CheckNextCharacter('+'))
                {
                    Param = c.NumberRead();
                    c.ErrorParameter("@RV+", Param);
                    if (Param < 0 || Param > 15)
                    {
                        c.RangeNotice("@RV+", 0, 15);
                        return true;
                    }
                    Param = c.ReleaseVolume[c.TrackIndex] + Param;
                }
                else if (c.CheckNextCharacter('-'))
                {
                    Param = c.NumberRead();
                    c.ErrorParameter("@RV-", Param);
                    if (Param < 0 || Param > 15)
                    {
                        c.RangeNotice("@RV-", 0, 15);
                        return true;
                    }
                    Param = c.ReleaseVolume[c.TrackIndex] - Param;
                }
                else
                {
                    Param = c.NumberRead();
                    c.ErrorParameter("@RV", Param);
                    if (c.DefaultOn && Param <= -32769)
                        Param = 0;
                    if (Param < 0 || Param > 15)
                    {
                        c.RangeNotice("リリース音量", 0, 15);
                        return true;
                    }
                    Param += c.ReleaseVolumeOffset[c.TrackIndex];
                }
                if (Param < 0)
                    Param = 0;
                if (Param > 15)
                    Param = 15;
                c.ReleaseVolume[c.TrackIndex] = Param;
                c.DataWrite(0x8d);
                c.DataWrite(15 - Param);
                return true;
            }
            if (c.CheckNextCharacter('R'))
            {
                SetReleaseRate();
                return true;
            }
            if (c.CheckNextCharacter('-'))
            {
                // リリース機能解除
                c.DataWrite(0x8d);
                c.DataWrite(16);
                c.ReleaseVolume[c.TrackIndex] = 0;
                c.DataWrite(0xa3);
                c.DataWrite(0);
                return true;
            }
            if (c.CheckNextCharacter('N'))
            {
                // 無音指定
                SetRestNote();
                return true;
            }
            if (c.CheckNextCharacter('A'))
            {
                SetReleaseAfter();
                return true;
            }
            if (c.CheckNextCharacter('L'))
            {
                SetReleaseLevel();
                return true;
            }

            var Param2 = c.NumberRead();
            if (Param2 < 0 || Param2 > 15)
            {
                c.RangeNotice("@R コマンドのリリース音量", 0, 15);
                c.ErrorParameter("@R", Param2);
                return true;
            }
            Param2 += c.ReleaseVolumeOffset[c.TrackIndex];
            if (Param2 < 0)
                Param2 = 0;
            if (Param2 > 15)
                Param2 = 15;
            c.DataWrite(0x8d);
            c.DataWrite(15 - Param2);
            c.ReleaseVolume[c.TrackIndex] = Param2;

            c.ErrorString = "@R" + Param2.ToString();

            if (!c.CheckNextCharacter(','))
            {
                c.Message = "@R コマンドのサスティン（リリースレート）が設定されていません。";
                return true;
            }
            var Param3 = c.NumberRead();
            if (Param3 < 0 || Param3 > 255)
            {
                c.RangeNotice("@R コマンドのサスティン (リリースレート) ", 0, 255);
                c.ErrorParameter(c.ErrorString = c.ErrorString + ", ", Param3);
                return true;
            }
            c.DataWrite(0xa3);
            c.DataWrite(Param3);
            c.ReleaseRate[c.TrackIndex] = Param3;
            return true;
        }
        void SetReleaseAfter()
        {
            c.RangeNotice("@RA コマンド", 0, 15, "-1～15、+1～15 で @R コマンド や @RV コマンドからの相対値となります。」");
            var Param = 0;
            if (c.CheckNextCharacter('+'))
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RA+", Param);
                    return;
                }
                Param += c.ReleaseVolume[c.TrackIndex] + c.ReleaseVolumeOffset[c.TrackIndex];
                if (Param < 0)
                    Param = 0;
                if (Param > 15)
                    Param = 15;
            }
            else if (c.CheckNextCharacter('-'))
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RA-", Param);
                    return;
                }
                Param = c.ReleaseVolume[c.TrackIndex] + c.ReleaseVolumeOffset[c.TrackIndex] - Param;
                if (Param < 0)
                    Param = 0;
                if (Param > 15)
                    Param = 15;
            }
            else
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RA", Param);
                    return;
                }
            }
            c.ReleaseVolumeAfter[c.TrackIndex] = Param;
            c.DataWrite(0x8d);
            c.DataWrite(15 - Param);
            c.Message = null;
            c.ErrorString = null;
        }
        void SetReleaseLevel()
        {
            c.RangeNotice("@RL コマンド", 0, 15, "-1～15、+1～15 で @R コマンド や @RV コマンドからの相対値となります。」");
            var Param = 0;
            if (c.CheckNextCharacter('+'))
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RL+", Param);
                    return;
                }
                Param += c.ReleaseVolume[c.TrackIndex] + c.ReleaseVolumeOffset[c.TrackIndex];
                if (Param < 0)
                    Param = 0;
                if (Param > 15)
                    Param = 15;
            }
            else if (c.CheckNextCharacter('-'))
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RL-", Param);
                    return;
                }
                Param = c.ReleaseVolume[c.TrackIndex] + c.ReleaseVolumeOffset[c.TrackIndex] - Param;
                if (Param < 0)
                    Param = 0;
                if (Param > 15)
                    Param = 15;
            }
            else
            {
                Param = c.NumberRead(true);
                if (Param < 0 || Param > 15)
                {
                    c.ErrorParameter("@RL", Param);
                    return;
                }
            }
            c.DataWrite(0x8d);
            c.DataWrite(Param + 128);
            c.Message = null;
            c.ErrorString = null;
        }
        bool SetReleaseDelay()
        {
            int Param;
            if (c.CheckNextCharacter('+'))
            {
                Param = 1;
            }
            else if (c.CheckNextCharacter('-'))
            {
                var Position = c.Index;
                Param = c.NumberRead();

                if (Param <= -32769)
                {
                    Param = 0;
                    c.Index = Position;
                }
                else 
                {
                    if (Param != 1)
                    {
                        c.Message = @"リリースディレイのピッチをリセットする際は @RD-1 にしてください。";
                        c.ErrorParameter("@RD-", Param);
                        return true;
                    }
                    if (c.Slur[c.TrackIndex] || c.Legato[c.TrackIndex])
                    {
                        c.Message = @"スラ―やレガートの途中で @RD-1 は実行できません。";
                        c.ErrorParameter("@RD-", Param);
                        return true;
                    }
                    c.DataWrite(0xa9);
                    if (c.CheckNextCharacter(','))
                        c.Message = @"@RD-1 の場合、第 2 パラメータは設定できません。";
                    return true;
                }
            }
            else
                Param = c.NumberRead();

            if (Param < 0 || Param > 1)
            {
                c.Message = @"リリースディレイ指定は 0 で OFF、1 で ON となります。";
                c.ErrorParameter("@RD", Param);
                return true;
            }

            if (c.CheckNextCharacter(','))
            {
                int Param2 = 0;
                if (c.CheckNextCharacter('L'))
                {
                    Param2 = c.SetNoteLength(false).Sum(fr => fr);
                    c.AddInfoText("@RDコマンド第2パラメータ置換 : @RD" + Param.ToString() + "," + Param2.ToString());
                }
                else
                {
                    Param2 = c.NumberRead();
                    c.ErrorParameter("@RD", Param, Param2);
                    if (Param == 0)
                    {
                        c.Message = @"第 2 パラメータはリリースディレイを有効にする際に指定してください。";
                        return true;
                    }
                }

                if (Param2 < 1 || Param2 > 254)
                {
                    c.RangeNotice("リリースディレイのフレーム数", 1, 254, "省略時は、音程を進ませない設定（常に 1 音前の音程）になります。\n");
                    return true;
                }

                c.DataWrite(0x8c);
                c.DataWrite(Param2);
                c.ReleaseDelay[c.TrackIndex] = 1;
                c.ReleaseDelayFrame[c.TrackIndex] = Param2;
                return true;
            }

            c.DataWrite(0x8a + Param);
            c.ReleaseDelay[c.TrackIndex] = Param;
            c.ReleaseDelayFrame[c.TrackIndex] = -1;
            return true;
        }

        public void SetRestNote()
        {
            if (c.CheckNextCharacter('-'))
            {
                c.RestNoteSpan[c.TrackIndex] = 0;
                return;
            }
            var Param = c.NumberRead();
            if (Param < 0 || Param > 7)
            {
                c.RangeNotice("@RN コマンドの間隔", 0, 7, "\n何音おきに発音するかを設定します。\n「 @RN0 」 または 「 @RN- 」 で効果オフです。");
                c.ErrorParameter("@RN", Param);
                return;
            }
            c.RestNoteSpan[c.TrackIndex] = Param;
            c.ErrorString = "@RN" + Param.ToString();

            if (!c.CheckNextCharacter(','))
                return;

            var Param2 = c.NumberRead();
            if (Param2 < 0 || Param2 > 7)
            {
                c.RangeNotice("@RN コマンドの開始音数", 0, 7, "\nコマンド実行後、何音目から発音するかを設定します。\n省略、または 0 を指定すると設定されません（間隔のみ変更するときに使用）。");
                c.ErrorParameter(c.ErrorString = c.ErrorString + ", ", Param2);
                return;
            }
            if (Param2 > 0)
                c.RestNoteCount[c.TrackIndex] = Param2 - 1;
        }

        void SetMixMode()
        {
            c.DataWrite(0x81);

            int Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 1;

            if (Param < 0 || Param > 3)
            {
                c.RangeNotice("ミックスモード", 0, 3, "\n0 : Off\n1 : Tone\n2 : Noise\n3 : Tone + Noise");
                c.ErrorParameter("*", Param);
                return;
            }
            c.MixMode[c.TrackIndex] = Param;
            c.DataWrite(Param);
        }

        void SetNoiseFrequency()
        {
            c.DataWrite(0x83);
            int Param = c.NumberRead(true);
            if (c.DefaultOn && Param <= -32769)
                Param = 0;
            if (Param < 0 || Param > 31)
            {
                c.RangeNotice("ノイズ周波数", 0, 31);
                c.ErrorParameter("N", Param);
                return;
            }
            c.DataWrite(Param + 32);
        }

        public bool SetMute()
        {
            if (c.CheckNextCharacter('N'))
                c.Mute[c.TrackIndex] = false;
            else if (c.CheckNextCharacter('F'))
            {
                if (c.CheckNextCharacter('F'))
                    c.Mute[c.TrackIndex] = true;
                else
                    c.Message = @"トラックミュートには @OFF コマンドを使用してください。";
            }
            return true;
        }

        public bool SetTimebase()
        {
            if (c.SetTempo[c.TrackIndex])
            {
                c.Message = @"このトラックは既にテンポコマンドによってテンポが設定されています。
どちらか片方で設定してください。

タイムベースは 4 分音符のフレーム数で、設定すると自動的にテンポも決定されます。";
                c.ErrorString = "@T";
                return true;
            }
            var T = c.DecimalNumberRead();

            if (c.CheckNextCharacter(','))
            {
                var Timebase = c.DecimalNumberRead();
                if (T < 1 || T > 64)
                {
                    c.RangeNotice("@T<n>,<m> の n は音長です。範囲", 1, 64, "\nパラメータを 2 つ指定することにより、任意の音長に対するフレーム数を定義できます。この値によって自動的にテンポが決まり、たとえば @T4,32 なら T112.5 を設定したことになります。");
                    c.ErrorParameter("@T" + T.ToString() + ", ", Timebase);
                    return true;
                }
                if (Timebase < 1 || Timebase > 100)
                {
                    c.RangeNotice("@T<n>,<m> の m はタイムベース値です。範囲", 1, 100, "\nパラメータを 2 つ指定することにより、任意の音長に対するフレーム数を定義できます。この値によって自動的にテンポが決まり、たとえば @T4,32 なら T112.5 を設定したことになります。");
                    c.ErrorParameter("@T" + T.ToString() + ", ", Timebase);
                    return true;
                }
                c.Tempo[c.TrackIndex] = (14400 / T) / Timebase;
            }
            else
            {
                if (T < 4 || T > 100)
                {
                    c.RangeNotice("@T<n> はタイムベース指定です。範囲", 4, 100, "\nこの指定では、4 分音符のフレーム数を定義できます。この値によって自動的にテンポが決まり、たとえば @T32 なら T112.5 を設定したことになります。");
                    c.ErrorParameter("@T", T);
                    return true;
                }
                c.Tempo[c.TrackIndex] = 3600 / T;
            }
            c.SetTimebase[c.TrackIndex] = true;
            return true;
        }

        public void PitchEnvelopeOff()
        {
            c.DataWrite(0x82);
            c.DataWrite(0);
            c.PitchEnvelopeNumber[c.TrackIndex] = -1;
        }

        public bool SetPitchEnvelope(byte Type)
        {
            var PEH = Type == 1 ? "ピッチエンベロープ" : "ビブラート";
            int Param;
            if (c.CheckNextCharacter('-'))
                Param = 255;
            else
            {
                Param = c.NumberRead();
                if (c.DefaultOn && Param <= -32769)
                    Param = 255;
            }

            if (Param == 255)
            {
                if (Type != c.UsePitchEnvelopeType[c.TrackIndex] && c.UsePitchEnvelopeType[c.TrackIndex] >= 0)
                {
                    c.Status = (c.UsePitchEnvelopeType[c.TrackIndex] == 1 ? "@P" : "@M") + " の使用中に " + (Type == 1 ? "@P" : "@M") + "- を検出、無効化しました。";
                    return true;
                }
                PitchEnvelopeOff();
                return true;
            }

            c.ErrorParameter(Type == 1 ? "@P" : "@M", Param);
            if (c.CheckNextCharacter('='))
            {
                c.Message = "トラック内で" + (Type != 1 ? "ビブラート" : "ピッチエンベロープ") + @"は定義できません。
改行してトラック外で定義する必要があります。";
                c.ErrorString += "=";
                return true;
            }
            c.DataWrite(0x82);
            if (Param < 0 || Param > 15 && Param < 255)
            {
                c.Message = PEH + "番号は 0 ～ 15、「 - 」 または 255 です。\n「 - 」 または 255 で" + PEH + "が解除されます。";
                return true;
            }

            if (c.PitchEnvelopeType[Param] == 0)
            {
                c.Message = Param.ToString() + " 番の" + PEH + "は定義されていません。";
                return true;
            }
            if (c.PitchEnvelopeType[Param] != Type)
            {
                c.Message = Param.ToString() + " 番は " + PEH + "ではなく、";
                if (c.PitchEnvelopeRegisterLine[Param] > 0)
                {
                    c.Message += c.PitchEnvelopeRegisterLine[Param].ToString() + " 行目の " + (Type == 1 ? "@M" : "@P") + " コマンドで";
                }
                else
                {
                    c.Message += "プリセットで";
                }
                c.Message += (Type != 1 ? "ピッチエンベロープ" : "ビブラート") + "として定義されています。";
                return true;
            }
            int V;
            switch (Type)
            {
                case 1:
                    V = c.DefaultPitchEnvelope;
                    break;
                case 2:
                    V = c.DefaultVibrato;
                    break;
                default:
                    V = 0;
                    break;
            }
            if (c.CheckNextCharacter(','))
            {
                V = c.NumberRead();
                if (V < 0 || V > 1)
                {
                    c.Message = PEH + @"の第 2 パラメータには 0 か 1 を指定してください。

キーオフ時にピッチを戻すかどうかの指定となります。
(0: 戻さない 1: 戻す)";
                    c.ErrorParameter(c.ErrorString = c.ErrorString + ", ", V);
                    return true;
                }
            }
            c.UsePitchEnvelope[Param] = true;
            c.UsePitchEnvelopeType[c.TrackIndex] = Type;
            c.DataWrite(Param + 1 + (V == 1 ? 128 : 0) + c.PitchEnvelopeShapeType[Param] * 32);
            c.PitchEnvelopeNumber[c.TrackIndex] = Param;
            return true;
        }
        bool AtMCommand()
        {
            if (c.CheckNextCharacter('D'))
            {
                // ビブラートディレイ設定
                var Param = c.NumberRead();

                if (Param < 2 || Param > 255)
                {
                    c.RangeNotice("@MD コマンドのディレイ値", 2, 255);
                    c.ErrorParameter("@MD", Param);
                    return true;
                }
                c.DataWrite(0x80);
                c.DataWrite(Param);
                return true;
            }
            return SetPitchEnvelope(2);
        }
        bool AtPCommand()
        {
            return SetPitchEnvelope(1);
        }
        bool AtACommand()
        {
            if (c.CheckNextCharacter('S'))
            {
                var Param = c.NumberRead();
                if (Param > 1 || Param < 0)
                {
                    c.Message = @"@AS コマンドによるレガートモードの指定は 0 で OFF、1 で ON となります。";
                    c.ErrorParameter("@AS", Param);
                    return true;
                }
                c.ArpeggioLegato[c.TrackIndex] = Param == 1;
                return true;
            }
            if (c.CheckNextCharacter('R'))
            {
                var Param = c.NumberRead();
                if (Param > 100 || Param < -100)
                {
                    c.RangeNotice("@AR コマンド", -100, 100);
                    c.ErrorParameter("@AR", Param);
                    return true;
                }
                c.ArpeggioRest[c.TrackIndex] = Param;
                return true;
            }

            SetNoteEnvelope("A");
            return true;
        }

        bool AtNCommand()
        {
            if (c.CheckNextCharacter('O'))
            {
                // N 波形の直接指定
                var Param = c.NumberRead();
                if (Param < 1 || Param > 8)
                {
                    c.RangeNotice("@NO コマンドのオクターブ値", 1, 8);
                    c.ErrorParameter("@NO", Param);
                    return true;
                }
                c.Index++;
                var Note = c.Read1();
                int SN = " C D EF G A B".IndexOf(Note);
                if (SN < 0)
                {
                    c.Message = "@NO コマンドの音名が正しくありません。";
                    c.ErrorParameter("@NO", Param);
                    c.ErrorString += Note.ToString();
                    return true;
                }
                if (c.CheckNextCharacter('+') || c.CheckNextCharacter('#'))
                    SN++;
                else if (c.CheckNextCharacter('-'))
                    SN--;

                SN += (Param - 1) * 12 - 1;
                if (SN < 0 || SN > 94)
                {
                    c.Message = "@NO コマンドで指定できる音程は o1c ～ o8a+ です。";
                    c.ErrorParameter("@NO", Param);
                    c.ErrorString += Note.ToString();
                    return true;
                }
                c.SkipSpace();
                if (!c.CheckNextCharacter('='))
                {
                    c.Message = "@NO コマンドに 「 = 」 がありません。";
                    c.ErrorParameter("@NO", Param);
                    c.ErrorString += Note.ToString();
                    return true;
                }

                // 周波数の設定
                var LF = true;
                while (LF)
                {
                    int Param2;
                    if (c.CheckNextCharacter('+'))
                        Param2 = c.PitchTable[SN] + c.NumberRead(true);
                    else if (c.CheckNextCharacter('-'))
                        Param2 = c.PitchTable[SN] - c.NumberRead(true);
                    else
                        Param2 = c.NumberRead(true);

                    if (Param2 > -32769)
                    {
                        if (Param2 < 0 || Param2 > 4095)
                        {
                            c.RangeNotice("@NO コマンドで設定できる周波数レジスタの値", 0, 4095);
                            c.ErrorParameter("@NO…", Param2);
                            return true;
                        }
                        c.PitchTable[SN] = Param2;
                        c.DataWrite(0xa6);
                        c.DataWrite(SN * 2);
                        c.DataWrite(Param2 & 0xff);
                        c.DataWrite(Param2 / 256);
                    }
                    LF = c.CheckNextCharacter(',');
                    SN++;
                    if (SN > 95)
                    {
                        c.Message = @"複数指定により o8a+ を超えました。
@NO コマンドで指定できる音程は o1c ～ o8a+ です。";
                        break;
                    }
                }
                return true;
            }
            return SetNoteEnvelope();
        }
        /// <summary>
        /// @A N 共用
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        bool SetNoteEnvelope(string Name = "N")
        {
            c.DataWrite(0xa4);

            int Param;
            if (c.CheckNextCharacter('-'))
                Param = 255;
            else
            {
                Param = c.NumberRead();
                if (c.DefaultOn && Param <= -32769)
                    Param = 255;
            }

            if (Param == 255)
            {
                c.DataWrite(0);
                c.NoteEnvelopeNumber[c.TrackIndex] = -1;
                return true;
            }

            c.ErrorParameter("@" + Name, Param);

            if (c.CheckNextCharacter('='))
            {
                c.Message = @"トラック内でノートエンベロープは定義できません。
改行してトラック外で定義する必要があります。";
                c.ErrorString += "=";
                return true;
            }

            if (Param < 0 || Param > 15 && Param < 255)
            {
                c.Message = @"ノートエンベロープ番号は 0 ～ 15、「 - 」 または 255 です。
「 - 」 または 255 でノートエンベロープが解除されます。";
                return true;
            }

            if (c.NoteEnvelopeData[Param].Length == 0)
            {
                c.Message = Param.ToString() + " 番のノートエンベロープは定義されていません。";
                return true;
            }
            c.UseNoteEnvelope[Param] = true;
            c.DataWrite(Param + 1);
            c.NoteEnvelopeNumber[c.TrackIndex] = Param;
            return true;
        }

        public bool SetLoopPoint()
        {
            if (c.RepeatNest[c.TrackIndex, 0] > 0 || c.RepeatNest[c.TrackIndex, 1] > 0)
            {
                c.Message = @"リピート内に無限ループポイントは指定できません。";
                return true;
            }
            c.BeforeLoopFrame[c.TrackIndex, c.SoundId] = c.TrackFrame[c.TrackIndex, c.SoundId];
            c.TrackFrame[c.TrackIndex, c.SoundId] = 0;
            c.LoopAddress[c.TrackIndex] = c.Address;
            c.LoopSlur[c.TrackIndex] = c.Slur[c.TrackIndex];
            c.FrameMod[c.TrackIndex] = 0;

            if (c.SoundId == 0)
                c.BGMData[11] = (byte) (c.BGMData[11] & 0xfe);
            return true;
        }

        bool SetGlissMode()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 0;
            if (Param < 0 || Param > 1)
            {
                c.RangeNotice("グリッサンドモード", 0, 1, "0 で通常、1 でレガートになります。");
                c.ErrorParameter("@G", Param);
                return true;
            }
            c.GlissLegato[c.TrackIndex] = Param == 1;
            return true;
        }

        void SetKCommand()
        {
            if (c.CheckNextCharacter('S'))
            {
                c.KeySign[c.TrackIndex] = c.SetKeySignSub();
                c.ErrorString = "KS";
                return;
            }
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 0;

            if (Param < -84 || Param > 84)
            {
                c.RangeNotice("トランスポーズの値", -84, 84);
                c.ErrorParameter("K", Param);
                return;
            }
            c.KeyShift[c.TrackIndex] = Param;
        }

        bool SetRelativeKeyShift()
        {
            var Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = 0;
            if (Param < -24 || Param > 24)
            {
                c.RangeNotice("相対トランスポーズの値", -24, 24, "0 で初期値に戻ります。");
                c.ErrorParameter("@K", Param);
                return true;
            }
            if (Param == 0)
                c.RelativeKeyShift[c.TrackIndex] = 0;
            else
                c.RelativeKeyShift[c.TrackIndex] += Param;
            return true;
        }

        public bool SetInterruptTrack()
        {
            if (c.SoundId > 0)
            {
                c.Message = "効果音のデータ内では @C コマンドは使用できません。";
                c.ErrorString = "@C";
                return true;
            }
            int Param = c.NumberRead();
            if (c.DefaultOn && Param <= -32769)
                Param = c.TrackIndex > 0 ? c.TrackIndex : 3;
            if (Param < 1 || Param > 3)
            {
                c.RangeNotice("リズム割り込みトラック", 1, 3);
                c.ErrorParameter("@C", Param);
                return true;
            }
            c.UseRhythmTrackAtC = Param - 1;
            c.DataWrite(0xf4);
            c.DataWrite(4 - Param);
            return true;
        }

        public void RepeatStart(bool Output = true, bool LengthInsert = false)
        {
            int RC = c.NumberRead(true, false);

            if (RC <= -32769)
            {
                RC = -1;
            }
            else if (RC < 0 || RC > 255)
            {
                c.RangeNotice("リピート回数", 0, 255);
                c.ErrorString = "[" + RC.ToString();
                return;
            }
            if (Output)
                c.DataWrite(0xf1);

            if (LengthInsert)
                c.LineBuffer = c.LineBuffer.Remove(c.Index, 1).Insert(c.Index, " " + GenerateLengthMML());

            var RM = c.RepeatMode[c.TrackIndex] != 0 ? 1 : 0;
            if (c.RepeatNest[c.TrackIndex, 0] > 7)
            {
                c.Message = @"リピートモード 0 のネストは最大 8 重です。";
                c.ErrorString = "[";
                return;
            }
            if (c.RepeatNest[c.TrackIndex, 1] > 3)
            {
                c.Message = @"リピートモード 0 以外のネストは最大 4 重です。";
                c.ErrorString = "[";
                return;
            }
            c.RepeatCount[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] = RC;
            c.RepeatEscapeOctave[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]] = 0;
            c.RepeatEscapeLength[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]] = null;
            c.RepeatEscapeLengthIndex[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]] = 0;
            c.RepeatFrame1[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] = 0;
            c.RepeatFrame2[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] = 0;
            c.RepeatNest[c.TrackIndex, RM]++;
        }

        public void RepeatEscape(bool Output = true)
        {
            var RM = c.RepeatMode[c.TrackIndex] != 0 ? 1 : 0;
            if (c.RepeatNest[c.TrackIndex, RM] < 1)
            {
                c.Message = @"リピート外で / が使用されました。";
                c.ErrorString = "/";
                return;
            }
            if (Output)
                c.DataWrite(0xf2);
            c.RepeatEscapeOctave[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1] = c.Octave[c.TrackIndex];
            c.RepeatEscapeLength[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1] = new decimal[16];
            Array.Copy(c.DefaultLength[c.TrackIndex], c.RepeatEscapeLength[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1], 16);
            c.RepeatEscapeLengthIndex[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1] = c.NoteLengthIndex[c.TrackIndex];
        }
        public void RepeatEnd(bool Output = true)
        {
            var RM = c.RepeatMode[c.TrackIndex] != 0 ? 1 : 0;
            c.RepeatNest[c.TrackIndex, RM]--;
            if (c.RepeatNest[c.TrackIndex, 0] < 0 || c.RepeatNest[c.TrackIndex, 1] < 0)
            {
                c.Message = @"リピート外で ] が使用されました。";
                c.ErrorString = "]";
                return;
            }
            var RC = c.NumberRead(true, false);
            if (RC <= -32769)
            {
                if (c.RepeatCount[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] > -1)
                    RC = c.RepeatCount[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM];
                else
                    RC = 2;
            }
            else
            {
                c.ErrorString = "]";
                if (c.RepeatCount[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] > -1)
                {
                    c.Message = "リピート回数が重複指定されています。";
                    return;
                }
 
                if (RC < 0 || RC > 255)
                {
                    c.RangeNotice("リピート回数", 0, 255);
                    return;
                }
            }
            if (c.RepeatMode[c.TrackIndex] > 0 && RC == 0)
            {
                c.Message = @"リピートモード 0 以外ではリピート回数に 0 を指定できません。";
                c.ErrorString = "]";
                return;
            }
            c.RepeatCount[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] = RC;
            var NowFrame = (c.RepeatFrame1[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM] + c.RepeatFrame2[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM]) * (RC - 1) + c.RepeatFrame1[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM], RM];

            if (Output)
            {
                if (!c.PreCompile && c.FrameMod[c.TrackIndex] != 0 && c.RepeatMode[c.TrackIndex] == 1)
                {
                    c.Message = @"リピート中のフレーム数が割り切れていません。
リピート内の合計音長を調整するか、リピートモード 0 を使用してください。
#TIMEBASE、@T コマンドを使用すると、割り切れる音長を設定しやすくなります。";
                    c.ErrorString = "]";
                    return;
                }
                if (c.Slur[c.TrackIndex] && !c.Legato[c.TrackIndex])
                {
                    c.DataWrite(0x84);
                    c.Slur[c.TrackIndex] = false;
                }
                c.DataWrite(0xf3);
                c.DataWrite(RC);
            }

            if (c.RepeatNest[c.TrackIndex, RM] > 0)
            {
                if (c.RepeatEscapeOctave[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1] > 0)
                    c.RepeatFrame2[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1, RM] += NowFrame;
                else
                {
                    c.RepeatFrame1[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1, RM] += NowFrame;
                    c.RepeatFrame2[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM] - 1, RM] = 0;
                }
            }
            else if (Output)
                c.TrackFrame[c.TrackIndex, c.SoundId] += NowFrame;
            if (c.RepeatEscapeOctave[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]] > 0)
                c.Octave[c.TrackIndex] = c.RepeatEscapeOctave[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]];
            if (c.RepeatEscapeLength[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]] != null)
                c.DefaultLength[c.TrackIndex] = c.RepeatEscapeLength[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]];
            c.NoteLengthIndex[c.TrackIndex] = c.RepeatEscapeLengthIndex[c.TrackIndex, c.RepeatNest[c.TrackIndex, RM]];
        }

        public void SelectStepMacro()
        {
            c.SelectStepMacroName = new string[4, 3];
            for (var i = 0; i < 3; i++)
            {
                c.StepMacroCount[c.TrackIndex, i] = 0;
                var Name = "";
                c.SkipSpace();
                c.Index++;
                while (true)
                {
                    var Ch = c.Read1();
                    c.Index++;
                    if (Ch < '0' || (Ch > '9' && Ch < 'A') || Ch > 'Z' || c.Index > c.LineBuffer.Length)
                        break;
                    Name += Ch.ToString();
                }
                c.Index--;
                if (Name != "" && !c.StepMacroMML.ContainsKey(Name))
                {
                    c.Message = "ステップマクロ名 「 " + Name + " 」 は定義されていません。";
                    c.ErrorString = "?" + Name;
                    return;
                }
                c.SelectStepMacroName[c.TrackIndex, i] = Name == "" ? null : Name;
                c.Index--;
                c.SkipSpace();
                if (!c.CheckNextCharacter(','))
                    break;
                else if (i == 2)
                {
                    c.Message = "同時に指定できるステップマクロは最大 3 個です。";
                    c.ErrorString = "?" + Name;
                }
            }
        }

        public void StepMacro()
        {
            // ステップマクロを注入
            for (var j = 0; j < 3; j++)
            {
                var LN = c.NumberRead();
                if (LN > -32769)
                {
                    var SN = c.SelectStepMacroName[c.TrackIndex, j];
                    if (SN == null)
                    {
                        c.Message = (j + 1).ToString() + " 番目のステップマクロは呼び出されていません。\nXコマンドを実行する前に 「 ?＜マクロ名＞ 」 でステップマクロを選択してください。";
                        c.ErrorParameter("X" + (j > 0 ? "…," : ""), LN);
                        return;
                    }
                    if (LN < 0 || LN >= c.StepMacroMML[SN].Count)
                    {
                        c.Message = "ステップマクロ 「 " + SN + " 」 のステップ番号は" + (c.StepMacroMML[SN].Count > 1 ? " 0 ～ " + (c.StepMacroMML[SN].Count - 1).ToString() + " です。" : " 0 のみです。");
                        c.ErrorParameter("X" + (j > 0 ? "…," : ""), LN);
                        return;
                    }
                    c.StepMacroCount[c.TrackIndex, j] = LN;
                }
                if (!c.CheckNextCharacter(','))
                    break;
            }
            int UncalledMacros = 0;
            for (int i = 2; i >= 0; i--)
            {
                if (c.SelectStepMacroName[c.TrackIndex, i] == null)
                    UncalledMacros++;
                else
                {
                    var SN = c.SelectStepMacroName[c.TrackIndex, i];
                    if (!c.StepMacroMML.ContainsKey(SN))
                    {
                        UncalledMacros++;
                        continue;
                    }
                    var j = c.Index;
                    var d = c.Index - j;
                    if (c.Index < c.LineBuffer.Length)
                        d++;
                    if (d > 0)
                        c.LineBuffer = c.LineBuffer.Remove(j, d);
                    var k = c.StepMacroCount[c.TrackIndex, i];
                    c.LineBuffer = c.LineBuffer.Insert(j, c.StepMacroMML[SN][k]);
                    k++;
                    if (k >= c.StepMacroMML[SN].Count)
                        k = 0;
                    c.StepMacroCount[c.TrackIndex, i] = k;
                    c.Index = j - 1;
                }
            }
            if (UncalledMacros > 2)
            {
                c.Message = "ステップマクロが呼び出されていません。\nXコマンドを実行する前に 「 ?＜マクロ名＞ 」 でステップマクロを選択してください。";
                c.ErrorString = "X";
            }
        }

        public void AddBar()
        {
            if (c.GetTimeCompile)
            {
                var bar = new PianoRollNote
                {
                    Track = c.TrackIndex,
                    StartPoint = c.GetFrame()
                };
                c.PianoRollBars.Add(bar);
            }
        }

        public bool CheckUseHardwareEnvelopeVolumeHarf(string Name, string ProcessText = "スキップ")
        {
            if (c.VoiceDataUseHENVHarfVolume[c.VoiceNumber[c.TrackIndex] < 0 ? 0 : c.VoiceNumber[c.TrackIndex]])
            {
                c.AddInfoText("H-を含む音色と" + Name + "は併用できないため、" + ProcessText + "しました。");
                return true;
            }
            return false;
        }
    }
}
