using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace NetzoneAutoStart {
    /// <summary>
    /// The program's own folder keeps the saved copy of the program, the chosen .vmx path and the
    /// log; the login start is a .cmd in the user's Startup folder.
    /// </summary>
    internal static class Settings {
        internal static string Folder {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetzoneAutoStart"); }
        }

        internal static string LogFile { get { return Path.Combine(Folder, "launch.log"); } }

        private static string PathFile { get { return Path.Combine(Folder, "vmx.txt"); } }

        private static string Copy { get { return Path.Combine(Folder, "NetzoneAutoStart.exe"); } }

        /// <summary>
        /// Built from ApplicationData because Environment.SpecialFolder.Startup is empty under Mono;
        /// on Windows this is the Startup folder.
        /// </summary>
        internal static string Link {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup", "NetzoneAutoStart.cmd"); }
        }

        internal static bool IsDeployed { get { return File.Exists(Link) && File.Exists(Copy); } }

        internal static void Log(string text) {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        internal static string ReadPath() {
            return File.Exists(PathFile) ? File.ReadAllText(PathFile).Trim() : null;
        }

        /// <summary>
        /// Copies this assembly's file, not the entry assembly's, unless it already runs from the
        /// saved copy. The .cmd is written in the system code page so a user folder with Chinese
        /// characters still runs.
        /// </summary>
        internal static void Deploy(string vmxPath) {
            Directory.CreateDirectory(Folder);
            var running = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            if (!string.Equals(running, Copy, StringComparison.OrdinalIgnoreCase)) File.Copy(running, Copy, true);
            File.WriteAllText(PathFile, vmxPath);
            Directory.CreateDirectory(Path.GetDirectoryName(Link));
            File.WriteAllText(Link, "@echo off\r\nstart \"\" \"" + Copy + "\" /autostart\r\n", Encoding.Default);
            Log("Deployed " + Copy + " to start " + vmxPath + " at login.");
        }

        internal static void RemoveStartup() {
            File.Delete(Link);
            Log("Removed the login start " + Link + ".");
        }
    }
}
