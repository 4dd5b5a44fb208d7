/*
 * Tests the program's jobs through its window and its command line, then the rules beneath them in
 * RoomList, License, Worker and RecordingOptions. The constructor runs before each test and resets
 * the shared files: it removes queued edits, session state and downloads, deletes the invitation
 * file and writes a known config.ini and an empty room list. Window tests open a RecorderWindow,
 * read and set its private fields by reflection, click buttons by their text and pump messages
 * until the log shows a result, while modal dialogs are answered from a timer. Process tests start
 * LiveRecorder.exe beside the tests and check its exit code or output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One test a job of the program, through its own window and command line, then the rules they rest on.
// Every test writes the config files it reads, in the engine folder beside the program (Desktop.Home).
public class JobTests : IDisposable {
    /// <summary>
    /// The same paths that RoomList, Worker and the engine use, so assertions read exactly the
    /// files the program writes.
    /// </summary>
    static readonly string Settings = Path.Combine(Desktop.Engine, "config", "config.ini");
    static readonly string Rooms = Path.Combine(Desktop.Engine, "config", "URL_config.ini");
    static readonly string PidFile = Path.Combine(Desktop.Home, "session", "engine.pid");
    /// <summary>
    /// Null until Open; Dispose skips it then.
    /// </summary>
    RecorderWindow window;

    public JobTests() {
        // Removing session drops a stale engine.pid, so Worker.Running starts false and edits
        // merge at once unless a test writes a pid.
        foreach (string folder in new[] { "pending", "session", Path.Combine("recorder", "downloads") })
            if (Directory.Exists(Path.Combine(Desktop.Home, folder))) Directory.Delete(Path.Combine(Desktop.Home, folder), true);
        File.Delete(Desktop.Invitation);
        // A loop time of 1 makes the engine wait one second per round; the other values are the
        // ones the first test expects in the window.
        File.WriteAllText(Settings, "[录制设置]\n直播保存路径(不填则默认) = /tmp/videos\n循环时间(秒) = 1\n分段录制是否开启 = 否\n原画|超清|高清|标清|流畅 = 高清\n视频分段时间(秒) = 300\n");
        File.WriteAllText(Rooms, "");
    }

    public void Dispose() {
        if (window != null) window.Dispose();
    }

    void Open() {
        window = new RecorderWindow(new EventWaitHandle(false, EventResetMode.AutoReset));
        window.Show();
    }

    /// <summary>
    /// A misspelt field name makes GetField return null and the call throw NullReferenceException.
    /// </summary>
    T Get<T>(string field) {
        return (T)typeof(RecorderWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    void Click(string text) {
        // Looks only one level down, in the window's direct child controls; Single throws when no
        // button, or more than one, has the text.
        window.Controls.Cast<Control>().SelectMany(row => row.Controls.OfType<Button>()).Single(button => button.Text == text).PerformClick();
    }

    /// <summary>Lets the window's timer run until done, for ten seconds at most.</summary>
    static void WaitFor(Func<bool> done) {
        // 200 tries of 50 ms; DoEvents runs the window's timer and queued calls on this thread,
        // which the test itself occupies.
        for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
    }

    void WaitForLog(string text) {
        RichTextBox log = Get<RichTextBox>("log");
        WaitFor(() => log.Text.Contains(text));
        // Asserting after the wait makes a timeout fail with the log text in the message.
        Assert.Contains(text, log.Text);
    }

    void Set(string field, object value) {
        typeof(RecorderWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, value);
    }

    /// <summary>Runs the action while a timer answers each modal dialog that it opens.</summary>
    static void Answer(Action action, Action<Form> answer) {
        // A Windows Forms timer ticks on this thread, so it keeps ticking inside the modal loop
        // that action() enters.
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 }) {
            // Counts only ticks that find a dialog: 50 ticks of 200 ms give about ten seconds
            // before the forced close.
            int ticks = 0;
            timer.Tick += delegate {
                // The most recently opened modal form, so a message box raised by a dialog is
                // answered before the dialog itself.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
                if (dialog != null && ++ticks > 50) dialog.Close();   // a dialog left unanswered fails the test
                else if (dialog != null) answer(dialog);
            };
            timer.Start();
            action();
        }
    }

    static Process Start(string arguments) {
        // Standard output is redirected as UTF-8 so that the engine's Chinese lines can be read.
        return Process.Start(new ProcessStartInfo(Path.Combine(Desktop.Home, "LiveRecorder.exe"), arguments) {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
        });
    }

    static int Run(string arguments) {
        using (Process process = Start(arguments)) {
            // Draining the output before waiting keeps a full pipe from blocking the child.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void StartShowsTheFreeVersionAndTheSettingsOfConfigIni() {
        Open();
        // These match the constructor's config.ini; the label shows the free limit of 10 and the
        // idle state.
        Assert.Equal("免费版 · 最多 10 个地址  |  待机", Get<Label>("state").Text);
        Assert.Equal("/tmp/videos", Get<TextBox>("savePath").Text);
        Assert.Equal(300, Get<NumericUpDown>("segmentSeconds").Value);
        Assert.False(Get<CheckBox>("split").Checked);
        Assert.Equal("高清", Get<ComboBox>("quality").SelectedItem);
    }

    [Fact]
    public void AddingARoomPutsItsLinkIntoTheRoomListOnce() {
        Open();
        // The first input is trimmed and resolved with the first platform's link base, as the
        // expected file shows; the second resolves to the same link and is dropped as a duplicate;
        // the third is kept as typed. The list starts empty, so lines end in CRLF.
        foreach (string room in new[] { " 123456 ", "123456", "https://live.bilibili.com/42" }) {
            Get<TextBox>("roomId").Text = room;
            Click("增加");
        }
        Assert.Equal("https://live.douyin.com/123456\r\nhttps://live.bilibili.com/42\r\n", File.ReadAllText(Rooms));
        // The log line appears only after the window's timer runs, hence the wait.
        WaitForLog("抖音 · https://live.douyin.com/123456 已加入直播间列表。");
    }

    [Fact]
    public void SavingSettingsRewritesConfigIni() {
        Open();
        Get<NumericUpDown>("segmentSeconds").Value = 900;
        Get<CheckBox>("split").Checked = true;
        Get<ComboBox>("quality").SelectedItem = "原画";
        Click("保存设置");
        string text = File.ReadAllText(Settings);
        Assert.Contains("视频分段时间(秒) = 900\n", text);
        Assert.Contains("分段录制是否开启 = 是\n", text);
        Assert.Contains("原画|超清|高清|标清|流畅 = 原画\n", text);
        // A key the test did not touch survives the rewrite.
        Assert.Contains("循环时间(秒) = 1\n", text);
        WaitForLog("录制设置已保存。");
    }

    [Fact]
    public void TheWorkerRunsTheEngineUntilTheStopFileAndEditsQueuedMeanwhileReachItsNextRound() {
        // Eleven rooms against the free limit of 10: the engine's first round prints one header
        // line and eleven room lines, twelve in all, with the last room refused.
        File.WriteAllLines(Rooms, Enumerable.Range(1, 11).Select(i => "https://live.douyin.com/" + i));
        string stopFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stop");
        // The window id is this test process, which stays alive, so only the stop file ends the
        // worker.
        using (Process worker = Start("--worker " + Process.GetCurrentProcess().Id + " \"" + stopFile + "\"")) {
            string[] round = Enumerable.Range(0, 12).Select(i => worker.StandardOutput.ReadLine()).ToArray();
            Assert.Equal(10, round.Count(line => line.Contains("监控中")));
            Assert.Equal("\u001b[31m未录制（超出 10 个地址的上限）\u001b[0m https://live.douyin.com/11", round[11]);
            Assert.True(File.Exists(PidFile));
            // While the pid file names the worker, Save queues the setting and returns false; the
            // engine's next round merges it and prints the new segment time in its header.
            Assert.False(new RecordingOptions("", 42, true, "原画").Save());
            // Reads up to 100 lines looking for that header; rounds come about one second apart.
            for (int i = 0; i < 100 && !worker.StandardOutput.ReadLine().Contains("分段时间：42 秒"); i++) { }
            Assert.Contains("视频分段时间(秒) = 42", File.ReadAllText(Settings));
            File.WriteAllText(stopFile, "stop");
            // Reading to the end keeps the pipe from blocking the worker while it stops.
            worker.StandardOutput.ReadToEnd();
            Assert.True(worker.WaitForExit(10000));
            Assert.Equal(0, worker.ExitCode);
        }
        // Worker.Run deletes both files in its finally block.
        Assert.False(File.Exists(stopFile));
        Assert.False(File.Exists(PidFile));
    }

    [Fact]
    public void TheEditAndViewButtonsOpenTheConfigFilesAndTheDownloadsFolder() {
        // Shell scripts named after the two programs the buttons launch; each appends its name and
        // arguments to the opened file. Putting their folder first on PATH, ':'-separated as on a
        // Unix-like host, makes the window run them.
        string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), opened = Path.Combine(bin, "opened");
        Directory.CreateDirectory(bin);
        foreach (string program in new[] { "notepad.exe", "explorer.exe" }) {
            File.WriteAllText(Path.Combine(bin, program), "#!/bin/sh\necho \"${0##*/} $*\" >> " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, program)).WaitForExit();
        }
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try {
            Open();
            foreach (string button in new[] { "编辑直播间", "录制设置", "查看录制视频" }) Click(button);
            // Waits up to five seconds for all three launches.
            for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 3); i++) Thread.Sleep(50);
        } finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Launches may finish in any order, so the lines are sorted before comparing.
        Assert.Equal(new[] { "explorer.exe " + Path.Combine(Desktop.Engine, "downloads"), "notepad.exe " + Rooms, "notepad.exe " + Settings },
            File.ReadAllLines(opened).OrderBy(line => line, StringComparer.Ordinal));
        // The constructor deleted downloads, so the view button must have created it.
        Assert.True(Directory.Exists(Path.Combine(Desktop.Engine, "downloads")));
    }

    [Fact]
    public void ImportingAnOlderConfigReplacesBothFilesAndReloadsTheSettings() {
        // The folder picker is given the parent of this config folder.
        string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "config.ini"), "[录制设置]\n视频分段时间(秒) = 1200\n");
        File.WriteAllText(Path.Combine(source, "URL_config.ini"), "https://www.huya.com/1\n");
        Open();
        Answer(() => Click("导入原配置"), dialog => {
            // A modal form whose private owner field holds a FolderBrowserDialog is taken as the
            // folder picker and gets OK with the path; any other modal, such as a confirmation,
            // gets Yes.
            FieldInfo owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
            FolderBrowserDialog browser = owner == null ? null : owner.GetValue(dialog) as FolderBrowserDialog;
            if (browser != null) browser.SelectedPath = Path.GetDirectoryName(source);   // the program folder holding config
            dialog.DialogResult = browser != null ? DialogResult.OK : DialogResult.Yes;
        });
        // The room list is replaced byte for byte, LF ending kept, rather than merged, and the
        // window rereads the segment time.
        Assert.Equal("https://www.huya.com/1\n", File.ReadAllText(Rooms));
        Assert.Equal(1200, Get<NumericUpDown>("segmentSeconds").Value);
        WaitForLog("已导入原配置和直播间列表。");
    }

    [Fact]
    public void ThePurchaseDialogShowsTheShopLinkAndTheContact() {
        Open();
        string[] texts = null;
        Answer(() => Click("开通无限制版"), dialog => {
            // Takes the Text of the dialog's direct child controls only.
            texts = dialog.Controls.Cast<Control>().Select(control => control.Text).ToArray();
            dialog.Close();
        });
        Assert.Contains("https://shop.example/recorder", texts);
        Assert.Contains("或加 V：support-contact", texts);
    }

    [Fact]
    public void TheActivationDialogShowsTheMachineCodeAndRefusesAMadeUpCode() {
        Open();
        string shown = null, refusal = null;
        Answer(() => Click("完整版激活"), dialog => {
            // Order of ticks: the first fills the code box and clicks; the refusal box then opens
            // above the form and is recorded and closed; the next tick closes the form.
            if (!(dialog is InvitationForm)) { refusal = dialog.Text; dialog.Close(); }
            else if (refusal != null) dialog.Close();
            else if (shown == null) {
                TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                shown = boxes[0].Text;
                // Well-formed Base64 of 384 bytes, so the code reaches the signature check instead
                // of failing on its format.
                boxes[1].Text = "LR3.made-up." + Convert.ToBase64String(new byte[384]);
                // Clicked after this tick: the timer does not tick inside its own handler.
                dialog.BeginInvoke((Action)dialog.Controls.OfType<Button>().Single(button => button.Text == "激活完整版").PerformClick);
            }
        });
        Assert.Equal(License.MachineCode(), shown);
        Assert.Equal("解锁失败", refusal);
        // No invitation file is written and the label stays on the free version.
        Assert.False(File.Exists(Desktop.Invitation));
        Assert.Equal("免费版 · 最多 10 个地址  |  待机", Get<Label>("state").Text);
    }

    [Fact]
    public void TheCommandLineGivesTheLimitTheMachineCodeAndMergesQueuedEdits() {
        // The limit comes back as the exit code; --machine-code writes the code to the given file.
        Assert.Equal(10, Run("--recording-limit"));
        string file = Path.GetTempFileName();
        Assert.Equal(0, Run("--machine-code \"" + file + "\""));
        Assert.Equal(License.MachineCode(), File.ReadAllText(file));
        Assert.Equal(3, Run("--merge-config"));
        Directory.CreateDirectory(Path.GetDirectoryName(PidFile));
        // Naming this live process in engine.pid makes Worker.Running true, so Add and Save only
        // queue their edits.
        File.WriteAllText(PidFile, Process.GetCurrentProcess().Id.ToString());   // an engine runs
        Assert.EndsWith("已提交，录制引擎会在下一轮加入。", RoomList.Add("https://www.douyu.com/9"));
        Assert.False(new RecordingOptions("", 42, true, "原画").Save());
        Assert.Equal("", File.ReadAllText(Rooms));
        // --merge-config applies the queue even with the pid file in place; the room list was
        // empty, so the line ends in CRLF.
        Assert.Equal(0, Run("--merge-config"));
        Assert.Equal("https://www.douyu.com/9\r\n", File.ReadAllText(Rooms));
        Assert.Contains("视频分段时间(秒) = 42", File.ReadAllText(Settings));
        Assert.Equal(3, Run("--merge-config"));
    }

    [Fact]
    public void TheWindowHidesToTheTrayComesBackAndRereadsTheLicenceWhenTheYearChanges() {
        Open();
        // The first menu item toggles the window between hidden and shown.
        ToolStripItem toggle = Get<NotifyIcon>("tray").ContextMenuStrip.Items[0];
        toggle.PerformClick();
        Assert.False(window.Visible);
        toggle.PerformClick();
        Assert.True(window.Visible);
        window.Close();   // closing hides to the tray
        Assert.False(window.Visible);
        Assert.False(window.IsDisposed);
        // Grants full access for last year; with no invitation file the window's timer is expected
        // to fall back to the free version.
        Set("fullAccess", true);
        typeof(RecorderWindow).GetMethod("RefreshState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
        Set("accessYear", DateTime.Now.Year - 1);
        WaitFor(() => Get<Label>("state").Text.StartsWith("免费版"));
        Assert.StartsWith("免费版", Get<Label>("state").Text);
    }

    /// <summary>
    /// Returns the id of a process that has already exited, so Alive reports it gone.
    /// </summary>
    static int ExitedProcessId() {
        using (Process process = Start("--recording-limit")) {
            process.WaitForExit();
            return process.Id;
        }
    }

    [Fact]
    public void ARoomIsAnHttpLinkOrAnIdOfLettersDigitsUnderscoresAndDashes() {
        // A bare ID is trimmed and appended to the platform's link base; an http link stays as
        // typed whatever the platform.
        Assert.Equal("https://www.huya.com/abc_1-2", RoomList.Resolve("虎牙", " abc_1-2 "));
        Assert.Equal("http://v.kuaishou.com/xyz", RoomList.Resolve("抖音", "http://v.kuaishou.com/xyz"));
        // Rejected: empty, only spaces, a space inside, a path, and a scheme other than http or
        // https.
        foreach (string bad in new[] { "", "  ", "房间 1", "/tmp/room", "ftp://host/room" })
            Assert.Throws<ArgumentException>(() => RoomList.Resolve("抖音", bad));
    }

    [Fact]
    public void MadeUpActivationCodesAreRefusedAndNothingIsSaved() {
        string signature = Convert.ToBase64String(new byte[384]);
        // No dot, bad Base64, a short signature and a full-length signature all give false rather
        // than an exception.
        foreach (string token in new[] { "LR3", "LR3.%%%", "LR3.AAAA", "LR3." + signature })
            Assert.False(License.Verify(token, License.MachineCode(), IssuerPublicKey.Value));
        // ApplyInvitation throws for a prefix with a second dot and for a line break inside an
        // annual code, and writes no file.
        foreach (string token in new[] { "LR3.x." + signature, "LRY" + DateTime.Now.Year + ".\n" + signature })
            Assert.Throws<InvalidDataException>(() => Desktop.ApplyInvitation(token));
        Assert.False(File.Exists(Desktop.Invitation));
        File.WriteAllText(Desktop.Invitation, "LR3.broken");
        // A corrupt invitation file reads as no full access instead of an error.
        Assert.False(Desktop.FullAccess());
    }

    [Fact]
    public void QueuedRoomsJoinTheListOnceInItsLineEndingsAndAWorkerThatDiedCountsAsIdle() {
        // LF endings and no final newline; the pid names an exited process, so Add merges at once.
        // The repeated /2 is dropped, /3 is appended after the missing LF, and both queue files
        // are deleted.
        File.WriteAllText(Rooms, "https://a.example/1\nhttps://a.example/2");
        Directory.CreateDirectory(Path.GetDirectoryName(PidFile));
        File.WriteAllText(PidFile, ExitedProcessId().ToString());
        RoomList.Add("https://a.example/2");
        Assert.EndsWith("已加入直播间列表。", RoomList.Add("https://a.example/3"));
        Assert.Equal("https://a.example/1\nhttps://a.example/2\nhttps://a.example/3\n", File.ReadAllText(Rooms));
        Assert.Empty(RoomList.Pending("rooms"));
    }

    [Fact]
    public void PendingEditsComeOldestFirstWithoutUnfinishedWrites() {
        string first = RoomList.Enqueue("settings", "a");
        Thread.Sleep(2);
        string second = RoomList.Enqueue("settings", "b");
        // Looks like an unfinished WriteFile temp of the second edit: it matches the settings-
        // pattern but ends in .tmp, so Pending leaves it out.
        File.WriteAllText(second + ".0.tmp", "c");
        Assert.Equal(new[] { first, second }, RoomList.Pending("settings"));
    }

    [Fact]
    public void SavedSettingsChangeOnlyTheirSectionAndKeepItsLineEndings() {
        // A CRLF file with the same key in a second section: only [录制设置] changes, its existing key
        // in place and the missing keys appended before [其他], all in CRLF.
        File.WriteAllText(Settings, "[录制设置]\r\n视频分段时间(秒) = 5\r\n[其他]\r\n视频分段时间(秒) = 5\r\n");
        // The $1 in the path is written literally.
        Assert.True(new RecordingOptions("/tmp/$1", 60, false, "流畅").Save());
        Assert.Equal("[录制设置]\r\n视频分段时间(秒) = 60\r\n直播保存路径(不填则默认) = /tmp/$1\r\n分段录制是否开启 = 否\r\n"
            + "原画|超清|高清|标清|流畅 = 流畅\r\n[其他]\r\n视频分段时间(秒) = 5\r\n", File.ReadAllText(Settings));
        // A lone header without a newline still yields CRLF lines.
        File.WriteAllText(Settings, "[录制设置]");
        Assert.True(new RecordingOptions("", 60, false, "原画").Save());
        Assert.StartsWith("[录制设置]\r\n直播保存路径(不填则默认) = \r\n", File.ReadAllText(Settings));
        // A segment time of 0 and a save path equal to config.ini itself are refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new RecordingOptions("", 0, false, "原画").Save());
        Assert.Throws<ArgumentException>(() => new RecordingOptions(Settings, 60, false, "原画").Save());
    }

    [Fact]
    public void TheWorkerStopsTheEngineWhenTheWindowIsGone() {
        string stopFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stop");
        using (Process worker = Start("--worker " + ExitedProcessId() + " \"" + stopFile + "\"")) {
            Assert.True(worker.WaitForExit(20000));
            Assert.Equal(0, worker.ExitCode);
        }
        // The worker's finally block deleted the stop file it had written.
        Assert.False(File.Exists(stopFile));
    }
}
