using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

// The process behind 开始录制: runs the recording engine in recorder/ until the stop file exists,
// and names itself in session/engine.pid meanwhile, so that edits are queued while it runs.

internal static class Worker {
    static string PidFile { get { return Path.Combine(Desktop.Home, "session", "engine.pid"); } }

    /// <summary>
    /// args: --worker, the window's process id, the stop file. Returns the engine's exit code.
    /// </summary>
    internal static int Run(string[] args) {
        int window = int.Parse(args[1], CultureInfo.InvariantCulture);
        string stopFile = args[2];
        Directory.CreateDirectory(Path.GetDirectoryName(PidFile));
        Desktop.WriteFile(PidFile, Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)));
        try {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Desktop.Engine, "recorder.exe"),
                "\"" + Application.ExecutablePath + "\" \"" + stopFile + "\"") {
                WorkingDirectory = Desktop.Engine, UseShellExecute = false
            };
            using (Process engine = Process.Start(start)) {
                // The engine also stops when the window is gone.
                while (!engine.WaitForExit(1000)) {
                    if (!File.Exists(stopFile) && !Alive(window)) File.WriteAllText(stopFile, "stop");
                }
                return engine.ExitCode;
            }
        } finally {
            File.Delete(PidFile);
            File.Delete(stopFile);
        }
    }

    /// <summary>
    /// True while engine.pid names a live process; a file left by a worker that died counts as idle.
    /// </summary>
    internal static bool Running() {
        int pid;
        try {
            return int.TryParse(File.ReadAllText(PidFile), NumberStyles.None, CultureInfo.InvariantCulture, out pid) && Alive(pid);
        } catch (FileNotFoundException) {
            return false;
        } catch (DirectoryNotFoundException) {
            return false;
        }
    }

    static bool Alive(int pid) {
        try {
            using (Process process = Process.GetProcessById(pid)) return !process.HasExited;
        } catch (ArgumentException) {
            return false;
        }
    }
}
