/*
 * Starts the desktop app. It allows one running instance through a named mutex and switches
 * network connections to TLS 1.2. It installs error handlers, reads an optional --port value and
 * runs the main form until it closes, then releases the mutex.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace brideRio
{
    internal static class Program
    {
        private static Mutex _mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool created;
            // Requests initial ownership. If created comes back false, another process already
            // holds this name and this one exits.
            _mutex = new Mutex(true, "brideRio_PC_v1", out created);
            if (!created)
            {
                MessageBox.Show("brideRio 가 이미 실행 중입니다. 작업 표시줄을 확인해 주세요.",
                    "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Assigning replaces the whole protocol set. Failures are ignored so startup
                // continues.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Exceptions on the UI thread only show a message, and the app keeps running.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                MessageBox.Show("오류가 발생했습니다.\n\n" + e.Exception.Message, "brideRio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // Exceptions from other threads write a timestamp and the full exception to
            // last_error.txt in Settings.Dir. Write failures are ignored.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                try
                {
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(Settings.Dir, "last_error.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + e.ExceptionObject);
                }
                catch { }
            };

            // Port stays 0 when --port is absent. "--port 9000" gives 9000; "--port abc" also
            // leaves 0, because TryParse writes 0 on failure. If --port appears twice, the last
            // one wins.
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    int.TryParse(args[i + 1], out port);
                }
            }

            try
            {
                using (MainForm f = new MainForm(port))
                {
                    Application.Run(f);
                }
            }
            finally
            {
                try
                {
                    // Runs in finally so the name is freed even if the form throws. Any exception
                    // from the release is swallowed.
                    if (_mutex != null)
                        _mutex.ReleaseMutex();
                }
                catch { }
            }
        }
    }
}
