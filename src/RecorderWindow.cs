/*
 * Runs the desktop window that controls a separate recording engine process. The engine is this
 * same executable, relaunched with --worker, the window's process id and a unique stop-file path.
 * Its standard output and error lines are queued from reader threads and drained into the log by a
 * 230 ms UI timer. The same timer notices when the worker exits, merges pending room and setting
 * changes, and re-checks full access when the calendar year changes. Stopping is cooperative: the
 * window writes the stop file and waits for the worker to exit. Closing or minimizing only hides
 * the window to the tray, and only Finish lets the form really close.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
internal sealed class RecorderWindow : Form {
    private readonly RichTextBox log;
    private readonly Label state;
    private readonly Button start;
    private readonly Button stop;
    private readonly Button invitation;
    private readonly ComboBox platform;
    private readonly TextBox roomId;
    private readonly TextBox savePath;
    private readonly NumericUpDown segmentSeconds;
    private readonly CheckBox split;
    private readonly ComboBox quality;
    /// <summary>
    /// True when the unlimited-address mode is active. It is read from Desktop.FullAccess at
    /// construction and on each year change, and set to true after a successful activation dialog.
    /// </summary>
    private bool fullAccess;
    /// <summary>
    /// Year of the last FullAccess check. Tick compares it with the current year to trigger a
    /// re-check.
    /// </summary>
    private int accessYear;
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem trayStart;
    private readonly ToolStripMenuItem trayStop;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// Pending log lines. Both the process output callbacks on reader threads and the UI handlers
    /// add to it, but only Tick on the UI thread drains it. This keeps the shown callbacks from
    /// touching any control.
    /// </summary>
    private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Polled without blocking in Tick; when signalled, the window is restored. It is not disposed
    /// by this class.
    /// </summary>
    private readonly EventWaitHandle show;
    /// <summary>
    /// The running engine process, or null when idle. RefreshState derives the button states from
    /// whether it is null.
    /// </summary>
    private Process worker;
    /// <summary>
    /// The file the worker is told to watch; creating it is the stop request. It is cleared when
    /// the worker ends or fails to start.
    /// </summary>
    private string stopFile;
    private bool stopping;
    /// <summary>
    /// Set by ExitApp so that Tick closes the application once the worker has exited.
    /// </summary>
    private bool exitAfterStop;
    /// <summary>
    /// Lets a user-initiated close pass the FormClosing handler; only Finish sets it.
    /// </summary>
    private bool closing;
    /// <summary>
    /// UTC time of the last stop request, used for the 35-second check in Tick.
    /// </summary>
    private DateTime stopRequested;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr parameter, string text);

    /// <summary>
    /// Sends the platform-specific sample text from RoomList.Hint to the room-id box's native
    /// control. This needs the control's handle, so it runs on HandleCreated as well as on every
    /// platform change.
    /// </summary>
    private void UpdateRoomHint() {
        string sample = RoomList.Hint((string)platform.SelectedItem);
        SendMessage(roomId.Handle, 0x1501, new IntPtr(1), sample);
    }

    public RecorderWindow(EventWaitHandle showSignal) {
        accessYear = DateTime.Now.Year;
        show = showSignal;
        Text = "闪闪录屏";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(850, 530);
        MinimumSize = new Size(850, 430);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        FlowLayoutPanel toolbar = new FlowLayoutPanel {
            Dock = DockStyle.Top, Height = 94, Padding = new Padding(13, 10, 10, 5)
        };
        // Toolbar and tray items share handlers, and StartRecorder and RequestStop ignore calls
        // that don't fit the current state.
        start = MakeButton("开始录制", StartRecorder);
        stop = MakeButton("停止录制", RequestStop);
        toolbar.Controls.AddRange(new Control[] {
            start, stop,
            MakeButton("编辑直播间", delegate { OpenConfig("URL_config.ini"); }),
            MakeButton("录制设置", delegate { OpenConfig("config.ini"); }),
            MakeButton("导入原配置", ImportConfig),
            MakeButton("查看录制视频", OpenDownloads),
            MakeButton("开通无限制版", OpenPurchase)
        });
        // Breaks the flow after the last button, so the activation button and the state label
        // start a second toolbar row.
        toolbar.SetFlowBreak(toolbar.Controls[toolbar.Controls.Count - 1], true);

        state = new Label {
            Text = "待机", AutoSize = true, Margin = new Padding(4, 12, 0, 0)
        };
        // Read before the final RefreshState call, which uses it to decide whether the activation
        // button is shown.
        fullAccess = Desktop.FullAccess();
        invitation = MakeButton("完整版激活", OpenInvitation);
        toolbar.Controls.Add(invitation);
        toolbar.Controls.Add(state);

        platform = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill
        };
        platform.Items.AddRange(RoomList.Platforms);
        roomId = new TextBox { Dock = DockStyle.Fill, MaxLength = 4096 };
        roomId.AccessibleName = "直播间 ID 或链接";
        Button add = MakeButton("增加", AddRoom);
        add.Dock = DockStyle.Fill;
        add.MinimumSize = Size.Empty;
        roomId.HandleCreated += delegate { UpdateRoomHint(); };
        platform.SelectedIndexChanged += delegate { UpdateRoomHint(); };
        // Setting index 0 raises SelectedIndexChanged, so the hint is set at once. It also
        // requires RoomList.Platforms to be non-empty.
        platform.SelectedIndex = 0;
        roomId.KeyDown += delegate(object sender, KeyEventArgs args) {
            if (args.KeyCode != Keys.Return) return;
            // Keeps the Enter key from reaching the text box after it has been handled as an add.
            args.SuppressKeyPress = true;
            AddRoom(sender, args);
        };

        savePath = new TextBox { Dock = DockStyle.Fill, AccessibleName = "保存路径" };
        Button browse = MakeButton("浏览", BrowseSavePath);
        browse.Dock = DockStyle.Fill;
        browse.MinimumSize = Size.Empty;
        TableLayoutPanel targetRow = new TableLayoutPanel {
            Dock = DockStyle.Top, Height = 36, ColumnCount = 7, RowCount = 1,
            Padding = new Padding(13, 3, 13, 0)
        };

        // Fixed widths: 110 for the label and 85 for the platform list.
        foreach (float width in new float[] { 110, 85 }) {
            targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        }
        // The two 50% columns share the remaining width between the room-id box and the save-path
        // box. The fixed columns hold the add button (62), the save-path label (62) and the browse
        // button (56).
        targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
        targetRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        targetRow.Controls.Add(new Label { Text = "平台及直播间 ID", Anchor = AnchorStyles.Left, AutoSize = true }, 0, 0);
        targetRow.Controls.Add(platform, 1, 0);
        targetRow.Controls.Add(roomId, 2, 0);
        targetRow.Controls.Add(add, 3, 0);
        targetRow.Controls.Add(new Label { Text = "保存路径", Anchor = AnchorStyles.Left, AutoSize = true }, 4, 0);
        targetRow.Controls.Add(savePath, 5, 0);
        targetRow.Controls.Add(browse, 6, 0);

        // The int.MaxValue ceiling keeps the decimal Value castable to int in
        // SaveRecordingOptions.
        segmentSeconds = new NumericUpDown {
            Minimum = 1, Maximum = int.MaxValue, Width = 78, AccessibleName = "视频分段时间 秒"
        };
        split = new CheckBox {
            Text = "分段录制", AutoSize = true, Margin = new Padding(15, 8, 11, 0)
        };
        quality = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 88, AccessibleName = "录制清晰度"
        };
        quality.Items.AddRange(RecordingOptions.Qualities);
        Button saveSettings = MakeButton("保存设置", SaveRecordingOptions);
        saveSettings.AutoSize = false;
        saveSettings.MinimumSize = Size.Empty;
        saveSettings.Size = new Size(88, quality.Height);
        // Keeps the save button level with the quality list whenever that list is resized.
        quality.SizeChanged += delegate { saveSettings.Height = quality.Height; };
        FlowLayoutPanel options = new FlowLayoutPanel {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(13, 2, 13, 0),
            WrapContents = false
        };

        options.Controls.AddRange(new Control[] {
            new Label {
                Text = "视频分段时间（秒）",
                AutoSize = true,
                Margin = new Padding(0, 8, 5, 0)
            },
            segmentSeconds, split,
            new Label {
                Text = "清晰度",
                AutoSize = true,
                Margin = new Padding(7, 8, 5, 0)
            },
            quality, saveSettings
        });

        // URL detection and word wrap are off, so engine output shows as plain, unbroken lines.
        log = new RichTextBox {
            Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, DetectUrls = false,
            BackColor = Color.FromArgb(26, 32, 43), ForeColor = Color.FromArgb(230, 237, 245),
            BorderStyle = BorderStyle.None, Font = new Font("Consolas", 10F)
        };
        // Later-added docked controls are laid out first, so this order puts the toolbar at the
        // top, then the target row and the options, with the log filling the rest.
        Controls.Add(log);
        Controls.Add(options);
        Controls.Add(targetRow);
        Controls.Add(toolbar);
        // Runs only after the option controls exist, because it writes into them.
        LoadRecordingOptions();

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("显示 / 隐藏窗口", null, delegate { if (Visible) Hide(); else ShowWindow(); });
        // The tray items reuse the toolbar handlers, and RefreshState enables and disables them
        // together with the matching buttons.
        trayStart = (ToolStripMenuItem)menu.Items.Add("开始录制", null, StartRecorder);
        trayStop = (ToolStripMenuItem)menu.Items.Add("停止录制", null, RequestStop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, ExitApp);
        tray = new NotifyIcon { Icon = Icon, Visible = true, ContextMenuStrip = menu, Text = Text };
        tray.DoubleClick += delegate { ShowWindow(); };
        timer = new System.Windows.Forms.Timer { Interval = 230 };
        timer.Tick += Tick;
        timer.Start();
        // Minimizing hides the window, leaving only the tray icon; ShowWindow brings it back.
        Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
        // A user close becomes a hide unless Finish has set closing. Closes for any other reason
        // pass through.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (e.CloseReason == CloseReason.UserClosing && !closing) {
                e.Cancel = true;
                Hide();
            }
        };
        log.AppendText("选择平台并加入直播间后，点击“开始录制”。关闭或最小化窗口会缩到系统托盘。\n");
        RefreshState();
    }

    /// <summary>
    /// Buttons auto-size with an 88x34 minimum. Buttons placed in table cells clear this minimum
    /// and dock instead.
    /// </summary>
    private static Button MakeButton(string title, EventHandler action) {
        Button button = new Button { Text = title, AutoSize = true, MinimumSize = new Size(88, 34) };
        button.Click += action;
        return button;
    }

    /// <summary>
    /// RoomList.Resolve turns the typed text into a normalized entry for the chosen platform, and
    /// the text RoomList.Add returns is logged with the platform name. Any exception from either
    /// call shows in a message box before the box is cleared, so the input stays for correction.
    /// </summary>
    private void AddRoom(object sender, EventArgs args) {
        try {
            string selected = (string)platform.SelectedItem;
            string normalized = RoomList.Resolve(selected, roomId.Text);
            lines.Enqueue(selected + " · " + RoomList.Add(normalized));
            roomId.Clear();
            roomId.Focus();
        } catch (Exception e) {
            MessageBox.Show(this, e.Message, "无法增加直播间");
        }
    }

    private void BrowseSavePath(object sender, EventArgs args) {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog {
            Description = "选择直播录像保存文件夹"
        }) {
            // The dialog starts at the current path only when that folder exists. The chosen
            // folder is kept only in the text box until SaveRecordingOptions runs.
            if (Directory.Exists(savePath.Text.Trim()))
                dialog.SelectedPath = savePath.Text.Trim();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                savePath.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Copies the stored options into the controls. A read failure, or a segment value outside
    /// 1..int.MaxValue, goes to the catch. The catch resets the segment time and quality but keeps
    /// any fields already assigned, such as the save path.
    /// </summary>
    private void LoadRecordingOptions() {
        try {
            RecordingOptions options = RecordingOptions.Read();
            savePath.Text = options.SavePath;
            segmentSeconds.Value = options.SegmentSeconds;
            split.Checked = options.Split;
            quality.SelectedItem = options.Quality;
        } catch (Exception e) {
            segmentSeconds.Value = RecordingOptions.DefaultSegmentSeconds;
            quality.SelectedIndex = 0;
            lines.Enqueue("无法读取录制设置：" + e.Message);
        }
    }

    private void SaveRecordingOptions(object sender, EventArgs args) {
        try {
            RecordingOptions options = new RecordingOptions(savePath.Text.Trim(),
                (int)segmentSeconds.Value, split.Checked, (string)quality.SelectedItem, null);
            // Save's result decides the message: written now, or handed over for the engine to
            // store on its next round.
            bool active = options.Save();
            lines.Enqueue(active ? "录制设置已保存。" : "录制设置已提交，录制引擎会在下一轮保存。");
            // A running worker keeps its old settings until it is restarted.
            if (worker != null) lines.Enqueue("结束后重新开始录制，可让所有直播间应用新的设置。");
        } catch (Exception e) {
            MessageBox.Show(this, e.Message, "无法保存录制设置");
        }
    }

    private void ShowWindow() {
        Show(); WindowState = FormWindowState.Normal; Activate();
    }

    /// <summary>
    /// Does nothing while a worker exists. Otherwise it starts a hidden copy of this executable
    /// with arguments shaped like --worker 4120 "&lt;Home&gt;\session\&lt;32 hex digits&gt;.stop".
    /// The new GUID gives each run its own stop file.
    /// </summary>
    private void StartRecorder(object sender, EventArgs args) {
        if (worker != null) return;
        try {
            int pid = Process.GetCurrentProcess().Id;
            string directory = Path.Combine(Desktop.Home, "session");
            Directory.CreateDirectory(directory);
            stopFile = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".stop");
            string arguments = "--worker " + pid + " \"" + stopFile + "\"";
            worker = new Process {
                StartInfo = new ProcessStartInfo(Application.ExecutablePath, arguments) {
                    WorkingDirectory = Desktop.Home, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                }
            };
            // Output handlers only enqueue, because they run on reader threads rather than the UI
            // thread.
            worker.OutputDataReceived += delegate(object source, DataReceivedEventArgs e) {
                if (e.Data != null) lines.Enqueue(e.Data);
            };
            worker.ErrorDataReceived += delegate(object source, DataReceivedEventArgs e) {
                if (e.Data != null) lines.Enqueue(e.Data);
            };
            worker.Start();
            // The stopping flag is reset only after Start succeeds. Asynchronous reading can begin
            // only after Start, and the handlers are attached before it.
            stopping = false;
            worker.BeginOutputReadLine(); worker.BeginErrorReadLine();
            lines.Enqueue("已启动录制引擎，正在读取直播间配置。");
        } catch (Exception e) {
            // On failure the process object is disposed and the fields are cleared, so a later
            // click can retry. RefreshState below runs in both cases.
            if (worker != null) { worker.Dispose(); worker = null; }
            stopFile = null;
            MessageBox.Show(this, e.Message, "启动失败");
        }
        RefreshState();
    }

    /// <summary>
    /// Creates the stop file once; repeat clicks leave an existing file as it is. It then records
    /// the time and marks stopping, and Tick later detects the worker's exit. An IOException
    /// returns early without marking stopping, so the stop button stays enabled.
    /// </summary>
    private void RequestStop(object sender, EventArgs args) {
        if (worker == null) return;
        try {
            if (!File.Exists(stopFile)) File.WriteAllText(stopFile, "stop");
        } catch (IOException e) {
            MessageBox.Show(this, e.Message, "停止失败");
            return;
        }
        stopRequested = DateTime.UtcNow;
        stopping = true; RefreshState();
    }

    /// <summary>
    /// With no worker the application closes at once. Otherwise, after a Yes, it requests a stop
    /// and leaves the actual close to Tick through exitAfterStop. A No leaves recording running.
    /// </summary>
    private void ExitApp(object sender, EventArgs args) {
        if (worker == null) { Finish(); return; }
        if (MessageBox.Show("录制引擎正在运行。停止录制并退出？", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
            exitAfterStop = true; RequestStop(sender, args);
        }
    }

    /// <summary>
    /// Setting closing before Close lets the FormClosing handler allow this close.
    /// </summary>
    private void Finish() { closing = true; Close(); }

    /// <summary>
    /// Derives every button state and status text from worker, stopping and fullAccess. For
    /// example, a running worker with stopping set disables both start and stop and shows 正在停止.
    /// </summary>
    private void RefreshState() {
        start.Enabled = trayStart.Enabled = worker == null;
        stop.Enabled = trayStop.Enabled = worker != null && !stopping;
        string runState = worker == null ? "待机" : (stopping ? "正在停止" : "监控与录制引擎运行中");
        state.Text = (fullAccess ? "完整版 · 地址数不限" : "免费版 · 最多 10 个地址")
            + "  |  " + runState;
        invitation.Visible = !fullAccess;
        tray.Text = "闪闪录屏 · " + runState;
    }

    /// <summary>
    /// Runs on the UI thread every 230 ms and is the only place that drains the queue and notices
    /// the worker's exit.
    /// </summary>
    private void Tick(object sender, EventArgs args) {
        int year = DateTime.Now.Year;
        if (year != accessYear) {
            accessYear = year;
            fullAccess = Desktop.FullAccess();
            RefreshState();
        }
        if (show.WaitOne(0)) ShowWindow();
        StringBuilder buffer = new StringBuilder();
        string line;
        // The size check comes before each dequeue, so a batch stops at about 32000 characters and
        // a burst of output spreads over several ticks. A single long line can still push a batch
        // past the limit. Three ANSI escape sequences are removed so they don't show as stray
        // characters.
        while (buffer.Length < 32000 && lines.TryDequeue(out line)) {
            buffer.AppendLine(line.Replace("\u001b[0m", "").Replace("\u001b[31m", "")
                .Replace("\u001b[32m", ""));
        }
        if (buffer.Length > 0) {
            // Past 180000 characters the oldest 60000 are cut before appending. For example,
            // 185000 characters become 125000 plus the new batch.
            if (log.TextLength > 180000) { log.Select(0, 60000); log.SelectedText = ""; }
            log.AppendText(buffer.ToString()); log.ScrollToCaret();
        }
        if (worker == null) return;
        if (worker.HasExited) {
            // The unbounded wait also lets the redirected output streams finish, so the worker's
            // last lines are queued before the exit message.
            worker.WaitForExit();
            int code = worker.ExitCode;
            // All worker state is cleared before the merge, so the window returns to idle even if
            // the merge throws.
            worker.Dispose(); worker = null; stopFile = null; stopping = false;
            try {
                // A positive count from MergeIfIdle means held-back changes were written. A
                // failure is only logged.
                if (RoomList.MergeIfIdle() > 0) lines.Enqueue("待保存的直播间和设置已写入。");
            } catch (Exception e) {
                lines.Enqueue("待保存的修改将在下次启动时重试：" + e.Message);
            }
            lines.Enqueue(code == 0 ? "录制引擎已停止。" : "录制引擎已退出（" + code + "）。");
            // With exitAfterStop set, the form closes right after the worker ends and RefreshState
            // is skipped.
            if (exitAfterStop) { Finish(); return; }
            RefreshState(); return;
        }
        // After 35 seconds without an exit, stopping is cleared so the stop button is enabled
        // again. A second click finds the stop file already present and only restarts this wait.
        if (stopping && DateTime.UtcNow - stopRequested > TimeSpan.FromSeconds(35)) {
            stopping = false;
            lines.Enqueue("录制引擎仍在结束任务。如长时间无变化，可再次点击“停止录制”。");
            RefreshState();
        }
    }

    /// <summary>
    /// An OK result sets fullAccess for the current state. The year-change check in Tick can later
    /// overwrite it from Desktop.FullAccess. Exceptions from the dialog are caught here as well.
    /// </summary>
    private void OpenInvitation(object sender, EventArgs args) {
        try {
            using (InvitationForm dialog = new InvitationForm(ReadMachineCode())) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    fullAccess = true;
                    RefreshState();
                    lines.Enqueue("本机已激活完整版，录制地址上限已解除。");
                }
            }
        } catch (Exception e) {
            MessageBox.Show(this, e.Message, "无法获取机器码");
        }
    }

    /// <summary>
    /// Four expected failure types map to a fixed message, which the dialog then shows in place of
    /// a code. Any other exception reaches OpenInvitation's catch.
    /// </summary>
    private static string ReadMachineCode() {
        try {
            return License.MachineCode();
        } catch (System.Security.SecurityException) {
            return "无法读取本机机器码";
        } catch (UnauthorizedAccessException) {
            return "无法读取本机机器码";
        } catch (InvalidOperationException) {
            return "无法读取本机机器码";
        } catch (IOException) {
            return "无法读取本机机器码";
        }
    }

    private void OpenConfig(string name) {
        try {
            // The path is quoted so a Desktop.Engine path with spaces reaches Notepad as one
            // argument.
            Process.Start("notepad.exe", "\"" + Path.Combine(Desktop.Engine, "config", name) + "\"");
        } catch (Exception e) { MessageBox.Show(this, e.Message, "打开失败"); }
    }

    private void OpenPurchase(object sender, EventArgs args) {
        const string url = "https://shop.example/recorder";
        using (Form dialog = new Form {
            Text = "闪闪录屏 · 开通无限制版", ClientSize = new Size(620, 190), StartPosition = FormStartPosition.CenterParent,
            Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Icon = Icon
        }) {
            LinkLabel link = new LinkLabel { Left = 22, Top = 90, Width = 576, Height = 42, Text = url };
            link.LinkClicked += delegate {
                // UseShellExecute makes the shell open the address with its default handler
                // instead of running it as a program.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception e) { MessageBox.Show(dialog, e.Message, "无法打开淘宝"); }
            };
            dialog.Controls.AddRange(new Control[] {
                new Label { Left = 22, Top = 20, Width = 576, Text = "淘宝购买并联系客服开通" },
                new Label { Left = 22, Top = 48, Width = 576, Height = 38, Text = "录屏软件，直播录屏，抖音直播录屏，快手录屏b站，等多个平台" }, link,
                new Label { Left = 22, Top = 145, Width = 576, Height = 28, Text = "或加 V：support-contact" }
            });
            dialog.ShowDialog(this);
        }
    }

    private void OpenDownloads(object sender, EventArgs args) {
        try {
            string folder = Path.Combine(Desktop.Engine, "downloads");
            // Created first so that Explorer has an existing folder to open.
            Directory.CreateDirectory(folder);
            Process.Start("explorer.exe", "\"" + folder + "\"");
        } catch (Exception e) { MessageBox.Show(this, e.Message, "打开失败"); }
    }

    private void ImportConfig(object sender, EventArgs args) {
        // Refused while a worker runs, because the engine reads these files.
        if (worker != null) { MessageBox.Show(this, "请先停止录制，再导入原配置。", Text); return; }
        using (FolderBrowserDialog dialog = new FolderBrowserDialog {
            Description = "选择原录制工具的 config 文件夹，或包含 config 的程序目录。"
        }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string source = dialog.SelectedPath;
            // Accepts either the config folder itself or a folder that contains one.
            if (Directory.Exists(Path.Combine(source, "config"))) source = Path.Combine(source, "config");
            string[] names = { "config.ini", "URL_config.ini" };
            string target = Path.Combine(Desktop.Engine, "config");
            try {
                byte[][] next = new byte[names.Length][];
                byte[][] previous = new byte[names.Length][];
                for (int i = 0; i < names.Length; i++) {
                    // Both the new and the current copies of both files are read before asking, so
                    // a missing file on either side fails before anything changes.
                    next[i] = File.ReadAllBytes(Path.Combine(source, names[i]));
                    previous[i] = File.ReadAllBytes(Path.Combine(target, names[i]));
                }
                if (MessageBox.Show(this, "用选中的配置和直播间列表替换当前配置？", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Desktop.WriteFile(Path.Combine(target, names[0]), next[0]);
                // If writing the second file fails, the first is written back from its saved bytes
                // before the error is shown, keeping the two files from different sources out of
                // step.
                try { Desktop.WriteFile(Path.Combine(target, names[1]), next[1]); }
                catch { Desktop.WriteFile(Path.Combine(target, names[0]), previous[0]); throw; }
                // Refreshes the option controls from the newly written config.
                LoadRecordingOptions();
                lines.Enqueue("已导入原配置和直播间列表。");
            } catch (Exception e) { MessageBox.Show(this, e.Message, "导入失败"); }
        }
    }

    protected override void Dispose(bool disposing) {
        // The tray menu is not part of the form's controls, so it is disposed here explicitly. The
        // icon is hidden before it is disposed.
        if (disposing) { timer.Dispose(); tray.Visible = false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); }
        base.Dispose(disposing);
    }
}
