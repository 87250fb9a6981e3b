using System;
using System.Diagnostics;
using System.IO;

namespace NetzoneAutoStart {
    internal static class Launcher {
        /// <summary>
        /// Starts the machine with VMware Workstation's vmrun and waits for vmrun to finish; a
        /// missing vmrun or a failed start throws with a message for the status line.
        /// </summary>
        internal static void Start(string vmxPath) {
            var vmrun = FindVmrun();
            if (vmrun == null) throw new FileNotFoundException("未找到 VMware Workstation，请先安装 VMware Workstation 后再启动客户机。");
            var info = new ProcessStartInfo(vmrun, "-T ws start \"" + vmxPath + "\" gui") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(info)) {
                var errors = process.StandardError.ReadToEndAsync();
                var output = (process.StandardOutput.ReadToEnd() + errors.Result).Trim();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("VMware 未能启动客户机：" + output);
            }
            Settings.Log("Started " + vmxPath + " with " + vmrun + ".");
        }

        /// <summary>
        /// Looks under %ProgramFiles(x86)%, then %ProgramFiles%; an unset variable is passed over.
        /// </summary>
        private static string FindVmrun() {
            foreach (var variable in new[] { "ProgramFiles(x86)", "ProgramFiles" }) {
                var root = Environment.GetEnvironmentVariable(variable);
                if (string.IsNullOrEmpty(root)) continue;
                var vmrun = Path.Combine(root, "VMware", "VMware Workstation", "vmrun.exe");
                if (File.Exists(vmrun)) return vmrun;
            }
            return null;
        }
    }

    internal static class ShopLink {
        /// <summary>
        /// Hands the shop address to the Windows shell, which opens it in the default browser.
        /// </summary>
        internal static void Open() {
            Process.Start("explorer.exe", "https://shop.example/store");
        }
    }
}
