using System.Collections.Generic;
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
        private Core c;

        private void Compile(string Text, int TargetIndex = -1, int TargetLineNumber = 0)
        {
            var Compiler = new Compiler(null);
            c = Compiler.c = new Core();
            Compiler.cv = new CompileVoice(c);
            Compiler.cm = new CompileMML(c);
            Compiler.cr = new CompileRhythmMML(c);
            for (int i = 0; i < 16; i++)
            {
                c.VoiceData.Add(new byte[0]);
                c.VoiceDataUsePM.Add(0);
                c.VoiceDataUseHENVHarfVolume.Add(false);
            }
            List<string> Lines = Text.Split('\n').ToList();
            c.LinesIndex = Lines.Select(l => l.Length).ToList();
            Compiler.TrackSeparete(Lines, TargetIndex, TargetLineNumber, false, false);
            if (c.Message != null)
                return;
            c.RhythmVolume = new int[c.StoreRhythmCode.Length];
            c.PreCompile = true;
            c.GetTimeCompile = true;
            Compiler.CompileTracks();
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
            Compile("#TEMPO 150\n@1=FFEEDDCCL8\n@R:B=N5 V15,V12\n$A=CDE\nR B4 B4\n1 @1 O5 $A @L F\n23 L8 C D");

            Assert.Null(c.Message);
            Assert.Equal(48, c.TrackFrame[0, 0]);
            Assert.Equal(24, c.TrackFrame[1, 0]);
            Assert.Equal(72, c.BeforeLoopFrame[1, 0]);
            Assert.Equal(-1, c.BeforeLoopFrame[2, 0]);
        }

        [Fact]
        public void JumpMarkerSetsItsTimeAndTracks()
        {
            Compile("1 T120 C C J2 D\n2 T120 C");

            Assert.Equal(60 / 59.94, c.JumpStartTime[2], 6);
            Assert.Equal(1, c.JumpStartLine[2]);
            Assert.True(c.UseJump);
            Assert.True(c.SetJumpNumber[1, 2]);
            Assert.False(c.SetJumpNumber[2, 2]);
        }

        [Fact]
        public void SoundEffectIsCompiledIntoSEDataAndItsUsePatched()
        {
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
            Compile("1 C ; V99\n1 D // V99\n/* 1 V99\n V99 */ 1 E");

            Assert.Null(c.Message);
            Assert.Equal(90, c.TrackFrame[1, 0]);
        }
    }
}
