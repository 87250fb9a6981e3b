using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NetzoneAutoStart {
    internal sealed class VMItem {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    internal sealed class ScanResult {
        public List<VMItem> Items { get; } = new List<VMItem>();
    }

    internal static class Scanner {
        /// <summary>
        /// Walks every ready fixed drive; links are not followed, so the walk never loops, and
        /// folders that cannot be read are passed over. Progress is reported at most four times a
        /// second.
        /// </summary>
        internal static ScanResult Scan(CancellationToken token, Action<string> progress) {
            var result = new ScanResult();
            var pending = new Stack<string>();
            foreach (var drive in DriveInfo.GetDrives()) {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady) pending.Push(drive.RootDirectory.FullName);
            }
            var clock = Stopwatch.StartNew();
            var reported = -1000L;
            while (pending.Count > 0) {
                token.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                if (clock.ElapsedMilliseconds - reported >= 250) {
                    reported = clock.ElapsedMilliseconds;
                    progress("正在扫描（已找到 " + result.Items.Count + " 台）：" + folder);
                }
                try {
                    foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos()) {
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if ((entry.Attributes & FileAttributes.Directory) != 0) pending.Push(entry.FullName);
                        else if (entry.Extension.Equals(".vmx", StringComparison.OrdinalIgnoreCase)) {
                            var item = ReadVM(entry.FullName);
                            if (item != null) result.Items.Add(item);
                        }
                    }
                } catch (UnauthorizedAccessException) {
                } catch (IOException) {
                }
            }
            return result;
        }

        /// <summary>
        /// Null when the file cannot be read or none of the .vmdk disks it names exists.
        /// </summary>
        internal static VMItem ReadVM(string path) {
            try {
                string name = null;
                var hasDisk = false;
                foreach (var line in File.ReadAllLines(path)) {
                    var equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    var key = line.Substring(0, equals).Trim();
                    var value = line.Substring(equals + 1).Trim().Trim('"');
                    if (key.Equals("displayName", StringComparison.OrdinalIgnoreCase)) name = value;
                    else if (key.EndsWith(".fileName", StringComparison.OrdinalIgnoreCase) && value.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(Path.GetDirectoryName(path), value))) hasDisk = true;
                }
                if (!hasDisk) return null;
                return new VMItem { Name = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(path) : name, Path = Path.GetFullPath(path) };
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) {
                return null;
            }
        }
    }
}
