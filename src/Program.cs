/*
 * Entry point that runs two setup calls and then the launcher window on an STA thread. An
 * exception that escapes the message loop is appended, with a time stamp, to the log file, and any
 * error while logging is swallowed so Main always returns quietly.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SydaTia {
    internal static class Program {
        [STAThread]
        private static void Main() {
            PowerBoost.Self();
            Dpi.Enable();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new LauncherForm()); }
            catch (Exception ex) {
                // Cfg.Init runs first so LogFile holds a path before the append.
                try { Cfg.Init(); File.AppendAllText(Cfg.LogFile, "[" + DateTime.Now.ToString("HH:mm:ss") + "] 致命错误：" + ex + Environment.NewLine); }
                catch { }
            }
        }
    }
}
