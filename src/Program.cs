using System;
using System.Windows.Forms;

namespace NetzoneAutoStart {
    internal static class Program {
        /// <summary>
        /// With /autostart, the argument the login-start link passes, no window opens: the saved
        /// machine is started and every failure goes to the log.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args) {
            if (args.Length > 0 && string.Equals(args[0], "/autostart", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var path = Settings.ReadPath();
                    if (path == null) Settings.Log("Autostart skipped: no virtual machine has been deployed.");
                    else Launcher.Start(path);
                } catch (Exception ex) {
                    Settings.Log("Autostart failed: " + ex);
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
