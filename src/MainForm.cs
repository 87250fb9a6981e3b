/*
 * Builds the single window that finds virtual machine configurations, lets the user pick one, and
 * hands it to the deployment and launch helpers. When the window is shown, a scan runs on a worker
 * task and sends progress text back to the UI thread. Its results fill the list, pre-selecting the
 * path that Settings.ReadPath returns. Picking a file by hand replaces the list and sets
 * manualSelection, which stops further scan status messages and makes a finishing scan drop its
 * results. The scanning and deploying flags drive the button states through UpdateButtons, and
 * deploying also blocks new scans and closing the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NetzoneAutoStart {
    internal sealed class MainForm : Form {
        private readonly ListView list = new ListView();
        private readonly Label status = new Label();
        private readonly Label deployment = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly BrandButton scanButton = new BrandButton();
        private readonly BrandButton browseButton = new BrandButton();
        private readonly BrandButton deployButton = new BrandButton();
        private readonly BrandButton startButton = new BrandButton();
        private readonly BrandButton removeButton = new BrandButton();
        /// <summary>
        /// A new source is created for each scan in BeginScan and is never disposed, so later
        /// Cancel calls on a finished scan's source do nothing.
        /// </summary>
        private CancellationTokenSource scanCancellation;
        /// <summary>
        /// scanning is true from the start of BeginScan until its finally block. deploying guards
        /// both Deploy and StartNow. manualSelection means the list holds a user's choice that a
        /// finishing scan must not overwrite.
        /// </summary>
        private bool scanning, deploying, manualSelection;

        public MainForm() {
            Text = "开机自启动网众";
            Font = new Font("Microsoft YaHei UI", 9.5F);
            ForeColor = BrandTheme.Ink;
            BackColor = BrandTheme.Page;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1040, 700);
            MinimumSize = new Size(960, 680);
            StartPosition = FormStartPosition.CenterScreen;
            // If the embedded icon resource is absent, the form keeps its default Icon, which the
            // header picture box still converts to a bitmap.
            using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NetzoneAutoStart.Icon")) {
                if (iconStream != null) Icon = new Icon(iconStream);
            }

            // The six rows are the header, the step cards, status, the list, the actions and the
            // deployment footer. Only the list row is percent-sized, so resizing the window grows
            // or shrinks the list alone.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 6, ColumnCount = 1, BackColor = Color.Transparent };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            Controls.Add(root);

            var hero = new RoundCard { Dock = DockStyle.Fill, Size = new Size(1000, 82), Margin = new Padding(0, 0, 0, 12) };
            hero.Controls.Add(new PictureBox { Location = new Point(20, 14), Size = new Size(54, 54), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Image = Icon.ToBitmap() });
            hero.Controls.Add(new Label { Text = "开机自启动网众", Location = new Point(92, 15), AutoSize = true, Font = new Font(Font.FontFamily, 16F, FontStyle.Bold), BackColor = Color.White, ForeColor = BrandTheme.Ink });
            hero.Controls.Add(new Label { Text = "一次部署 · 自动打开 VMware 和客户机", Location = new Point(94, 48), AutoSize = true, Font = new Font(Font.FontFamily, 9F), BackColor = Color.White, ForeColor = BrandTheme.Muted });
            var shopLink = new LinkLabel {
                Text = "闲鱼：示例店铺",
                AutoSize = false,
                Size = new Size(246, 30),
                Location = new Point(730, 14),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight,
                LinkColor = BrandTheme.Blue,
                ActiveLinkColor = Color.FromArgb(0, 91, 157),
                VisitedLinkColor = BrandTheme.Blue,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            shopLink.Links.Add(0, shopLink.Text.Length, "https://shop.example/store");
            // A failure to open the link is reported in the status line instead of escaping the
            // event handler.
            shopLink.LinkClicked += delegate {
                try { ShopLink.Open(); }
                catch (Exception ex) { SetStatus("无法打开店铺链接：" + ex.Message, true); }
            };
            hero.Controls.Add(shopLink);
            hero.Controls.Add(new Label { Text = "v1.0.1  ·  Windows", Location = new Point(808, 49), Size = new Size(168, 20), Anchor = AnchorStyles.Top | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight, Font = new Font(Font.FontFamily, 9F), ForeColor = BrandTheme.Muted, BackColor = Color.White });
            root.Controls.Add(hero, 0, 0);

            var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0), BackColor = Color.Transparent };
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            cards.Controls.Add(new BrandStepCard(1, "自动识别各盘虚拟机", "无需记住下载位置") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 12) }, 0, 0);
            cards.Controls.Add(new BrandStepCard(2, "选中后，一键部署", "自动保存到本机并加入自启") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 12) }, 1, 0);
            cards.Controls.Add(new BrandStepCard(3, "登录 Windows 后自动启动", "停在客户机登录界面，自行输入") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) }, 2, 0);
            root.Controls.Add(cards, 0, 1);

            var statusCard = new RoundCard { Dock = DockStyle.Fill, Size = new Size(1000, 62), Margin = new Padding(0, 0, 0, 12), Padding = new Padding(16, 12, 16, 12) };
            status.Text = "准备扫描虚拟机";
            status.Location = new Point(16, 10); status.Size = new Size(655, 25);
            status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            status.BackColor = Color.White;
            progress.Location = new Point(17, 38); progress.Size = new Size(650, 6);
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 25;
            scanButton.Text = "重新扫描"; scanButton.Location = new Point(704, 12); scanButton.Size = new Size(116, 34);
            scanButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; scanButton.SurfaceColor = Color.White;
            browseButton.Text = "手动选择 .vmx"; browseButton.Location = new Point(832, 12); browseButton.Size = new Size(150, 34);
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right; browseButton.SurfaceColor = Color.White;
            statusCard.Controls.AddRange(new Control[] { status, progress, scanButton, browseButton });
            // One button serves as both start and stop. While a scan runs it cancels the token,
            // and BeginScan's catch and finally then restore the label; otherwise it starts a new
            // scan.
            scanButton.Click += delegate { if (scanning) scanCancellation.Cancel(); else BeginScan(); };
            browseButton.Click += Browse;
            root.Controls.Add(statusCard, 0, 2);

            var listCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(16) };
            var title = new Label { Text = "选择要自动启动的虚拟机", Dock = DockStyle.Top, Height = 32, BackColor = Color.White, Font = new Font(Font.FontFamily, 10.5F, FontStyle.Bold) };
            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false;
            list.HideSelection = false; list.ShowItemToolTips = true; list.BorderStyle = BorderStyle.None;
            list.BackColor = Color.White;
            list.ForeColor = BrandTheme.Ink;
            list.Columns.Add("虚拟机名称", 220); list.Columns.Add("完整路径", 700);
            listCard.Controls.Add(list);
            listCard.Controls.Add(title);
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            // Keeps the path column filling the space left after the name column, with a 300-pixel
            // floor. For example, a client width of 900 gives 900 - 220 - 6 = 674.
            listCard.Resize += delegate { list.Columns[1].Width = Math.Max(300, list.ClientSize.Width - list.Columns[0].Width - 6); };
            root.Controls.Add(listCard, 0, 3);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0, 14, 0, 0), BackColor = Color.Transparent, WrapContents = false };
            deployButton.Text = "一键部署并启动"; deployButton.Primary = true; deployButton.Size = new Size(178, 38);
            startButton.Text = "现在启动"; startButton.Size = new Size(126, 38);
            removeButton.Text = "取消登录自启"; removeButton.Size = new Size(144, 38);
            var logButton = new BrandButton { Text = "查看启动日志", Size = new Size(144, 38) };
            foreach (Control c in new Control[] { deployButton, startButton, removeButton, logButton }) { c.Margin = new Padding(0, 0, 10, 0); actions.Controls.Add(c); }
            deployButton.Click += Deploy;
            startButton.Click += StartNow;
            // RefreshDeployment re-reads IsDeployed and calls UpdateButtons, which disables this
            // button once Settings.Link no longer exists.
            removeButton.Click += delegate { try { Settings.RemoveStartup(); RefreshDeployment(); SetStatus("已取消登录自启，虚拟机文件和当前运行状态不受影响。", false); } catch (Exception ex) { SetStatus(ex.Message, true); } };
            logButton.Click += delegate {
                try {
                    Directory.CreateDirectory(Settings.Folder);
                    // Writes a first entry so the log file exists before Notepad is asked to open
                    // it.
                    if (!File.Exists(Settings.LogFile)) Settings.Log("Log created.");
                    System.Diagnostics.Process.Start("notepad.exe", "\"" + Settings.LogFile + "\"");
                } catch (Exception ex) { SetStatus(ex.Message, true); }
            };
            root.Controls.Add(actions, 0, 4);

            deployment.Dock = DockStyle.Fill; deployment.Margin = new Padding(4, 5, 0, 0); deployment.ForeColor = BrandTheme.Muted;
            deployment.Font = new Font(Font.FontFamily, 9F); deployment.AutoEllipsis = true;
            root.Controls.Add(deployment, 0, 5);
            // Sets the footer and button states before any scan. The scan waits for Shown so the
            // form has a window handle, which the progress callback's BeginInvoke needs.
            RefreshDeployment(); UpdateButtons();
            Shown += delegate { BeginScan(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Closing is refused while a deploy or start is in progress. A running scan is
                // only cancelled, and the form closes without waiting for it to end.
                if (deploying) { e.Cancel = true; SetStatus("正在完成部署，请稍候再关闭。", false); return; }
                if (scanCancellation != null) scanCancellation.Cancel();
            };
        }

        /// <summary>
        /// One label carries progress, results and errors, so each call overwrites the previous
        /// message. Errors are shown in red, everything else in the brand blue.
        /// </summary>
        private void SetStatus(string text, bool error) {
            status.Text = text;
            status.ForeColor = error ? Color.FromArgb(184, 52, 52) : BrandTheme.Blue;
        }

        /// <summary>
        /// Yields the VMItem stored in the Tag of the one selected row, or null when no row is
        /// selected or the tag is not a VMItem.
        /// </summary>
        private VMItem Selected {
            get { return list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as VMItem : null; }
        }

        /// <summary>
        /// Recomputes every button from the current flags and must be called after each flag or
        /// selection change. The scan button stays enabled during a scan so it can act as stop. The
        /// remove button checks the file system on each call.
        /// </summary>
        private void UpdateButtons() {
            bool hasSelection = Selected != null;
            deployButton.Enabled = hasSelection && !deploying; startButton.Enabled = hasSelection && !deploying;
            removeButton.Enabled = !deploying && File.Exists(Settings.Link);
            browseButton.Enabled = !deploying; scanButton.Enabled = !deploying;
        }

        private void RefreshDeployment() {
            deployment.Text = Settings.IsDeployed
                ? "已部署登录自启  ·  软件已保存在本机，可移走原始 EXE。" + "\r\n" + "登录 Windows 后后台运行；客户机停在登录界面，由客户自行输入。"
                : "尚未部署 EXE 自启。选中虚拟机后点击“一键部署并启动”。" + "\r\n" + "首次全盘扫描可能需要一些时间，也可手动选择 .vmx 文件。";
            UpdateButtons();
        }

        /// <summary>
        /// Rebuilds all rows between BeginUpdate and EndUpdate to avoid repainting row by row. A
        /// row whose path matches preferred, ignoring case, is selected. With MultiSelect off, a
        /// later match replaces an earlier one, and a single-row list is always selected.
        /// </summary>
        private void Populate(System.Collections.Generic.IEnumerable<VMItem> items, string preferred) {
            list.BeginUpdate(); list.Items.Clear();
            foreach (VMItem item in items) {
                var row = new ListViewItem(new[] { item.Name, item.Path }) { Tag = item, ToolTipText = item.Path };
                list.Items.Add(row);
                if (string.Equals(item.Path, preferred, StringComparison.OrdinalIgnoreCase)) row.Selected = true;
            }
            if (list.Items.Count == 1) list.Items[0].Selected = true;
            list.EndUpdate(); UpdateButtons();
        }

        /// <summary>
        /// Does nothing while already scanning or deploying. Scanner.Scan runs on the thread pool,
        /// and its status callback is marshalled to the UI thread with BeginInvoke.
        /// </summary>
        private async void BeginScan() {
            if (scanning || deploying) return;
            manualSelection = false;
            scanning = true;
            scanCancellation = new CancellationTokenSource();
            scanButton.Text = "停止扫描"; progress.Visible = true;
            SetStatus("正在自动扫描各盘中的虚拟机…", false);
            try {
                var result = await Task.Run(() => Scanner.Scan(scanCancellation.Token, text => {
                    if (!IsDisposed && IsHandleCreated) {
                        // InvalidOperationException is swallowed because the handle can be
                        // destroyed between the check above and the call. The queued action
                        // re-checks the flags because it may run after the scan has ended or the
                        // user has chosen a file.
                        try { BeginInvoke(new Action(() => { if (scanning && !manualSelection) SetStatus(text, false); })); }
                        catch (InvalidOperationException) { }
                    }
                }));
                // When the user browsed or deployed during the scan, the scan's results are
                // dropped so the hand-picked list stays in place.
                if (IsDisposed || manualSelection) return;
                Populate(result.Items, Settings.ReadPath());
                // An empty result is shown as an error in red; otherwise the message reports the
                // count.
                SetStatus(result.Items.Count == 0 ? "未找到可用虚拟机，请确认已解压，或手动选择 .vmx。" : "扫描完成 · 找到 " + result.Items.Count + " 台可用虚拟机，请选中后部署。", result.Items.Count == 0);
            } catch (OperationCanceledException) { if (!IsDisposed && !manualSelection) SetStatus("扫描已停止，可重新扫描或手动选择。", false); }
            catch (Exception ex) { if (!IsDisposed) SetStatus("扫描失败：" + ex.Message, true); }
            finally { if (!IsDisposed) { scanning = false; scanButton.Text = "重新扫描"; progress.Visible = false; UpdateButtons(); } }
        }

        /// <summary>
        /// Scanner.ReadVM returns null for a configuration it rejects, and the user is then told no
        /// usable virtual disk was found. Only a valid pick sets manualSelection, cancels any
        /// running scan and replaces the list with that single selected VM.
        /// </summary>
        private void Browse(object sender, EventArgs e) {
            using (var dialog = new OpenFileDialog { Title = "选择网众虚拟机配置文件", Filter = "VMware 虚拟机 (*.vmx)|*.vmx", CheckFileExists = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var item = Scanner.ReadVM(dialog.FileName);
                if (item == null) { SetStatus("这个配置没有找到可用虚拟硬盘，请确认虚拟机已完整解压。", true); return; }
                manualSelection = true;
                if (scanning) scanCancellation.Cancel();
                Populate(new[] { item }, item.Path);
                SetStatus("已选择 " + item.Name + "，可以一键部署。", false);
            }
        }

        /// <summary>
        /// The item is captured before any await, so later selection changes do not affect this
        /// run. A running scan is cancelled and marked as a manual selection so its completion
        /// cannot repopulate the list mid-deploy. Settings.Deploy runs on the UI thread and
        /// Launcher.Start on a worker. Both the success and failure paths call RefreshDeployment so
        /// the footer shows whatever IsDeployed reports afterwards. Failures also log the full
        /// exception.
        /// </summary>
        private async void Deploy(object sender, EventArgs e) {
            VMItem item = Selected;
            if (item == null || deploying) return;
            deploying = true;
            if (scanning) { manualSelection = true; scanCancellation.Cancel(); }
            UpdateButtons();
            SetStatus("正在保存软件并设置登录自启…", false);
            try {
                Settings.Deploy(item.Path);
                SetStatus("部署成功，正在启动客户机…", false);
                await Task.Run(() => Launcher.Start(item.Path));
                SetStatus("部署成功 · 以后登录 Windows 会自动启动这台客户机。", false);
                RefreshDeployment();
            } catch (Exception ex) {
                SetStatus("操作未完成：" + ex.Message, true);
                Settings.Log(ex.ToString());
                RefreshDeployment();
            }
            finally { deploying = false; UpdateButtons(); }
        }

        /// <summary>
        /// Launches the selected VM without changing startup registration. It reuses the deploying
        /// flag as a busy guard, so it also disables the other buttons and blocks closing. A scan
        /// already running is left to continue.
        /// </summary>
        private async void StartNow(object sender, EventArgs e) {
            VMItem item = Selected;
            if (item == null || deploying) return;
            deploying = true; UpdateButtons(); SetStatus("正在启动 VMware 和客户机…", false);
            try { await Task.Run(() => Launcher.Start(item.Path)); SetStatus("客户机已在运行，画面可在 VMware 窗口查看。", false); }
            catch (Exception ex) { SetStatus(ex.Message, true); Settings.Log(ex.ToString()); }
            finally { deploying = false; UpdateButtons(); }
        }
    }
}
