/*
 * Shows a fixed-size modal dialog with a message and three caller-labelled buttons, and reports
 * which label was clicked. The constructor reads the screen DPI first, and every pixel value then
 * goes through N so the layout scales. Each button's Click handler stores its own label in
 * SelectedButton and closes the form. The static Show reads that property after ShowDialog
 * returns.
 */
using System.Drawing;
using System.Windows.Forms;

public class CustomMessageBox : Form
{
    private Button btnCustom1;
    private Button btnCustom2;
    private Button btnCustom3;
    private Label lblMessage;
    /// <summary>
    /// Stays at this default when the dialog is closed without pressing a button, for example from
    /// the title bar close box.
    /// </summary>
    public string SelectedButton { get; private set; } = "キャンセル";

    /// <summary>
    /// Ratio of the horizontal DPI to 96. It must be set before any N call, so it is computed first
    /// in the constructor.
    /// </summary>
    private float DpiScale;
    public CustomMessageBox(string message, string title, string button1 = "はい", string button2 = "いいえ", string button3 = "キャンセル")
    {
        using (Graphics DpiGraphics = CreateGraphics())
            DpiScale = DpiGraphics.DpiX / 96f;

        // 最大化と最小化を無効にする設定
        MaximizeBox = false;
        MinimizeBox = false;

        Text = title;
        Width = N(406);
        Height = N(160);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        lblMessage = new Label
        {
            Text = message,
            Left = N(20),
            Top = N(20),
            Width = N(366),
            Height = N(50)
        };

        // ボタンの位置を下部に配置
        int buttonTop = N(80);

        btnCustom1 = new Button
        {
            Text = button1,
            Left = N(110),
            Width = N(80),
            Height = N(24),
            Top = buttonTop,
            FlatStyle = FlatStyle.System
        };

        btnCustom2 = new Button
        {
            Text = button2,
            Left = N(200),
            Width = N(80),
            Height = N(24),
            Top = buttonTop,
            FlatStyle = FlatStyle.System
        };

        btnCustom3 = new Button
        {
            Text = button3,
            Left = N(290),
            Width = N(80),
            Height = N(24),
            Top = buttonTop,
            FlatStyle = FlatStyle.System
        };

        // ボタンのクリックイベントを設定
        btnCustom1.Click += (sender, e) => { SelectedButton = button1; Close(); };
        btnCustom2.Click += (sender, e) => { SelectedButton = button2; Close(); };
        btnCustom3.Click += (sender, e) => { SelectedButton = button3; Close(); };

        Controls.Add(lblMessage);
        Controls.Add(btnCustom1);
        Controls.Add(btnCustom2);
        Controls.Add(btnCustom3);
        TopMost = true;
    }

    /// <summary>
    /// Passes キャンセル as the third label, so clicking the third button and closing the window return
    /// the same string.
    /// </summary>
    public static string Show(string message, string title, string button1, string button2)
    {
        using (var customBox = new CustomMessageBox(message, title, button1, button2, "キャンセル"))
        {
            customBox.ShowDialog();
            return customBox.SelectedButton;
        }
    }

    /// <summary>
    /// The cast truncates, so at 120 DPI (scale 1.25) N(406) gives 507.5 and then 507.
    /// </summary>
    public int N(float BeforeSize)
    {
        return (int)(BeforeSize * DpiScale);
    }
}
