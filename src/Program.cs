using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace DomainVpn
{
    static class Program
    {
        internal static Mutex Instance;
        internal static readonly Stopwatch Startup = Stopwatch.StartNew();
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--export-third-party")
            {
                try { EmbeddedEngine.ExportNotices(args[1]); }
                catch { Environment.ExitCode = 1; }
                return;
            }
            // Both calls must come before any window is created; the render preview below relies
            // on that too.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--render-preview")
            {
                System.IO.Directory.CreateDirectory(args[1]);
                // The log starts before the window is built, so constructor failures still leave a
                // trace.
                System.IO.File.WriteAllText(System.IO.Path.Combine(args[1], "render.log"), "Creating window\n");
                try { using (MainWindow preview = new MainWindow(true, false)) { System.IO.File.AppendAllText(System.IO.Path.Combine(args[1], "render.log"), "Window created\n"); preview.RenderPreviews(args[1]); } }
                catch (Exception exception)
                { System.IO.File.AppendAllText(System.IO.Path.Combine(args[1], "render.log"), exception.ToString()); Environment.ExitCode = 1; }
                return;
            }
            bool owned;
            // Local\ scopes the name to the logon session, so one copy runs per user session. When
            // the mutex already exists, it is not acquired here and is only disposed, never
            // released.
            Instance = new Mutex(true, @"Local\DomainVPN.Desktop", out owned);
            if (!owned) { MessageBox.Show("EvriTro уже открыт. Проверьте окно или значок в трее."); Instance.Dispose(); return; }
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "EvriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            try { Application.Run(new MainWindow(false, Array.IndexOf(args, "--connect") >= 0)); }
            finally { if (Instance != null) { Instance.ReleaseMutex(); Instance.Dispose(); } }
        }
    }
}
