/*
 * Asks the user for a playlist text encoding and for one combined file or one file per song, using
 * two radio groups and an OK button. Layout values go through N, which scales them by the DPI read
 * at construction. BtnOK_Click copies the checked options into the two Selected properties as the
 * public constants and closes with DialogResult.OK. Show returns them only in that case and gives
 * キャンセル for both otherwise.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public class PlaylistMessageBox : Form
{
    // エンコード名を定数として定義
    public const string ShiftJiS = "シフト JIS";
    public const string UTF8 = "UTF-8（BOM付き）";

    // ファイルオプション名を定数として定義
    public const string CombineFile = "全曲分をひとつのプレイリストにまとめる";
    public const string SeparateFiles = "1 曲ずつ別のプレイリストに分割する";

    private RadioButton rbShiftJiS;
    private RadioButton rbUTF8;
    private RadioButton rbCombineFile;
    private RadioButton rbSeparateFiles;
    private Label lblMessage;
    private Button btnOK;

    /// <summary>
    /// Both hold キャンセル until BtnOK_Click replaces them, and callers compare them against the public
    /// constants above.
    /// </summary>
    public string SelectedEncoding { get; private set; } = "キャンセル";
    public string SelectedFileOption { get; private set; } = "キャンセル";

    private float DpiScale;
    public PlaylistMessageBox(string title)
    {
        using (Graphics DpiGraphics = CreateGraphics())
            DpiScale = DpiGraphics.DpiX / 96f;

        // 最大化と最小化を無効にする設定
        MaximizeBox = false;
        MinimizeBox = false;

        Text = title;
        // Uses ClientSize rather than Width and Height, so the 420 by 200 layout excludes the
        // title bar and borders.
        ClientSize = new Size(N(420), N(200));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        lblMessage = new Label
        {
            Text = "エンコーディングとファイルオプションを選択してください。",
            Left = N(20),
            Top = N(10),
            Width = N(380),
            Height = N(40)
        };

        // エンコーディンググループボックスとその配置
        GroupBox grpEncoding = new GroupBox
        {
            Text = "エンコーディング",
            Left = N(20),
            Top = N(50),
            Width = N(140),
            Height = N(80)
        };

        // Radio buttons that share a GroupBox are mutually exclusive, and one button in each group
        // starts checked, so each group begins with a choice to report.
        rbShiftJiS = new RadioButton
        {
            Text = ShiftJiS,
            Left = N(10),
            Width = N(120),
            Top = N(20),
            Checked = true
        };

        rbUTF8 = new RadioButton
        {
            Text = UTF8,
            Left = N(10),
            Width = N(120),
            Top = N(40)
        };

        grpEncoding.Controls.Add(rbShiftJiS);
        grpEncoding.Controls.Add(rbUTF8);

        // ファイルオプショングループボックスとその配置
        GroupBox grpFileOption = new GroupBox
        {
            Text = "ファイルオプション",
            Left = N(170),
            Top = N(50),
            // ウィンドウの幅からエンコーディンググループの位置と幅、左右の余白を引いた値ちょうどにする
            Width = N(230),
            Height = N(80)
        };

        rbCombineFile = new RadioButton
        {
            Text = CombineFile,
            Left = N(10),
            Width = N(210),
            Top = N(20),
            Checked = true
        };

        rbSeparateFiles = new RadioButton
        {
            Text = SeparateFiles,
            Left = N(10),
            Width = N(210),
            Top = N(40)
        };

        grpFileOption.Controls.Add(rbCombineFile);
        grpFileOption.Controls.Add(rbSeparateFiles);

        // OKボタンのみ表示
        btnOK = new Button
        {
            Text = "OK",
            Left = N(160), 
            Top = N(150), 
            Width = N(100), 
            Height = N(30)
        };

        // The form has no cancel button. Closing it from the title bar leaves DialogResult other
        // than OK, which Show treats as a cancel.
        btnOK.Click += BtnOK_Click;

        Controls.Add(lblMessage);
        Controls.Add(grpEncoding);
        Controls.Add(grpFileOption);
        Controls.Add(btnOK);
        TopMost = true;
    }

    private void BtnOK_Click(object sender, EventArgs e)
    {
        // If neither radio button were checked, the property would keep キャンセル.
        if (rbShiftJiS.Checked)
            SelectedEncoding = ShiftJiS;
        else if (rbUTF8.Checked)
            SelectedEncoding = UTF8;

        if (rbCombineFile.Checked)
            SelectedFileOption = CombineFile;
        else if (rbSeparateFiles.Checked)
            SelectedFileOption = SeparateFiles;

        // Setting DialogResult on a modal form also ends ShowDialog, and Close is called
        // explicitly as well.
        DialogResult = DialogResult.OK;
        Close();
    }

    public static(string, string) Show(string title)
    {
        using (var msgBox = new PlaylistMessageBox(title))
        {
            if (msgBox.ShowDialog() == DialogResult.OK)
                return (msgBox.SelectedEncoding, msgBox.SelectedFileOption);
        }

        // Reached when the dialog ends without OK, for example when it is closed from the title
        // bar.
        return ("キャンセル", "キャンセル");
    }

    /// <summary>
    /// Uses the same truncating scale as CustomMessageBox.N, so at 144 DPI the 420 client width
    /// becomes 630.
    /// </summary>
    public int N(float BeforeSize)
    {
        return (int)(BeforeSize * DpiScale);
    }
}
