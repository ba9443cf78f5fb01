/*
 * Drives the MML compiler classes directly on one shared Core and checks the frames and bytes they
 * produce and the errors they report. The constructor sets up what Compiler would otherwise
 * provide: a CompileVoice on the Core, the first address after the song header, and sixteen empty
 * voice slots. Track wraps text lines in the line-numbered form the compiler reads, opens the
 * track with StartTrack and hands it to the rhythm or melodic compiler by its index. TrackData
 * then finds the track's bytes through the offset in its header slot. Definitions go through
 * CompileVoice.Registration, whose second argument is a 0-based line index.
 */
using System.Linq;
using evveto;
using Xunit;

namespace Evveto.Tests
{
    /// <summary>
    /// The compiler classes as the program joins them: definitions through CompileVoice, one track
    /// through CompileMML or CompileRhythmMML on a Core holding that track's text.
    /// </summary>
    public class CompileTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on a fresh Core; only
        /// tests that call Track twice share state between compiles.
        /// </summary>
        private readonly Core c = new Core();
        private readonly CompileVoice cv;

        public CompileTests()
        {
            cv = new CompileVoice(c);
            // the 12-byte song header that Compiler.CompileTracks reserves
            c.Address = 12;
            // One slot per voice number 0 to 15 must exist before a definition such as @3 can
            // store into VoiceData[3].
            for (int i = 0; i < 16; i++)
            {
                c.VoiceData.Add(new byte[0]);
                c.VoiceDataUsePM.Add(0);
                c.VoiceDataUseHENVHarfVolume.Add(false);
            }
        }

        // Each line is preceded by '\0' and its 4-digit line number, as SetPlayLine reads it.
        private void Track(int TrackIndex, params string[] Lines)
        {
            c.TrackIndex = TrackIndex;
            // Lines "C" and "V16 C" become "\00001C\00002V16 C", which is how an error in the
            // second line reads back as LineNumber 2.
            c.LineBuffer = string.Concat(Lines.Select((l, i) => "\0" + (i + 1).ToString("D4") + l));
            // StartTrack runs before the compile so the track's offset is already in its header
            // slot; track 0 is the rhythm track and goes to CompileRhythmMML.
            c.StartTrack(false);
            if (TrackIndex == 0)
                new CompileRhythmMML(c).Compile();
            else
                new CompileMML(c).Compile();
        }

        // The track's bytes, from the offset StartTrack wrote into its header slot.
        private byte[] TrackData(int TrackIndex, int Count)
        {
            // The header slot is a little-endian 16-bit offset, so track 2 reads bytes 4 (low) and
            // 5 (high).
            return c.BGMData.Skip(c.BGMData[TrackIndex * 2] + c.BGMData[TrackIndex * 2 + 1] * 256).Take(Count).ToArray();
        }

        [Fact]
        public void VoiceDefinitionRegistersItsData()
        {
            cv.Registration("@3=FEDCBA98L7", 4, '@', true);

            Assert.Null(c.Message);
            Assert.True(c.RegisteredVoice[3]);
            Assert.Equal(5, c.RegisteredVoiceLineNumber[3]);
            Assert.NotEmpty(c.VoiceData[3]);
        }

        [Fact]
        public void NotesRestsOctaveLengthAndTempoGiveFramesAndBytes()
        {
            // At T120 a quarter note is 30 frames: C is a quarter (30), D an eighth (15), R4 30,
            // and E16. is 7.5 + 3.75.
            Track(1, "T120 O5 C L8 D R4 >E16.");

            Assert.Null(c.Message);
            // 30 + 15 + 30 + 11.25 frames; the quarter frame is carried
            Assert.Equal(86, c.TrackFrame[1, 0]);
            // O5 C is written as 49; D is two above it, and > raises E by an octave (12) on top of
            // its 4 above C.
            int Note = 12 * 4 + 1;
            Assert.Equal(new byte[] { 0x70, (byte)Note, 30, (byte)(Note + 2), 15, 0, 30, (byte)(Note + 12 + 4), 11 },
                TrackData(1, 9));
        }

        [Fact]
        public void LongNotesAreSplitInto255FrameChunks()
        {
            // At T60 a quarter note is 60 frames, so each whole note is 240 and the tie makes 480.
            Track(1, "T60 C1^1");

            Assert.Equal(480, c.TrackFrame[1, 0]);
            // Skip(2) steps past 0x70 and the note byte; the 480 frames are written as 255
            // followed by 225.
            Assert.Equal(new byte[] { 255, 225 }, TrackData(1, 4).Skip(2));
        }

        [Fact]
        public void RhythmTrackPlaysADefinedCode()
        {
            // Rhythm code B has to be registered before the rhythm track uses it; it is written as
            // byte 32.
            cv.Registration("@R:B=N5 V15,V12", 0, '@', true);
            Track(0, "T120 B8 R8 B");

            Assert.Null(c.Message);
            Assert.True(c.UseRhythmVoice[0]);
            // B8 (15) + R8 (15) + B at the default quarter (30) = 60.
            Assert.Equal(60, c.TrackFrame[0, 0]);
            Assert.Equal(new byte[] { 32, 15, 0, 15, 32, 30 }, TrackData(0, 6));
        }

        [Fact]
        public void RepeatCountsItsFramesForEveryPass()
        {
            c.GetTimeCompile = true;
            // Three passes give C D E, C D E, then C D, because the last pass leaves at the /,
            // which makes 8 quarters.
            Track(1, "T120 [C D / E]3");
            Assert.Equal(30 * 8, c.TrackFrame[1, 0]);

            // driver repeats keep the body once and count it in RepeatEnd
            c.GetTimeCompile = false;
            c.PreCompile = true;
            Track(1, "T120 [C D / E]3");
            Assert.Null(c.Message);
            Assert.Equal(30 * 8, c.TrackFrame[1, 0]);
        }

        [Fact]
        public void LoopPointSetsBeforeLoopFrameAndAddress()
        {
            // C before @L is 30 frames, and D and E after it make 60, so TrackFrame holds only the
            // frames from the loop point on.
            Track(2, "T120 C @L D E");

            Assert.Equal(30, c.BeforeLoopFrame[2, 0]);
            Assert.Equal(60, c.TrackFrame[2, 0]);
            // BGMData[4] is the low byte of track 2's offset; the loop address is 3 bytes in,
            // right after the 0x70, note and length bytes of C.
            Assert.Equal(3, c.LoopAddress[2] - c.BGMData[4]);
            // Bit 0 of header byte 11 is clear for a looping song; SongTests expects it set when
            // no track loops.
            Assert.Equal(0, c.BGMData[11] & 1);
        }

        [Fact]
        public void ValueOutOfRangeGivesTheRangeNotice()
        {
            // V accepts 0 to 15, so 16 is one past the top; the error sits on the second line.
            Track(1, "C", "V16 C");

            Assert.Contains("0 ～ 15", c.Message);
            Assert.Equal("V16", c.ErrorString);
            Assert.Equal(2, c.LineNumber);
        }

        [Fact]
        public void BadCharacterIsAGrammarError()
        {
            // The ! is on the third line, and that line is the one reported.
            Track(1, "C D", "E", "F ! G");

            Assert.NotNull(c.Message);
            Assert.Equal(3, c.LineNumber);
        }

        [Fact]
        public void UndefinedRhythmCodeAndEnvelopeAreRefused()
        {
            Track(0, "B");
            Assert.Contains("リズム音色が定義されていません", c.Message);
            Assert.Equal("B", c.ErrorString);

            // Message is cleared so that the next check cannot pass on the first error.
            c.Message = null;
            // No envelope 3 is registered on this Core.
            Track(1, "@N3 C");
            Assert.NotNull(c.Message);
        }

        [Fact]
        public void UnclosedRepeatIsAnError()
        {
            c.GetTimeCompile = true;
            Track(1, "[C D");

            Assert.NotNull(c.Message);
            Assert.Equal("[", c.ErrorString);
        }

        [Fact]
        public void RepeatCountGivenTwiceIsAnError()
        {
            c.GetTimeCompile = true;
            // The count is given both after [ and after ].
            Track(1, "[3 C]2");

            Assert.Equal("リピート回数が重複指定されています。", c.Message);
        }

        [Fact]
        public void LengthSequenceFramesDotsAndTiesFollowTheRules()
        {
            // L8,16 cycles and starts again after its end; %10 is frames; the half frame of the 16th is carried
            Track(1, "T120 L8,16 C D C%10 D4. E4^8 F");

            Assert.Null(c.Message);
            // L8 gives 15, 16 gives 7.5 (7 kept, the half carried), %10 gives 10, D4. and E4^8
            // each give 30 + 15, and F is back at 8 (15); the total is 137.5, counted as 137.
            Assert.Equal(15 + 7 + 10 + 45 + 45 + 15, c.TrackFrame[1, 0]);
        }

        [Fact]
        public void KeySignatureShiftsItsNotes()
        {
            Track(1, "KS-BE B E F");

            // The default octave is 4, where B, E and F are 48, 41 and 42; KS-BE lowers B and E by
            // one.
            Assert.Equal(new byte[] { 0x70, 48 - 1, 30, 41 - 1, 30, 42, 30 }, TrackData(1, 7));
        }

        [Fact]
        public void GateTimeForANoteCountGoesBackToTheFixedGate()
        {
            Track(1, "@Q%5 C @Q3,1 C C");

            // A2 n subtracts frames from each note, AA n fixes its gate time
            Assert.Equal(new byte[] { 0xa2, 3, 37, 30, 0xaa, 5 }, TrackData(1, 11).Skip(5));
        }

        [Fact]
        public void UnknownAtCommandIsNamed()
        {
            Track(1, "C @X");

            Assert.Equal("@X", c.ErrorString);
        }

        [Fact]
        public void SequenceDefinitionReadsToTheEndOfTheLine()
        {
            // 255 closes the sequence data.
            cv.Registration("VS1=15,14,13", 0, 'V', true);

            Assert.Null(c.Message);
            Assert.True(c.RegisteredVolumeSequence[1]);
            Assert.Equal(new[] { 15, 14, 13, 255 }, c.VolumeSequenceData[1]);
        }

        [Fact]
        public void RepeatExpansionStopsAtTheEscapeOnTheLastPass()
        {
            c.GetTimeCompile = true;
            // C D runs twice and then C alone (5 notes), [E]0 plays nothing, and F adds one: 6
            // quarters.
            Track(1, "T120 [C / D]3 [E]0 F");

            Assert.Null(c.Message);
            Assert.Equal(6 * 30, c.TrackFrame[1, 0]);
        }

        [Fact]
        public void AdsrEnvelopeEndsWithItsLastLevel()
        {
            cv.Registration("@E1=31,0,0,15", 0, '@', true);

            Assert.Equal(new byte[] { 7, 15, 241 }, c.VoiceData[1]);
        }

        [Fact]
        public void SingleLevelBeforeACommandIsCountedAndHeld()
        {
            cv.Registration("@P5=1,2", 0, '@', true);
            // @P5 and voice 1 are registered before voice 2, which refers to @P5.
            cv.Registration("@1=FL8R8R", 1, '@', true);
            cv.Registration("@2=8@P5", 2, '@', true);

            Assert.Equal(new byte[] { 15, 8, 160, 8, 160, 244 }, c.VoiceData[1]);
            Assert.Equal(new byte[] { 162, 0, 8, 162, 6, 8, 241 }, c.VoiceData[2]);
        }

        [Fact]
        public void LevelBeforeHoldOrVIIsWrittenOnce()
        {
            cv.Registration("@1=FF:3", 0, '@', true);
            cv.Registration("@2=FFVI1E", 1, '@', true);

            // F for one frame, then F held for 3
            Assert.Equal(new byte[] { 15, 47, 241 }, c.VoiceData[1]);
            Assert.Equal(new byte[] { 165, 0, 31, 165, 1, 14, 241 }, c.VoiceData[2]);
        }

        [Fact]
        public void LevelOffsetCopiesCommandParameters()
        {
            cv.Registration("@M6=1,2,3,0", 0, '@', true);
            // @M6 has to be registered before voice 1 can use it.
            cv.Registration("@1=FI-1@M6FFFF", 1, '@', true);

            Assert.Equal(new byte[] { 14, 162, 39, 13, 12, 11 }, c.VoiceData[1].Take(6));
        }

        [Fact]
        public void SeparatorsMayHaveBlanksOnBothSides()
        {
            cv.Registration("@P9=1 , 2 | 3", 0, '@', true);
            cv.Registration("VS9=15 , 14", 1, 'V', true);

            Assert.Null(c.Message);
            // The blanks around , and | change nothing in the stored data.
            Assert.Equal(new byte[] { 1, 255, 254, 253, 128, 2 }, c.PitchEnvelopeData[9]);
            Assert.Equal(new[] { 15, 14, 255 }, c.VolumeSequenceData[9]);
        }

        [Fact]
        public void BadSecondParameterOfAnEnvelopeInAVoiceKeepsItsLine()
        {
            cv.Registration("@P5=1,2", 0, '@', true);
            // Line index 1 is reported as ErrorLine 2.
            cv.Registration("@1=F@P5,3", 1, '@', true);

            Assert.NotNull(c.Message);
            Assert.Equal(2, c.ErrorLine);
        }
    }
}
