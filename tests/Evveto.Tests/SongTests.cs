/*
 * Runs whole songs through Compiler without its form. Compile builds a Compiler around a fresh
 * Core and its three sub-compilers, splits the text into lines and lets TrackSeparete sort
 * headers, definitions and track lines. It then calls CompileTracks three times: a timing pass, a
 * pre-compile pass and the final pass. It stops at the first message and leaves the Core in c for
 * the assertions, which read frames, jump times, header bytes or error lines. The include test and
 * the pitch viewer test build their objects themselves.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using evveto;
using Xunit;

namespace Evveto.Tests
{
    /// <summary>
    /// Compiler's track logic as Compile joins it: TrackSeparete, then the compile passes. Compile
    /// itself reads the voice editors off the form, whose class cannot load under Mono.
    /// </summary>
    public class SongTests
    {
        /// <summary>
        /// Replaced on each Compile call, so a test that compiles twice sees only the second song's
        /// state.
        /// </summary>
        private Core c;

        private void Compile(string Text, int TargetIndex = -1, int TargetLineNumber = 0, bool SoloPlay = false)
        {
            var Compiler = new Compiler(null);
            c = Compiler.c = new Core();
            Compiler.cv = new CompileVoice(c);
            Compiler.cm = new CompileMML(c);
            Compiler.cr = new CompileRhythmMML(c);
            // Presets are enabled so that voices can use @M0 and @P1 without defining them.
            Compiler.cv.EnablePitchEnvelopePreset();
            for (int i = 0; i < 16; i++)
            {
                c.VoiceData.Add(new byte[0]);
                c.VoiceDataUsePM.Add(0);
                c.VoiceDataUseHENVHarfVolume.Add(false);
            }
            List<string> Lines = Text.Split('\n').ToList();
            // Holds each line's length after Split has removed the \n, so "1 C\n2 D" gives 3 and
            // 3.
            c.LinesIndex = Lines.Select(l => l.Length).ToList();
            // TargetIndex and TargetLineNumber place the caret as a column within a 0-based line;
            // tests without a caret keep the defaults.
            Compiler.TrackSeparete(Lines, TargetIndex, TargetLineNumber, SoloPlay, false);
            if (c.Message != null)
                return;
            // Sized from the rhythm codes that TrackSeparete stored, before any pass runs.
            c.RhythmVolume = new int[c.StoreRhythmCode.Length];
            // The flags set the pass order: timing (both flags set), pre-compile (PreCompile
            // only), then final (neither).
            c.PreCompile = true;
            c.GetTimeCompile = true;
            Compiler.CompileTracks();
            if (c.Message != null)
                return;
            c.GetTimeCompile = false;
            Compiler.CompileTracks();
            if (c.Message != null)
                return;
            c.PreCompile = false;
            Compiler.CompileTracks();
        }

        [Fact]
        public void SongWithAllTracksCompiles()
        {
            // #TEMPO 150 makes a quarter 24 frames: B4 B4 gives 48, $A (C D E) before @L gives 72,
            // and F after it gives 24.
            Compile("#TEMPO 150\n@1=FFEEDDCCL8\n@R:B=N5 V15,V12\n$A=CDE\nR B4 B4\n1 @1 O5 $A @L F\n23 L8 C D");

            Assert.Null(c.Message);
            Assert.Equal(48, c.TrackFrame[0, 0]);
            Assert.Equal(24, c.TrackFrame[1, 0]);
            Assert.Equal(72, c.BeforeLoopFrame[1, 0]);
            // -1 marks a track with no loop point.
            Assert.Equal(-1, c.BeforeLoopFrame[2, 0]);
            // looping song; its definitions block (header slot 4) holds rhythm voice B, voice 0 (tracks 2
            // and 3 have no @) and voice 1, each as number, length, data
            Assert.Equal(0, c.BGMData[11] & 1);
            // The offset of the definitions block is little-endian in bytes 8 and 9.
            int Define = c.BGMData[8] + c.BGMData[9] * 256;
            Assert.Equal(16, c.BGMData[Define]);
            // Each entry is skipped by its two leading bytes plus its stated length.
            Define += 2 + c.BGMData[Define + 1];
            Assert.Equal(0, c.BGMData[Define]);
            Define += 2 + c.BGMData[Define + 1];
            Assert.Equal(1, c.BGMData[Define]);
            Assert.Equal(c.VoiceData[1], c.BGMData.Skip(Define + 2).Take(c.BGMData[Define + 1]));
        }

        [Fact]
        public void JumpMarkerSetsItsTimeAndTracks()
        {
            // J2 comes after two quarters at T120 (60 frames), which is stored in seconds at 59.94
            // frames per second.
            Compile("1 T120 C C J2 D\n2 T120 C");

            Assert.Equal(60 / 59.94, c.JumpStartTime[2], 6);
            Assert.Equal(1, c.JumpStartLine[2]);
            Assert.True(c.UseJump);
            Assert.True(c.SetJumpNumber[1, 2]);
            // Only the track that holds J2 is marked.
            Assert.False(c.SetJumpNumber[2, 2]);
        }

        [Fact]
        public void SoundEffectIsCompiledIntoSEDataAndItsUsePatched()
        {
            // Effect 3 is the only effect, so it sits at offset 0 in SEData.
            Compile("!S3=2 O5 C16 D16\n1 C !S3 D");

            Assert.Null(c.Message);
            Assert.Equal(0, c.SEAddress[3]);
            Assert.NotNull(c.SEData);
            int Use = c.SEUseAddress.Single();
            Assert.Equal(0xac, c.BGMData[Use]);
            // the operand is the effect's offset from the song start
            Assert.Equal(c.Address, c.BGMData[Use + 1] + c.BGMData[Use + 2] * 256);
        }

        [Fact]
        public void PlayFromCursorStartsAtTheCaretLine()
        {
            // Column 4 of the second line is F, so C D E (90 frames) come before it; slot 6 holds
            // the caret start, and JumpStartLine is 1-based.
            Compile("1 T120 C D\n1 E F G", 4, 1);

            Assert.Equal(60 / 59.94 + 30 / 59.94, c.JumpStartTime[6], 6);
            Assert.Equal(2, c.JumpStartLine[6]);
        }

        [Fact]
        public void ErrorNamesItsLine()
        {
            Compile("1 C D\n\n2 E\n1 V99 C");

            Assert.Contains("0 ～ 15", c.Message);
            Assert.Equal(4, c.ErrorLine);
        }

        [Fact]
        public void CommentsAreIgnored()
        {
            // Only C, D and E survive the comments: 90 frames.
            Compile("1 C ; V99\n1 D // V99\n/* 1 V99\n V99 */ 1 E");

            Assert.Null(c.Message);
            Assert.Equal(90, c.TrackFrame[1, 0]);
        }

        [Fact]
        public void MacroErrorsAreReported()
        {
            Compile("1 C $Z");
            Assert.Contains("Z", c.Message);
            Assert.Equal(1, c.ErrorLine);

            // A calls B and B calls A.
            Compile("$A=C $B\n$B=D $A\n1 $A");
            Assert.Contains("相互呼び出し", c.Message);
        }

        [Fact]
        public void HeaderErrorsNameTheirLine()
        {
            Compile("1 C\n#NOSUCH 1");
            Assert.NotNull(c.Message);
            Assert.Equal(2, c.ErrorLine);

            // Tempo accepts 1 to 999.
            Compile("#TEMPO 1000\n1 C");
            Assert.Contains("1 ～ 999", c.Message);
        }

        [Fact]
        public void UndefinedSoundEffectIsRefused()
        {
            Compile("1 C\n1 !S5");

            Assert.Equal("5 番の効果音は定義されていません。", c.Message);
            Assert.Equal(2, c.ErrorLine);
        }

        [Fact]
        public void MultiLineStatementKeepsItsLines()
        {
            Compile("1 { C D\n E V99 }");

            Assert.Equal(2, c.ErrorLine);
            Assert.Equal(1, c.MultiLineStartLine[2]);
        }

        [Fact]
        public void CursorSoloPlaysOnlyTheCaretLineTracks()
        {
            // The caret is on the "23" line, so only tracks 2 and 3 are enabled, and track 1 is
            // also muted.
            Compile("1 C\n23 D E", 4, 1, true);

            Assert.Equal(new[] { false, false, true, true }, c.TrackEnable);
            Assert.True(c.Mute[1]);
        }

        [Fact]
        public void TrackReverseSwapsTracks()
        {
            // Track 1 "C" is 30 frames and track 2 "C C" is 60, and the assertions find them
            // swapped.
            Compile("#TRACK-REV 1,2\n1 C\n2 C C");

            Assert.Equal(new[] { 1, 2 }, c.ReverseTrack);
            Assert.Equal(60, c.TrackFrame[1, 0]);
            Assert.Equal(30, c.TrackFrame[2, 0]);
        }

        [Fact]
        public void IncludedVoiceFileGivesVoiceDefinitions()
        {
            string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Dir);
            // Sixteen identical lines; the file name is resolved beside MMLFilePath, and song.mml
            // itself is never created.
            File.WriteAllText(Path.Combine(Dir, "v.ndv"), string.Concat(Enumerable.Repeat("1,2,FED\n", 16)));
            var Compiler = new Compiler(null) { c = new Core() };
            Compiler.cv = new CompileVoice(Compiler.c);
            Compiler.c.MMLFilePath = Path.Combine(Dir, "song.mml");

            // The text is only a header line, and no compile pass runs.
            Compiler.TrackSeparete(new List<string> { "#INCLUDE-VOICE v.ndv" }, -1, 0, false, false);

            Assert.Equal(16, Compiler.c.VoiceMMLFromFile.Count);
            Assert.Equal("@0=FLED", Compiler.c.VoiceMMLFromFile[0]);
            Directory.Delete(Dir, true);
        }

        [Fact]
        public void InformationAndFrameAnalysisAreWrittenOnTheFinalPass()
        {
            Compile("1 T120 C @I D @F3 E8 F");

            Assert.Null(c.Message);
            Assert.Contains(c.ParameterText, l => l.Contains("トラック 1") && l.Contains("30フレーム目"));
            Assert.Contains("%15", c.FrameAnalyzeText[1]);
        }

        [Fact]
        public void PresetEnvelopesCanBeUsedInAVoice()
        {
            Compile("@1=FF@M0EE\n@2=FF@P1EE\n1 @1 C @2 D");

            Assert.Null(c.Message);
        }

        [Fact]
        public void RelativePitchNumberStartsFromTheTableOnEveryPass()
        {
            // o4c is 428
            Compile("1 @NO4C=+5 C");

            // Index 36 is O4 C. The three passes each apply +5; adding it to the previous pass's
            // result would give 443 instead of 433.
            Assert.Equal(433, c.PitchTable[36]);
        }

        [Fact]
        public void CursorBeforeTheTrackNameStartsAtTheLine()
        {
            // Column 0 of line index 1 lies before the track name R, and playback starts at that
            // line, reported as 2.
            Compile("@R:B=V15\nR T120 B4 B4\n1 T120 C C", 0, 1);
            Assert.Null(c.Message);
            Assert.Equal(2, c.JumpStartLine[6]);

            Compile("1 C\n  1 T120 D E", 0, 1);
            Assert.Null(c.Message);
            // The first line's C, at the default tempo, takes 30 frames before the indented line.
            Assert.Equal(30 / 59.94, c.JumpStartTime[6], 6);
        }

        [Fact]
        public void ErrorInTheTimingPassKeepsItsLine()
        {
            Compile("@R:B=V15\n1 C\n\nR B\n1 V99");

            Assert.Equal(5, c.ErrorLine);
        }

        [Fact]
        public void LoopInASoundEffectLeavesTheSongUnlooped()
        {
            // Only the effect has @L; no song track loops, so bit 0 of byte 11 is set.
            Compile("!S1=1 C @L D\n1 C D !S1");

            Assert.Null(c.Message);
            Assert.Equal(1, c.BGMData[11] & 1);
        }

        [Fact]
        public void JumpInARepeatMarksTheFirstPass()
        {
            // J1 follows C on the first pass (30 frames) and X follows C D (60); later passes do
            // not move them.
            Compile("1 T120 [C J1 D J=\"X\"]2");
            Assert.Equal(30 / 59.94, c.JumpStartTime[1], 6);
            Assert.Equal(60 / 59.94, c.SeekMarker["X"], 6);

            // Even with @RM1 before the repeat, J1 stays at the first pass.
            Compile("1 T120 @RM1 [C J1 D]2");
            Assert.Equal(30 / 59.94, c.JumpStartTime[1], 6);
        }

        [Fact]
        public void MacroOneBlankAfterAnotherGetsItsOwnSpan()
        {
            // $A$B with no blank between still gives two spans, so four points are listed in order
            // of use.
            Compile("$A=C D E\n$B=C D\n1 $A $B $A$B");

            Assert.Equal(new[] { "A", "B", "A", "B" }, c.MacroPoint.Select(p => p.Name));
        }

        [Fact]
        public void InformationShowsRhythmVolumesAsWritten()
        {
            // V12 sets both codes, VB10 sets B, and V+1 raises both, giving B 11 and S 13.
            Compile("@R:B=V15\n@R:S=V15\nR V12 VB10 V+1 @I B4");

            Assert.Contains(c.ParameterText, l => l.Contains("VB11 VS13"));
        }

        [Fact]
        public void PitchViewerShowsThePsgToneTable()
        {
            var Viewer = new PitchViewer();

            // o4a is 440 Hz: 1789772.5 / 16 / 440
            Assert.Equal("254", Viewer.Pitch[45].Text);
            // Index 0 is 45 semitones below A 440, about 32.70 Hz, and 1789772.5 / 16 / 32.70 ≈
            // 3420.
            Assert.Equal("3420", Viewer.Pitch[0].Text);
        }

        [Fact]
        public void SampleSongCompiles()
        {
            // \r is removed because Compile splits on \n only.
            Compile(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "sample", "sample.mml")).Replace("\r", ""));

            Assert.Null(c.Message);
            // All four tracks must have a loop point and a positive frame count.
            Assert.All(Enumerable.Range(0, 4), t => Assert.True(c.BeforeLoopFrame[t, 0] >= 0 && c.TrackFrame[t, 0] > 0));
        }
    }
}
