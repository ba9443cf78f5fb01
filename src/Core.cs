/*
 * Holds all mutable state of one MML compile, together with the shared primitives that the command
 * handlers use. These primitives read characters and numbers from LineBuffer at Index, turn note
 * lengths into frame bytes, write bytes into BGMData, and open and close track headers. Readers
 * always look at the character after Index and leave Index on the last character they consumed, so
 * a caller stays positioned on its current command. Per-track arrays are indexed by TrackIndex,
 * and StartTrack resets them from the Initial* header fields, so those fields must be set before a
 * track starts. Frames go through AddTrackFrame into TrackFrame or the open repeat counters, and
 * GetFrame sums them for jump times and the piano roll. Errors are reported by setting Message and
 * ErrorString and returning, not by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace evveto
{
    /// <summary>
    /// コンパイル中の状態と、MML の読み取り・データ書き込みの共通処理。
    /// Track arrays have 5 slots: 0 is the rhythm track R, 1 to 3 the PSG tracks, and 4 the
    /// definitions block. A fresh Core is made for every compile.
    /// </summary>
    public class Core
    {
        // TS0 ～ TS7 で 0xfd の後に書き込む値
        public static readonly int[] SlowParameter = { 0, 1, 2, 3, 4, 6, 8, 12 };

        //----------------------------------------------------------------
        //  読み取り位置
        //----------------------------------------------------------------
        public string LineBuffer = "";
        /// <summary>
        /// Position of the last consumed character in LineBuffer. Readers test Index + 1, and a
        /// value equal to LineBuffer.Length means the whole line has been read.
        /// </summary>
        public int Index;

        //----------------------------------------------------------------
        //  エラー
        //----------------------------------------------------------------
        public string Message;
        /// <summary>
        /// Text shown beside Message to locate the error, such as a command with its parameters
        /// built by ErrorParameter.
        /// </summary>
        public string ErrorString = "";
        public int ErrorLine;
        /// <summary>
        /// Current source line, stamped onto compile log entries and onto the cursor jump time.
        /// </summary>
        public int LineNumber;
        public string Status;

        //----------------------------------------------------------------
        //  出力データ
        //----------------------------------------------------------------
        public byte[] BGMData = new byte[0x4000];
        /// <summary>
        /// Next write position in BGMData. DataWrite post-increments it and stops at BGMData.Length
        /// (0x4000 = 16384 bytes).
        /// </summary>
        public int Address;
        /// <summary>
        /// Base of the offset header: slot TrackIndex sits at StartAddress + TrackIndex * 2, and
        /// the track and loop offsets written by StartTrack and EndTrack are relative to this
        /// address.
        /// </summary>
        public int StartAddress;
        public byte[] VoiceBinData;
        public byte[] SEData;
        /// <summary>
        /// Cleared for a track each time InitializeTrack runs for it.
        /// </summary>
        public bool[] PutNote = new bool[5];

        //----------------------------------------------------------------
        //  トラックごとの状態
        //----------------------------------------------------------------
        public int TrackIndex;
        /// <summary>
        /// Reset to 4 at each track start; the octave-change characters are kept as separate fields
        /// so that they can be swapped.
        /// </summary>
        public int[] Octave = new int[5];
        public int[] KeyShift = new int[5];
        public int[] RelativeKeyShift = new int[5];
        /// <summary>
        /// Thirteen entries per track, indexed like SetKeySignSub's result, with entry 0 unused.
        /// Each track holds its own copy of InitialKeySign.
        /// </summary>
        public int[][] KeySign = new int[5][];
        public char Command_OctaveDown = '<';
        public char Command_OctaveUp = '>';
        /// <summary>
        /// Decimal, so that a fractional tempo read by DecimalNumberRead keeps its precision in the
        /// frame formula of SetNoteLength.
        /// </summary>
        public decimal[] Tempo = new decimal[5];
        public bool[] SetTempo = new bool[5];
        public bool[] SetTimebase = new bool[5];
        /// <summary>
        /// Fraction of a frame carried from one note to the next by SetNoteLength, so that rounding
        /// errors do not build up over a track.
        /// </summary>
        public decimal[] FrameMod = new decimal[5];
        /// <summary>
        /// Sixteen-slot cycle of default lengths per track. A -1 entry ends the cycle and sends the
        /// index back to slot 0. At track start it holds only 4 followed by -1.
        /// </summary>
        public decimal[][] DefaultLength = new decimal[5][];
        /// <summary>
        /// Per-slot length text that SetNoteLength splices in after a note that uses that default
        /// slot.
        /// </summary>
        public string[][] DefaultLengthAddString = new string[5][];
        /// <summary>
        /// Slot of DefaultLength that the next note without an explicit length uses. It wraps from
        /// 15 back to 0.
        /// </summary>
        public int[] NoteLengthIndex = new int[5];
        public int[] Volume = new int[5];
        public int[] VolumeOffset = new int[5];
        public int[] RestoreVolume = new int[5];
        public bool[] SetVolume = new bool[5];
        public int[] vi = new int[5];
        public int[] viMax = new int[5];
        /// <summary>
        /// These sequence numbers are reset to 255 at track start, and their counters to 0.
        /// </summary>
        public int[] VolumeSequenceNumber = new int[5];
        public int[] VolumeSequenceCounter = new int[5];
        public int[] QuantizeSequenceNumber = new int[5];
        public int[] QuantizeSequenceCounter = new int[5];
        public int[] AtQuantizeSequenceNumber = new int[5];
        public int[] AtQuantizeSequenceCounter = new int[5];
        public int[] Quantize = new int[5];
        public int[] QuantizeBackup = new int[5];
        public int[] QuantizeCount = new int[5];
        public int[] QuantizeNumber = new int[5];
        public bool[] SetQuantize = new bool[5];
        public int[] AtQuantize = new int[5];
        public int[] AtQuantizeBackup = new int[5];
        public int[] AtQuantizeCount = new int[5];
        public int[] AtQuantizeNumber = new int[5];
        public bool[] SetAtQuantize = new bool[5];
        public int[] Detune = new int[5];
        public bool[] DetunePortamentoMode = new bool[5];
        public int[] Portamento = new int[5];
        public bool[] PortamentoCommandSet = new bool[5];
        public int[] PortamentoMode = new int[5];
        public bool[] PortamentoReverse = new bool[5];
        public int[] PortamentoWait = new int[5];
        public int[] PortamentoStartNote = new int[5];
        public int[] PortamentoNoteSetAndSaveOctave = new int[5];
        public bool[] GlissLegato = new bool[5];
        public int[] GlissStartNote = new int[5];
        public int[] RandomStartNote = new int[5];
        public bool[] Slur = new bool[5];
        public bool[] Legato = new bool[5];
        public bool[] LegatoOffFlagSet = new bool[5];
        public bool[] LoopSlur = new bool[5];
        public int[] VoiceNumber = new int[5];
        public int[] DelayVoiceNumber = new int[5];
        public bool[] SetVoice = new bool[5];
        public int[] MixMode = new int[5];
        public int[] HardwareEnvelopeNumber = new int[5];
        public int[] HardwareEnvelopePeriod = new int[5];
        public int[] HardwareEnvelopeVolumeDecayFrame = new int[5];
        public bool[] HardwareEnvelopeAuto = new bool[5];
        /// <summary>
        /// Shared by all tracks and not reset by InitializeTrack, unlike the per-track arrays
        /// above.
        /// </summary>
        public int HardwareEnvelopeOctave = 3;
        public int HardwareEnvelopeDetune;
        public int HardwareEnvelopeKeyShift;
        public int[] PitchEnvelopeNumber = new int[5];
        public int[] NoteEnvelopeNumber = new int[5];
        public int[] UsePitchEnvelopeType = new int[5];
        public int[] ReleaseVolume = new int[5];
        public int[] ReleaseRate = new int[5];
        public int[] ReleaseVolumeAfter = new int[5];
        public int[] ReleaseVolumeOffset = new int[5];
        public int[] ReleaseDelay = new int[5];
        public int[] ReleaseDelayFrame = new int[5];
        public int[] RestNoteSpan = new int[5];
        public int[] RestNoteCount = new int[5];
        public int[] SelfDelayCount = new int[5];
        public int[] SelfDelayVolume = new int[5];
        public int[] SelfDelayContinueCount = new int[5];
        public bool[] SelfDelayRestFill = new bool[5];
        /// <summary>
        /// Four past note numbers per track, all zeroed at track start.
        /// </summary>
        public int[,] PastNoteNumber = new int[5, 4];
        public bool[] Mute = new bool[5];
        public bool[] EnableArpeggio = new bool[5];
        public List<int>[] ArpeggioNoteNumber = new List<int>[5];
        public int[] ArpeggioPoint1 = new int[5];
        public int[] ArpeggioPoint2 = new int[5];
        public int[] ArpeggioCount1 = new int[5];
        public int[] ArpeggioCount2 = new int[5];
        public int[] ArpeggioMode = new int[5];
        public bool[] ArpeggioLegato = new bool[5];
        public int[] ArpeggioRest = new int[5];
        public int[] ArpeggioFirstNoteFrameAddress = new int[5];
        public decimal[][] ArpeggioDefaultLength = new decimal[5][];
        public int[] ArpeggioNoteLengthIndex = new int[5];
        public int[] ArpeggioVolumeSequenceNumber = new int[5];
        public int[] ArpeggioEndVolume = new int[5];
        public int[] ArpeggioQuantizeSequenceNumber = new int[5];
        public int[] ArpeggioEndQuantize = new int[5];
        public int[] ArpeggioAtQuantizeSequenceNumber = new int[5];
        public int[] ArpeggioEndAtQuantize = new int[5];
        public int[] FrameAnalyzeCount = new int[5];
        public int[] FrameAnalyzeLength = new int[5];
        public int[] FrameAnalyzeNote = new int[5];
        /// <summary>
        /// Not cleared by InitializeTrack, so text built up for a track persists across its
        /// restarts.
        /// </summary>
        public string[] FrameAnalyzeText = { "", "", "", "", "" };
        public int[,] StepMacroCount = new int[5, 3];
        public string[,] SelectStepMacroName = new string[4, 3];
        public bool[] UseJ = new bool[5];
        public bool[] FastForwardTrack = new bool[5];

        // ヘッダで決まるトラックの初期値 (#TEMPO, #TIMEBASE, #TRANSPOSE, #KEYSHIFT, #KEY-SIGN, #REPEAT-MODE, #V-OFFSET)
        public decimal InitialTempo = 120;
        /// <summary>
        /// These header values are copied into a track only when InitializeTrack runs, so a change
        /// made after StartTrack affects only later tracks.
        /// </summary>
        public int InitialKeyShift;
        public int InitialRelativeKeyShift;
        /// <summary>
        /// Master key signature that each track clones at start, so a track's own KS changes never
        /// reach the header or the other tracks.
        /// </summary>
        public int[] InitialKeySign = new int[13];
        public int InitialRepeatMode;
        public int InitialVolumeOffset;

        //----------------------------------------------------------------
        //  時間・ループ・リピート
        //----------------------------------------------------------------
        public int[,] TrackFrame = new int[5, 100];
        /// <summary>
        /// Starts at -1; GetFrame treats any negative value as 0.
        /// </summary>
        public int[,] BeforeLoopFrame = new int[5, 100];
        /// <summary>
        /// Absolute BGMData address of the loop point, with 0 meaning none. EndTrack converts it to
        /// an offset from StartAddress.
        /// </summary>
        public int[] LoopAddress = new int[5];
        public int TotalFrame;
        public bool InfinityLoop;
        public int FadeOutLoopCount;
        /// <summary>
        /// Chooses the column used in RepeatNest and the repeat arrays: 0 uses column 0 and any
        /// nonzero mode uses column 1.
        /// </summary>
        public int[] RepeatMode = new int[5];
        /// <summary>
        /// Current depth of open repeats for each of the two columns. Level n-1 is the innermost
        /// open repeat.
        /// </summary>
        public int[,] RepeatNest = new int[5, 2];
        /// <summary>
        /// Up to 8 nested repeat levels per track and column. RepeatFrame2 collects the frames
        /// counted while RepeatEscapeOctave for that level is above 0, and RepeatFrame1 collects
        /// the rest.
        /// </summary>
        public int[,,] RepeatCount = new int[5, 8, 2];
        public int[,,] RepeatFrame1 = new int[5, 8, 2];
        public int[,,] RepeatFrame2 = new int[5, 8, 2];
        public int[,] RepeatEscapeOctave = new int[5, 8];
        public decimal[,][] RepeatEscapeLength = new decimal[5, 8][];
        public int[,] RepeatEscapeLengthIndex = new int[5, 8];

        //----------------------------------------------------------------
        //  音色・エンベロープ・シーケンス・リズム
        //----------------------------------------------------------------
        public List<byte[]> VoiceData = new List<byte[]>();
        public List<int> VoiceDataUsePM = new List<int>();
        public List<bool> VoiceDataUseHENVHarfVolume = new List<bool>();
        /// <summary>
        /// One entry per voice for 16 voices, each starting at -1.
        /// </summary>
        public int[] VoiceHardwareEnvelope = Enumerable.Repeat(-1, 16).ToArray();
        public bool[] RegisteredVoice = new bool[16];
        public Dictionary<int, int> RegisteredVoiceLineNumber = new Dictionary<int, int>();
        public bool[] UseVoice = new bool[16];
        public List<string> VoiceInfoMML = new List<string>();
        public List<string> VoiceInfoText = new List<string>();
        /// <summary>
        /// All 16 slots start out referencing one shared zero-length array, so test Length rather
        /// than null. Register new data by replacing the slot.
        /// </summary>
        public byte[][] PitchEnvelopeData = Enumerable.Repeat(new byte[0], 16).ToArray();
        public int[] PitchEnvelopeType = new int[16];
        public int[] PitchEnvelopeShapeType = new int[16];
        public int[] PitchEnvelopeRegisterLine = new int[16];
        public bool[] UsePitchEnvelope = new bool[16];
        public bool[] UseNoteEnvelope = new bool[16];
        public byte[][] NoteEnvelopeData = Enumerable.Repeat(new byte[0], 16).ToArray();
        public Dictionary<int, int> RegisteredNoteEnvelopeLineNumber = new Dictionary<int, int>();
        /// <summary>
        /// Thirty-two slots per sequence kind. A slot stays null until a list is assigned to it, so
        /// check the matching Registered* flag first.
        /// </summary>
        public List<int>[] VolumeSequenceData = new List<int>[32];
        public List<int>[] QuantizeSequenceData = new List<int>[32];
        public List<int>[] AtQuantizeSequenceData = new List<int>[32];
        public bool[] RegisteredVolumeSequence = new bool[32];
        public bool[] RegisteredQuantizeSequence = new bool[32];
        public bool[] RegisteredAtQuantizeSequence = new bool[32];
        public Dictionary<int, int> RegisteredVolumeSequenceLineNumber = new Dictionary<int, int>();
        public Dictionary<int, int> RegisteredQuantizeSequenceLineNumber = new Dictionary<int, int>();
        public Dictionary<int, int> RegisteredAtQuantizeSequenceLineNumber = new Dictionary<int, int>();
        public string StoreRhythmCode = "";
        public string RegisteredRhythmCode = "";
        public Dictionary<char, int> RegisteredRhythmCodeLineNumber = new Dictionary<char, int>();
        public List<byte[]> RhythmVoiceData = new List<byte[]>();
        public bool[] UseRhythmVoice = new bool[26];
        /// <summary>
        /// Empty until rhythm voices are defined.
        /// </summary>
        public int[] RhythmVolume = new int[0];
        public int UseRhythmTrackAtC = 2;
        public bool[] SetRhythmTrack = new bool[3];
        public List<string> VoiceMMLFromFile = new List<string>();
        public List<string> RhythmVoiceMMLFromFile = new List<string>();
        public string MMLFilePath;
        /// <summary>
        /// Tone periods for 8 octaves of 12 notes. Index 45 is o4a (440 Hz), and
        /// InitializePitchTable fills the table.
        /// </summary>
        public int[] PitchTable = new int[96];
        /// <summary>
        /// Envelope periods for the 12 notes of the lowest octave only.
        /// </summary>
        public int[] HardwareEnvelopePitchTable = new int[12];
        /// <summary>
        /// Semitone offsets of the scale notes C D E F G A B within an octave.
        /// </summary>
        public int[] NoteNumberTable = { 0, 2, 4, 5, 7, 9, 11 };

        //----------------------------------------------------------------
        //  効果音・マクロ
        //----------------------------------------------------------------
        public int SoundId;
        /// <summary>
        /// One start address per sound id (100 in all), each -1 until set.
        /// </summary>
        public int[] SEAddress = Enumerable.Repeat(-1, 100).ToArray();
        public int SEAddressAbsolute;
        public List<int> SEUseAddress = new List<int>();
        public List<int> SEUseLine = new List<int>();
        public List<int> SEUseNumber = new List<int>();
        public bool SkipSE;
        public Dictionary<string, string> MacroMML = new Dictionary<string, string>();
        public Dictionary<string, int> MacroLine = new Dictionary<string, int>();
        public List<MacroPointData> MacroPoint = new List<MacroPointData>();
        public int UseMacroCount;
        public Dictionary<string, List<string>> StepMacroMML = new Dictionary<string, List<string>>();

        //----------------------------------------------------------------
        //  ジャンプ・マーカー・再生行
        //----------------------------------------------------------------
        public double[] JumpStartTime = new double[7];
        public int[] JumpStartLine = new int[7];
        public bool[,] SetJumpNumber = new bool[4, 6];
        public bool UseJump;
        public double JumpOffset;
        public Dictionary<string, double> SeekMarker = new Dictionary<string, double>();
        public Dictionary<string, int> SeekMarkerLine = new Dictionary<string, int>();
        public bool FastForwardMode;
        public bool FastForward;
        public double StartTime;
        /// <summary>
        /// One list per playable track 0 to 3; the definitions block has none.
        /// </summary>
        public List<double>[] LinePlayTime = { new List<double>(), new List<double>(), new List<double>(), new List<double>() };
        public List<int>[] LinePlayLineNumber = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        public List<int> LinesIndex = new List<int>();
        public List<int> TrackNameLength = new List<int>();
        public Dictionary<int, int> MultiLineStartLine = new Dictionary<int, int>();
        public string[] TrackCode = { "R", "1", "2", "3" };
        public string[] TrackName = { "リズムトラック", "トラック 1 ", "トラック 2 ", "トラック 3 " };
        public bool[] TrackEnable = { true, true, true, true };
        public int[] ReverseTrack = { -1, -1 };

        //----------------------------------------------------------------
        //  ピアノロール・情報
        //----------------------------------------------------------------
        public List<PianoRollNote> PianoRollNotes = new List<PianoRollNote>();
        public List<PianoRollNote> PianoRollBars = new List<PianoRollNote>();
        public int AdjustPianoRoll;
        public int[][] AtF_Frame = { new[] { -1, -1, -1, -1 }, new[] { -1, -1, -1, -1 }, new[] { -1, -1, -1, -1 } };
        public List<string> InfoText = new List<string>();
        public List<string> ParameterText = new List<string>();
        public string[] MetaData = { "", "", "", "", "" };
        public string BsaveFileName;

        //----------------------------------------------------------------
        //  コンパイル制御・ヘッダ
        //----------------------------------------------------------------
        public bool PreCompile;
        public bool GetTimeCompile;
        public bool InfoCompile;
        public bool DefaultOn = true;
        public int DefaultPitchEnvelope;
        public int DefaultVibrato;
        public int DefineAddressAbsolute;
        public bool SkipDefine;
        public bool SkipF;
        public bool SharpFrameMode;
        public bool UseRhythmAllAlphabet;
        /// <summary>
        /// Time-seeded by default; SetRandomSeed replaces it.
        /// </summary>
        public Random RandomParam = new Random();

        /// <summary>
        /// Fills the pitch table first, then resets all five slots, including the definitions
        /// block, from the default Initial* values. SoundId is still 0 here, so Mute follows
        /// TrackEnable.
        /// </summary>
        public Core()
        {
            InitializePitchTable();
            for (int t = 0; t < 5; t++)
                InitializeTrack(t);
        }

        /// <summary>
        /// PSG のトーン周期 (o4a = 440Hz, クロック 1789772.5Hz)。エンベロープ周期は o1 のトーン周期の 1/16。
        /// @NO が書き換えるので、パスごとに初期値へ戻す。
        /// </summary>
        public void InitializePitchTable()
        {
            // Notes 0 to 95, with i - 45 giving the distance in semitones from o4a.
            for (int i = 0; i < 96; i++)
            {
                // Frequency 440 * 2^((i - 45) / 12), and period = clock / 16 / frequency. For i =
                // 45: 1789772.5 / 16 / 440 ≈ 254.23, which rounds to 254. For i = 0 (about 32.70
                // Hz): ≈ 3420.45, which rounds to 3420.
                double Period = 1789772.5 / 16 / (440 * Math.Pow(2, (i - 45) / 12.0));
                PitchTable[i] = (int)Math.Round(Period);
                // The first octave also gets an envelope period, divided from the unrounded
                // period. For i = 0: 3420.45 / 16 ≈ 213.78, which rounds to 214.
                if (i < 12)
                    HardwareEnvelopePitchTable[i] = (int)Math.Round(Period / 16);
            }
        }

        /// <summary>
        /// Sets the state of track t back to its start values, taking the header values in.
        /// </summary>
        private void InitializeTrack(int t)
        {
            // Reset order matters only where a value comes from the Initial* header fields, which
            // have to hold their final values before StartTrack runs.
            Octave[t] = 4;
            KeyShift[t] = InitialKeyShift;
            RelativeKeyShift[t] = InitialRelativeKeyShift;
            // Cloned so that KS commands in this track do not change InitialKeySign or the other
            // tracks.
            KeySign[t] = (int[])InitialKeySign.Clone();
            Tempo[t] = InitialTempo;
            SetTempo[t] = SetTimebase[t] = false;
            FrameMod[t] = 0;
            DefaultLength[t] = new decimal[16];
            // The default length cycle becomes just "quarter note": slot 0 = 4, and the -1 in slot
            // 1 sends the cycle back to slot 0.
            DefaultLength[t][0] = 4;
            DefaultLength[t][1] = -1;
            DefaultLengthAddString[t] = Enumerable.Repeat("", 16).ToArray();
            NoteLengthIndex[t] = 0;
            // Full volume 15, and the same value is kept as the restore point.
            Volume[t] = RestoreVolume[t] = 15;
            VolumeOffset[t] = InitialVolumeOffset;
            SetVolume[t] = false;
            vi[t] = 0;
            viMax[t] = -1;
            VolumeSequenceNumber[t] = QuantizeSequenceNumber[t] = AtQuantizeSequenceNumber[t] = 255;
            VolumeSequenceCounter[t] = QuantizeSequenceCounter[t] = AtQuantizeSequenceCounter[t] = 0;
            // Quantize starts at 8 together with its backup value.
            Quantize[t] = QuantizeBackup[t] = 8;
            QuantizeCount[t] = QuantizeNumber[t] = 0;
            AtQuantize[t] = AtQuantizeBackup[t] = AtQuantizeCount[t] = AtQuantizeNumber[t] = 0;
            SetQuantize[t] = SetAtQuantize[t] = false;
            Detune[t] = 0;
            DetunePortamentoMode[t] = false;
            Portamento[t] = PortamentoMode[t] = PortamentoWait[t] = PortamentoStartNote[t] = PortamentoNoteSetAndSaveOctave[t] = 0;
            PortamentoCommandSet[t] = PortamentoReverse[t] = false;
            GlissLegato[t] = false;
            GlissStartNote[t] = RandomStartNote[t] = 0;
            Slur[t] = Legato[t] = LegatoOffFlagSet[t] = LoopSlur[t] = false;
            // -1 for no voice selected yet; the delayed voice number starts the same way.
            VoiceNumber[t] = DelayVoiceNumber[t] = -1;
            SetVoice[t] = false;
            MixMode[t] = 1;
            HardwareEnvelopeNumber[t] = -1;
            HardwareEnvelopePeriod[t] = HardwareEnvelopeVolumeDecayFrame[t] = 0;
            HardwareEnvelopeAuto[t] = false;
            PitchEnvelopeNumber[t] = NoteEnvelopeNumber[t] = UsePitchEnvelopeType[t] = -1;
            ReleaseVolume[t] = ReleaseRate[t] = ReleaseDelay[t] = 0;
            ReleaseVolumeAfter[t] = ReleaseDelayFrame[t] = -1;
            RestNoteSpan[t] = RestNoteCount[t] = 0;
            // SelfDelayCount starts at 255 and SelfDelayVolume at 12, with the continue count
            // cleared.
            SelfDelayCount[t] = 255;
            SelfDelayVolume[t] = 12;
            SelfDelayContinueCount[t] = 0;
            SelfDelayRestFill[t] = false;
            for (int i = 0; i < 4; i++)
                PastNoteNumber[t, i] = 0;
            // Only the BGM (SoundId 0) mutes disabled tracks. The t < 4 guard keeps the
            // definitions block unmuted and keeps the index inside the four-entry TrackEnable.
            Mute[t] = SoundId == 0 && t < 4 && !TrackEnable[t];
            EnableArpeggio[t] = false;
            ArpeggioNoteNumber[t] = new List<int>();
            ArpeggioPoint1[t] = ArpeggioPoint2[t] = -1;
            ArpeggioCount1[t] = ArpeggioCount2[t] = 1;
            ArpeggioMode[t] = ArpeggioRest[t] = 0;
            ArpeggioLegato[t] = false;
            ArpeggioFirstNoteFrameAddress[t] = -1;
            ArpeggioDefaultLength[t] = new decimal[16];
            // Arpeggio notes default to length 16, with the same -1 end marker as DefaultLength.
            ArpeggioDefaultLength[t][0] = 16;
            ArpeggioDefaultLength[t][1] = -1;
            ArpeggioNoteLengthIndex[t] = 0;
            ArpeggioVolumeSequenceNumber[t] = ArpeggioEndVolume[t] = ArpeggioQuantizeSequenceNumber[t] = 255;
            ArpeggioEndQuantize[t] = ArpeggioAtQuantizeSequenceNumber[t] = ArpeggioEndAtQuantize[t] = 255;
            FrameAnalyzeCount[t] = FrameAnalyzeLength[t] = FrameAnalyzeNote[t] = 0;
            for (int i = 0; i < 3; i++)
                StepMacroCount[t, i] = 0;
            UseJ[t] = FastForwardTrack[t] = false;
            RepeatMode[t] = InitialRepeatMode;
            RepeatNest[t, 0] = RepeatNest[t, 1] = 0;
            // Resets only the entry for the current SoundId, so frame totals recorded under other
            // sound ids are kept.
            TrackFrame[t, SoundId] = 0;
            // -1 marks that no frames before the loop have been recorded; GetFrame reads it as 0.
            BeforeLoopFrame[t, SoundId] = -1;
            LoopAddress[t] = 0;
            PutNote[t] = false;
        }

        //----------------------------------------------------------------
        //  読み取り
        //----------------------------------------------------------------

        /// <summary>
        /// 指定位置 (省略時は Index) の文字。範囲外は '\0'。
        /// </summary>
        public char Read1(int Position = -1)
        {
            // Any negative Position means "use Index", so Read1() and Read1(-1) both return the
            // character at Index.
            int p = Position < 0 ? Index : Position;
            // Out-of-range reads give '\0', which lets callers look past the end of the line
            // without bounds checks.
            return p >= 0 && p < LineBuffer.Length ? LineBuffer[p] : '\0';
        }

        /// <summary>
        /// 次の文字が ch なら読み進めて true。空白は読み飛ばさない。
        /// </summary>
        public bool CheckNextCharacter(char ch)
        {
            // Compares only the very next character, so "c %4" does not match '%' after 'c'. Call
            // SkipSpace first when blanks are allowed.
            if (Index + 1 >= LineBuffer.Length || LineBuffer[Index + 1] != ch)
                return false;
            Index++;
            return true;
        }

        /// <summary>
        /// Moves Index over the blanks after it and leaves Index on the last blank, so the next
        /// read at Index + 1 sees a non-blank character.
        /// </summary>
        public void SkipSpace()
        {
            while (Read1(Index + 1) == ' ' || Read1(Index + 1) == '\t')
                Index++;
        }

        /// <summary>
        /// Reads the integer after Index and leaves Index on its last digit, or past the end of the
        /// text when the number ends it. Unsigned leaves a sign to the caller; SkipBlank skips
        /// blanks first. Without digits it returns -32769 minus the code of the next character.
        /// </summary>
        public int NumberRead(bool Unsigned = false, bool SkipBlank = true)
        {
            // DecimalRead with no fraction part.
            decimal Value = DecimalRead(Unsigned, SkipBlank, false);
            // Values at or below -32769 are the no-digit marker and pass through unchanged;
            // anything else is clamped to ±9999999. With no digits and 'c' (code 99) next, the
            // result is -32769 - 99 = -32868.
            return Value <= -32769 ? (int)Value : (int)Math.Max(Math.Min(Value, 9999999), -9999999);
        }

        /// <summary>
        /// NumberRead に小数部を加えたもの (T112.5 など)。
        /// </summary>
        public decimal DecimalNumberRead()
        {
            return DecimalRead(false, true, true);
        }

        private decimal DecimalRead(bool Unsigned, bool SkipBlank, bool Fraction)
        {
            if (SkipBlank)
                SkipSpace();
            // Reading starts one past Index, which matches the convention that Index sits on the
            // last consumed character.
            int p = Index + 1;
            int Sign = 1;
            // With Unsigned, a sign is not read here, so the caller sees it as the next character.
            if (!Unsigned && (Read1(p) == '-' || Read1(p) == '+'))
            {
                Sign = Read1(p) == '-' ? -1 : 1;
                p++;
            }
            int Start = p;
            // At most 9 digits are taken, so the parsed value stays within int range before the
            // clamp in NumberRead.
            while (IsDigit(Read1(p)) && p - Start < 9)
                p++;
            // No digits: Index is not moved past a sign. The marker uses the character right after
            // Index, so for "-x" it is -32769 - 45 ('-') = -32814.
            if (p == Start)
                return -32769 - (int)Read1(Index + 1);
            decimal Value = decimal.Parse(LineBuffer.Substring(Start, p - Start));
            // A '.' is taken only when a digit follows it, so a '.' with no digit after it stays
            // unread for the caller.
            if (Fraction && Read1(p) == '.' && IsDigit(Read1(p + 1)))
            {
                int FractionStart = ++p;
                while (IsDigit(Read1(p)) && p - FractionStart < 9)
                    p++;
                // Adds the fraction digits as a decimal. For "112.5" the result is 112 + 0.5.
                Value += decimal.Parse("0." + LineBuffer.Substring(FractionStart, p - FractionStart));
            }
            // 行末まで数値のときは行末の外に出る (定義データの終わりの判定はこれを見る)
            Index = p < LineBuffer.Length ? p - 1 : p;
            return Sign * Value;
        }

        /// <summary>
        /// ASCII '0' to '9' only.
        /// </summary>
        private static bool IsDigit(char ch)
        {
            return ch >= '0' && ch <= '9';
        }

        /// <summary>
        /// 次の文字がフレーム指定 (%、#SHARP-FRAME 時は # も) なら読み進めて true。
        /// </summary>
        public bool CheckFrameMode()
        {
            // '%' is tried first; '#' is accepted only in SharpFrameMode.
            return CheckNextCharacter('%') || (SharpFrameMode && CheckNextCharacter('#'));
        }

        /// <summary>
        /// KS の後ろの調号 (例: -BEA+FC) を読み、音名ごとの -1/0/+1 を返す。添字は KeyOn の音番号 (C=1 ～ B=12)。
        /// </summary>
        public int[] SetKeySignSub()
        {
            // Thirteen entries so that the note numbers 1 to 12 index it directly; entry 0 is
            // never set.
            int[] Sign = new int[13];
            // The last sign read applies to every letter after it until another sign appears. For
            // "-BEA+FC": B(12), E(5) and A(10) get -1, and F(6) and C(1) get +1.
            int s = 0;
            while (true)
            {
                if (CheckNextCharacter('+'))
                    s = 1;
                else if (CheckNextCharacter('-'))
                    s = -1;
                else
                {
                    // Position in this string is the note number. Spaces and any other character
                    // give 0 or -1; only upper-case letters match.
                    int n = " C D EF G A B".IndexOf(Read1(Index + 1));
                    // Stops at a letter that comes before any sign, so "BEA" with no sign reads
                    // nothing and returns all zeros. A trailing sign with no letter after it is
                    // still consumed.
                    if (s == 0 || n < 1 || Read1(Index + 1) == ' ')
                        break;
                    Sign[n] = s;
                    Index++;
                }
            }
            return Sign;
        }

        //----------------------------------------------------------------
        //  エラー
        //----------------------------------------------------------------
        public void RangeNotice(string Name, int Min, int Max, string Note = "")
        {
            // RangeNotice("リピート回数", 0, 255) gives "リピート回数 は 0 ～ 255 です。". A name already ending in
            // は gets only a space. A non-empty Note is put on a new line unless it already starts
            // with one.
            Message = Name + (Name.EndsWith("は") ? " " : " は ") + Min + " ～ " + Max + " です。" + (Note == "" || Note.StartsWith("\n") ? "" : "\n") + Note;
        }

        public void ErrorParameter(string Command, decimal Param1, decimal? Param2 = null)
        {
            // ErrorParameter("V", 16) gives "V16", and with Param2 = 3 it gives "V16,3".
            ErrorString = Command + Param1 + (Param2 == null ? "" : "," + Param2);
        }

        //----------------------------------------------------------------
        //  データ出力
        //----------------------------------------------------------------
        public void DataWrite(int Value)
        {
            // On overflow the byte is dropped and Address stays at the end. Only the first message
            // is kept, so an earlier error is not overwritten.
            if (Address >= BGMData.Length)
            {
                if (Message == null)
                    Message = "データが " + BGMData.Length + " バイトを超えました。";
                return;
            }
            // Only the low 8 bits are stored: -1 becomes 0xff, and 0x1234 becomes 0x34.
            BGMData[Address++] = (byte)(Value & 0xff);
        }

        /// <summary>
        /// Writes the offset of the data that starts here into slot TrackIndex of the header at
        /// StartAddress. A track (DataBlock false) also starts from its initial state.
        /// </summary>
        public void StartTrack(bool DataBlock)
        {
            // Writes straight into BGMData without moving Address. With StartAddress = 0,
            // TrackIndex = 2 and Address = 0x0123, bytes 4 and 5 become 0x23 and 0x01 (low byte
            // first).
            int Offset = Address - StartAddress;
            BGMData[StartAddress + TrackIndex * 2] = (byte)(Offset & 0xff);
            BGMData[StartAddress + TrackIndex * 2 + 1] = (byte)(Offset >> 8);
            // A data block keeps the current track state; only a real track is reset.
            if (!DataBlock)
                InitializeTrack(TrackIndex);
        }

        /// <summary>
        /// 0xff で終わる。トラック (Loop) はその後に @L の位置 (0 でループなし) を書く。
        /// </summary>
        public void EndTrack(bool Loop)
        {
            int t = TrackIndex;
            // When a loop point exists and the slur state now differs from LoopSlur (and legato is
            // off), the code chosen by LoopSlur (0x85 for true, 0x84 for false) is written before
            // the end marker.
            if (Loop && LoopAddress[t] > 0 && Slur[t] != LoopSlur[t] && !Legato[t])
                DataWrite(LoopSlur[t] ? 0x85 : 0x84);
            DataWrite(0xff);
            if (Loop)
            {
                // Loop offset relative to StartAddress, written low byte first; DataWrite masks
                // Offset >> 8 to a byte.
                int Offset = LoopAddress[t] > 0 ? LoopAddress[t] - StartAddress : 0;
                DataWrite(Offset & 0xff);
                DataWrite(Offset >> 8);
            }
        }

        //----------------------------------------------------------------
        //  音長・フレーム
        //----------------------------------------------------------------

        /// <summary>
        /// 音符の後ろの音長 (数値, %フレーム, 付点, ^ + で加算, - で減算) を読み、フレーム数を 255 で区切った
        /// バイト列で返す (255 は継続)。省略時は L の音長シーケンスを使う。
        /// </summary>
        public List<byte> SetNoteLength(bool AddFrame = true)
        {
            int t = TrackIndex;
            decimal Length = 0;
            int Frames = 0;
            int Sign = 1;
            bool First = true;
            while (true)
            {
                decimal Value;
                // Frame counts are stored as 1000 + n, which separates them from note divisions:
                // "%12" becomes 1012.
                bool FrameValue = CheckFrameMode();
                // Unsigned and without skipping blanks, so a sign is left for the '-' test below
                // and a blank ends the length.
                int n = NumberRead(true, false);
                if (n > -32769)
                    Value = FrameValue ? 1000 + n : n;
                else if (FrameValue)
                {
                    Message = "フレーム数が指定されていません。";
                    ErrorString = Read1().ToString();
                    return new List<byte>();
                }
                else
                {
                    // 省略時は L の音長シーケンス (First 以外の ^ では現在の音長)
                    int i = NoteLengthIndex[t];
                    // A -1 slot wraps back to slot 0.
                    if (DefaultLength[t][i] == -1)
                        i = 0;
                    Value = DefaultLength[t][i];
                    // Only the first term moves the default length cycle; later terms after '^'
                    // reuse the current slot without advancing it.
                    if (First)
                    {
                        NoteLengthIndex[t] = i + 1 > 15 ? 0 : i + 1;
                        string Add = DefaultLengthAddString[t][i];
                        if (Add != "")
                        {
                            // L の音長加算部分は音符の後ろに書いたものとして読む
                            LineBuffer = LineBuffer.Insert(Index + 1, Add.Replace(" ", "").Replace("\t", ""));
                        }
                    }
                }
                if (Value == 0)
                {
                    Message = "音長として 0 が指定されています。";
                    ErrorString = Read1().ToString();
                    return new List<byte>();
                }
                // Frames = 14400 / tempo / division, and frame values add no step here. At tempo
                // 120: a quarter is 14400 / 120 / 4 = 30 frames, and an eighth is 15.
                decimal Step = Value >= 1000 ? 0 : 14400 / Tempo[t] / Value;
                decimal Dot = Step;
                // Each dot adds half of the previous addition: "4." is 30 + 15 = 45, and "4.." is
                // 52.5.
                while (CheckNextCharacter('.'))
                {
                    Dot /= 2;
                    Step += Dot;
                }
                // The sign applies to the whole term, including its dots and any frame count.
                Length += Sign * Step;
                if (Value >= 1000)
                    Frames += Sign * ((int)Value - 1000);
                First = false;
                // '^' or '+' adds the next term and '-' subtracts it, so "4^8" is 30 + 15 = 45 and
                // "2-%3" is 60 - 3 = 57. Any other character ends the length.
                if (CheckNextCharacter('^') || CheckNextCharacter('+'))
                    Sign = 1;
                else if (CheckNextCharacter('-'))
                    Sign = -1;
                else
                    break;
            }

            // The whole part goes to this note and the fraction to FrameMod.
            int NL = (int)Length;
            FrameMod[t] += Length - NL;
            // A frame is carried once the fraction reaches 0.9. At tempo 112 a quarter is
            // 32.142857 frames, so six notes give 32 each and the seventh, with the fraction near
            // 1.0, gives 33.
            while (FrameMod[t] >= 0.9m)
            {
                FrameMod[t]--;
                NL++;
            }
            // Explicit frame counts are added after the carry, so they never change FrameMod.
            NL += Frames;
            if (NL < 1)
            {
                Message = "音長が 1 フレームに満たない値になりました。";
                ErrorString = Read1().ToString();
                return new List<byte>();
            }
            // With AddFrame false the length is computed without advancing the track's time.
            if (AddFrame)
                AddTrackFrame(NL);

            var LengthData = new List<byte>();
            // Runs of 255 mean "continue". 300 frames becomes [255, 45], 255 becomes [255, 0] and
            // 254 becomes [254]. The bytes always add up to the length, which AddPianoRollNote
            // relies on.
            while (NL > 254)
            {
                LengthData.Add(255);
                NL -= 255;
            }
            LengthData.Add((byte)NL);
            return LengthData;
        }

        /// <summary>
        /// リピート中なら そのリピートのフレーム数に、それ以外はトラックのフレーム数に加える。
        /// </summary>
        public void AddTrackFrame(int Frame)
        {
            int t = TrackIndex;
            // RM picks the repeat column for the track's repeat mode, and n is the depth of open
            // repeats in that column.
            int RM = RepeatMode[t] != 0 ? 1 : 0;
            int n = RepeatNest[t, RM];
            if (n > 0)
            {
                // Frames go to the innermost open repeat, into its second counter once
                // RepeatEscapeOctave is set for that level; otherwise they go to the main total of
                // the current SoundId.
                if (RepeatEscapeOctave[t, n - 1] > 0)
                    RepeatFrame2[t, n - 1, RM] += Frame;
                else
                    RepeatFrame1[t, n - 1, RM] += Frame;
            }
            else
                TrackFrame[t, SoundId] += Frame;
        }

        /// <summary>
        /// トラックの先頭からの総フレーム数 (閉じていないリピート内のフレームを含む)。
        /// </summary>
        public int GetFrame()
        {
            int t = TrackIndex;
            // A BeforeLoopFrame of -1 (unset) counts as 0.
            int Frame = Math.Max(BeforeLoopFrame[t, SoundId], 0) + TrackFrame[t, SoundId];
            // Adds the frames of every open repeat level in both columns, since those have not yet
            // been folded into TrackFrame.
            for (int RM = 0; RM < 2; RM++)
                for (int n = 0; n < RepeatNest[t, RM]; n++)
                    Frame += RepeatFrame1[t, n, RM] + RepeatFrame2[t, n, RM];
            return Frame;
        }

        /// <summary>
        /// Index の '[' から対応する ']' までを、回数分 LineBuffer 内に展開する。最後の回は '/' の手前まで。
        /// 回数は '[' か ']' の後ろ (省略時 2、0 で削除)。
        /// </summary>
        public void RepeatDeploy()
        {
            // Start is the '[' itself, and the count is read right after it without skipping
            // blanks.
            int Start = Index;
            int Count = NumberRead(true, false);
            int BodyStart = Index + 1;
            int Depth = 0, Escape = -1, End = -1;
            bool Quote = false;
            // Text in double quotes is skipped. Depth tracks nested brackets so that the matching
            // ']' is found, and only a '/' at depth 0 counts, the last such '/' winning.
            for (int p = BodyStart; p < LineBuffer.Length && End < 0; p++)
            {
                char ch = LineBuffer[p];
                if (ch == '"')
                    Quote = !Quote;
                else if (Quote)
                    continue;
                else if (ch == '[')
                    Depth++;
                else if (ch == ']' && Depth-- == 0)
                    End = p;
                else if (ch == '/' && Depth == 0)
                    Escape = p;
            }
            if (End < 0)
            {
                // Index goes back to the '[' so that the error points at the opening bracket.
                Index = Start;
                Message = "「 [ 」に対応する「 ] 」がありません。";
                ErrorString = "[";
                return;
            }
            Index = End;
            // A count can also follow ']', but giving one on both sides is an error.
            int Count2 = NumberRead(true, false);
            if (Count2 > -32769)
            {
                if (Count > -32769)
                {
                    Message = "リピート回数が重複指定されています。";
                    ErrorString = "]";
                    return;
                }
                Count = Count2;
            }
            // No count means 2; a count of 0 makes the loop below run zero times, so the block is
            // deleted.
            if (Count <= -32769)
                Count = 2;
            if (Count > 255)
            {
                RangeNotice("リピート回数", 0, 255);
                ErrorString = "[" + Count;
                return;
            }
            string Body = LineBuffer.Substring(BodyStart, End - BodyStart);
            string Deployed = "";
            for (int i = 0; i < Count; i++)
            {
                // Without '/' every pass copies the body. With one, earlier passes drop only the
                // '/' and the last pass stops before it, so "[c/d]3" becomes "cd" + "cd" + "c" =
                // "cdcdc".
                string Part = Escape < 0 ? Body : i < Count - 1 ? Body.Remove(Escape - BodyStart, 1) : Body.Substring(0, Escape - BodyStart);
                // カーソル位置と J (ジャンプ・シークマーカー) は最初の回にだけ残す (? のステップマクロ名はそのまま)
                Deployed += i == 0 ? Part : System.Text.RegularExpressions.Regex.Replace(Part, "(\\? *[0-9A-Z]*( *, *[0-9A-Z]*)*)|J(=\"[^\"]*\"| *[0-9]+)?|\f", "$1");
            }
            // Replaces everything from '[' through ']' and any count after it, since Index now
            // sits on the last character of that count or on the ']'.
            LineBuffer = LineBuffer.Substring(0, Start) + Deployed + LineBuffer.Substring(Math.Min(Index + 1, LineBuffer.Length));
            // Index goes just before the expanded text, so it is parsed again and any nested '['
            // inside it is expanded in turn.
            Index = Start - 1;
        }

        //----------------------------------------------------------------
        //  ジャンプ・ピアノロール・情報
        //----------------------------------------------------------------

        /// <summary>
        /// カーソル位置 ('\f') の時刻と行を、ジャンプ 6 番として記録する。
        /// </summary>
        public void ExecJ6()
        {
            // Frames become seconds at 59.94 frames per second; for example, 5994 frames is 100
            // seconds.
            JumpStartTime[6] = GetFrame() / 59.94;
            JumpStartLine[6] = LineNumber;
        }

        /// <summary>
        /// Records a note for the piano roll in the timing pass. The note started LengthData's
        /// frames before the current frame; its gate is that length less GateCut, at least MinGate.
        /// </summary>
        public void AddPianoRollNote(int NoteNumber, List<byte> LengthData, int GateCut, int MinGate, int StartNote = 0)
        {
            // Records only in the timing pass and only for the BGM (SoundId 0), not for sound
            // effects.
            if (!GetTimeCompile || SoundId > 0)
                return;
            // A null length counts as 0. Because SetNoteLength has already added the note's
            // frames, GetFrame() - Length is the frame where the note began.
            int Length = LengthData == null ? 0 : LengthData.Sum(b => b);
            PianoRollNotes.Add(new PianoRollNote
            {
                Track = TrackIndex,
                NoteNumber = NoteNumber,
                StartNote = StartNote,
                StartPoint = GetFrame() - Length,
                GateTime = Math.Max(Length - GateCut, MinGate),
            });
        }

        /// <summary>
        /// コンパイルログに行番号付きで追加する。各パスで呼ばれるため最終パスのみ記録する。
        /// </summary>
        public void AddInfoText(string Text)
        {
            if (!PreCompile)
                InfoText.Add(LineNumber + " 行目 : " + Text);
        }

        public void SetRandomSeed(int Seed)
        {
            // A seed of 0 gives a time-seeded generator; any other seed makes the random values
            // repeat from compile to compile.
            RandomParam = Seed == 0 ? new Random() : new Random(Seed);
        }
    }
}
