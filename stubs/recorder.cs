// Stand-in for the recording engine (recorder/recorder.exe), which needs the live platforms and is not
// part of this program. It keeps the engine's side of the contract for real: each round it has the
// program merge queued edits (--merge-config), asks for the recording limit (--recording-limit), reads
// config/config.ini and config/URL_config.ini and reports each room as monitored or, past the limit,
// as not recorded; it records nothing. It ends with 0 soon after the stop file exists.
// Usage: recorder.exe PROGRAM STOPFILE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class Recorder {
    static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        string program = args[0], stopFile = args[1];
        for (int round = 1; !File.Exists(stopFile); round++) {
            Run(program, "--merge-config");
            int limit = Run(program, "--recording-limit");
            Dictionary<string, string> settings = ReadSettings(Path.Combine("config", "config.ini"));
            string[] rooms = File.ReadAllLines(Path.Combine("config", "URL_config.ini"), Encoding.UTF8)
                .Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToArray();
            Console.WriteLine("第 {0} 轮 · 保存路径：{1} · 清晰度：{2} · 分段录制：{3} · 分段时间：{4} 秒", round,
                Setting(settings, "直播保存路径(不填则默认)", "downloads"), Setting(settings, "原画|超清|高清|标清|流畅", "原画"),
                Setting(settings, "分段录制是否开启", "否"), Setting(settings, "视频分段时间(秒)", "600"));
            for (int i = 0; i < rooms.Length; i++) {
                if (limit == 0 || i < limit) Console.WriteLine("\u001b[32m监控中\u001b[0m {0}", rooms[i]);
                else Console.WriteLine("\u001b[31m未录制（超出 {0} 个地址的上限）\u001b[0m {1}", limit, rooms[i]);
            }
            int seconds;
            if (!int.TryParse(Setting(settings, "循环时间(秒)", ""), out seconds) || seconds < 1) seconds = 120;
            for (int waited = 0; waited < seconds && !File.Exists(stopFile); waited++) Thread.Sleep(1000);
        }
        Console.WriteLine("已停止。");
        return 0;
    }

    static int Run(string program, string argument) {
        using (Process process = Process.Start(new ProcessStartInfo(program, argument) { UseShellExecute = false })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>The key = value lines of the [录制设置] section.</summary>
    static Dictionary<string, string> ReadSettings(string path) {
        Dictionary<string, string> settings = new Dictionary<string, string>();
        bool inSection = false;
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
            string line = raw.Trim();
            if (line.StartsWith("[")) inSection = line == "[录制设置]";
            int equals = line.IndexOf('=');
            if (inSection && equals > 0) settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        return settings;
    }

    static string Setting(Dictionary<string, string> settings, string key, string fallback) {
        string value;
        return settings.TryGetValue(key, out value) && value.Length > 0 ? value : fallback;
    }
}
