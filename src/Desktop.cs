/*
 * Starts the recorder either as a one-shot command-line tool whose exit code reports the result,
 * or as a single-instance window, and decides whether the full version is unlocked. A token
 * entered in InvitationForm goes through ApplyInvitation, which validates it and then stores it
 * atomically in the invitation file. FullAccess later reads that file back and validates the token
 * again.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

internal static class Desktop {
    internal const string Instance = @"Local\LiveRecorderDesktop-v1";
    internal static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Engine = Path.Combine(Home, "recorder");
    internal static readonly string Invitation = Path.Combine(Home, "invitation.code");
    [STAThread]
    private static int Main(string[] args) {
        // Command modes never open a window. Any exception becomes exit code 74 and an unknown
        // switch becomes 75; for example, --machine-code without a path fails on args[1] and
        // returns 74.
        if (args.Length > 0) {
            try {
                switch (args[0]) {
                    // Exit code 10 signals the free-version limit when no valid activation is
                    // found.
                    case "--recording-limit": return FullAccess() ? 0 : 10;
                    case "--machine-code": File.WriteAllText(args[1], License.MachineCode()); return 0;
                    case "--merge-config": return RoomList.MergeChanges() > 0 ? 0 : 3;
                    case "--worker": return Worker.Run(args);
                }
            } catch { return 74; }
            return 75;
        }
        using (Mutex instance = new Mutex(false, Instance)) {
            // WaitOne(0) returns at once; false means another process owns the mutex, so this one
            // signals that process to show its window and exits with 0.
            try { if (!instance.WaitOne(0)) {
                using (EventWaitHandle show = EventWaitHandle.OpenExisting(Instance + "-show")) show.Set();
                return 0;
            } }
            catch (AbandonedMutexException) { } // reclaim instead of deadlocking startup
            catch (WaitHandleCannotBeOpenedException) { return 0; }
            // The running instance opens this named auto-reset event by name; if a second process
            // finds no such event yet, the catch above makes it exit with 0 without signalling.
            using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, Instance + "-show")) {
                try {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new RecorderWindow(wake));
                    return 0;
                } catch (Exception e) {
                    MessageBox.Show(e.Message, "闪闪录屏", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
        }
    }
    internal static bool FullAccess() {
        // Only these file and security errors count as not activated; any other exception
        // propagates to the caller.
        try { return ValidActivation(License.Normalize(License.ReadToken(Invitation))); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }
    static bool ValidActivation(string token) {
        // The annual check runs first, against local time. Failing that, only tokens with the
        // given prefix are checked against this machine's code and the issuer key.
        if (AnnualActivation.Verify(token, DateTime.Now)) return true;
        return token.StartsWith("LR3.", StringComparison.Ordinal) && License.Verify(token, License.MachineCode(),
            IssuerPublicKey.Value);
    }
    internal static void WriteFile(string path, byte[] content) {
        // The temporary file sits beside the target, so Replace or Move stays on the same volume
        // and the target holds either the old bytes or the complete new ones. If writing or
        // swapping throws, the finally block deletes the leftover temporary file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, content);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static void ApplyInvitation(string token) {
        // The normalized token is both validated and stored, so FullAccess later validates exactly
        // the saved text; an invalid token throws before anything is written.
        token = License.Normalize(token);
        if (!ValidActivation(token))
            throw new InvalidDataException("激活码无效、已过期或与本机不匹配。请把本机机器码发给客服，重新申请激活码。");
        WriteFile(Invitation, Encoding.UTF8.GetBytes(token));
    }
}

internal sealed class InvitationForm : Form {
    readonly TextBox token;
    public InvitationForm(string machineCode) {
        Text = "闪闪录屏 · 完整版激活";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(590, 292);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TextBox machine = new TextBox { Left = 22, Top = 70, Width = 405, ReadOnly = true, Text = machineCode };
        Button copy = new Button { Left = 440, Top = 66, Width = 128, Height = 30, Text = "复制机器码" };
        copy.Click += delegate { Clipboard.SetText(machine.Text); };
        // Apply reads this box, and 4096 characters caps a pasted token.
        token = new TextBox { Left = 22, Top = 137, Width = 546, Height = 70, Multiline = true, MaxLength = 4096, ScrollBars = ScrollBars.Vertical };
        Button apply = new Button { Left = 455, Top = 228, Width = 113, Height = 34, Text = "激活完整版" };
        apply.Click += Apply;
        Controls.AddRange(new Control[] {
            new Label { Left = 22, Top = 22, Width = 546, Height = 45, Text = "免费版同时录制最多 10 个地址。需要录制更多地址时，请复制机器码并发给客服。" },
            machine, copy,
            new Label { Left = 22, Top = 113, Width = 546, Text = "粘贴客服签发给本机的激活码。" }, token, apply });
    }
    void Apply(object sender, EventArgs args) {
        // Setting DialogResult closes the dialog when it is shown modally. On failure the error
        // appears in a message box and the form stays open for another try.
        try { Desktop.ApplyInvitation(token.Text); DialogResult = DialogResult.OK; }
        catch (Exception e) { MessageBox.Show(this, e.Message, "解锁失败"); }
    }
}
