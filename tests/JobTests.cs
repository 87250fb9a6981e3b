using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The jobs share the settings folder and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetzoneAutoStart.Tests {
    /// <summary>
    /// Run with HOME pointing at a temporary folder (see the README), so no real profile is touched.
    /// </summary>
    public class JobTests {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        private static string MakeVM(string content, string disk) {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            if (disk != null) File.WriteAllText(Path.Combine(folder, disk), "");
            var vmx = Path.Combine(folder, "Client.vmx");
            File.WriteAllText(vmx, content);
            return vmx;
        }

        private static Control Find(Control parent, string text) {
            foreach (Control child in parent.Controls) {
                if (child.Text == text) return child;
                var found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void MainFormOpensAndBeginsTheScanOnceShown() {
            using (var form = new MainForm()) {
                form.Show();
                var until = DateTime.Now.AddSeconds(10);
                while (Find(form, "停止扫描") == null && DateTime.Now < until) Application.DoEvents();
                Assert.NotNull(Find(form, "停止扫描"));
                Assert.NotNull(Find(form, "一键部署并启动"));
                form.Close();
            }
        }

        [Fact]
        public void ReadVMNeedsAnExistingDiskAndFallsBackToTheFileName() {
            var named = Scanner.ReadVM(MakeVM("displayName = \"Netzone\"\nscsi0:0.fileName = \"disk.vmdk\"\n", "disk.vmdk"));
            Assert.Equal("Netzone", named.Name);
            Assert.Null(Scanner.ReadVM(MakeVM("displayName = \"Netzone\"\nscsi0:0.fileName = \"disk.vmdk\"\n", null)));
            Assert.Equal("Client", Scanner.ReadVM(MakeVM("ide0:0.fileName = \"disk.vmdk\"\n", "disk.vmdk")).Name);
        }

        [Fact]
        public void ScanFindsAMachineOnTheDrivesAndReportsProgress() {
            var vmx = MakeVM("scsi0:0.fileName = \"disk.vmdk\"\n", "disk.vmdk");
            var reports = 0;
            var result = Scanner.Scan(CancellationToken.None, text => reports++);
            Assert.Contains(result.Items, item => item.Path == vmx);
            Assert.True(reports > 0);
        }

        [Fact]
        public void ACancelledScanEnds() {
            Assert.Throws<OperationCanceledException>(() => Scanner.Scan(new CancellationToken(true), text => { }));
        }

        [Fact]
        public void DeployWritesTheLoginStartAndRemoveTakesItAway() {
            var vmx = MakeVM("scsi0:0.fileName = \"disk.vmdk\"\n", "disk.vmdk");
            Settings.Deploy(vmx);
            Assert.Equal(vmx, Settings.ReadPath());
            Assert.Contains("\"" + Path.Combine(Settings.Folder, "NetzoneAutoStart.exe") + "\" /autostart", File.ReadAllText(Settings.Link));
            Assert.True(Settings.IsDeployed);
            Settings.RemoveStartup();
            Assert.False(File.Exists(Settings.Link));
            Assert.False(Settings.IsDeployed);
            Assert.Equal(vmx, Settings.ReadPath());
        }

        [Fact]
        public void LauncherFailsWithoutVmrunAndWhenVmrunFails() {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.GetTempPath());
            Assert.Contains("VMware Workstation", Assert.Throws<FileNotFoundException>(() => Launcher.Start("/none/Client.vmx")).Message);
            Environment.SetEnvironmentVariable("ProgramFiles", Stubs);
            Assert.Contains("/none/Client.vmx", Assert.Throws<InvalidOperationException>(() => Launcher.Start("/none/Client.vmx")).Message);
        }

        [Fact]
        public void AutostartStartsTheSavedMachineOrLogsWhyNot() {
            Environment.SetEnvironmentVariable("ProgramFiles", Stubs);
            if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
            Program.Main(new[] { "/autostart" });
            Assert.Contains("no virtual machine", File.ReadAllText(Settings.LogFile));
            var vmx = MakeVM("scsi0:0.fileName = \"disk.vmdk\"\n", "disk.vmdk");
            Settings.Deploy(vmx);
            Program.Main(new[] { "/autostart" });
            Assert.Contains("Started " + vmx, File.ReadAllText(Settings.LogFile));
        }
    }
}
