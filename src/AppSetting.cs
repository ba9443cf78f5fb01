/*
 * Copies the main form's window bounds, editor display options, menu check marks and piano-roll
 * window state into one serializable object, all in the constructor. When a window's WindowState
 * is not Normal, its NormalClientSize and NormalLocation are read instead of the current
 * ClientSize and Location. InformationLocation is always set to (0, 0) rather than read from a
 * window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace evveto
{
	[System.Serializable]
	public class AppSetting
	{
		public Size MainWindowSize;
		public Point MainWindowLocation;
		public Point InformationLocation;
		public Point VoiceEditorLocation;
		public Point RhythmVoiceEditorLocation;
		public string MMLFilePath;
		public bool Highlight;
		public double MMLEditorFontSize;
		public bool VoiceEditorVisible, RhythmVoiceEditorVisible;
		public bool ShowEnterMark;
		public bool ShowTabMark;
		public bool PauseButtonEnable;
		public bool AppOpen;
		public bool VisiblePlayLine;
		public bool ShowOffEditorLineNumber;
		public bool ShowOffPlayTrack;									// 演奏トラック名を隠す
		public Point HelpViewerLocation;
		public int nouse;

		// Option要素
		public bool SwapF5;
		public bool LightMode;
		public bool Information;
		public bool InformationEnable;
		public bool InformationDisable;
		public bool ReopenLastMML;
		public bool DualEditor;
		public bool OutputMetaData;
		public int InformationSize;
		public int FrameRate;

		public bool PianoRollVisible;
		public bool PianoRollEnable;
		public Point PianoRollLocation;
		public Size PianoRollWindowSize;
		public double PianoRollMagnification;
		public bool PianoRollAfterEditor;
		public bool PianoRollTopMost;

		public FormWindowState PianoRollWindowState;
		public FormWindowState MainWindowState;

		/// <summary>
		/// Reads every value from the given form at call time, so VoiceEditWindow,
		/// RhythmVoiceEditWindow, HelpWindow, PianoRollWindow and Editor must already exist; any of
		/// them being null would throw here.
		/// </summary>
		public AppSetting(Evveto EvvetoForm)
		{
			// Only in Normal state do ClientSize and Location give the bounds to keep; for a
			// maximized or minimized window the Normal* members are read instead.
			if (EvvetoForm.WindowState == FormWindowState.Normal)
			{
				MainWindowSize = EvvetoForm.ClientSize;
				MainWindowLocation = EvvetoForm.Location;
			}
			else
			{
				MainWindowSize = EvvetoForm.NormalClientSize;
				MainWindowLocation = EvvetoForm.NormalLocation;
			}

			InformationLocation = new Point(0, 0);

			VoiceEditorLocation = EvvetoForm.VoiceEditWindow.Location;
			VoiceEditorVisible = EvvetoForm.VoiceEditWindow.Visible;
			RhythmVoiceEditorLocation = EvvetoForm.RhythmVoiceEditWindow.Location;
			RhythmVoiceEditorVisible = EvvetoForm.RhythmVoiceEditWindow.Visible;

			MMLFilePath = EvvetoForm.MMLFilePath;
			Highlight = EvvetoForm.SyntaxHighlight;
			MMLEditorFontSize = EvvetoForm.Editor.FontSize;
			ShowEnterMark = EvvetoForm.ShowEnterMark;
			ShowTabMark = EvvetoForm.ShowTabMark;
			PauseButtonEnable = EvvetoForm.PauseButtonEnable;
			AppOpen = EvvetoForm.AppOpen;
			ShowOffEditorLineNumber = EvvetoForm.ShowOffEditorLineNumber;
			VisiblePlayLine = EvvetoForm.VisiblePlayLine;
			ShowOffPlayTrack = EvvetoForm.ShowOffPlayTrack;
			HelpViewerLocation = EvvetoForm.HelpWindow.Location;

			// Option flags mirror the Checked state of their menu items at the moment of saving,
			// not separate fields on the form.
			SwapF5 = EvvetoForm.SubMenu_SwapF5.Checked;
			LightMode = EvvetoForm.SubMenu_LightMode.Checked;
			Information = EvvetoForm.SubMenu_Information.Checked;
			InformationEnable = EvvetoForm.SubMenu_InformationEnable.Checked;
			InformationDisable = EvvetoForm.SubMenu_InformationDisable.Checked;
			ReopenLastMML = EvvetoForm.SubMenu_ReopenLastMML.Checked;
			DualEditor = EvvetoForm.SubMenu_DualEditor.Checked;
			OutputMetaData = EvvetoForm.SubMenu_OutputMetaData.Checked;
			InformationSize = EvvetoForm.InformationSize;
			FrameRate = EvvetoForm.FrameRate;

			PianoRollVisible = EvvetoForm.PianoRollWindow.Visible;
			// PianoRollEnable holds the enable-after-compile menu check, not the window's
			// visibility, which goes into PianoRollVisible; likewise PianoRollAfterEditor comes
			// from the compile-after-focus menu item.
			PianoRollEnable = EvvetoForm.SubMenu_PianoRollEnableAfterCompile.Checked;
			if (EvvetoForm.PianoRollWindow.WindowState == FormWindowState.Normal)
			{
				PianoRollWindowSize = EvvetoForm.PianoRollWindow.ClientSize;
				PianoRollLocation = EvvetoForm.PianoRollWindow.Location;
			}
			else
			{
				PianoRollWindowSize = EvvetoForm.PianoRollWindow.NormalClientSize;
				PianoRollLocation = EvvetoForm.PianoRollWindow.NormalLocation;
			}
			PianoRollMagnification = EvvetoForm.PianoRollWindow.p.Magnification;
			PianoRollAfterEditor = EvvetoForm.SubMenu_CompileAfterFocusMMLEditor.Checked;
			PianoRollTopMost = EvvetoForm.PianoRollWindow.TopMostFlag;
			// Both window states are stored next to their normal bounds, so a maximized window
			// keeps its state and also its non-maximized size and position.
			PianoRollWindowState = EvvetoForm.PianoRollWindow.WindowState;
			MainWindowState = EvvetoForm.WindowState;
		}
	}
}
