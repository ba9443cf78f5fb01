/*
 * Starts the application: without arguments it runs the editor form; with arguments the form is
 * built first and run only if it has not already disposed itself. Missing assemblies are loaded
 * from embedded resources named "<name>.dll", or "<culture>\<name>.dll" for culture-specific ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace evveto
{
	static class Program
	{
		/// <summary>
		///  アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Registered before any Evveto is created, so the form's dependencies can be resolved
			// from resources.
			AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
			if (args.Length == 0)
			{
				Application.Run(new Evveto(null));
			}
			else
			{
				// 一括コンパイルでは、フォームはコンストラクタ内で閉じられている
				Evveto MainForm = new Evveto(args);
				if (!MainForm.IsDisposed)
					Application.Run(MainForm);
			}
		}

		//実際にアセンブリを解決するメソッド
		private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();

			//埋め込みリソースからアセンブリを読み込む
			AssemblyName assemblyName = new AssemblyName(args.Name);
			string path = assemblyName.Name + ".dll";
			if (!assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture))
			{
				path = String.Format(@"{0}\{1}", assemblyName.CultureInfo, path);
			}

			using (Stream stream = executingAssembly.GetManifestResourceStream(path))
			{
				// Returning null lets normal resolution go on for names with no embedded resource.
				if (null == stream) return null;

				byte[] assemblyRawBytes = new byte[stream.Length];
				stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
				return Assembly.Load(assemblyRawBytes);
			}
		}
	}
}
