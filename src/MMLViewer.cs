/*
 * Provides a secondary MML editor window that compiles its own text with the main form's compiler
 * and plays the result through BASS with the Winamp add-on. It shares the main form's BassStream
 * and PlayTimer, so playing or stopping here affects the main form's playback too. Key presses in
 * the text area route Tab, Escape, F3, F5, Ctrl+5 and Ctrl+6 either to local play/stop or back to
 * the main form. Closing is cancelled and the window is only hidden, so one instance can be shown
 * again with its text intact.
 */
using System;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Winamp;
using AvalonEditB.Highlighting;
using AvalonEditB.Highlighting.Xshd;
using AvalonEditB;

namespace evveto
{
	public class MMLViewer : Form
	{
		public Evveto EvvetoForm;
		public ElementHost EditorHost;
		public TextEditor Editor;
		/// <summary>
		/// Screen DPI divided by 96; for example, 144 DPI gives 1.5. Used to convert between
		/// WinForms pixels and WPF units.
		/// </summary>
		public float DpiScale;

		public string WindowTitle;
		/// <summary>
		/// Set by SubMMLPlay and cleared on F5 KeyUp or after a failed compile, so holding F5 does
		/// not restart playback on every auto-repeated KeyDown.
		/// </summary>
		public bool PlayKeyDown;

		public string TempFilePath;

		public MMLViewer(string WindowTitle , Evveto EvvetoForm , bool Edit = true)
		{
			SuspendLayout();
			DoubleBuffered = true;

			this.EvvetoForm = EvvetoForm;
			// The window handle in the name gives each viewer its own temp KSS file; reading
			// Handle also forces the handle to be created here.
			TempFilePath = EvvetoForm.AppDataPath + "temp" + Handle.ToString() + ".kss";

			FormClosing += MMLViewer_FormClosing;

			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

			ClientSize = new Size(640, 480);
			MinimumSize = new Size(320, 320);
			AutoScaleMode = AutoScaleMode.Dpi;
			using (Graphics DpiGraphics = CreateGraphics())
				DpiScale = DpiGraphics.DpiX / 96.0f;

			Resize += MMLViewer_Resize;

			// The font size is copied from the main editor, and the initial size is the client
			// size converted to WPF units.
			Editor = new TextEditor() {
				FontFamily = new System.Windows.Media.FontFamily("ＭＳ ゴシック"),
				FontSize = this.EvvetoForm.Editor.FontSize,
				ShowLineNumbers = true,
				VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
				Foreground = new SolidColorBrush(Colors.White),
				LineNumbersForeground = System.Windows.Media.Brushes.DarkGray,
				Width = ClientSize.Width / DpiScale,
				Height = ClientSize.Height / DpiScale
			};
			Editor.Options.AllowToggleOverstrikeMode = true;
			Editor.Options.HighlightCurrentLine = true;
			Editor.Options.EnableTextDragDrop = false;
			Editor.Options.EnableHyperlinks = false;
			Editor.Options.EnableEmailHyperlinks = false;
			Editor.Options.ShowEndOfLine = false;
			Editor.Options.ShowTabs = false;
			Editor.TabIndex = 0;
			Editor.PreviewMouseWheel += Editor_PreviewMouseWheel;

			EditorHost = new ElementHost();
			EditorHost.Child = Editor;
			EditorHost.Location = new Point(0, 0);
			EditorHost.Anchor = AnchorStyles.Top | AnchorStyles.Left;
			EditorHost.BackColor = System.Drawing.Color.Black;
			Controls.Add(EditorHost);

			SetSyntaxHighlight();
			SetSize();

			// When Edit is false, the title gets a suffix and the editor becomes read-only with a
			// grey background.
			if (Edit)
			{
				Editor.Background = new SolidColorBrush(Colors.Black);
				Editor.IsReadOnly = false;
			}
			else
			{
				WindowTitle += " (参照専用)";
				Editor.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0x38, 0x38));
				Editor.IsReadOnly = true;
			}

			Editor.TextArea.KeyDown += TextArea_KeyDown ;
			Editor.TextArea.KeyUp += TextArea_KeyUp;

			// The bare title is kept so that ReadMMLFile can build "file - title" without the file
			// names piling up.
			this.WindowTitle = WindowTitle;
			Text = WindowTitle;

			ResumeLayout();
			PerformLayout();
		}

		private void TextArea_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.F5)
			{
				PlayKeyDown = false;
			}
		}

		private void TextArea_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			switch (e.Key)
			{
				case System.Windows.Input.Key.Tab:
					// Text is the current title, which ReadMMLFile prefixes with a file name. Tab
					// moves to the sandbox only when the title still starts with "MML Viewer" and
					// the sandbox editor is visible; otherwise focus returns to the main editor.
					if (Text.Substring(0, 10) == "MML Viewer" && EvvetoForm.SandboxMMLEditor.Visible)
					{
						EvvetoForm.EnableSandbox();
					}
					else
					{
						EvvetoForm.Editor.TextArea.Focus();
					}
					break;
				case System.Windows.Input.Key.Escape:
					SubMMLStop();
					Visible = false;
					break;
				case System.Windows.Input.Key.F3:
					SubMMLStop();
					break;
				case System.Windows.Input.Key.F5:
					// A Shift or Ctrl modifier on F5 is refused with a warning; only plain F5
					// plays.
					if ((Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) == KeyStates.Down
							|| (Keyboard.GetKeyStates(Key.RightShift) & KeyStates.Down) == KeyStates.Down
							|| (Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down
							|| (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down)
					{
						MessageBoxHelper.Show("サブ MML ビューアでは、Shift+F5 や Ctrl+F5 による頭出し再生はできません。", WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					else
					{
						SubMMLPlay();
					}
					break;
				// Ctrl+5 and Ctrl+6 are forwarded to the main form, so those shortcuts work from
				// this window as well.
				case System.Windows.Input.Key.D5:
					if ((Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down
							|| (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down)
					{
						EvvetoForm.EnableSubMMLViewerWindow();
					}
					break;
				case System.Windows.Input.Key.D6:
					if ((Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down
							|| (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down)
					{
						EvvetoForm.EnableSandbox();
					}
					break;
			}
		}

		private void SubMMLPlay()
		{
			// This guard ignores auto-repeated KeyDown events. It stays set until F5 is released,
			// or is cleared after a failed compile, whose message box takes the key release.
			if (PlayKeyDown)
			{
				return;
			}

			PlayKeyDown = true;

			// Stopping first releases any stream still playing before the shared BassStream is
			// replaced.
			SubMMLStop();

			if (!EvvetoForm.Compiler.Compile(Editor.Document.Text, -1, false, false, null))
			{
				// On a compile error, the compiler's message is shown and the guard is cleared,
				// because the message box takes the F5 release.
				MessageBoxHelper.Show(EvvetoForm.Compiler.c.Message, "EVVETO MML Complier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				PlayKeyDown = false;
				return;
			}

			try
			{
				// The compiled song is written as a KSS file, and BASS opens it through the Winamp
				// add-on.
				EvvetoForm.BinarySave(TempFilePath, EvvetoForm.MakeKSS(null));

				EvvetoForm.BassStream = BassWinamp.BASS_WINAMP_StreamCreate(TempFilePath, BASSFlag.BASS_DEFAULT);

				// As with F5 in the main window, a song with J starts at the jump start plus the
				// offset, clamped at 0 (2.0 s with an offset of -3.0 s plays from the start), and
				// a song without J at its #SEEK time.
				double JumpTimePoint = EvvetoForm.Compiler.c.UseJump ? Math.Max(EvvetoForm.Compiler.c.JumpStartTime[0] + EvvetoForm.Compiler.c.JumpOffset, 0) : EvvetoForm.Compiler.c.StartTime;

				// Seeking happens only for a positive time, with seconds converted to a byte
				// position for the channel.
				if (JumpTimePoint > 0)
				{
					long Pos = Bass.BASS_ChannelSeconds2Bytes(EvvetoForm.BassStream, JumpTimePoint);
					Bass.BASS_ChannelSetPosition(EvvetoForm.BassStream, Pos);
				}

				// A handle of 0 means the stream could not be created, so play is skipped.
				if (EvvetoForm.BassStream != 0)
				{
					Bass.BASS_ChannelPlay(EvvetoForm.BassStream, false);
				}

			}
			catch (Exception e)
			{
				MessageBoxHelper.Show(e.Message, "EVVETO MML Complier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Does nothing with no stream. Otherwise it disables the main form's PlayTimer, then stops
		/// and frees the shared stream.
		/// </summary>
		private void SubMMLStop()
		{
			if (EvvetoForm.BassStream == 0)
			{
				return;
			}

			EvvetoForm.PlayTimer.Enabled = false;
			Bass.BASS_ChannelStop(EvvetoForm.BassStream);
			Bass.BASS_StreamFree(EvvetoForm.BassStream);
		}

		private void MMLViewer_Resize(object sender, EventArgs e)
		{
			SetSize();
		}

		private void MMLViewer_FormClosing(object sender, FormClosingEventArgs e)
		{
			SubMMLStop();
			Visible = false;

			// Cancelling the close keeps the form alive; it is only hidden after playback stops.
			e.Cancel = true;
		}

		/// <summary>
		/// Ctrl+wheel zooms by one point per event, clamped to 9..30, and Handled stops the wheel
		/// from also scrolling. Without Ctrl, the wheel scrolls as usual.
		/// </summary>
		private void Editor_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			if ((ModifierKeys & Keys.Control) == Keys.Control)
			{
				double FontSize = Editor.FontSize;
				if (e.Delta < 0)
				{
					FontSize--;
					if (FontSize < 9)
					{
						FontSize = 9;
					}
				}
				if (e.Delta > 0)
				{
					FontSize++;
					if (FontSize > 30)
					{
						FontSize = 30;
					}
				}

				Editor.FontSize = FontSize;
				e.Handled = true;
			}
		}

		public int N(float BeforeSize)
		{
			// Truncates rather than rounds; for example, 19 at a scale of 1.25 gives 23.75, which
			// becomes 23.
			return (int)(BeforeSize * DpiScale);
		}

		private void SetSize()
		{
			// The host gets pixel sizes and the WPF editor gets the same size in its own units.
			Editor.Width = ClientSize.Width / DpiScale;
			Editor.Height = ClientSize.Height / DpiScale;
			EditorHost.Size = new Size(ClientSize.Width, ClientSize.Height);
		}

		private void SetSyntaxHighlight()
		{
			if (EvvetoForm.SyntaxHighlight)
			{
				try
				{
					string MMLxshd = File.ReadAllText(EvvetoForm.AppPath + @"xshd\mml.xshd");
					string Rulesetxshd = File.ReadAllText(EvvetoForm.AppPath + @"xshd\ruleset.xshd");
					// The two fragment files are wrapped in one SyntaxDefinition root. If a file
					// is missing or the XML is invalid, the empty catch leaves the current
					// highlighting unchanged.
					using (StringReader stringReader = new StringReader(
						"<SyntaxDefinition name=\"MML\" extensions=\".mml\" xmlns=\"http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008\">"
						+ "\n" + MMLxshd
						+ "\n" + Rulesetxshd
						+ "\n</SyntaxDefinition>"))
					{
						using (XmlTextReader reader = new XmlTextReader(stringReader))
						{
							// A null resolver keeps the reader from fetching any external resource
							// the XML refers to.
							reader.XmlResolver = null;
							Editor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
						}
					}
				}
				catch (Exception) { }
			}
			else
			{
				Editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("Plane");
			}
		}

		public bool ReadMMLFile(string FilePath)
		{
			// A missing file returns false with no message; a load failure shows a warning and
			// returns false; success retitles the window and scrolls to the top.
			if (File.Exists(FilePath))
			{
				try
				{
					Editor.Load(FilePath);
					Text = Path.GetFileName(FilePath) + " - " + WindowTitle;
					Editor.ScrollToLine(0);
					return true;
				}
				catch (Exception)
				{
					MessageBoxHelper.Show("正しい MML ファイルではありません。", "EVVETO MML Complier", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			return false;
		}
	}
}
