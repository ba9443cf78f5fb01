/*
 * Shows help pages from a "help" folder beside the executable in a WebBrowser that fills the form.
 * When a loaded URL ends in ".txt", the file is read and written back as styled HTML with headings
 * and rules, and the form's own arrow-key scrolling is switched off for it. Closing only hides the
 * form, so one instance and its browser serve every later SetLink call.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Reflection;

namespace evveto
{
	/// <summary>
	/// ヘルプビューア
	/// </summary>
	public class HelpViewer : Form
	{
		public float DpiScale;
		public WebBrowser BrowserView;
		public int PageHeight;
		public bool UseScrollKey;
		/// <summary>
		/// フォーム
		/// </summary>
		public HelpViewer()
		{
			SuspendLayout();

			DoubleBuffered = true;
			FormClosing += new FormClosingEventHandler(HelpViewer_FormClosing);
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			BackColor = Color.FromArgb(48, 32, 112);

			// 拡大率
			using (Graphics DpiGraphics = CreateGraphics())
				DpiScale = DpiGraphics.DpiX / 96.0f;

			// DpiScale must be set before the first N call; at 144 DPI it is 1.5, so 900×600
			// becomes 1350×900.
			ClientSize = new Size(N(900), N(600));
			MinimumSize = new Size(320, 320);

			AutoScaleMode = AutoScaleMode.Dpi;

			Resize += new EventHandler(HelpViewer_Resize);

			// 参照先ブラウザの設定
			BrowserView = new WebBrowser();
			// 参照先ブラウザのキーボードショートカットを有効にする
			BrowserView.WebBrowserShortcutsEnabled = true;

			// ドキュメント読み込み完了時の処理
			BrowserView.DocumentCompleted += BrowserView_DocumentCompleted;

			// With no argument this navigates to help.html, so loading starts inside the
			// constructor.
			SetLink();

			Controls.Add(BrowserView);
			KeyPreview = true;

			SetSize();
			SetTitle();

			ResumeLayout();
			PerformLayout();
		}

		private void BrowserView_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
		{
			if (!UseScrollKey) return;    // テキストファイル表示のときは無効

			// Up and Down move 15 pixels from the HTML element's ScrollTop, Down stopping at
			// PageHeight; Escape hides the window, and other keys scroll to the unchanged
			// position.
			int PageY = BrowserView.Document.GetElementsByTagName("HTML")[0].ScrollTop;
			switch (e.KeyCode)
			{
				case Keys.Up:
					PageY -= 15;
					break;
				case Keys.Down:
					PageY += 15;
					if (PageY > PageHeight) PageY = PageHeight;
					break;
				case Keys.Escape:
					Visible = false;
					break;
			}
			BrowserView.Document.Window.ScrollTo(0, PageY);
		}

		private void BrowserView_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Hidden while the page may be rewritten and shown again at the end of this handler.
			BrowserView.Visible = false;
			string DocumentURI = e.Url.ToString();
			// Only the last four characters of the URL decide whether the page is a text file to
			// reformat.
			if (DocumentURI.Length > 5 && DocumentURI.Substring(DocumentURI.Length - 4, 4) == ".txt")
			{
				// http://../hoge.txt みたいな
				// テキストファイルのハイパーリンクへのアクセスのとき整形して表示
				string TextData = @"<html><head><meta http-equiv='Content-Type' content='text/html;charset=UTF-8'></head><body>" +
					"<style>body{color:#ffffff;background-color:#302070;margin:20px;} pre{line-Height:150%;} h2,h3,h4,h5{margin:0;padding:0;}</style>" +
					"<pre>";
				try
				{
					Uri DocumentURL = new Uri(DocumentURI);
					if (DocumentURL.IsFile)
					{
						// Uri keeps a '#…' part in Fragment, not in LocalPath, so it is unescaped
						// and added back to read file names containing '#'.
						string[] DocumentLine = File.ReadAllText(DocumentURL.LocalPath + Uri.UnescapeDataString(DocumentURL.Fragment)).Split('\n');
						foreach (string Line in DocumentLine)
						{
							if (Line.StartsWith("EVVETO"))
							{
								// The "EVVETO" title line loses its double spaces, and the part
								// from "Prog" goes into a right-aligned h3.
								TextData += "</pre><h2>" + Line.Replace("  ", "").Replace("Prog", "</h2><h3 style='text-align:right;'>Prog") +
									"</h3><pre>";
							}
							else if (Line.StartsWith("------"))
							{
								TextData += "</pre><hr/><pre>";
							}
							else if (Line.StartsWith("基本説明"))
							{
								TextData += "</pre><h3>基本説明</h3><pre>";
							}
							else if (Line.StartsWith("▼"))
							{
								TextData += "</pre><h3>" + Line + "</h3><br/><br/><pre>";
							}
							else if (Line.StartsWith("・"))
							{
								TextData += "</pre><h4>" + Line + "</h4><br/><br/><pre>";
							}
							else if (Line.StartsWith("【"))
							{
								TextData += "</pre><h5>" + Line + "</h5><pre>";
							}
							else if (Line.StartsWith("\u3000["))
							{
								TextData += "</pre><h5>" + Line + "</h5><pre>";
							}
							else
							{
								TextData += Line;
							}
						}
					}
				}
				catch
				{
					// On any read failure an error text is added and the page is still written and
					// shown.
					TextData += "読み込みエラー";
				}
				TextData += @"</pre></body></html>";

				BrowserView.Document.Write(TextData);
				UseScrollKey = false;   // 整形時は向き矢印キーのスクロールを無効
			}
			else
			{
				UseScrollKey = true;    // 整形しないときはスクロールを有効
			}


			PageHeight = BrowserView.Document.Body.ScrollRectangle.Height;
			// Removing before adding keeps exactly one subscription, however many documents finish
			// loading.
			BrowserView.PreviewKeyDown -= new PreviewKeyDownEventHandler(BrowserView_PreviewKeyDown);
			BrowserView.PreviewKeyDown += new PreviewKeyDownEventHandler(BrowserView_PreviewKeyDown);
			BrowserView.Visible = true;
		}

		private void HelpViewer_Resize(object sender, EventArgs e)
		{
			SetSize();
		}

		private void HelpViewer_FormClosing(object sender, FormClosingEventArgs e)
		{
			Visible = false;
			e.Cancel = true;
		}

		/// <summary>
		/// スケール計算
		/// </summary>
		/// <returns></returns>
		public int N(float BeforeSize)
		{
			return (int)(BeforeSize * DpiScale);
		}

		/// <summary>
		/// ブラウザサイズの調整
		/// </summary>
		private void SetSize()
		{
			BrowserView.Width = ClientSize.Width;
			BrowserView.Height = ClientSize.Height;
		}
		/// <summary>
		/// ウインドウのタイトル
		/// </summary>
		private void SetTitle()
		{
			Text = "EVVETO MML Complier のヘルプ";
		}

		/// <summary>
		/// アプリケーションが置かれているフォルダパス + helpファイルまでのパスに関数に渡された名前をくっつける
		/// </summary>
		/// <param name="Name"></param>
		/// <returns></returns>
		private Uri GetPath(string Name)
		{
			return new Uri(@"file:///" + System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location).Replace(@"\", "/") + @"/help/" + Name);
		}

		/// <summary>
		/// HTMLページアドレスUriにジャンプ
		/// </summary>
		/// <param name="link"></param>
		public void SetLink(string link = null)
		{
			// null opens help.html, a link containing "sub/" opens that page plus ".html", and
			// anything else becomes an anchor, so "mml" opens help.html#mml.
			if (link == null)
			{
				BrowserView.Url = GetPath("help.html");
			}
			else if (link.IndexOf("sub/") >= 0)
			{
				BrowserView.Url = GetPath(link + ".html");
			}
			else
			{
				BrowserView.Url = GetPath("help.html" + @"#" + link);
			}
		}
	}
}
