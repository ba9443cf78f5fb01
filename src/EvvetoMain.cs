/*
 * Links the compiled song data in this.Compiler.c to the editors and to exported files, and keeps
 * the surrounding UI in step with it. During playback SetPlayTrack finds the current line of each
 * of four tracks, and SetTrackColor and SetTrackColorSub mark it by adding LineColorizer
 * transformers to Editor. SetSyntaxHighlight rebuilds the editors' transformer list from scratch,
 * which is why ResetTrackColor and SetColor both end up calling it. The Make* methods turn
 * BGMData, VoiceBinData and SEData into byte images that BinarySave writes out. The other methods
 * handle the information panel, fonts, colours, window placement, the stop position and the
 * temp-file copy of the open MML text.
 */
namespace evveto
{
    using AvalonEditB;
    using AvalonEditB.Highlighting;
    using AvalonEditB.Highlighting.Xshd;
    using AvalonEditB.Rendering;
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Windows.Media;
    using System.Xml;

    public partial class Evveto : Form
    {
        /// <summary>
        /// PlayHighlightSpan works as a skip counter: the work runs only once the incremented value
        /// reaches 1, and it is then set back to 0. A value set below 0 elsewhere therefore delays
        /// the update by that many calls, and otherwise every call runs.
        /// </summary>
        private void SetPlayTrack()
        {
            this.PlayHighlightSpan++;
            if (this.PlayHighlightSpan < 1)
            {
                return;
            }
            this.PlayHighlightSpan = 0;
            string pl = "";
            // Track index 0 is shown as "R" and 1 to 3 as "1" to "3", matching the "R123" lookup
            // below. lc stays 0 for a track with no timed lines.
            for(int x = 0; x < 4; x++)
            {
                int lc = 0;
                if (this.Compiler.c.LinePlayTime[x].Count > 0)
                {
                    // Shows the last line whose time has been reached, so after a jump, a cursor
                    // start or a seek the right line shows at once; before the first line's time
                    // (index -1) the first line is shown.
                    this.PlayLineIndex[x] = this.Compiler.c.LinePlayTime[x].FindLastIndex(Time => Time <= this.PlayTime + this.PlayTimeOffset);
                    lc = this.Compiler.c.LinePlayLineNumber[x][Math.Max(this.PlayLineIndex[x], 0)];
                }
                // Only a change of line costs work: the old line is coloured with colour 2 and the
                // new one with colour 1. What SetTrackColor returns (-1 for out-of-range lines) is
                // what gets remembered.
                if (lc != this.PastPlayTrackLine[x])
                {
                    this.SetTrackColor(x, this.PastPlayTrackLine[x], 2);
                    lc = this.SetTrackColor(x, lc, 1);
                    this.PastPlayTrackLine[x] = lc;
                }
                if (this.VisiblePlayLine)
                {
                    pl += "R123"[x] + ":" + (lc > 0 ? lc.ToString("D4") : "----") + " ";
                }
            }
            if (this.VisiblePlayLine)
            {
                this.PlayLineLabel.Text = pl;
            }
        }

        /// <summary>
        /// Lines of 100000 or more are not coloured and give -1. Lines of 0 or below are not
        /// coloured but are returned unchanged. Any other line gets a colorizer and is returned as
        /// is.
        /// </summary>
        public int SetTrackColor(int TrackNumber, int LineNumber, int ColorNumber = 1)
        {
            if (LineNumber >= 100000)
            {
                return -1;
            }
            if (LineNumber > 0)
            {
                this.SetTrackColorSub(LineNumber, ColorNumber);
            }

            return LineNumber;
        }

        /// <summary>
        /// Clearing TrackHighlight alone would leave the colorizers drawing in the view.
        /// SetSyntaxHighlight empties both editors' LineTransformers, so it takes them out of the
        /// view as well.
        /// </summary>
        public void ResetTrackColor()
        {
            if (this.Compiler.c == null)
            {
                return;
            }
            this.TrackHighlight.Clear();
            this.SetSyntaxHighlight();
        }

        /// <summary>
        /// Each call adds one more transformer. They build up in TrackHighlight and in Editor's
        /// view until SetSyntaxHighlight clears LineTransformers.
        /// </summary>
        public void SetTrackColorSub(int LineNumber, int ColorNumber = 0)
        {
            this.TrackHighlight.Add(new LineColorizer(this, LineNumber, ColorNumber));
            this.Editor.TextArea.TextView.LineTransformers.Add(this.TrackHighlight.Last());
        }

        /// <summary>
        /// f is the byte count taken from the start of BGMData. It is the song size, plus the SE
        /// size when SE data exists and has no absolute address, so BGMData must hold at least f
        /// bytes. The 7-byte header is a 0xFE marker, a zero word, f as a little-endian word
        /// (0x1234 becomes 0x34, 0x12) and a zero word.
        /// </summary>
        public byte[] MakeBsaveFile()
        {
            int f = this.Compiler.c.Address + (this.Compiler.c.SEData != null && this.Compiler.c.SEAddressAbsolute == 0 ? this.Compiler.c.SEData.Length : 0);

            byte[] prefix = new byte[]
            {
                0xfe,
                0x00, 0x00,
                (byte)(f & 0b11111111), (byte)((f / 256) & 0b11111111),
                0x00, 0x00,
            };
            byte[] output = new byte[prefix.Length + f];
            Array.Copy(prefix, output, prefix.Length);

            Array.Copy(this.Compiler.c.BGMData, 0, output, prefix.Length, f);

            return output;
        }

        /// <summary>
        /// The header holds the start address and the last address, e = start + length - 1. For
        /// example, start 0xC000 with 256 bytes gives e = 0xC0FF, written as 0xFF, 0xC0.
        /// </summary>
        public byte[] MakeBsaveDefineFile()
        {
            int e = this.Compiler.c.DefineAddressAbsolute + this.Compiler.c.VoiceBinData.Length - 1;
            byte[] prefix = new byte[]
            {
                0xfe,
                (byte)(this.Compiler.c.DefineAddressAbsolute & 0b11111111), (byte)((this.Compiler.c.DefineAddressAbsolute / 256) & 0b11111111),
                (byte)(e & 0b11111111), (byte)((e / 256) & 0b11111111),
                0x00, 0x00,
            };
            byte[] output = new byte[prefix.Length + this.Compiler.c.VoiceBinData.Length];
            Array.Copy(prefix, output, prefix.Length);

            Array.Copy(this.Compiler.c.VoiceBinData, 0, output, prefix.Length, this.Compiler.c.VoiceBinData.Length);

            return output;
        }
        /// <summary>
        /// With no absolute SE address, a lookup table is put in front of SEData. It holds a count
        /// byte, then one little-endian word for each non-negative SEAddress entry, shifted by the
        /// table length so it points into the combined block. For example, entries {0, -1, 40} give
        /// a count of 2, a table length of 5, and words 5 and 45. The count is cast to a byte, so
        /// it only holds up to 255.
        /// </summary>
        public byte[] MakeBsaveSEFile()
        {
            byte[] SEData = this.Compiler.c.SEData;
            if (this.Compiler.c.SEAddressAbsolute == 0)
            {
                int SECount = 0;
                foreach (int se in this.Compiler.c.SEAddress)
                {
                    if (se >= 0)
                    {
                        SECount++;
                    }
                }
                int table_length = SECount * 2 + 1;
                byte[] table = new byte[table_length];
                table[0] = (byte)SECount;
                int tl = 1;
                foreach (int se in this.Compiler.c.SEAddress)
                {
                    if (se >= 0)
                    {
                        int se_d = se + table_length;
                        table[tl] = (byte)(se_d & 0b11111111); tl++;
                        table[tl] = (byte)((se_d / 256) & 0b11111111); tl++;
                    }
                }
                byte[] newSEData = new byte[this.Compiler.c.SEData.Length + table.Length];
                Array.Copy(table, 0, newSEData, 0, table.Length);
                Array.Copy(this.Compiler.c.SEData, 0, newSEData, table.Length, this.Compiler.c.SEData.Length);
                SEData = newSEData;
            }
            // In the table case SEAddressAbsolute is 0, so the header starts at 0 and ends at the
            // combined length - 1.
            int e = this.Compiler.c.SEAddressAbsolute + SEData.Length - 1;
            byte[] prefix = new byte[]
            {
                0xfe,
                (byte)(this.Compiler.c.SEAddressAbsolute & 0b11111111), (byte)((this.Compiler.c.SEAddressAbsolute / 256) & 0b11111111),
                (byte)(e & 0b11111111), (byte)((e / 256) & 0b11111111),
                0x00, 0x00,
            };
            byte[] output = new byte[prefix.Length + SEData.Length];
            Array.Copy(prefix, output, prefix.Length);

            Array.Copy(SEData, 0, output, prefix.Length, SEData.Length);

            return output;
        }

        /// <summary>
        /// Builds a 16-byte prefix followed by a 40960-byte area. Song data starts at offset 16,
        /// and the driver file, minus its first 7 bytes, starts at offset 16 + 32768. So the driver
        /// must fit in the 8192 bytes left after that point, or Array.Copy throws.
        /// </summary>
        public byte[] MakeKSS(string EvvetoFile = null)
        {
            FileInfo fi = new FileInfo(this.AppPath + "driver\\EVVETO.BIN");

            byte[] ndpd = new byte[fi.Length];
            using (BinaryReader BINread = new BinaryReader(File.OpenRead(this.AppPath + "driver\\EVVETO.BIN")))
            {
                ndpd = BINread.ReadBytes((int)fi.Length);
            }

            byte[] prefix = new byte[]
            {
                0x4B, 0x53, 0x43, 0x43, 0x00, 0x40, 0x00, 0xA0,
                0x51, 0xC0, 0x09, 0xC0, 0x00, 0x00, 0x00, 0x04,
            };
            byte[] output = new byte[prefix.Length + 40960];
            Array.Copy(prefix, output, prefix.Length);

            if (EvvetoFile != null)
            {
                FileInfo ndpf = new FileInfo(EvvetoFile);

                // Reading at most 16391 bytes and then skipping the first 7 caps the copied data
                // at 16384 bytes.
                int lx = (int)ndpf.Length < 16391 ? (int)ndpf.Length : 16391;

                byte[] ndps = new byte[(int)ndpf.Length];
                using (BinaryReader BINread = new BinaryReader(File.OpenRead(EvvetoFile)))
                {
                    ndps = BINread.ReadBytes(lx);
                }
                Array.Copy(ndps, 7, output, prefix.Length, ndps.Length - 7);

                int pm = prefix.Length + 32768;
                Array.Copy(ndpd, 7, output, pm, ndpd.Length - 7);
            }
            else
            {
                Array.Copy(this.Compiler.c.BGMData, 0, output, prefix.Length, this.Compiler.c.BGMData.Length);

                if (this.Compiler.c.SEAddressAbsolute > 0 && this.Compiler.c.SEData != null)
                {
                    // Absolute addresses map into the area by subtracting 16384, so address 0x4000
                    // lands at offset 16, just after the prefix. The same mapping is used for
                    // voice data below.
                    Array.Copy(this.Compiler.c.SEData, 0, output, prefix.Length + this.Compiler.c.SEAddressAbsolute - 16384, this.Compiler.c.SEData.Length);
                }
                int pm = prefix.Length + 32768;
                Array.Copy(ndpd, 7, output, pm, ndpd.Length - 7);

                // The voice data is left out, with a warning, if it would overlap the song area or
                // the driver area; the image is still returned. For example, DefineAddressAbsolute
                // 0x8000 gives vaddr 16 + 16384 = 16400, which must be at least 16 + Address.
                if (this.Compiler.c.DefineAddressAbsolute > 0)
                {
                    int vaddr = prefix.Length + this.Compiler.c.DefineAddressAbsolute - 16384;
                    if (prefix.Length + this.Compiler.c.Address > vaddr)
                    {
                        MessageBoxHelper.Show("指定アドレスに音色データを配置できません。\n曲データの領域と重複しています。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return output;
                    }
                    if (vaddr + this.Compiler.c.VoiceBinData.Length >= pm && vaddr < pm + ndpd.Length)
                    {
                        MessageBoxHelper.Show("指定アドレスに音色データを配置できません。\nドライバの領域と重複しています。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return output;
                    }
                    Array.Copy(this.Compiler.c.VoiceBinData, 0, output, vaddr, this.Compiler.c.VoiceBinData.Length);
                }
            }
            return output;
        }

        /// <summary>
        /// File.Create overwrites any existing file of that name.
        /// </summary>
        public void BinarySave(string FileName, byte[] Data)
        {
            using (BinaryWriter BINwrite = new BinaryWriter(File.Create(FileName)))
            {
                BINwrite.Write(Data);
            }
        }

        /// <summary>
        /// Sets the glyph on both the main and the piano-roll stop buttons, so the two windows stay
        /// the same.
        /// </summary>
        private void SetPauseEnable()
        {
            Button_Stop.Text = this.PianoRollWindow.Button_Stop.Text = PauseButtonEnable ? "⏸\uFE0F" : "⏹";
            SubMenu_PauseEnable.Checked = PauseButtonEnable;
        }

        /// <summary>
        /// Clearing the transformers here also drops every track-highlight LineColorizer, so a
        /// caller must recolour play lines afterwards if it needs them. The definition is assembled
        /// from two files inside a SyntaxDefinition root.
        /// </summary>
        private void SetSyntaxHighlight()
        {
            Editor.TextArea.TextView.LineTransformers.Clear();
            Editor2.TextArea.TextView.LineTransformers.Clear();
            if (SyntaxHighlight)
            {
                try
                {
                    string readstr, ruleset;
                    // The file name is built from the two menu checks. For example, light mode
                    // plus note-only reads "mmllight_note.xshd", and neither reads "mml.xshd".
                    readstr = File.ReadAllText(this.AppPath + "xshd\\mml" + (SubMenu_LightMode.Checked ? "light" : "") + (SubMenu_NoteOnly.Checked ? "_note" : "") + ".xshd");
                    ruleset = File.ReadAllText(this.AppPath + "xshd\\ruleset.xshd");

                    using (StringReader syntaxDefinition = new StringReader("<SyntaxDefinition name=\"MML\" extensions=\".mml\" xmlns=\"http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008\">\n" + readstr + "\n" + ruleset + "\n</SyntaxDefinition>"))
                    using (XmlTextReader reader = new XmlTextReader(syntaxDefinition))
                    {
                        // Setting XmlResolver to null stops the reader from fetching any external
                        // resources the XML refers to.
                        reader.XmlResolver = null;
                        IHighlightingDefinition mmlDef = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                        Editor.SyntaxHighlighting = Editor2.SyntaxHighlighting = mmlDef;
                        // The "Tracks" colour is applied only to Editor through a TrackColorizer.
                        // Editor2 gets the highlighting definition but not this colorizer.
                        HighlightingColor color = mmlDef.GetNamedColor("Tracks");
                        if (color != null && color.Foreground != null)
                        {
                            SolidColorBrush tcb = (SolidColorBrush)color.Foreground.GetBrush(null);
                            Editor.TextArea.TextView.LineTransformers.Add(new TrackColorizer(tcb));
                        }
                    }
                }
                catch (Exception e)
                {
                    _ = MessageBoxHelper.Show("文字色設定ファイルの読み込み中にエラーが発生しました。\n\n" + e.Message.ToString(), AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                Editor.SyntaxHighlighting = Editor2.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("Plane");
            }
            SubMenu_Highlight.Checked = SyntaxHighlight;
        }

        /// <summary>
        /// The information panel's labels, frames, backgrounds, memory text, text host and close
        /// button all follow the one menu check.
        /// </summary>
        public void SetInformationVisible()
        {
            bool InformationVisible = SubMenu_Information.Checked;
            InformationArea.Track1NameLabel.Visible = InformationVisible;
            InformationArea.Track2NameLabel.Visible = InformationVisible;
            InformationArea.Track3NameLabel.Visible = InformationVisible;
            InformationArea.TrackRNameLabel.Visible = InformationVisible;

            InformationArea.Track1Frame.Visible = InformationVisible;
            InformationArea.Track2Frame.Visible = InformationVisible;
            InformationArea.Track3Frame.Visible = InformationVisible;
            InformationArea.TrackRFrame.Visible = InformationVisible;

            InformationArea.Track1LabelBack.Visible = InformationVisible;
            InformationArea.Track2LabelBack.Visible = InformationVisible;
            InformationArea.Track3LabelBack.Visible = InformationVisible;
            InformationArea.TrackRLabelBack.Visible = InformationVisible;

            InformationArea.UseMemory.Visible = InformationVisible;
            InformationArea.InformationTextHost.Visible = InformationVisible;
            InformationArea.InformationCloseButton.Visible = InformationVisible;
        }

        /// <summary>
        /// When both ReverseTrack entries are 0 or above, the two tracks' TrackFrame and
        /// BeforeLoopFrame values are swapped inside the core data itself. Each call swaps them
        /// again, so calling this twice on the same compile result puts them back.
        /// </summary>
        private void UpdateInformation()
        {
            Core c = this.Compiler.c;

            if (c.ReverseTrack[0] > -1 && c.ReverseTrack[1] > -1)
            {
                ref int f1 = ref c.TrackFrame[c.ReverseTrack[0], 0];
                ref int f2 = ref c.TrackFrame[c.ReverseTrack[1], 0];
                int tf1 = c.TrackFrame[c.ReverseTrack[1], 0], tf2 = c.TrackFrame[c.ReverseTrack[0], 0];
                f1 = tf1;
                f2 = tf2;

                ref int b1 = ref c.BeforeLoopFrame[c.ReverseTrack[0], 0];
                ref int b2 = ref c.BeforeLoopFrame[c.ReverseTrack[1], 0];
                int ft1 = c.BeforeLoopFrame[c.ReverseTrack[1], 0], ft2 = c.BeforeLoopFrame[c.ReverseTrack[0], 0];
                b1 = ft1;
                b2 = ft2;
            }

            // Track frames named in ReverseTrack are drawn in DarkSlateBlue and the others in
            // DimGray. Index 0 is track R and is not coloured here.
            InformationArea.Track1Frame.BackColor = c.ReverseTrack.Contains(1) ? System.Drawing.Color.DarkSlateBlue : System.Drawing.Color.DimGray;
            InformationArea.Track2Frame.BackColor = c.ReverseTrack.Contains(2) ? System.Drawing.Color.DarkSlateBlue : System.Drawing.Color.DimGray;
            InformationArea.Track3Frame.BackColor = c.ReverseTrack.Contains(3) ? System.Drawing.Color.DarkSlateBlue : System.Drawing.Color.DimGray;

            InformationSub(InformationArea.Track1Frame, c.TrackFrame[1, 0], c.BeforeLoopFrame[1, 0]);
            InformationSub(InformationArea.Track2Frame, c.TrackFrame[2, 0], c.BeforeLoopFrame[2, 0]);
            InformationSub(InformationArea.Track3Frame, c.TrackFrame[3, 0], c.BeforeLoopFrame[3, 0]);
            InformationSub(InformationArea.TrackRFrame, c.TrackFrame[0, 0], c.BeforeLoopFrame[0, 0]);

            // Free memory is 0x4000 minus the song size and any SE size. For example, 10000 bytes
            // of song and 2000 of SE leave 4384 bytes.
            int memfree = 0x4000 - this.Compiler.c.Address - (c.SEData != null ? c.SEData.Length : 0);
            InformationArea.UseMemory.Text = this.Compiler.c.Address + " bytes" + (c.SEData == null ? "" : " + SE " + c.SEData.Length + " bytes") + " used / " + memfree + " bytes free";

            this.EnableInformation();
        }

        /// <summary>
        /// A positive BeforeLoopFrame gives "B frames → F frames loop", 0 gives "F frames loop",
        /// and a negative value gives the plain frame count with no loop.
        /// </summary>
        private void InformationSub(Label InfoLabel, int Frame, int BeforeLoopFrame = -1)
        {
            string txt = Frame.ToString() + " frames loop";
            if (BeforeLoopFrame > 0)
            {
                InfoLabel.Text = BeforeLoopFrame.ToString() + " frames → " + txt;
            }
            if (BeforeLoopFrame == 0)
            {
                InfoLabel.Text = txt;
            }
            if (BeforeLoopFrame < 0)
            {
                InfoLabel.Text = Frame == 0 ? "0 frame" : Frame + " frames";
            }

            // The bar width scales Frame against the longest TrackFrame of the four tracks. For
            // example, a width of 500 with OffsetX 100, maxf 2000 and Frame 1000 gives 200. The
            // label is never narrower than its text, measured as 7 scaled units per character.
            int maxf = this.Compiler.c.TrackFrame[0, 0];
            for (int x = 0; x < 4; x++)
            {
                if (this.Compiler.c.TrackFrame[x, 0] > maxf)
                {
                    maxf = this.Compiler.c.TrackFrame[x, 0];
                }
            }
            int w = (int)(Frame * ((double)(this.InformationArea.Width - this.InformationArea.OffsetX) / maxf));
            int t = InfoLabel.Text.Length * N(7f);
            InfoLabel.Width = w < t ? t : w;
        }

        /// <summary>
        /// The modified flags of both editors and the two save controls are always set together.
        /// </summary>
        private void SetEdited(bool Edit)
        {
            this.Editor.IsModified = Edit;
            this.Editor2.IsModified = Edit;
            this.Button_Save.Enabled = Edit;
            this.SubMenu_SaveMMLFile.Enabled = Edit;
        }

        /// <summary>
        /// The size is clamped to 9–60 pt and applied to all four editors. The information text
        /// gets 0.8 of it, so 20 pt gives 16.
        /// </summary>
        private void ChangeFontSize(double FontSize)
        {
            if (FontSize < 9.0)
            {
                FontSize = 9.0;
            }
            if (FontSize > 60.0)
            {
                FontSize = 60.0;
            }
            this.Editor.FontSize = this.Editor2.FontSize = this.SubMMLViewerWindow.Editor.FontSize = this.SampleMMLViewerWindow.Editor.FontSize = FontSize;
            this.InformationArea.InformationText.FontSize = FontSize * 0.8;
            this.Status.Text = "フォントサイズ : " + this.Editor.FontSize + " pt";
        }

        /// <summary>
        /// Each bit picks one window: 0b10 the voice editor, 0b100 the rhythm editor, 0b10000 help,
        /// and 0b100000 the piano roll. Windows go to the right of the main form, pulled left so
        /// the voice editor's right edge stays within the screen width, and are stacked top to
        /// bottom.
        /// </summary>
        private void SetWindowDefaultPosition(int Switch = 0b101110)
        {
            int loc = this.Location.X + this.Width;
            if (loc + this.VoiceEditWindow.Width > Screen.GetBounds(this).Width)
            {
                loc = Screen.GetBounds(this).Width - this.VoiceEditWindow.Width;
            }

            if ((Switch & 0b000010) > 0)
            {
                this.VoiceEditWindow.Location = new Point(loc, this.Location.Y);
            }
            if ((Switch & 0b000100) > 0)
            {
                this.RhythmVoiceEditWindow.Location = new Point(loc, this.Location.Y + this.VoiceEditWindow.Height);
            }
            if ((Switch & 0b010000) > 0)
            {
                this.HelpWindow.Location = new Point(this.Location.X, this.Location.Y);
            }
            if ((Switch & 0b100000) > 0)
            {
                this.PianoRollWindow.Location = new Point(loc, this.Location.Y + this.VoiceEditWindow.Height + this.RhythmVoiceEditWindow.Height);
            }
        }

        /// <summary>
        /// Show then BringToFront, so a window that is already open but hidden behind others comes
        /// forward.
        /// </summary>
        private void ShowVoiceEditor()
        {
            this.VoiceEditWindow.Show();
            this.VoiceEditWindow.BringToFront();
        }

        private void ShowRhythmVoiceEditor()
        {
            this.RhythmVoiceEditWindow.Show();
            this.RhythmVoiceEditWindow.BringToFront();
        }

        private void ShowPianoRoll()
        {
            this.PianoRollWindow.Show();
            this.PianoRollWindow.BringToFront();
        }

        /// <summary>
        /// Unless forced, or with no compiler, this returns while playback is before the end. The
        /// end is TotalFrame / 59.94 for looping songs, plus 5 more for non-looping ones. Otherwise
        /// it resets the position through PlayWithSetTime, restores the stop and play glyphs on
        /// both windows, and clears the pause state.
        /// </summary>
        private void ResetMusicPosition(bool AlwaysResetExec = false)
        {
            if (!AlwaysResetExec && this.Compiler != null)
            {
                if (this.Compiler.c.InfinityLoop)
                {
                    if (this.PlayTime + this.PlayTimeOffset < this.Compiler.c.TotalFrame / 59.94)
                    {
                        return;
                    }
                }
                else
                {
                    if (this.PlayTime + this.PlayTimeOffset < this.Compiler.c.TotalFrame / 59.94 + 5)
                    {
                        return;
                    }
                }
            }
            this.PlayWithSetTime(true, true, false);
            this.Button_Stop.Text = this.PianoRollWindow.Button_Stop.Text = "⏹";
            this.Button_Play.Text = this.PianoRollWindow.Button_Play.Text = "▶";
            this.TimerStopFlag = true;
            this.PauseValid = false;
        }

        /// <summary>
        /// Gives a folder under the user's local application data, with a trailing backslash so
        /// file names can be appended directly.
        /// </summary>
        private string GetAutoSavePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\evveto\\autosave\\";
        }

        /// <summary>
        /// Only the five predefined XML entities are checked. After the user agrees, the
        /// replacements also drop one space that follows each newline.
        /// </summary>
        private void EditorTextPreConvert()
        {
            if (this.Editor.Document.Text.IndexOf("&lt;") > -1 || this.Editor.Document.Text.IndexOf("&gt;") > -1 || this.Editor.Document.Text.IndexOf("&amp;") > -1 || this.Editor.Document.Text.IndexOf("&quot;") > -1 || this.Editor.Document.Text.IndexOf("&apos;") > -1)
            {
                DialogResult result = MessageBoxHelper.Show("文字実体参照を検出しました。\n変換しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // "&amp;" is replaced after "&lt;" and "&gt;", so "&amp;lt;" becomes "&lt;",
                    // not "<".
                    this.Editor.Document.Text = this.Editor.Document.Text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("\n ", "\n");
                }
            }
        }

        /// <summary>
        /// The light and dark brushes are set on both editors. SetSyntaxHighlight runs last because
        /// the xshd file it picks depends on the light-mode check.
        /// </summary>
        private void SetColor()
        {
            SolidColorBrush white = new SolidColorBrush(Colors.White);
            SolidColorBrush black = new SolidColorBrush(Colors.Black);
            if (this.SubMenu_LightMode.Checked)
            {
                this.Editor.Foreground = black;
                this.Editor.Background = white;
                this.Editor2.Foreground = black;
                this.Editor2.Background = white;
                SolidColorBrush curBackColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 230, 250, 250));
                SolidColorBrush curBorderColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 210, 250, 230));
                this.Editor.TextArea.TextView.CurrentLineBackground = curBackColor;
                this.Editor.TextArea.TextView.CurrentLineBorder = new System.Windows.Media.Pen(curBorderColor, 1.0);
                this.Editor2.TextArea.TextView.CurrentLineBackground = curBackColor;
                this.Editor2.TextArea.TextView.CurrentLineBorder = new System.Windows.Media.Pen(curBorderColor, 1.0);
            }
            else
            {
                SolidColorBrush dark = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 20, 30, 70));
                this.Editor.Foreground = white;
                this.Editor.Background = dark;
                this.Editor2.Foreground = white;
                this.Editor2.Background = dark;
                SolidColorBrush curBackColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 30, 50, 90));
                SolidColorBrush curBorderColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 30, 70, 100));
                this.Editor.TextArea.TextView.CurrentLineBackground = curBackColor;
                this.Editor.TextArea.TextView.CurrentLineBorder = new System.Windows.Media.Pen(curBorderColor, 1.0);
                this.Editor2.TextArea.TextView.CurrentLineBackground = curBackColor;
                this.Editor2.TextArea.TextView.CurrentLineBorder = new System.Windows.Media.Pen(curBorderColor, 1.0);
            }
            this.SetSyntaxHighlight();
        }

        /// <summary>
        /// temppath.dat holds one flag character, '*' for modified or a space, followed by the file
        /// path. A null path leaves only the flag. Write errors are ignored.
        /// </summary>
        public void SaveLastMMLFile()
        {
            try
            {
                File.WriteAllText(this.AppDataPath + "temppath.dat", (this.Editor.IsModified ? "*" : " ") + this.MMLFilePath);
                File.WriteAllText(this.AppDataPath + "temp.mml", this.Editor.Document.Text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads back the format SaveLastMMLFile writes: the first character is the modified flag,
        /// and an empty rest means no file path.
        /// </summary>
        public void OpenLastMMLFile()
        {
            if (File.Exists(this.AppDataPath + "temp.mml"))
            {
                this.Editor.Load(this.AppDataPath + "temp.mml");
            }
            if (File.Exists(this.AppDataPath + "temppath.dat"))
            {
                string s = File.ReadAllText(this.AppDataPath + "temppath.dat");
                if (s.Substring(1) == "")
                {
                    this.MMLFilePath = null;
                }
                else
                {
                    this.MMLFilePath = s.Substring(1);
                }
                SetEdited(s[0] == '*');
            }
            this.SetTitle(Path.GetFileName(this.MMLFilePath));
        }

        public void DeleteLastMMLFile()
        {
            if (File.Exists(this.AppDataPath + "temp.mml"))
            {
                File.Delete(this.AppDataPath + "temp.mml");
            }
            if (File.Exists(this.AppDataPath + "temppath.dat"))
            {
                File.Delete(this.AppDataPath + "temppath.dat");
            }
        }
        /// <summary>
        /// WM_SETREDRAW with false stops the window from painting during bulk changes. With true,
        /// painting is turned back on and Refresh repaints at once, so every false call needs a
        /// later true call.
        /// </summary>
        public void Redraw(bool Redraw = true)
        {
            _ = SendMessage(this.Handle, WM_SETREDRAW, Redraw, 0);
            if (Redraw)
            {
                this.Refresh();
            }
        }
    }
}
