/*
 * Declares the state of the application's main Windows Forms window: WPF text editors embedded
 * through ElementHost, the menu and status controls, playback fields built around the BASS audio
 * library, timers, drag borders between panes and references to auxiliary windows. Almost every
 * member is a public field, so code outside this class can read and change this state directly.
 * Both Windows Forms and WPF namespaces are imported, so the using aliases below bind names such
 * as Clipboard, KeyEventArgs, Panel and Size to one framework to keep them unambiguous. The
 * constructor's only work is passing the optional file paths to InitializeEditor.
 */
using evveto.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using Un4seen.Bass;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using File = System.IO.File;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Panel = System.Windows.Controls.Panel;
using Size = System.Drawing.Size;

namespace evveto
{
    public partial class Evveto : Form
    {

        private IContainer components;
        public MenuStrip MainMenu;
        /// <summary>
        /// ElementHost lets this Windows Forms window show a WPF control, which is how the
        /// AvalonEditB TextEditor below can appear on the form at all.
        /// </summary>
        public ElementHost EditorHost;
        public AvalonEditB.TextEditor Editor;

        /// <summary>
        /// A second host and editor pair kept in separate fields so two text views can exist at
        /// once; each editor also has its own SearchPanel field below.
        /// </summary>
        public ElementHost EditorHost2;
        public AvalonEditB.TextEditor Editor2;

        public Compiler Compiler;

        public AvalonEditB.Search.SearchPanel SearchWindow;
        public AvalonEditB.Search.SearchPanel SearchWindow2;

        public bool CompileProcessing;

        public StatusStrip StatusArea;
        public ToolStripMenuItem SubMenu_SaveMMLFile;
        public ToolStripMenuItem SubMenu_Highlight;
        public ToolStripMenuItem SubMenu_ShowEnterMark;
        public ToolStripMenuItem SubMenu_ShowLineNumber;
        public ToolStripMenuItem SubMenu_ShowTabMark;
        public ToolStripMenuItem SubMenu_VoiceEdit;
        public ToolStripMenuItem SubMenu_RhythmVoiceEdit;
        public ToolStripMenuItem SubMenu_MusicFastForward;
        public ToolStripMenuItem SubMenu_MusicRewind;
        public ToolStripMenuItem SubMenu_PauseEnable;
        public ToolStripMenuItem SubMenu_VisiblePlayLine;
        public ToolStripMenuItem SubMenu_ShowPlayTrack;
        public ToolStripMenuItem SubMenu_F5;
        public ToolStripMenuItem SubMenu_CursorPlay;
        public ToolStripMenuItem SubMenu_SwapF5;
        public ToolStripMenuItem SubMenu_AudioDevice;
        public ToolStripMenuItem SubMenu_WithoutCompile;

        public ToolStripMenuItem SubMenu_LightMode;
        public ToolStripMenuItem SubMenu_DualEditor;
        public ToolStripMenuItem SubMenu_NoteOnly;
        
        public ToolStripMenuItem SubMenu_Information;
        public ToolStripMenuItem SubMenu_InformationEnable;
        public ToolStripMenuItem SubMenu_InformationDisable;

        public ToolStripMenuItem SubMenu_PianoRoll;
        public ToolStripMenuItem SubMenu_PianoRollEnableAfterCompile;

        public ToolStripMenuItem SubMenu_CompileAfterFocusMMLEditor;
        public ToolStripMenuItem SubMenu_CompileAfterFocusMMLEditor2;

        public ToolStripMenuItem SubMenu_ReopenLastMML;
        
        public ToolStripMenuItem SubMenu_OutputMetaData;

        /// <summary>
        /// The frame-rate menu items are held as an array rather than as single named fields;
        /// FrameRateList below holds four integer values.
        /// </summary>
        public ToolStripMenuItem[] SubMenu_FrameRate;

        public bool AppOpen;
        public FormWindowState DelaySetWindowState;
        public Size NormalClientSize;
        public System.Drawing.Point NormalLocation;

        public const string AppTitle = "EVVETO MML Complier";

        /// <summary>
        /// This is Japanese status text meaning "recompile disabled"; as a const, its value is
        /// copied into every place that uses it.
        /// </summary>
        public const string WithoutCompileStatus = "再コンパイル無効";

        /// <summary>
        /// This is static and expression-bodied, so every read evaluates the array expression again
        /// and returns a read-only view of 100, 67, 33 and 17 in that order; callers can index it
        /// but cannot change the values.
        /// </summary>
        public static ReadOnlySpan<int> FrameRateList => new int[] { 100, 67, 33, 17 };

        /// <summary>
        /// BASS refers to streams by integer handles, so the current stream is stored as an int
        /// rather than as an object.
        /// </summary>
        public int BassStream;
        public BASS_DEVICEINFO[] AudioDeviceList;
        public int AudioDevice;
        private bool PlayReadyFlag;
        private bool TimerStopFlag;
        private int PlayWaitCount;
        private Stopwatch CompileTimeStopWatch;
        public Stopwatch PlayTimeStopWatch;
        public int CompileStartTextLength;
        public bool PlayStatus;
        public long PlayStartPosition;

        /// <summary>
        /// This is the Win32 message that turns a window's repainting off or on; sending it with
        /// wParam false suspends drawing, and sending it with true resumes it.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;

        public int InformationSize;

        public ToolStripStatusLabel Status;

        public string AppPath;
        public string AppDataPath;
        public string MMLFilePath;
        public string TempFilePath;
        public string AppSettingFile;

        public int MSXplugHandle;

        /// <summary>
        /// This imports the user32 call directly; the bool wParam matches the on/off flag that
        /// WM_SETREDRAW reads, and that message ignores lParam.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int msg, bool wParam, int lParam);

        public bool SyntaxHighlight;
        public bool InformationDisplay;
        public System.Windows.Forms.Button Button_Save;
        public System.Windows.Forms.Button Button_Stop;
        public System.Windows.Forms.Button Button_Play;
        public System.Windows.Forms.Button Button_Rewind;
        public System.Windows.Forms.Button Button_FastForward;
        public float DpiScale;
        public bool ShowEnterMark;
        public bool ShowTabMark;
        public System.Windows.Forms.Timer AutoSaveTimer;
        public System.Windows.Forms.Timer PlayTimer;
        public int FrameRate;
        public int SubEditorMagnification;
        public int SeekTrackIndex;
        public bool ShowOffEditorLineNumber;
        public bool VisiblePlayLine;
        public bool ShowOffPlayTrack;
        public bool WithoutCompile;
        public System.Windows.Forms.Label PlayTimeLabel;
        public System.Windows.Forms.Label PlayLineLabel;
        public double PlayTime;
        public double PlayTimeOffset;
        public double PastPlayTime;
        public int[] PlayLineIndex;
        public int [] PlayLineMode;
        public int[] PastPlayTrackLine;
        public System.Windows.Forms.Label Seekbar;
        public System.Windows.Forms.Label SeekbarBack;
        public MarkerList JumpMarkerList;
        public MarkerList SeekMarkerList;
        public int SeekbarMouseDownPoint;
        public bool PauseValid;
        public bool PauseButtonEnable;
        public bool PlayHighlight;
        public int PlayHighlightSpan;
        public Information InformationArea;
        public VoiceEditor VoiceEditWindow;
        public RhythmVoiceEditor RhythmVoiceEditWindow;
        public MMLViewer SubMMLViewerWindow;
        public MMLViewer SampleMMLViewerWindow;
        public MMLViewer SandboxMMLEditor;
        public MMLViewer ParameterViewWindow;
        public PitchViewer PitchTableWindow;
        public HelpViewer HelpWindow;
        public PianoRollWindow PianoRollWindow;
        public List<LineColorizer> TrackHighlight;
        public System.Windows.Forms.Label InfoDragBorder;
        public System.Windows.Forms.Label InfoDragBorderMoveDisplay;
        public double InfoDragBorderPreviousY;
        public bool InfoDragBorderExec;
        public System.Windows.Forms.Label EditorDragBorder;
        public System.Windows.Forms.Label EditorDragBorderMoveDisplay;
        public double EditorDragBorderPreviousY;
        public bool EditorDragBorderExec;
        public bool EditorFocusInhibit;
        public bool InitializeSettingFile;
        public bool ForceTerminate;
        public Dictionary<string, string> HelpWord;

        /// <summary>
        /// FilePath defaults to null, so the form can also be created with no arguments; apart from
        /// the single InitializeEditor call, no field is assigned in this constructor.
        /// </summary>
        public Evveto(string[] FilePath = null)
        {
            InitializeEditor(FilePath);
        }
    }
}
