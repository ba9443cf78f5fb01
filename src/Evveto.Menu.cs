/*
 * Builds the form's main menu bar in one pass: each item gets its caption, shortcut and Click
 * handler, the items are grouped with separators into their dropdowns, and the finished strip is
 * added to the form's controls. Most handlers are methods of this form, but the voice and rhythm
 * voice file items call handlers on VoiceEditWindow and RhythmVoiceEditWindow. Items stored in
 * SubMenu_ fields stay reachable by other code, for example to change Checked or Enabled. The rest
 * are locals that can only be found again through the strip's item collections. SetMenu reads
 * FrameRate to choose the checked frame-rate entry, so that value must be set before the call, and
 * the SubMenu_ fields stay null until it has run.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace evveto
{
	/// <summary>
	/// Evveto のフォーム
	/// </summary>
	public partial class Evveto : Form
	{
		/// <summary>
		/// Creates a new MenuStrip on each call and adds it to Controls. A second call would
		/// therefore put a second bar on the form and point every SubMenu_ field and the
		/// SubMenu_FrameRate array at the new items. Run it once, before any code reads those
		/// fields.
		/// </summary>
		private void SetMenu()
		{
			// メニュー
			MainMenu = new MenuStrip();
			// Layout is held from here until ResumeLayout(false) and PerformLayout at the end of
			// the method. The many Add and AddRange calls below then cost one layout pass instead
			// of one per change.
			MainMenu.SuspendLayout();

			//-------------------
			// ファイルメニュー
			//-------------------
			ToolStripMenuItem tsmi_File = new ToolStripMenuItem();
			// An ampersand marks the next character as the Alt access key and is not drawn, so
			// this caption shows as ファイル(F) with F underlined. A literal ampersand in any caption
			// below would have to be written as two.
			tsmi_File.Text = "ファイル(&F)";
			// Top-level menus appear in the order they are added to MainMenu.Items: File, Edit,
			// View, Output, then the Jump and Audio device items, then Help. The Jump and Audio
			// device items are later listed inside the Output dropdown. A WinForms item has one
			// owner at a time, so that second add takes them off the bar again.
			MainMenu.Items.Add(tsmi_File);

			ToolStripMenuItem tsmi_NewMMLFile = new ToolStripMenuItem();
			tsmi_NewMMLFile.Text = "MMLを 新規作成(&N)";
			// Ctrl+W starts a new MML. The WAV save item further down uses Ctrl+Shift+W, so Shift
			// alone separates the two actions.
			tsmi_NewMMLFile.ShortcutKeys = Keys.W | Keys.Control;
			tsmi_NewMMLFile.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_NewMMLFile.Click += new EventHandler(this.Click_NewMMLFile);

			ToolStripMenuItem tsmi_OpenMMLFile = new ToolStripMenuItem();
			tsmi_OpenMMLFile.Text = "MML を開く(&O)...";
			// Ctrl+O opens an MML alone. Ctrl+Shift+O on the open-all item also opens the voice
			// files, matching the Ctrl+S and Ctrl+Shift+S pair for saving.
			tsmi_OpenMMLFile.ShortcutKeys = Keys.O | Keys.Control;
			tsmi_OpenMMLFile.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_OpenMMLFile.Click += new EventHandler(this.Click_OpenMMLFile);

			// Unlike its neighbours, this item is kept in a field, so code outside SetMenu can
			// reach it directly after the menu is built. The local items around it can only be
			// found again through the dropdown collections.
			this.SubMenu_SaveMMLFile = new ToolStripMenuItem();
			this.SubMenu_SaveMMLFile.Text = "MML を保存(&S)";
			this.SubMenu_SaveMMLFile.ShortcutKeys = Keys.S | Keys.Control;
			this.SubMenu_SaveMMLFile.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_SaveMMLFile.Click += new EventHandler(this.Click_SaveMMLFile);

			ToolStripMenuItem tsmi_SaveNewMMLFile = new ToolStripMenuItem();
			tsmi_SaveNewMMLFile.Text = "名前を付けて MML を保存(&A)";
			// Has no shortcut, so save-as is reached only through the menu or its access key.
			tsmi_SaveNewMMLFile.Click += new EventHandler(this.Click_SaveNewMMLFile);

			this.SubMenu_ReopenLastMML = new ToolStripMenuItem();
			this.SubMenu_ReopenLastMML.Name = "SubMenu_ReopenLastMML";
			this.SubMenu_ReopenLastMML.Text = "最後に編集していた MML を起動時に開く(&L)";
			// Checked here is only the start value. CheckOnClick is left at its default of false,
			// so clicking does not flip the mark by itself; any change must come from code that
			// sets Checked, such as a handler.
			this.SubMenu_ReopenLastMML.Checked = true;
			this.SubMenu_ReopenLastMML.Click += new EventHandler(this.Click_ReopenLastMML);

			ToolStripMenuItem tsmi_OpenAutoSaveMMLFile = new ToolStripMenuItem();
			tsmi_OpenAutoSaveMMLFile.Text = "自動保存フォルダの MML を開く...";
			tsmi_OpenAutoSaveMMLFile.Click += new EventHandler(this.Click_OpenAutoSaveMMLFile);

			ToolStripMenuItem tsmi_InitVoiceFile = new ToolStripMenuItem();
			tsmi_InitVoiceFile.Text = "ボイスエディタ上の全音色データを初期化(&C)";
			// This and the next three voice-file items call handlers on VoiceEditWindow instead of
			// this form. The delegate is formed when this line runs, so VoiceEditWindow must
			// already be set up by the time SetMenu is called.
			tsmi_InitVoiceFile.Click += new EventHandler(VoiceEditWindow.Click_NewData);

			ToolStripMenuItem tsmi_OpenVoiceFile = new ToolStripMenuItem();
			tsmi_OpenVoiceFile.Text = "ボイスエディタ用の音色ファイルを開く(&P)...";
			tsmi_OpenVoiceFile.Click += new EventHandler(VoiceEditWindow.Click_OpenFile);

			ToolStripMenuItem tsmi_SaveVoiceFile = new ToolStripMenuItem();
			tsmi_SaveVoiceFile.Text = "ボイスエディタ用の音色ファイルを保存(&D)";
			tsmi_SaveVoiceFile.Click += new EventHandler(VoiceEditWindow.Click_SaveFile);

			ToolStripMenuItem tsmi_SaveNewVoiceFile = new ToolStripMenuItem();
			tsmi_SaveNewVoiceFile.Text = "名前を付けてボイスエディタ用の音色ファイルを保存(&V)";
			tsmi_SaveNewVoiceFile.Click += new EventHandler(VoiceEditWindow.Click_SaveNewFile);

			ToolStripMenuItem tsmi_InitRhythmVoiceFile = new ToolStripMenuItem();
			tsmi_InitRhythmVoiceFile.Text = "リズムボイスエディタ上の全リズム音色データを初期化(&E)";
			// Same pattern as the voice items, routed to RhythmVoiceEditWindow, which is likewise
			// read when SetMenu runs.
			tsmi_InitRhythmVoiceFile.Click += new EventHandler(RhythmVoiceEditWindow.Click_NewData);

			ToolStripMenuItem tsmi_OpenRhythmVoiceFile = new ToolStripMenuItem();
			tsmi_OpenRhythmVoiceFile.Text = "リズムボイスエディタ用のリズム音色ファイルを開く(&I)...";
			tsmi_OpenRhythmVoiceFile.Click += new EventHandler(RhythmVoiceEditWindow.Click_OpenFile);

			ToolStripMenuItem tsmi_SaveRhythmVoiceFile = new ToolStripMenuItem();
			tsmi_SaveRhythmVoiceFile.Text = "リズムボイスエディタ用のリズム音色ファイルを保存(&F)";
			tsmi_SaveRhythmVoiceFile.Click += new EventHandler(RhythmVoiceEditWindow.Click_SaveFile);

			ToolStripMenuItem tsmi_SaveNewRhythmVoiceFile = new ToolStripMenuItem();
			tsmi_SaveNewRhythmVoiceFile.Text = "名前を付けてリズムボイスエディタ用のリズム音色ファイルを保存(&R)";
			tsmi_SaveNewRhythmVoiceFile.Click += new EventHandler(RhythmVoiceEditWindow.Click_SaveNewFile);

			ToolStripMenuItem tsmi_SaveBsave = new ToolStripMenuItem();
			tsmi_SaveBsave.Text = "名前を付けて曲データを BSAVE 形式で保存(&B)";
			// The three BSAVE exports have no shortcut keys and differ only in caption and
			// handler. They cover song data, definition data, and sound-effect data, the last
			// saved in both BSAVE and DB form according to its caption.
			tsmi_SaveBsave.Click += new EventHandler(this.Click_BsaveFile);

			ToolStripMenuItem tsmi_SaveBsaveDef = new ToolStripMenuItem();
			tsmi_SaveBsaveDef.Text = "名前を付けて定義データを BSAVE 形式で保存(&D)";
			tsmi_SaveBsaveDef.Click += new EventHandler(this.Click_BsaveDefineFile);

			ToolStripMenuItem tsmi_SaveBsaveSE = new ToolStripMenuItem();
			tsmi_SaveBsaveSE.Text = "名前を付けて効果音データを BSAVE 形式と DB 形式で保存(&S)";
			tsmi_SaveBsaveSE.Click += new EventHandler(this.Click_BsaveSEFile);

			ToolStripMenuItem tsmi_SaveNewWav = new ToolStripMenuItem();
			tsmi_SaveNewWav.Text = "名前を付けて WAV ファイルを保存(&W)";
			// Ctrl+Shift+W; the Ctrl+W new-MML item is the other half of the pair.
			tsmi_SaveNewWav.ShortcutKeys = Keys.W | Keys.Shift | Keys.Control;
			tsmi_SaveNewWav.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_SaveNewWav.Click += new EventHandler(this.Click_SaveNewWavFile);

			ToolStripMenuItem tsmi_SaveNewKSS = new ToolStripMenuItem();
			tsmi_SaveNewKSS.Text = "名前を付けて KSS 形式で保存(&K)";
			tsmi_SaveNewKSS.Click += new EventHandler(this.Click_SaveNewKSSFile);

			ToolStripMenuItem tsmi_OverwriteKSS = new ToolStripMenuItem();
			tsmi_OverwriteKSS.Text = "MML と同名の KSS ファイルを上書き保存";
			// This is the only KSS item with a shortcut. Ctrl+Shift+K targets the KSS file named
			// after the MML, according to its caption, while the save-as KSS item above can only
			// be reached from the menu.
			tsmi_OverwriteKSS.ShortcutKeys = Keys.K | Keys.Shift | Keys.Control;
			tsmi_OverwriteKSS.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_OverwriteKSS.Click += new EventHandler(this.Click_OverwriteKSSFile);

			ToolStripMenuItem tsmi_OpenAll = new ToolStripMenuItem();
			tsmi_OpenAll.Text = "MML と音色ファイルを同時に開く(&O)...";
			tsmi_OpenAll.ShortcutKeys = Keys.O | Keys.Shift | Keys.Control;
			tsmi_OpenAll.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_OpenAll.Click += new EventHandler(this.Click_OpenAllFile);

			ToolStripMenuItem tsmi_SaveAll = new ToolStripMenuItem();
			tsmi_SaveAll.Text = "MML と音色ファイルを保存(&S)";
			tsmi_SaveAll.ShortcutKeys = Keys.S | Keys.Shift | Keys.Control;
			tsmi_SaveAll.ShowShortcutKeys = true;  // ショートカットキーを表示
			// Ctrl+Shift+S covers the MML and the voice file together, while plain Ctrl+S on
			// SubMenu_SaveMMLFile covers the MML alone.
			tsmi_SaveAll.Click += new EventHandler(this.Click_SaveAllFile);

			ToolStripMenuItem tsmi_Exit = new ToolStripMenuItem();
			tsmi_Exit.Text = "終了(&X)";
			// ShortcutKeyDisplayString only sets the text drawn on the right. With ShortcutKeys
			// unset, this item binds no key, so pressing Alt+F4 closes the window through the
			// system and does not raise this item's Click.
			tsmi_Exit.ShortcutKeyDisplayString = "Alt+F4";
			// In the File dropdown that follows, separators split the items into groups: MML
			// files, the startup option, voice files, rhythm voice files, BSAVE exports, KSS, WAV,
			// and finally the combined open and save items with Exit. SubMenu_ReopenLastMML sits
			// alone between two separators.
			tsmi_Exit.Click += new EventHandler(this.Click_Exit);

			/*-------------------
			First MenuItem
			File ファイル
			-------------------*/
			tsmi_File.DropDownItems.AddRange(new ToolStripItem[] {
				tsmi_NewMMLFile,
				tsmi_OpenMMLFile,
				SubMenu_SaveMMLFile,
				tsmi_SaveNewMMLFile,
				tsmi_OpenAutoSaveMMLFile,

				new ToolStripSeparator(),
				SubMenu_ReopenLastMML,
				new ToolStripSeparator(),

				tsmi_InitVoiceFile,
				tsmi_OpenVoiceFile,
				tsmi_SaveVoiceFile,
				tsmi_SaveNewVoiceFile,

				new ToolStripSeparator(),
				tsmi_InitRhythmVoiceFile,
				tsmi_OpenRhythmVoiceFile,
				tsmi_SaveRhythmVoiceFile,
				tsmi_SaveNewRhythmVoiceFile,

				new ToolStripSeparator(),
				tsmi_SaveBsave,
				tsmi_SaveBsaveDef,
				tsmi_SaveBsaveSE,

				new ToolStripSeparator(),
				tsmi_SaveNewKSS,
				tsmi_OverwriteKSS,

				new ToolStripSeparator(),
				tsmi_SaveNewWav,

				new ToolStripSeparator(),
				tsmi_OpenAll,
				tsmi_SaveAll,
				tsmi_Exit
			});

			//-------------------
			// 編集メニュー
			//-------------------
			ToolStripMenuItem tsmi_Edit = new ToolStripMenuItem();
			tsmi_Edit.Name = "Menu_Edit";
			tsmi_Edit.Text = "編集(&E)";
			MainMenu.Items.Add(tsmi_Edit);

			ToolStripMenuItem tsmi_CtrlZ = new ToolStripMenuItem();
			tsmi_CtrlZ.Name = "SubMenu_CtrlZ";
			tsmi_CtrlZ.Text = "元に戻す(&U)";
			// No Edit item sets ShowShortcutKeys, but its default is true, so Ctrl+Z, Ctrl+Y and
			// the other keys are still drawn beside the captions.
			tsmi_CtrlZ.ShortcutKeys = Keys.Z | Keys.Control;
			tsmi_CtrlZ.Click += new EventHandler(this.Click_CtrlZ);

			ToolStripMenuItem tsmi_CtrlY = new ToolStripMenuItem();
			tsmi_CtrlY.Name = "SubMenu_CtrlY";
			tsmi_CtrlY.Text = "やり直し(&R)";
			tsmi_CtrlY.ShortcutKeys = Keys.Y | Keys.Control;
			tsmi_CtrlY.Click += new EventHandler(this.Click_CtrlY);

			ToolStripMenuItem tsmi_CtrlX = new ToolStripMenuItem();
			tsmi_CtrlX.Name = "SubMenu_CtrlX";
			tsmi_CtrlX.Text = "切り取り(&T)";
			tsmi_CtrlX.ShortcutKeys = Keys.X | Keys.Control;
			tsmi_CtrlX.Click += new EventHandler(this.Click_CtrlX);

			ToolStripMenuItem tsmi_CtrlC = new ToolStripMenuItem();
			tsmi_CtrlC.Name = "SubMenu_CtrlC";
			tsmi_CtrlC.Text = "コピー(&C)";
			tsmi_CtrlC.ShortcutKeys = Keys.C | Keys.Control;
			tsmi_CtrlC.Click += new EventHandler(this.Click_CtrlC);

			ToolStripMenuItem tsmi_CtrlV = new ToolStripMenuItem();
			tsmi_CtrlV.Name = "SubMenu_CtrlV";
			tsmi_CtrlV.Text = "貼り付け(&P)";
			tsmi_CtrlV.ShortcutKeys = Keys.V | Keys.Control;
			tsmi_CtrlV.Click += new EventHandler(this.Click_CtrlV);

			ToolStripMenuItem tsmi_Delete = new ToolStripMenuItem();
			tsmi_Delete.Name = "SubMenu_Delete";
			tsmi_Delete.Text = "削除(&L)";
			// Delete is the one Edit shortcut bound with no modifier key, unlike the Ctrl
			// combinations around it.
			tsmi_Delete.ShortcutKeys = Keys.Delete;
			tsmi_Delete.Click += new EventHandler(this.Click_Delete);

			ToolStripMenuItem tsmi_CtrlA = new ToolStripMenuItem();
			tsmi_CtrlA.Name = "SubMenu_CtrlA";
			tsmi_CtrlA.Text = "すべて選択(&A)";
			tsmi_CtrlA.ShortcutKeys = Keys.A | Keys.Control;
			tsmi_CtrlA.Click += new EventHandler(this.Click_CtrlA);

			ToolStripMenuItem tsmi_CtrlF = new ToolStripMenuItem();
			tsmi_CtrlF.Name = "SubMenu_CtrlF";
			tsmi_CtrlF.Text = "検索(&F)";
			tsmi_CtrlF.ShortcutKeys = Keys.F | Keys.Control;
			tsmi_CtrlF.Click += new EventHandler(this.Click_CtrlF);

			ToolStripMenuItem tsmi_CtrlH = new ToolStripMenuItem();
			tsmi_CtrlH.Name = "SubMenu_CtrlH";
			tsmi_CtrlH.Text = "置換(&H)";
			tsmi_CtrlH.ShortcutKeys = Keys.H | Keys.Control;
			tsmi_CtrlH.Click += new EventHandler(this.Click_CtrlH);

			ToolStripMenuItem tsmi_EditorHome = new ToolStripMenuItem();
			tsmi_EditorHome.Name = "SubMenu_EditorHome";
			tsmi_EditorHome.Text = "行頭にカーソルを移動(&T)";
			// Home, End, Ctrl+Home and Ctrl+End are set only as display text, with no
			// ShortcutKeys. Pressing those keys does not raise these four items' Click, so
			// Click_EditorHome and the three like it run when the item is chosen from the menu.
			tsmi_EditorHome.ShortcutKeyDisplayString = "Home";
			tsmi_EditorHome.Click += new EventHandler(this.Click_EditorHome);

			ToolStripMenuItem tsmi_EditorEnd = new ToolStripMenuItem();
			tsmi_EditorEnd.Name = "SubMenu_EditorEnd";
			tsmi_EditorEnd.Text = "行末にカーソルを移動(&L)";
			tsmi_EditorEnd.ShortcutKeyDisplayString = "End";
			tsmi_EditorEnd.Click += new EventHandler(this.Click_EditorEnd);

			ToolStripMenuItem tsmi_EditorCtrlHome = new ToolStripMenuItem();
			tsmi_EditorCtrlHome.Name = "SubMenu_EditorHome";
			tsmi_EditorCtrlHome.Text = "MML の先頭にカーソルを移動(&H)";
			tsmi_EditorCtrlHome.ShortcutKeyDisplayString = "Ctrl+Home";
			tsmi_EditorCtrlHome.Click += new EventHandler(this.Click_EditorCtrlHome);

			ToolStripMenuItem tsmi_EditorCtrlEnd = new ToolStripMenuItem();
			tsmi_EditorCtrlEnd.Name = "SubMenu_EditorEnd";
			tsmi_EditorCtrlEnd.Text = "MML の末尾にカーソルを移動(&E)";
			tsmi_EditorCtrlEnd.ShortcutKeyDisplayString = "Ctrl+End";
			tsmi_EditorCtrlEnd.Click += new EventHandler(this.Click_EditorCtrlEnd);

			/*-------------------
			First MenuItem
			Edit 編集
			-------------------*/
			tsmi_Edit.DropDownItems.AddRange(new ToolStripItem[] {
				tsmi_CtrlZ,
				tsmi_CtrlY,
				new ToolStripSeparator(),
				tsmi_CtrlX,
				tsmi_CtrlC,
				tsmi_CtrlV,
				tsmi_Delete,
				new ToolStripSeparator(),
				tsmi_CtrlA,
				new ToolStripSeparator(),
				tsmi_CtrlF,
				tsmi_CtrlH,
				new ToolStripSeparator(),
				tsmi_EditorHome,
				tsmi_EditorEnd,
				tsmi_EditorCtrlHome,
				tsmi_EditorCtrlEnd
				});

			//-------------------
			// 表示メニュー
			//-------------------
			ToolStripMenuItem tsmi_Display = new ToolStripMenuItem();
			tsmi_Display.Name = "Menu_Display";
			tsmi_Display.Text = "表示(&V)";
			MainMenu.Items.Add(tsmi_Display);

			//--------------
			this.SubMenu_VoiceEdit = new ToolStripMenuItem();
			this.SubMenu_VoiceEdit.Name = "SubMenu_VoiceEdit";
			this.SubMenu_VoiceEdit.Text = "ボイスエディタを開く(&V)";
			// Alt plus a digit opens a window: Alt+1 the voice editor, Alt+2 the rhythm voice
			// editor, Alt+3 the dialog item, Alt+5 the information monitor, Alt+6 the piano roll.
			// No item in this method takes Alt+4, and Alt+0 belongs to the without-compile toggle
			// in the Output menu.
			this.SubMenu_VoiceEdit.ShortcutKeys = Keys.D1 | Keys.Alt;
			this.SubMenu_VoiceEdit.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_VoiceEdit.Click += new EventHandler(this.Click_VoiceEdit);

			//--------------
			this.SubMenu_RhythmVoiceEdit = new ToolStripMenuItem();
			this.SubMenu_RhythmVoiceEdit.Name = "SubMenu_RhythmVoiceEdit";
			this.SubMenu_RhythmVoiceEdit.Text = "リズムボイスエディタを開く(&R)";
			this.SubMenu_RhythmVoiceEdit.ShortcutKeys = Keys.D2 | Keys.Alt;
			this.SubMenu_RhythmVoiceEdit.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_RhythmVoiceEdit.Click += new EventHandler(this.Click_RhythmVoiceEdit);

			//--------------
			ToolStripMenuItem tsmi_PositionReset = new ToolStripMenuItem();
			tsmi_PositionReset.Name = "SubMenu_VoiceEdit";
			tsmi_PositionReset.Text = "エディタのウィンドウ位置をリセット(&W)";
			tsmi_PositionReset.Click += new EventHandler(this.Click_PositionReset);

			//--------------
			this.SubMenu_Information = new ToolStripMenuItem();
			this.SubMenu_Information.Name = "SubMenu_Information";
			this.SubMenu_Information.Text = "情報モニタを表示(&I)";
			// Alt+5 shows the information monitor, while Ctrl+5 further down opens the sub MML
			// viewer, so the modifier picks which window the 5 key opens.
			this.SubMenu_Information.ShortcutKeys = Keys.D5 | Keys.Alt;
			this.SubMenu_Information.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_Information.Click += new EventHandler(this.Click_Information);

			//--------------
			this.SubMenu_InformationEnable = new ToolStripMenuItem();
			this.SubMenu_InformationEnable.Name = "SubMenu_InformationEnable";
			this.SubMenu_InformationEnable.Text = "コンパイル成功時に情報モニタを表示(&U)";
			// Both monitor options start checked: showing the monitor after a successful compile,
			// and closing it on a key press.
			this.SubMenu_InformationEnable.Checked = true;
			this.SubMenu_InformationEnable.Click += new EventHandler(this.Click_InformationEnable);

			this.SubMenu_InformationDisable = new ToolStripMenuItem();
			this.SubMenu_InformationDisable.Name = "SubMenu_InformationEnable";
			this.SubMenu_InformationDisable.Text = "キー操作時に情報モニタを閉じる(&K)";
			this.SubMenu_InformationDisable.Checked = true;
			this.SubMenu_InformationDisable.Click += new EventHandler(this.Click_InformationDisable);

			//--------------
			this.SubMenu_PianoRoll = new ToolStripMenuItem();
			this.SubMenu_PianoRoll.Name = "SubMenu_PianoRoll";
			this.SubMenu_PianoRoll.Text = "ピアノロールを開く(&P)";
			// Alt+6 opens the piano roll, while Ctrl+6 opens the sandbox window further down.
			this.SubMenu_PianoRoll.ShortcutKeys = Keys.D6 | Keys.Alt;
			this.SubMenu_PianoRoll.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_PianoRoll.Click += new EventHandler(this.Click_PianoRoll);

			this.SubMenu_PianoRollEnableAfterCompile = new ToolStripMenuItem();
			this.SubMenu_PianoRollEnableAfterCompile.Name = "SubMenu_PianoRollEnable";
			this.SubMenu_PianoRollEnableAfterCompile.Text = "コンパイル成功時にピアノロールを開く(&O)";
			// Starts checked. As with every Checked value set in this method, it is only an
			// initial state that other code may replace.
			this.SubMenu_PianoRollEnableAfterCompile.Checked = true;
			this.SubMenu_PianoRollEnableAfterCompile.Click += new EventHandler(this.Click_PianoRollEnable);

			this.SubMenu_CompileAfterFocusMMLEditor = new ToolStripMenuItem();
			this.SubMenu_CompileAfterFocusMMLEditor.Name = "SubMenu_CompileAfterMMLEditor";
			this.SubMenu_CompileAfterFocusMMLEditor.Text = "コンパイル後にMMLエディタをアクティブにする(&E)";
			// This item and SubMenu_CompileAfterFocusMMLEditor2 in the Output menu share a caption
			// and a handler, and both start checked. Each still has its own Checked flag, so
			// keeping the two marks alike depends on whichever code sets them.
			this.SubMenu_CompileAfterFocusMMLEditor.Checked = true;
			this.SubMenu_CompileAfterFocusMMLEditor.Click += new EventHandler(this.Click_CompileAfterFocusMMLEditor);
			//--------------
			ToolStripMenuItem tsmi_WinampInfo = new ToolStripMenuItem();
			tsmi_WinampInfo.Name = "SubMenu_WinampInfo";
			tsmi_WinampInfo.Text = "MSXplug のダイアログを開く(&M)";
			tsmi_WinampInfo.ShortcutKeys = Keys.D3 | Keys.Alt;
			tsmi_WinampInfo.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_WinampInfo.Click += new EventHandler(this.Click_WinampInfo);

			//--------------
			ToolStripMenuItem tsmi_SubMMLWindow = new ToolStripMenuItem();
			tsmi_SubMMLWindow.Name = "SubMenu_SubMMLWindow";
			tsmi_SubMMLWindow.Text = "編集中の MML をサブ MML ビューアで参照(&D)";
			tsmi_SubMMLWindow.ShortcutKeys = Keys.D5 | Keys.Control;
			tsmi_SubMMLWindow.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_SubMMLWindow.Click += new EventHandler(this.Click_SubMMLWindow);

			//--------------
			ToolStripMenuItem tsmi_SandboxMMLEditor = new ToolStripMenuItem();
			tsmi_SandboxMMLEditor.Name = "SubMenu_SandboxMMLEditor";
			tsmi_SandboxMMLEditor.Text = "MML 用サンドボックスウィンドウを開く(&S)";
			tsmi_SandboxMMLEditor.ShortcutKeys = Keys.D6 | Keys.Control;
			tsmi_SandboxMMLEditor.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_SandboxMMLEditor.Click += new EventHandler(this.Click_ShowSandbox);

			//--------------
			SubMenu_ShowPlayTrack = new ToolStripMenuItem();
			SubMenu_ShowPlayTrack.Name = "SubMenu_ShowPlayTrack";
			SubMenu_ShowPlayTrack.Text = "再生中のトラックをハイライト表示(&P)";
			SubMenu_ShowPlayTrack.Click += new EventHandler(Click_ShowPlayTrack);

			//--------------
			SubMenu_VisiblePlayLine = new ToolStripMenuItem();
			SubMenu_VisiblePlayLine.Name = "SubMenu_VisiblePlayLine";
			SubMenu_VisiblePlayLine.Text = "再生中の行番号を表示(&N)";
			SubMenu_VisiblePlayLine.Click += new EventHandler(this.Click_VisiblePlayLine);

			//--------------
			this.SubMenu_Highlight = new ToolStripMenuItem();
			this.SubMenu_Highlight.Name = "SubMenu_Highlight";
			this.SubMenu_Highlight.Text = "MML の色分け表示(&H)";
			this.SubMenu_Highlight.Click += new EventHandler(this.Click_Highlight);

			//--------------
			this.SubMenu_NoteOnly = new ToolStripMenuItem();
			this.SubMenu_NoteOnly.Name = "SubMenu_NoteOnly";
			this.SubMenu_NoteOnly.Text = "MML のノート情報以外を薄い色にする(&N)";
			// Alt+N is the only shortcut among the highlight, line-number, mark and light-mode
			// toggles; the others can be reached only through the menu.
			this.SubMenu_NoteOnly.ShortcutKeys = Keys.N | Keys.Alt;
			this.SubMenu_NoteOnly.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_NoteOnly.Click += new EventHandler(this.Click_NoteOnly);

			//--------------
			this.SubMenu_ShowLineNumber = new ToolStripMenuItem();
			this.SubMenu_ShowLineNumber.Name = "SubMenu_ShowLineNumber";
			this.SubMenu_ShowLineNumber.Text = "行番号を表示(&L)";
			this.SubMenu_ShowLineNumber.Click += new EventHandler(this.Click_ShowLineNumber);

			//--------------
			this.SubMenu_ShowEnterMark = new ToolStripMenuItem();
			this.SubMenu_ShowEnterMark.Name = "SubMenu_ShowEnterMark";
			this.SubMenu_ShowEnterMark.Text = "改行を表示(&R)";
			this.SubMenu_ShowEnterMark.Click += new EventHandler(this.Click_ShowEnterMark);

			//--------------
			this.SubMenu_ShowTabMark = new ToolStripMenuItem();
			this.SubMenu_ShowTabMark.Name = "SubMenu_ShowTabMark";
			this.SubMenu_ShowTabMark.Text = "タブを表示(&T)";
			this.SubMenu_ShowTabMark.Click += new EventHandler(this.Click_ShowTabMark);

			//--------------
			SubMenu_LightMode = new ToolStripMenuItem();
			SubMenu_LightMode.Name = "SubMenu_LightMode";
			SubMenu_LightMode.Text = "ライトモード(&C)";
			SubMenu_LightMode.Click += new EventHandler(this.Click_LightMode);

			//--------------
			SubMenu_DualEditor = new ToolStripMenuItem();
			SubMenu_DualEditor.Name = "SubMenu_DualEditMode";
			SubMenu_DualEditor.Text = "2 画面編集モード";
			// The display string below shows the wider Ctrl+1 to 4 range instead of the generated
			// text.
			SubMenu_DualEditor.ShortcutKeys = Keys.D1 | Keys.Control;
			SubMenu_DualEditor.ShowShortcutKeys = true;  // ショートカットキーを表示
			SubMenu_DualEditor.ShortcutKeyDisplayString = "Ctrl+1～4";
			// Only Ctrl+1 is bound through ShortcutKeys. No item in this method takes Ctrl+2,
			// Ctrl+3 or Ctrl+4, so those keys do not reach Click_DualEditor through the menu.
			SubMenu_DualEditor.Click += new EventHandler(this.Click_DualEditor);

			//--------------
			ToolStripMenuItem tsmi_FontSizeUpMenu = new ToolStripMenuItem();
			// The four step items have no shortcuts. Those whose handler ends in Menu move by 4
			// points and the others by 0.5. In the View dropdown they are listed +4, +0.5, -0.5,
			// -4, which differs from the order in which they are created here.
			tsmi_FontSizeUpMenu.Name = "SubMenu_FontSizeUp";
			tsmi_FontSizeUpMenu.Text = "フォントサイズを 4 ポイント大きくする";
			tsmi_FontSizeUpMenu.Click += new EventHandler(this.Click_FontSizeUpMenu);

			//--------------
			ToolStripMenuItem tsmi_FontSizeUp = new ToolStripMenuItem();
			tsmi_FontSizeUp.Name = "SubMenu_FontSizeUp";
			tsmi_FontSizeUp.Text = "フォントサイズを 0.5 ポイント大きくする";
			tsmi_FontSizeUp.Click += new EventHandler(this.Click_FontSizeUp);

			//--------------
			ToolStripMenuItem tsmi_FontSizeDownMenu = new ToolStripMenuItem();
			tsmi_FontSizeDownMenu.Name = "SubMenu_FontSizeDown";
			tsmi_FontSizeDownMenu.Text = "フォントサイズを 4 ポイント小さくする";
			tsmi_FontSizeDownMenu.Click += new EventHandler(this.Click_FontSizeDownMenu);

			//--------------
			ToolStripMenuItem tsmi_FontSizeDown = new ToolStripMenuItem();
			tsmi_FontSizeDown.Name = "SubMenu_FontSizeDown";
			tsmi_FontSizeDown.Text = "フォントサイズを 0.5 ポイント小さくする";
			tsmi_FontSizeDown.Click += new EventHandler(this.Click_FontSizeDown);

			//--------------
			ToolStripMenuItem tsmi_FontSizeReset = new ToolStripMenuItem();
			// Reset is listed last in the View dropdown, after the four step items.
			tsmi_FontSizeReset.Name = "SubMenu_FontSizeReset";
			tsmi_FontSizeReset.Text = "フォントサイズを初期値に戻す";
			tsmi_FontSizeReset.Click += new EventHandler(this.Click_FontSizeReset);

			//--------------
			ToolStripMenuItem tsmi_FrameRate = new ToolStripMenuItem();
			// The frame-rate submenu is filled by a loop rather than listed by hand. The loop
			// bound of 4, the size of the SubMenu_FrameRate array and the four-entry label array
			// must change together.
			tsmi_FrameRate.Name = "SubMenu_FrameRate";
			tsmi_FrameRate.Text = "フレームレート設定";
			SubMenu_FrameRate = new ToolStripMenuItem[4];
			// m is both the array slot and the value compared with FrameRate, so FrameRate is
			// treated as an index. FrameRate 2 checks only the 30 entry, and a value outside 0 to
			// 3 leaves all four entries unchecked.
			for (int m = 0; m < 4; m++)
			{
				SubMenu_FrameRate[m] = new ToolStripMenuItem();
				SubMenu_FrameRate[m].Name = "SubMenu_FrameRate" + m.ToString();
				// The label is picked by index: m = 0 gives 10 フレーム / 秒 and m = 3 gives 60 フレーム /
				// 秒. The Name line above gives SubMenu_FrameRate0 through SubMenu_FrameRate3.
				SubMenu_FrameRate[m].Text = new String[] { "10", "15", "30", "60" }[m] + " フレーム / 秒";
				// The entry of the current rate starts checked; SetFrameRate moves the check later.
				SubMenu_FrameRate[m].Checked = m == FrameRate;
				// All four entries share Click_FrameRate. They differ only in Name, Text and their
				// slot in SubMenu_FrameRate, which is what tells them apart.
				SubMenu_FrameRate[m].Click += new EventHandler(this.Click_FrameRate);
				// Entries are added in index order, so the dropdown lists 10, 15, 30 and 60 from
				// top to bottom, and each entry's position matches its array slot.
				tsmi_FrameRate.DropDownItems.Add(SubMenu_FrameRate[m]);
			}

			/*-------------------
			First MenuItem
			Display 表示
			-------------------*/
			tsmi_Display.DropDownItems.AddRange(new ToolStripItem[] {
				SubMenu_VoiceEdit,
				SubMenu_RhythmVoiceEdit,
				tsmi_PositionReset,
				new ToolStripSeparator(),

				SubMenu_Information,
				SubMenu_InformationEnable,
				SubMenu_InformationDisable,
				new ToolStripSeparator(),

				SubMenu_PianoRoll,
				SubMenu_PianoRollEnableAfterCompile,
				SubMenu_CompileAfterFocusMMLEditor,
				new ToolStripSeparator(),

				tsmi_WinampInfo,
				new ToolStripSeparator(),

				tsmi_SubMMLWindow,
				tsmi_SandboxMMLEditor,
				new ToolStripSeparator(),

				tsmi_FrameRate,  //フレームレート設定
				new ToolStripSeparator(),

				SubMenu_ShowPlayTrack,
				SubMenu_VisiblePlayLine,
				new ToolStripSeparator(),  //区切り線

				SubMenu_Highlight,
				SubMenu_NoteOnly,
				new ToolStripSeparator(),

				SubMenu_ShowLineNumber,
				SubMenu_ShowEnterMark,
				SubMenu_ShowTabMark,
				SubMenu_LightMode,
				SubMenu_DualEditor,
				new ToolStripSeparator(),

				tsmi_FontSizeUpMenu,
				tsmi_FontSizeUp,
				tsmi_FontSizeDown,
				tsmi_FontSizeDownMenu,
				tsmi_FontSizeReset
			});

			//-------------------
			// 出力メニュー
			//-------------------
			ToolStripMenuItem tsmi_Compile = new ToolStripMenuItem();
			tsmi_Compile.Name = "Menu_Compile";
			tsmi_Compile.Text = "出力(&C)";
			MainMenu.Items.Add(tsmi_Compile);

			//-----
			this.SubMenu_F5 = new ToolStripMenuItem();
			// Every compile-and-play item from here through the J5 track-mute item uses
			// Click_Compile, nineteen items in all. They differ only in Name, caption and
			// shortcut, so their Name strings are the one per-item value a handler reading the
			// sender can go by, and they must stay distinct.
			this.SubMenu_F5.Name = "SubMenu_CompileRun_J0";
			this.SubMenu_F5.Text = "コンパイル / 再生";
			this.SubMenu_F5.ShortcutKeys = Keys.F5;
			this.SubMenu_F5.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_F5.Click += new EventHandler(this.Click_Compile);

			this.SubMenu_CursorPlay = new ToolStripMenuItem();
			this.SubMenu_CursorPlay.Name = "SubMenu_CompileRun_J6";
			this.SubMenu_CursorPlay.Text = "コンパイル / カーソルの位置から再生";
			// Shift+F5 plays from the cursor. Its Name ends in J6, the same suffix as the Ctrl+F5
			// solo and Alt+F5 mute variants below, while plain F5 above ends in J0.
			this.SubMenu_CursorPlay.ShortcutKeys = Keys.F5 | Keys.Shift;
			this.SubMenu_CursorPlay.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_CursorPlay.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_SoloPlay = new ToolStripMenuItem();
			tsmi_SoloPlay.Name = "SubMenu_CompileRun_Solo_J6";
			tsmi_SoloPlay.Text = "コンパイル / カーソルの位置からソロ再生";
			// The modifier picks the mode across the F5 to F10 rows: Ctrl for solo, Alt for track
			// mute, none for plain play. Shift is used only with F5.
			tsmi_SoloPlay.ShortcutKeys = Keys.F5 | Keys.Control;
			tsmi_SoloPlay.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_SoloPlay.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_TrackMutePlay = new ToolStripMenuItem();
			tsmi_TrackMutePlay.Name = "SubMenu_CompileRun_Mute_J6";
			tsmi_TrackMutePlay.Text = "コンパイル / カーソルの位置からトラックミュート再生";
			tsmi_TrackMutePlay.ShortcutKeys = Keys.F5 | Keys.Alt;
			tsmi_TrackMutePlay.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_TrackMutePlay.Click += new EventHandler(this.Click_Compile);

			//-----
			ToolStripMenuItem tsmi_Jump = new ToolStripMenuItem();
			tsmi_Jump.Name = "Menu_Jump";
			tsmi_Jump.Text = "コンパイル / マーカー再生(&J)";
			// tsmi_Jump is placed on the bar here and then listed again in the Output dropdown's
			// AddRange below. An item belongs to one owner, so that second add moves it into the
			// Output menu.
			MainMenu.Items.Add(tsmi_Jump);

			this.SubMenu_SwapF5 = new ToolStripMenuItem();
			this.SubMenu_SwapF5.Name = "SubMenu_SwapF5";
			this.SubMenu_SwapF5.Text = "F5 キーと Shift+F5 キーの機能を入れ替える";
			// Starts unchecked. SubMenu_F5 and SubMenu_CursorPlay are kept in fields, unlike the
			// solo and mute items, so other code can reach the two items this option is named
			// after.
			this.SubMenu_SwapF5.Click += new EventHandler(this.Click_SwapF5);

			//-----
			ToolStripMenuItem tsmi_AtICompile = new ToolStripMenuItem();
			tsmi_AtICompile.Name = "SubMenu_AtICompile";
			tsmi_AtICompile.Text = "カーソル位置に @I コマンドを挿入してコンパイル";
			tsmi_AtICompile.ShortcutKeys = Keys.I | Keys.Alt;
			tsmi_AtICompile.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_AtICompile.Click += new EventHandler(this.Click_AtICompile);

			ToolStripMenuItem tsmi_AtF3Compile = new ToolStripMenuItem();
			tsmi_AtF3Compile.Name = "SubMenu_AtF3Compile";
			tsmi_AtF3Compile.Text = "カーソル位置に @F3 コマンドを挿入してコンパイル";
			tsmi_AtF3Compile.ShortcutKeys = Keys.L | Keys.Alt;
			tsmi_AtF3Compile.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_AtF3Compile.Click += new EventHandler(this.Click_AtF3Compile);

			//-----
			ToolStripMenuItem tsmi_MultiCompile = new ToolStripMenuItem();
			tsmi_MultiCompile.Name = "SubMenu_MultiCompile";
			tsmi_MultiCompile.Text = "一括コンパイル / ファイル出力(&A)";
			// Batch compile and file output has no shortcut.
			tsmi_MultiCompile.Click += new EventHandler(this.Click_MultiCompile);

			this.SubMenu_WithoutCompile = new ToolStripMenuItem();
			this.SubMenu_WithoutCompile.Name = "SubMenu_WithoutCompile";
			this.SubMenu_WithoutCompile.Text = "再生時にコンパイルを行わない(&O)";
			// Alt+0 toggles playback without compiling; the item starts unchecked.
			this.SubMenu_WithoutCompile.ShortcutKeys = Keys.D0 | Keys.Alt;
			this.SubMenu_WithoutCompile.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_WithoutCompile.Click += new EventHandler(this.Click_WithoutCompile);

			this.SubMenu_OutputMetaData = new ToolStripMenuItem();
			this.SubMenu_OutputMetaData.Name = "SubMenu_WithoutCompile";
			this.SubMenu_OutputMetaData.Text = "テキスト情報を曲データ内に格納する(&T)";
			// Starts checked, so storing text information in the song data is on until other code
			// clears the mark.
			this.SubMenu_OutputMetaData.Checked = true;
			this.SubMenu_OutputMetaData.Click += new EventHandler(this.Click_OutputMetaData);

			this.SubMenu_CompileAfterFocusMMLEditor2 = new ToolStripMenuItem();
			this.SubMenu_CompileAfterFocusMMLEditor2.Name = "SubMenu_CompileAfterMMLEditor2";
			this.SubMenu_CompileAfterFocusMMLEditor2.Text = "コンパイル後にMMLエディタをアクティブにする(&E)";
			this.SubMenu_CompileAfterFocusMMLEditor2.Checked = true;
			// Shares its handler with SubMenu_CompileAfterFocusMMLEditor in the View menu; see
			// that item for the two separate Checked flags.
			this.SubMenu_CompileAfterFocusMMLEditor2.Click += new EventHandler(this.Click_CompileAfterFocusMMLEditor);

			//-----
			ToolStripMenuItem tsmi_JumpPart1 = new ToolStripMenuItem();
			// F6 to F10 map in order to marker points J1 to J5. For example, Ctrl+F8 reaches the
			// item named SubMenu_CompileRun_Solo_J3, and Alt+F10 reaches the one named
			// SubMenu_CompileRun_Mute_J5.
			tsmi_JumpPart1.Name = "SubMenu_CompileRun_J1";
			tsmi_JumpPart1.Text = "J1 ポイント再生 ";
			tsmi_JumpPart1.ShortcutKeys = Keys.F6;
			tsmi_JumpPart1.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpPart1.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpPart2 = new ToolStripMenuItem();
			tsmi_JumpPart2.Name = "SubMenu_CompileRun_J2";
			tsmi_JumpPart2.Text = "J2 ポイント再生 ";
			tsmi_JumpPart2.ShortcutKeys = Keys.F7;
			tsmi_JumpPart2.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpPart2.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpPart3 = new ToolStripMenuItem();
			tsmi_JumpPart3.Name = "SubMenu_CompileRun_J3";
			tsmi_JumpPart3.Text = "J3 ポイント再生 ";
			tsmi_JumpPart3.ShortcutKeys = Keys.F8;
			tsmi_JumpPart3.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpPart3.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpPart4 = new ToolStripMenuItem();
			tsmi_JumpPart4.Name = "SubMenu_CompileRun_J4";
			tsmi_JumpPart4.Text = "J4 ポイント再生 ";
			tsmi_JumpPart4.ShortcutKeys = Keys.F9;
			tsmi_JumpPart4.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpPart4.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpPart5 = new ToolStripMenuItem();
			tsmi_JumpPart5.Name = "SubMenu_CompileRun_J5";
			tsmi_JumpPart5.Text = "J5 ポイント再生 ";
			tsmi_JumpPart5.ShortcutKeys = Keys.F10;
			tsmi_JumpPart5.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpPart5.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpSolo1 = new ToolStripMenuItem();
			tsmi_JumpSolo1.Name = "SubMenu_CompileRun_Solo_J1";
			tsmi_JumpSolo1.Text = "J1 ポイント・ソロ再生 ";
			tsmi_JumpSolo1.ShortcutKeys = Keys.F6 | Keys.Control;
			tsmi_JumpSolo1.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpSolo1.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpSolo2 = new ToolStripMenuItem();
			tsmi_JumpSolo2.Name = "SubMenu_CompileRun_Solo_J2";
			tsmi_JumpSolo2.Text = "J2 ポイント・ソロ再生 ";
			tsmi_JumpSolo2.ShortcutKeys = Keys.F7 | Keys.Control;
			tsmi_JumpSolo2.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpSolo2.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpSolo3 = new ToolStripMenuItem();
			tsmi_JumpSolo3.Name = "SubMenu_CompileRun_Solo_J3";
			tsmi_JumpSolo3.Text = "J3 ポイント・ソロ再生 ";
			tsmi_JumpSolo3.ShortcutKeys = Keys.F8 | Keys.Control;
			tsmi_JumpSolo3.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpSolo3.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpSolo4 = new ToolStripMenuItem();
			tsmi_JumpSolo4.Name = "SubMenu_CompileRun_Solo_J4";
			tsmi_JumpSolo4.Text = "J4 ポイント・ソロ再生 ";
			tsmi_JumpSolo4.ShortcutKeys = Keys.F9 | Keys.Control;
			tsmi_JumpSolo4.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpSolo4.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpSolo5 = new ToolStripMenuItem();
			tsmi_JumpSolo5.Name = "SubMenu_CompileRun_Solo_J5";
			tsmi_JumpSolo5.Text = "J5 ポイント・ソロ再生 ";
			tsmi_JumpSolo5.ShortcutKeys = Keys.F10 | Keys.Control;
			tsmi_JumpSolo5.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpSolo5.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpMute1 = new ToolStripMenuItem();
			tsmi_JumpMute1.Name = "SubMenu_CompileRun_Mute_J1";
			tsmi_JumpMute1.Text = "J1 ポイント・トラックミュート再生 ";
			// Alt is combined only with F5 to F10 in this menu, so Alt+F4 stays free for closing
			// the window, and unmodified F4 belongs to fast forward.
			tsmi_JumpMute1.ShortcutKeys = Keys.F6 | Keys.Alt;
			tsmi_JumpMute1.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpMute1.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpMute2 = new ToolStripMenuItem();
			tsmi_JumpMute2.Name = "SubMenu_CompileRun_Mute_J2";
			tsmi_JumpMute2.Text = "J2 ポイント・トラックミュート再生 ";
			tsmi_JumpMute2.ShortcutKeys = Keys.F7 | Keys.Alt;
			tsmi_JumpMute2.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpMute2.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpMute3 = new ToolStripMenuItem();
			tsmi_JumpMute3.Name = "SubMenu_CompileRun_Mute_J3";
			tsmi_JumpMute3.Text = "J3 ポイント・トラックミュート再生 ";
			tsmi_JumpMute3.ShortcutKeys = Keys.F8 | Keys.Alt;
			tsmi_JumpMute3.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpMute3.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpMute4 = new ToolStripMenuItem();
			tsmi_JumpMute4.Name = "SubMenu_CompileRun_Mute_J4";
			tsmi_JumpMute4.Text = "J4 ポイント・トラックミュート再生 ";
			tsmi_JumpMute4.ShortcutKeys = Keys.F9 | Keys.Alt;
			tsmi_JumpMute4.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpMute4.Click += new EventHandler(this.Click_Compile);

			ToolStripMenuItem tsmi_JumpMute5 = new ToolStripMenuItem();
			tsmi_JumpMute5.Name = "SubMenu_CompileRun_Mute_J5";
			tsmi_JumpMute5.Text = "J5 ポイント・トラックミュート再生 ";
			tsmi_JumpMute5.ShortcutKeys = Keys.F10 | Keys.Alt;
			tsmi_JumpMute5.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_JumpMute5.Click += new EventHandler(this.Click_Compile);

			//-----
			this.SubMenu_MusicFastForward = new ToolStripMenuItem();
			this.SubMenu_MusicFastForward.Name = "SubMenu_MusicFastForward";
			this.SubMenu_MusicFastForward.Text = "1秒送り / 早送り";
			this.SubMenu_MusicFastForward.ShortcutKeys = Keys.F4;
			this.SubMenu_MusicFastForward.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_MusicFastForward.Click += new EventHandler(this.Click_MusicFastForward);
			// Starts disabled. A disabled menu item is drawn greyed and its F4 shortcut does not
			// fire, so the key does nothing until other code sets Enabled to true.
			this.SubMenu_MusicFastForward.Enabled = false;

			//-----
			this.SubMenu_MusicRewind = new ToolStripMenuItem();
			this.SubMenu_MusicRewind.Name = "SubMenu_MusicRewind";
			this.SubMenu_MusicRewind.Text = "1秒戻し / 早戻し";
			this.SubMenu_MusicRewind.ShortcutKeys = Keys.F2;
			this.SubMenu_MusicRewind.ShowShortcutKeys = true;  // ショートカットキーを表示
			this.SubMenu_MusicRewind.Click += new EventHandler(this.Click_MusicRewind);
			// Same as fast forward: F2 does nothing until Enabled is set to true.
			this.SubMenu_MusicRewind.Enabled = false;

			ToolStripMenuItem tsmi_MusicStop = new ToolStripMenuItem();
			tsmi_MusicStop.Name = "SubMenu_MusicStop";
			tsmi_MusicStop.Text = "停止";
			tsmi_MusicStop.ShortcutKeys = Keys.F3;
			tsmi_MusicStop.ShowShortcutKeys = true;  // ショートカットキーを表示
			// Only F3 is bound through ShortcutKeys. The Esc shown in the display string is not a
			// shortcut of this item.
			tsmi_MusicStop.ShortcutKeyDisplayString = "Esc / F3";
			tsmi_MusicStop.Click += new EventHandler(this.Click_MusicStop);

			//-----
			this.SubMenu_PauseEnable = new ToolStripMenuItem();
			this.SubMenu_PauseEnable.Name = "SubMenu_PauseEnable";
			this.SubMenu_PauseEnable.Text = "一時停止を使用する(&P)";
			// Starts unchecked, like the other option toggles that have no Checked assignment.
			this.SubMenu_PauseEnable.Click += new EventHandler(this.Click_PauseEnable);

			/*-------------------
			First MenuItem
			Compile コンパイル
			-------------------*/
			tsmi_Jump.DropDownItems.AddRange(new ToolStripItem[] {
				tsmi_JumpPart1,
				tsmi_JumpPart2,
				tsmi_JumpPart3,
				tsmi_JumpPart4,
				tsmi_JumpPart5,
				new ToolStripSeparator(),

				tsmi_JumpSolo1,
				tsmi_JumpSolo2,
				tsmi_JumpSolo3,
				tsmi_JumpSolo4,
				tsmi_JumpSolo5,
				new ToolStripSeparator(),

				tsmi_JumpMute1,
				tsmi_JumpMute2,
				tsmi_JumpMute3,
				tsmi_JumpMute4,
				tsmi_JumpMute5
			});
			// Kept in a field and given no children in this method. It is added to the bar now
			// and, like tsmi_Jump, moved into the Output dropdown when the AddRange below lists
			// it.
			this.SubMenu_AudioDevice = new ToolStripMenuItem();
			this.SubMenu_AudioDevice.Name = "Menu_AudioDevice";
			this.SubMenu_AudioDevice.Text = "オーディオデバイス(&D)";
			this.MainMenu.Items.Add(this.SubMenu_AudioDevice);
			//--------------
			ToolStripMenuItem tsmi_SearchAudioDevice = new ToolStripMenuItem();
			tsmi_SearchAudioDevice.Name = "Menu_AudioDeviceReset";
			tsmi_SearchAudioDevice.Text = "オーディオデバイス初期化・再検索(&R)";
			// Listed right after SubMenu_AudioDevice at the end of the Output dropdown, and has no
			// shortcut.
			tsmi_SearchAudioDevice.Click += new EventHandler(this.Click_AudioDeviceReset);

			/*-------------------
			First MenuItem
			Compile コンパイル
			-------------------*/
			tsmi_Compile.DropDownItems.AddRange(new ToolStripItem[] {
				this.SubMenu_F5,
				this.SubMenu_CursorPlay,
				tsmi_SoloPlay,
				tsmi_TrackMutePlay,
				tsmi_Jump,
				new ToolStripSeparator(),

				tsmi_AtICompile,
				tsmi_AtF3Compile,
				new ToolStripSeparator(),

				this.SubMenu_CompileAfterFocusMMLEditor2,
				this.SubMenu_SwapF5,
				this.SubMenu_OutputMetaData,
				new ToolStripSeparator(),

				this.SubMenu_WithoutCompile,
				new ToolStripSeparator(),

				tsmi_MultiCompile,
				new ToolStripSeparator(),

				tsmi_MusicStop,
				this.SubMenu_MusicFastForward,
				this.SubMenu_MusicRewind,
				new ToolStripSeparator(),

				this.SubMenu_PauseEnable,
				new ToolStripSeparator(),
				this.SubMenu_AudioDevice,
				tsmi_SearchAudioDevice
			});

			//-------------------
			// ヘルプメニュー
			//-------------------
			ToolStripMenuItem tsmi_Help = new ToolStripMenuItem();
			tsmi_Help.Name = "Menu_Help";
			tsmi_Help.Text = "ヘルプ(&H)";
			// ToolStripMenuItem.AutoSize defaults to true and is not changed here, so layout sizes
			// these items from their text. The Size values in the Help menu serve only as starting
			// values.
			tsmi_Help.Size = new System.Drawing.Size(80, 20);
			MainMenu.Items.Add(tsmi_Help);

			//----
			ToolStripMenuItem tsmi_OpenHelp = new ToolStripMenuItem();
			tsmi_OpenHelp.Name = "SubMenu_OpenHelp";
			tsmi_OpenHelp.Text = "MML リファレンスのトピックを検索(&V)";
			tsmi_OpenHelp.Size = new System.Drawing.Size(180, 22);
			// F1 and Ctrl+F1 share Click_OpenHelp; the two items differ in Name, caption and
			// shortcut.
			tsmi_OpenHelp.ShortcutKeys = Keys.F1;
			tsmi_OpenHelp.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_OpenHelp.Click += new EventHandler(this.Click_OpenHelp);

			ToolStripMenuItem tsmi_OpenHelpTop = new ToolStripMenuItem();
			tsmi_OpenHelpTop.Name = "SubMenu_OpenHelpTop";
			tsmi_OpenHelpTop.Text = "MML リファレンスを先頭から開く(&H)";
			tsmi_OpenHelpTop.Size = new System.Drawing.Size(180, 22);
			tsmi_OpenHelpTop.ShortcutKeys = Keys.F1 | Keys.Control;
			tsmi_OpenHelpTop.ShowShortcutKeys = true;  // ショートカットキーを表示
			tsmi_OpenHelpTop.Click += new EventHandler(this.Click_OpenHelp);

			//----
			ToolStripMenuItem tsmi_OpenDocument = new ToolStripMenuItem();
			tsmi_OpenDocument.Name = "SubMenu_OpenDocument";
			tsmi_OpenDocument.Text = "基本説明のテキストを開く(&D)";
			tsmi_OpenDocument.Size = new System.Drawing.Size(180, 22);
			tsmi_OpenDocument.Click += new EventHandler(this.Click_OpenDocument);

			ToolStripMenuItem tsmi_MMLText = new ToolStripMenuItem();
			tsmi_MMLText.Name = "SubMenu_MMLText";
			tsmi_MMLText.Text = "MML 書式のテキストを開く(&M)";
			tsmi_MMLText.Size = new System.Drawing.Size(180, 22);
			tsmi_MMLText.Click += new EventHandler(this.Click_OpenMMLReference);

			//----
			ToolStripMenuItem tsmi_Sample = new ToolStripMenuItem();
			tsmi_Sample.Name = "SubMenu_Sample";
			tsmi_Sample.Text = "サンプル MML をサブ MML ビューアで参照する(&S)";
			tsmi_Sample.Size = new System.Drawing.Size(180, 22);
			tsmi_Sample.Click += new EventHandler(this.Click_OpenSample);

			ToolStripMenuItem tsmi_FreqTable = new ToolStripMenuItem();
			tsmi_FreqTable.Name = "SubMenu_FreqTable";
			tsmi_FreqTable.Text = "周波数テーブルを参照する(&P)";
			tsmi_FreqTable.Size = new System.Drawing.Size(180, 22);
			tsmi_FreqTable.Click += new EventHandler(this.Click_ShowPitchTable);

			//----
			ToolStripMenuItem tsmi_DeleteSettingFile = new ToolStripMenuItem();
			tsmi_DeleteSettingFile.Name = "SubMenu_DeleteSettingFile";
			// Has no shortcut; its caption says the reset applies from the next start.
			tsmi_DeleteSettingFile.Text = "エディタの設定ファイルを初期化する（次回起動時に有効）";
			tsmi_DeleteSettingFile.Size = new System.Drawing.Size(180, 22);
			tsmi_DeleteSettingFile.Click += new EventHandler(this.Click_DeleteSettingFile);

			//----
			ToolStripMenuItem tsmi_OpenWebSite = new ToolStripMenuItem();
			tsmi_OpenWebSite.Name = "SubMenu_OpenWebSite";
			tsmi_OpenWebSite.Text = "EVVETO のウェブサイトを開く(&W)";
			tsmi_OpenWebSite.Size = new System.Drawing.Size(180, 22);
			tsmi_OpenWebSite.Click += new EventHandler(this.Click_OpenWebSite);

			ToolStripMenuItem tsmi_Version = new ToolStripMenuItem();
			tsmi_Version.Name = "SubMenu_Version";
			tsmi_Version.Text = "バージョン情報(&A)";
			tsmi_Version.Size = new System.Drawing.Size(180, 22);
			tsmi_Version.Click += new EventHandler(this.Click_Version);

			/*-------------------
			First MenuItem
			Help ヘルプ
			-------------------*/
			tsmi_Help.DropDownItems.AddRange(new ToolStripItem[] {
				tsmi_OpenHelp,
				tsmi_OpenHelpTop,
				new ToolStripSeparator(),

				tsmi_OpenDocument,
				tsmi_MMLText,
				new ToolStripSeparator(),

				tsmi_Sample,
				tsmi_FreqTable,
				new ToolStripSeparator(),

				tsmi_DeleteSettingFile,
				new ToolStripSeparator(),

				tsmi_OpenWebSite,
				tsmi_Version
			});

			// The strip joins the form's controls while its layout is still suspended.
			this.Controls.Add(MainMenu);
			// ResumeLayout(false) lifts the suspension without laying out, and PerformLayout then
			// arranges all the items in one pass.
			MainMenu.ResumeLayout(false);
			MainMenu.PerformLayout();
		}
	}
}
