/*
 * Handles the editor window's commands: menu and toolbar clicks, file drops, help lookup, settings
 * persistence and the BASS audio setup used for playback. Most handlers route into a few paths:
 * compiling MML and playing it (CompilePlay, Compile), batch compiling (CompileMultiFiles), or
 * building KSS data with MakeKSS and playing the file through the MSXplug Winamp plugin.
 * BASSInitialize and BassFree share the fields AudioDeviceList, AudioDevice, MSXplugHandle and
 * BassStream, and BassFree does nothing until BASSInitialize has filled AudioDeviceList. Closing
 * runs AppClosing first and then Dispose, which frees audio and saves settings unless the user
 * asked for the settings file to be reset.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using AvalonEditB;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Winamp;

namespace evveto
{
    public partial class Evveto : System.Windows.Forms.Form
    {

        private void Click_OpenWebSite(object sender, System.EventArgs e)
        {
            OpenEVVETOWebSite();
        }

        private void Click_MultiCompile(object sender, System.EventArgs e)
        {

            // Several files can be picked at once, and all of them go to CompileMultiFiles with
            // -1; a file drop passes 0 instead.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "複数の MML ファイルを選択";
            openFileDialog.Filter = "MML ファイル (*.mml;*.txt)|*.mml;*.txt|すべてのファイル(*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.Multiselect = true;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            CompileMultiFiles(openFileDialog.FileNames, -1);

        }

        private void Click_SaveNewWavFile(object sender, System.EventArgs e)
        {

            // The WAV export runs only when compiling and the KSS build succeed.
            if(Compile(0, false, false)){

                // The dialog opens only after a successful compile, so a compile error ends the
                // command before any file is asked for.
                var InstancedNewSaveWavFileDialog = new SaveFileDialog();

                InstancedNewSaveWavFileDialog.Filter = "WAV ファイル (*.wav)|*.wav|すべてのファイル(*.*)|*.*";
                InstancedNewSaveWavFileDialog.FilterIndex = 1;
                InstancedNewSaveWavFileDialog.Title = "名前を付けて WAV ファイルを保存";
                if (MMLFilePath != null)
                {
                    // Suggests the MML file's base name with a .wav extension, so "song.mml"
                    // becomes "song.wav"; an unsaved buffer leaves the name empty.
                    InstancedNewSaveWavFileDialog.FileName = Path.GetFileNameWithoutExtension(MMLFilePath) + ".wav";
                };
                InstancedNewSaveWavFileDialog.RestoreDirectory = true;

                // TopMost is set for the dialog and the WAV generation, and the old value is put
                // back on every exit path, including the binary error below.
                bool tempTopMost = this.TopMost;
                this.TopMost = true;

                if (InstancedNewSaveWavFileDialog.ShowDialog(this) == DialogResult.OK)
                {

                    try
                    {
                        // The KSS data is rebuilt from the current MML and written to TempFilePath
                        // before GenerateWavFile runs with the chosen name.
                        BinarySave(TempFilePath, MakeKSS(null));
                    }
                    catch (Exception CompileError)
                    {
                        UpdateStatus("バイナリ生成エラー検出", "");
                        MessageBoxHelper.Show(CompileError.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        this.TopMost = tempTopMost;
                        return;
                    };

                    GenerateWavFile(InstancedNewSaveWavFileDialog.FileName);

                };

                this.TopMost = tempTopMost;

            };

        }

        private void Click_AtICompile(object sender, System.EventArgs e)
        {
            InsertCompile("@I");
        }

        private void Click_AtF3Compile(object sender, System.EventArgs e)
        {
            InsertCompile("@F3");
        }

        /// <summary>
        /// Compiles and plays as if InsertMML were typed at the caret, and then takes it back out,
        /// so the buffer ends up unchanged.
        /// </summary>
        private void InsertCompile(string InsertMML)
        {
            // A negative CaretOffset means there is no caret position to insert at, so nothing is
            // compiled.
            if (Editor.CaretOffset < 0)
            {
                MessageBoxHelper.Show("エディタ上のカーソルを検出できまませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            };

            int TempCaretPosition = Editor.CaretOffset;
            // Replacing Document.Text resets the caret, which is why its offset is saved first and
            // restored after the removal. With the caret at 10 and "@F3", characters 10 to 12 hold
            // the insert while CompilePlay runs.
            Editor.Document.Text = Editor.Document.Text.Insert(TempCaretPosition, InsertMML);

            CompilePlay(0, false, false, false);

            Editor.Document.Text = Editor.Document.Text.Remove(TempCaretPosition, InsertMML.Length);
            Editor.CaretOffset = TempCaretPosition;
        }

        private void Click_SubMMLWindow(object sender, System.EventArgs e)
        {
            EnableSubMMLViewerWindow();
        }

        public void EnableSubMMLViewerWindow()
        {
            // Copies the current text every time, so the viewer shows a snapshot that later edits
            // do not update.
            SubMMLViewerWindow.Editor.Document.Text = Editor.Text;
            SubMMLViewerWindow.Refresh();
            SubMMLViewerWindow.Show();
            SubMMLViewerWindow.BringToFront();
        }

        private void Click_AudioDeviceReset(object sender, System.EventArgs e)
        {
            // Passing -1 makes BASSInitialize pick the default device again and rebuild the device
            // menu.
            BASSInitialize(-1);
        }

        private void Click_SwapF5(object sender, System.EventArgs e)
        {
            if (SubMenu_SwapF5.Checked){
                SubMenu_SwapF5.Checked = false;
            }
            else{
                SubMenu_SwapF5.Checked = true;
            };

            SetF5Mode();
        }

        private void Click_LightMode(object sender, System.EventArgs e)
        {
            if (SubMenu_LightMode.Checked){
                SubMenu_LightMode.Checked = false;
            }
            else{
                SubMenu_LightMode.Checked = true;
            };

            // Playback highlighting is switched off before the colors are reapplied for the new
            // mode.
            PlayHighlight = false;
            ResetTrackColor();
            SetColor();

        }

        public void Click_MusicFastForward(object sender, System.EventArgs e)
        {
            MusicFastForwardRewind(1);
        }

        public void Click_MusicRewind(object sender, System.EventArgs e)
        {
            MusicFastForwardRewind(-1);
        }

        /// <summary>
        /// Two shortcut layouts: unchecked, F5 is SubMenu_F5 and Shift+F5 is cursor play; checked,
        /// the keys are swapped.
        /// </summary>
        private void SetF5Mode()
        {
            // Both shortcuts are cleared before either is set, so at no step do the two items hold
            // the same key.
            SubMenu_F5.ShortcutKeys = Keys.None;
            SubMenu_CursorPlay.ShortcutKeys = Keys.None;

            if (SubMenu_SwapF5.Checked)
            {
                SubMenu_F5.ShortcutKeys = Keys.F5 | Keys.Shift;
                SubMenu_CursorPlay.ShortcutKeys = Keys.F5;
            }
            else{
                SubMenu_F5.ShortcutKeys = Keys.F5;
                SubMenu_CursorPlay.ShortcutKeys = Keys.F5 | Keys.Shift;
            };
        }

        /// <summary>
        /// Builds the toolbar in code from left to right. Each button is 24 units wide, so xPos
        /// rises by 24 after each one and the eight buttons sit side by side from x = 8.
        /// </summary>
        private void SetButton()
        {

            // ボタンのロケーションの x 座標
            int xPos = 8;

            System.Windows.Forms.Button OpenButton = new System.Windows.Forms.Button();

            OpenButton.Location = new System.Drawing.Point(N(xPos), N(23));
            OpenButton.Size = new System.Drawing.Size(N(24), N(27));
            OpenButton.Font = new System.Drawing.Font("Segoe UI Symbol", 10f);
            OpenButton.Text = "📂";
            OpenButton.FlatStyle = FlatStyle.Flat;
            OpenButton.FlatAppearance.BorderSize = 0;
            OpenButton.Click += new System.EventHandler(Click_OpenMMLFile);
            this.Controls.Add(OpenButton);

            xPos += 24;

            // Save, Stop, Rewind, Play and FastForward are kept in form fields, while Open and the
            // two font-size buttons stay local because nothing later in this code touches them.
            Button_Save = new System.Windows.Forms.Button();

            Button_Save.Location = new System.Drawing.Point(N(xPos), N(23));
            Button_Save.Size = new System.Drawing.Size(N(24), N(28));
            Button_Save.Font = new System.Drawing.Font("Segoe UI Symbol", 11f);
            Button_Save.Text = "💾";
            Button_Save.FlatStyle = FlatStyle.Flat;
            Button_Save.FlatAppearance.BorderSize = 0;
            Button_Save.Click += new System.EventHandler(Click_SaveMMLFile);
            // Save starts disabled, as do Rewind and FastForward below.
            Button_Save.Enabled = false;
            this.Controls.Add(Button_Save);

            xPos += 24;

            Button_Stop = new System.Windows.Forms.Button();

            // Playback buttons use y 25 and height 24, while Open and Save use y 23 with taller
            // sizes and slightly larger fonts for their symbols.
            Button_Stop.Location = new System.Drawing.Point(N(xPos), N(25));
            Button_Stop.Size = new System.Drawing.Size(N(24), N(24));
            Button_Stop.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            // No Text is set for Stop here.
            Button_Stop.FlatStyle = FlatStyle.Flat;
            Button_Stop.FlatAppearance.BorderSize = 0;
            Button_Stop.Click += new System.EventHandler(Click_MusicStop);
            this.Controls.Add(Button_Stop);

            xPos += 24;

            Button_Rewind = new System.Windows.Forms.Button();

            Button_Rewind.Location = new System.Drawing.Point(N(xPos), N(25));
            Button_Rewind.Size = new System.Drawing.Size(N(24), N(24));
            Button_Rewind.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            Button_Rewind.Text = "⏪";
            Button_Rewind.FlatStyle = FlatStyle.Flat;
            Button_Rewind.FlatAppearance.BorderSize = 0;
            Button_Rewind.Click += new System.EventHandler(Click_MusicRewind);
            Button_Rewind.Enabled = false;
            this.Controls.Add(Button_Rewind);

            xPos += 24;

            Button_Play = new System.Windows.Forms.Button();

            Button_Play.Location = new System.Drawing.Point(N(xPos), N(25));
            Button_Play.Size = new System.Drawing.Size(N(24), N(24));
            Button_Play.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            Button_Play.Text = "▶";
            Button_Play.FlatStyle = FlatStyle.Flat;
            Button_Play.FlatAppearance.BorderSize = 0;
            Button_Play.Click += new System.EventHandler(Click_Compile);
            this.Controls.Add(Button_Play);

            xPos += 24;

            Button_FastForward = new System.Windows.Forms.Button();

            Button_FastForward.Location = new System.Drawing.Point(N(xPos), N(25));
            Button_FastForward.Size = new System.Drawing.Size(N(24), N(24));
            Button_FastForward.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            Button_FastForward.Text = "⏩";
            Button_FastForward.FlatStyle = FlatStyle.Flat;
            Button_FastForward.FlatAppearance.BorderSize = 0;
            Button_FastForward.Click += new System.EventHandler(Click_MusicFastForward);
            Button_FastForward.Enabled = false;
            this.Controls.Add(Button_FastForward);

            xPos += 24;

            System.Windows.Forms.Button FontSizeDownButton = new System.Windows.Forms.Button();

            FontSizeDownButton.Location = new System.Drawing.Point(N(xPos), N(25));
            FontSizeDownButton.Size = new System.Drawing.Size(N(24), N(24));
            FontSizeDownButton.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            FontSizeDownButton.Text = "➖";
            FontSizeDownButton.FlatStyle = FlatStyle.Flat;
            FontSizeDownButton.FlatAppearance.BorderSize = 0;
            FontSizeDownButton.Click += new System.EventHandler(Click_FontSizeDown);
            this.Controls.Add(FontSizeDownButton);

            xPos += 24;

            System.Windows.Forms.Button FontSizeUpButton = new System.Windows.Forms.Button();

            FontSizeUpButton.Location = new System.Drawing.Point(N(xPos), N(25));
            FontSizeUpButton.Size = new System.Drawing.Size(N(24), N(24));
            FontSizeUpButton.Font = new System.Drawing.Font("Segoe UI Symbol", 9f);
            FontSizeUpButton.Text = "➕";
            FontSizeUpButton.FlatStyle = FlatStyle.Flat;
            FontSizeUpButton.FlatAppearance.BorderSize = 0;
            FontSizeUpButton.Click += new System.EventHandler(Click_FontSizeUp);
            this.Controls.Add(FontSizeUpButton);

            // One ToolTip instance serves every button, and its texts list the keyboard shortcuts
            // that match each button's action.
            ToolTip toolTip = new ToolTip() { AutomaticDelay = 500, ShowAlways = true, UseAnimation = true, UseFading = true };
            toolTip.SetToolTip(Button_Save, "保存 (Ctrl+S)");
            toolTip.SetToolTip(OpenButton, "開く (Ctrl+O)");
            toolTip.SetToolTip(Button_Play, "コンパイル・再生 (F5)");
            toolTip.SetToolTip(Button_Stop, "停止 (Esc/F3)");
            toolTip.SetToolTip(Button_FastForward, "1 秒送り (F4)");
            toolTip.SetToolTip(Button_Rewind, "1 秒戻し (F2)");
            toolTip.SetToolTip(FontSizeDownButton, "フォントサイズを小さくする");
            toolTip.SetToolTip(FontSizeUpButton, "フォントサイズを大きくする");

        }

        /// <summary>
        /// Plays a KSS file through the Winamp plugin stream, replacing any stream that is already
        /// playing.
        /// </summary>
        private void BinaryFilePlay(string BinaryFilePath)
        {

            try
            {
                // 既存の音声が再生されているストリームを停止して領域を開放する
                if (BassStream != 0)
                {

                    // The play timer is stopped before the old stream is freed.
                    PlayTimer.Enabled = false;

                    Un4seen.Bass.Bass.BASS_ChannelStop(BassStream);
                    Un4seen.Bass.Bass.BASS_StreamFree(BassStream);
                };

                // 音声ファイルを開く
                BassStream = BassWinamp.BASS_WINAMP_StreamCreate(
                    BinaryFilePath,
                    BASSFlag.BASS_DEFAULT);

                // A zero handle means the plugin could not open the file; nothing plays and no
                // message is shown in that case.
                if (BassStream != 0)
                {
                    // ストリームを再生する
                    Un4seen.Bass.Bass.BASS_ChannelPlay(BassStream, false);
                }

            }
            catch (System.Exception e)
            {
                MessageBoxHelper.Show(e.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            };

        }

        /// <summary>
        /// Routes dropped files by extension: a KSS file is played directly, an EVVETO file is
        /// turned into KSS data and played from the temp file, and anything else is opened in the
        /// editor.
        /// </summary>
        private void OpenDropFile(string[] DropFileName)
        {
            string MultiMessage = "";

            if (DropFileName.Length > 1)
            {
                bool PlayFirstFileOnly = false;
                foreach (string FilePath in DropFileName)
                {
                    // The extension tested is the first dropped file's, compared in upper case, so
                    // ".kss" and ".KSS" both match.
                    string CheckExt = Path.GetExtension(DropFileName[0]).ToUpper();
                    if (CheckExt == ".KSS" || CheckExt == ".EVVETO")
                    {
                        PlayFirstFileOnly = true;
                        // The message names the type without its dot, for example "KSS", and is
                        // put in front of the status text for the file that plays.
                        MultiMessage = "複数の" + CheckExt.Substring(1) + "ファイルがドロップされました。1曲のみ再生します。\n";
                        break;
                    };
                };

                // When there is no KSS or EVVETO file first, every dropped file is compiled in a
                // batch and nothing is opened in the editor.
                if (PlayFirstFileOnly == false)
                {
                    CompileMultiFiles(DropFileName, 0);
                    return;
                };
            };

            // This path is taken for a single file, or when the first of several files is KSS or
            // EVVETO. In that case only that one file is played, and MultiMessage tells the user so.
            switch (Path.GetExtension(DropFileName[0]).ToLower())
            {
                case ".kss":
                    // KSS
                    BinaryFilePlay(DropFileName[0]);
                    UpdateStatus("再生（KSSファイル）", MultiMessage + DropFileName[0]);
                    break;
                case ".evveto":
                    // EVVETO
                    BinarySave(TempFilePath, MakeKSS(DropFileName[0]));
                    BinaryFilePlay(TempFilePath);
                    UpdateStatus("再生（NDPファイル）", MultiMessage + DropFileName[0]);
                    break;
                default:
                    // Unsaved edits are offered for saving before the dropped file replaces the
                    // editor's contents.
                    ConfirmEditedMMLSave();
                    ReadMMLFile(DropFileName[0]);
                    break;
            };
        }

        private void Evveto_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {
            // The form is a Windows Forms drop target, while the text area raises WPF drag events,
            // so each has its own handler.
            OpenDropFile((string[])e.Data.GetData(DataFormats.FileDrop, false));
        }

        private void TextArea_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // エディタ内ドロップの場合は上のフォームと同じ処理
            OpenDropFile((string[])e.Data.GetData(System.Windows.DataFormats.FileDrop, false));
        }

        /// <summary>
        /// Only file drops are accepted; any other data shows the no-drop cursor, so the DragDrop
        /// handler only runs for files.
        /// </summary>
        private void Evveto_DragEnter(object sender, System.Windows.Forms.DragEventArgs e) 
        {
            if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) {
                e.Effect = System.Windows.Forms.DragDropEffects.All;
            }
            else{
                e.Effect = System.Windows.Forms.DragDropEffects.None;
            };
        }

        /// <summary>
        /// The WPF side sets Effects (plural) with the WPF enum, mirroring the form's DragEnter.
        /// </summary>
        private void TextArea_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)){
                e.Effects = System.Windows.DragDropEffects.All;
            }
            else{
                e.Effects = System.Windows.DragDropEffects.None;
            };
        }

        /// <summary>
        /// Shuts down in this order: audio and the MSX plugin are released, AppOpen is cleared,
        /// then settings are saved before the form's components are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            BassFree(true);
            AppOpen = false;

            // After the user deletes the settings file, InitializeSettingFile is true, so no new
            // file is written and the next start uses default settings.
            if (InitializeSettingFile == false)
            {
                SaveAppSetting();
            };

            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Restarts BASS on a device and reloads the MSX plugin. -1 asks BASS for its default
        /// device, and the actual index it chooses is then read back.
        /// </summary>
        private void BASSInitialize(int AudioDeviceId = -1)
        {

            // 再生を停止
            MusicStop();

            // The current directory is set to AppPath before BASS is called.
            Directory.SetCurrentDirectory(AppPath);

            // BASS DLLの初期化

            try
            {

                // 釈放
                BassFree(true);
                // AudioDevice stays -1 unless every step below succeeds, and a -1 after the try
                // block skips the plugin load.
                AudioDevice = -1;

                // 複数のデバイスを列挙

                AudioDeviceList = Bass.BASS_GetDeviceInfos();
                // An index past the end of the list only triggers a warning; BASS_Init still runs
                // with that index.
                if (AudioDeviceId >= 0 && AudioDeviceId >= AudioDeviceList.Length)
                {
                    MessageBoxHelper.Show("存在しないデバイスを選択しました。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };

                // 44100hz で初期化
                Bass.BASS_Init(AudioDeviceId, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);

                // -1 が入ってきたらdevice情報から使用デバイスを取得
                if (AudioDeviceId == -1)
                {
                    // For -1, the device BASS chose is read back so the menu can tick it.
                    AudioDeviceId = Bass.BASS_GetDevice();
                }

                // 使用デバイスを選択
                Bass.BASS_SetDevice(AudioDeviceId);
                AudioDevice = AudioDeviceId;

                // The device submenu is rebuilt each time so the check mark follows the new
                // AudioDevice. Each item's text starts with its index, which Click_AudioDevice
                // parses.
                SubMenu_AudioDevice.DropDownItems.Clear();

                for (int DeviceIndex = 0; DeviceIndex < AudioDeviceList.Length; DeviceIndex++)
                {
                    ToolStripMenuItem NewDeviceSubMenu = new ToolStripMenuItem();
                    NewDeviceSubMenu.Text = DeviceIndex.ToString() + " : " + AudioDeviceList[DeviceIndex].name;
                    NewDeviceSubMenu.Checked = DeviceIndex == AudioDevice;
                    NewDeviceSubMenu.Click += new System.EventHandler(Click_AudioDevice);
                    SubMenu_AudioDevice.DropDownItems.Add(NewDeviceSubMenu);
                };

            }
            catch (System.Exception e)
            {
                MessageBoxHelper.Show(e.Message + "\n\n" + "BASS audio library の Win32 版 (bass.dll) がありません。\nUn4seen Developments のサイトからダウンロードしてください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            if (AudioDevice == -1)
            {
                return;

            }
            else
            {

                try
                {
                    // The plugin path is AppPath plus msxplug\in_msx.dll. A zero handle only shows
                    // a message, so the app keeps running and can still compile.
                    MSXplugHandle = BassWinamp.BASS_WINAMP_LoadPlugin(AppPath + "msxplug\\in_msx.dll");
                    if (MSXplugHandle == 0)
                    {
                        MessageBoxHelper.Show("MSXplug が見つかりません。\n(コンパイルだけ行いたい場合もあるため、アプリケーションは起動します)\n\nMSXplug のリリースページから in_msx-1.9.1.zip をダウンロードおよび展開し、in_msx.dll を EVVETO 直下の msxplug フォルダに置いてください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };
                }
                catch (System.Exception e)
                {
                    MessageBoxHelper.Show(e.Message + "\n\nBASS audio library の add-ons ページから BassWinamp をダウンロードおよび展開し、bass_winamp.dll を EVVETO 直下に置いてください。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                };

            };

        }

        private void BassFree(bool FreeMSXplug = false){

            // Nothing is freed while BASS has never listed its devices (it was never loaded, as
            // when bass.dll is missing). In that case BASS_Free, and any plugin unload asked for
            // by FreeMSXplug, are skipped.
            if (AudioDeviceList == null)
            {
                return;
            };

            // The plugin is unloaded only when the caller asks, as on Dispose and before
            // BASSInitialize loads it again for a new device.
            if (FreeMSXplug == true && MSXplugHandle != 0)
            {
                BassWinamp.BASS_WINAMP_UnloadPlugin(MSXplugHandle);
                MSXplugHandle = 0;
                Bass.BASS_PluginFree(0);
            }

            // BASS is stopped and freed, and BassStream is reset to zero so BinaryFilePlay does
            // not try to free a handle from the old session.
            Bass.BASS_Stop();
            Bass.BASS_Free();

            BassStream = 0;
        }

        /// <summary>
        /// Menu items look like "2 : Speakers"; splitting on ':' gives "2 ", which int.Parse
        /// accepts because it allows trailing spaces, so device 2 is selected.
        /// </summary>
        private void Click_AudioDevice(object sender, System.EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
            {

                BASSInitialize(int.Parse(menuItem.Text.Split(':')[0]));

            };

        }

        /// <summary>
        /// Writes an AppSetting built from this form to AppSettingFile with BinaryFormatter,
        /// replacing any existing file.
        /// </summary>
        private void SaveAppSetting()
        {
            try
            {
                AppSetting SaveSetting = new AppSetting(this);
                BinaryFormatter SaveBinaryFormat = new BinaryFormatter();
                FileStream SaveFileStream = new FileStream(AppSettingFile, FileMode.Create);

                SaveBinaryFormat.Serialize(SaveFileStream, SaveSetting);
                SaveFileStream.Close();
            }
            catch (Exception)
            {
                // Any failure while building or writing the settings deletes the file, so no
                // partly written file remains at AppSettingFile.
                DeleteSettingFile();
            }
        }

        /// <summary>
        /// Errors from the delete are ignored, so this never throws.
        /// </summary>
        private void DeleteSettingFile()
        {
            try
            {
                File.Delete(AppSettingFile);
            }
            catch (Exception)
            {
            };

        }


        /// <summary>
        /// SaveLastMMLFile and the unsaved-edit prompt run before the exit question, so they run
        /// even if the user then cancels closing.
        /// </summary>
        private void AppClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            SaveLastMMLFile();

            ConfirmEditedMMLSave();

            // With ForceTerminate set, the window closes without asking.
            if (ForceTerminate)
            {
                return;
            };

            if (MessageBoxHelper.Show("終了しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                // Answering No sets Cancel, which keeps the form open, and Dispose does not run.
                e.Cancel = true;
            }
        }

        private void Click_Exit(object sender, System.EventArgs e)
        {
            Close();

        }

        private void Click_Version(object sender, System.EventArgs e)
        {

            // The version comes from the assembly metadata. Minor and Build are padded to two
            // digits, so 1.5 build 7 shows as "1.05 (Build 07)".
            System.Version AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

            MessageBoxHelper.Show("EVVETO - PSG Driver for MSX -\n" +
                                    "\t\t\tVersion " + AppVersion.Major.ToString() + "." + AppVersion.Minor.ToString("00") + " (Build " + AppVersion.Build.ToString("00") + ")\n" +
                                    "\t\t\tProgrammed by sample-author\n\n" +
                                    "\n" +
                                    "Libraries:\n\n" +
                                    "AvalonEditB\n" +
                                    "\tCopyright © AvalonEdit Contributors / Sample Contributor\n\n" +
                                    "MSXplug\n" +
                                    "\tCopyright © Sample Person A\n\n" +
                                    "BASS audio library / Bass.NetWrapper\n" +
                                    "\tCopyright © Un4seen Developments\n\n" +
                                    "BASS.NET\n" +
                                    "\tCopyright © radio42\n\n" +
                                    "BassWinamp\n" +
                                    "\tCopyright © Sample Person B, Sample Person C, Sample Person D", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

        }

        /// <summary>
        /// Opens help at a keyword found under the caret. Items whose name ends in "Top" open it
        /// with no keyword.
        /// </summary>
        private void Click_OpenHelp(object sender, System.EventArgs e)
        {

            // A new array holds null, so when no lookup succeeds the help window gets a null link.
            string[] HelpDefaultWord = new string[2];

            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            if (menuItem!= null)
            {
                string MenuSuffix;
                MenuSuffix = menuItem.Name.Substring(menuItem.Name.Length - 3, 3);

                if(MenuSuffix != "Top")
                {
                    // Tries the longest match first, from 10 characters down, so a long keyword
                    // wins over a shorter one that starts it.
                    for(int WordLength = 10; WordLength >= 0; WordLength--)
                    {
                        HelpDefaultWord = HelpSearch(WordLength);
                        if(HelpDefaultWord[0] != null)
                        {

                            // A value not starting with '_' is used as the link as it is. Values
                            // starting with '_' have at least three '/' parts and depend on where
                            // the caret is.
                            if(HelpDefaultWord[0][0] != '_')
                            {
                                break;
                            };

                            string[] WordByCols = HelpDefaultWord[0].Split('/');

                            if (Editor2.TextArea.IsFocused == false)
                            {
                                
                                // The caret in column 1 or 2 picks the second part and any later
                                // column picks the third, so a value "_/A/B" gives "A" near the
                                // line start and "B" further in.
                                HelpDefaultWord[0] = (Editor.TextArea.Caret.Column < 3) ? WordByCols[1] : WordByCols[2];
                                break;
                            }
                            else
                            {
                                HelpDefaultWord[0] = (Editor2.TextArea.Caret.Column < 3) ? WordByCols[1] : WordByCols[2];
                                break;
                            }

                        }
                    }
                }
            }

            HelpWindow.SetLink(HelpDefaultWord[0]);
            HelpWindow.Show();
            HelpWindow.BringToFront();

        }

        /// <summary>
        /// Reads WordLength characters starting at the caret of whichever editor has focus (Editor2
        /// if focused, else Editor), upper-cases them and looks them up in HelpWord. It returns
        /// {link, word}, with link null when the word is not a key.
        /// </summary>
        private string[] HelpSearch(int WordLength)
        {

            AvalonEditB.TextEditor SearchEditor;

            if (Editor2.TextArea.IsFocused == false)
            {
                SearchEditor = Editor;
            }
            else
            {
                SearchEditor = Editor2;
            };

            // If the text is too short, both entries are null. With the caret at 5 in 12
            // characters, length 10 needs 15 and fails, while length 7 reaches exactly 12 and is
            // read.
            if (SearchEditor.CaretOffset + WordLength > SearchEditor.Document.Text.Length)
            {
                return new string[]{ null, null};
            };

            string WordStr = SearchEditor.Document.Text.Substring(SearchEditor.CaretOffset, WordLength).ToUpper();
            
            string searchPos;
            // TryGetValue sets searchPos to null when the key is missing, so the caller tests
            // element 0 for null.
            HelpWord.TryGetValue(WordStr, out searchPos);

            return new string[]{ searchPos, WordStr };

        }

        private void Click_OpenDocument(object sender, System.EventArgs e)
        {

            try
            {
                // The docs folder is found next to the entry assembly, not from the current
                // directory, which BASSInitialize changes to AppPath.
                System.Diagnostics.Process.Start(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\docs\\1_基本説明.txt");
            }
            catch (System.Exception ex)
            {
                MessageBoxHelper.Show("基本説明のテキストファイルを開けませんでした。\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        private void Click_OpenMMLReference(object sender, System.EventArgs e)
        {

            try
            {
                System.Diagnostics.Process.Start(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\docs\\2_MML書式.txt");
            }
            catch (System.Exception ex)
            {
                MessageBoxHelper.Show("MML 書式のテキストファイルを開けませんでした。\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        /// <summary>
        /// The chosen sample opens in the separate sample viewer, so the main editor's text and
        /// save state stay as they are.
        /// </summary>
        private void Click_OpenSample(object sender, System.EventArgs e)
        {

            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "サンプル MML ファイル (*.mml;*.txt)|*.mml;*.txt|すべてのファイル(*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.InitialDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\sample";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            SampleMMLViewerWindow.ReadMMLFile(openFileDialog.FileName);
            SampleMMLViewerWindow.Show();
            SampleMMLViewerWindow.BringToFront();

        }

        private void Click_ShowSandbox(object sender, System.EventArgs e)
        {
            EnableSandbox();
        }

        public void EnableSandbox()
        {
            SandboxMMLEditor.Show();
            SandboxMMLEditor.BringToFront();
        }

        private void Click_ShowPitchTable(object sender, System.EventArgs e)
        {
            PitchTableWindow.Show();
            PitchTableWindow.BringToFront();
        }

        /// <summary>
        /// Deletes the settings file at once and sets InitializeSettingFile so Dispose does not
        /// write it again on exit.
        /// </summary>
        private void Click_DeleteSettingFile(object sender, System.EventArgs e)
        {

            if (MessageBoxHelper.Show("エディタの設定ファイルを初期化しますか？", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // File.Delete does not throw when the file is already gone, so the success
                    // message also appears when no file existed.
                    File.Delete(AppSettingFile);
                }
                catch
                {
                    MessageBoxHelper.Show("削除できませんでした。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                };

                MessageBoxHelper.Show("設定ファイルを削除しました。\n次回起動時に初期設定で生成します。", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                InitializeSettingFile = true;

            };


            return;
        }

        /// <summary>
        /// Starts compile and play from the toolbar or a menu; a second call while
        /// CompileProcessing is set is ignored.
        /// </summary>
        public void Click_Compile(object sender, System.EventArgs e)
        {

            if (CompileProcessing)
            {
                return;
            };

            EditorTextPreConvert();

            // The toolbar button always plays all tracks normally, the same as CompilePlay(0,
            // false, false, false).
            if (sender is Button){
                CompilePlay(0, false, false, false);
            }
            else
            {
                ToolStripMenuItem menuItem = sender as ToolStripMenuItem;

                if (menuItem != null)
                {
                    // Menu items encode their mode in the name: of the last seven characters, the
                    // first four give the mode and the last one gives the number. A name ending
                    // "Solo_T3" gives solo mode with 3; a last character that is not a digit makes
                    // int.Parse throw.
                    string PlayMode = menuItem.Name.Substring(menuItem.Name.Length - 7, 4);
                    CompilePlay(int.Parse(menuItem.Name.Substring(menuItem.Name.Length - 1)), PlayMode == "Solo", PlayMode == "Mute", false);
                };
            };
        }

     }
}
