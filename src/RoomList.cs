/*
 * Turns what the user types into a room link, queues room edits as files and merges them into the
 * engine's room list while no worker is running. Add enqueues one file and calls MergeIfIdle.
 * MergeChanges reads the queue oldest first, appends each link not yet listed, deletes every
 * queued file it read and adds the count from RecordingOptions.MergePending. The queue folder and
 * the room list are shared with the worker and the engine. Worker.Running decides whether an edit
 * is merged now or left queued for a later merge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// The live platforms, and the queue of room and setting edits: each edit is a file in "pending"
// beside the program, merged into the engine's config while the engine is idle.

internal static class RoomList {
    internal static readonly string[] Platforms = new[] { "抖音", "快手", "B站", "虎牙", "斗鱼" };
    /// <summary>
    /// Indexed in parallel with Platforms: a platform's link base sits at the same index, so the
    /// two arrays must keep the same order and length.
    /// </summary>
    static readonly string[] LinkBases = new[] {
        "https://live.douyin.com/", "https://live.kuaishou.com/u/", "https://live.bilibili.com/",
        "https://www.huya.com/", "https://www.douyu.com/"
    };
    static readonly Regex RoomId = new Regex("^[A-Za-z0-9_-]+$");
    static string Folder { get { return Path.Combine(Desktop.Home, "pending"); } }
    static string UrlConfigPath { get { return Path.Combine(Desktop.Engine, "config", "URL_config.ini"); } }

    /// <summary>
    /// A platform not in Platforms gives index -1, and the array access throws
    /// IndexOutOfRangeException.
    /// </summary>
    static string LinkBase(string platform) {
        return LinkBases[Array.IndexOf(Platforms, platform)];
    }
    internal static string Hint(string platform) {
        return "直播间 ID 或链接，如 " + LinkBase(platform) + "123456";
    }
    internal static string Resolve(string platform, string text) {
        text = text.Trim();
        if (text.Length == 0) throw new ArgumentException("请填写直播间 ID 或链接。");
        Uri link;
        // An absolute http or https link is kept as typed (trimmed) whatever the platform, so the
        // platform only matters for bare IDs.
        if (Uri.TryCreate(text, UriKind.Absolute, out link) && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
            return text;
        if (RoomId.IsMatch(text)) return LinkBase(platform) + text;
        throw new ArgumentException("直播间 ID 只能包含字母、数字、_ 和 -，或填写 http(s) 链接。");
    }
    internal static string Enqueue(string kind, string content) {
        Directory.CreateDirectory(Folder);
        // Ordinal order of the names is the order of the edits.
        string path = Path.Combine(Folder, kind + "-" + DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N"));
        Desktop.WriteFile(path, Encoding.UTF8.GetBytes(content));
        return path;
    }
    internal static string[] Pending(string kind) {
        if (!Directory.Exists(Folder)) return new string[0];
        // WriteFile's unfinished temp files end in ".tmp".
        string[] files = Directory.GetFiles(Folder, kind + "-*").Where(file => !file.EndsWith(".tmp", StringComparison.Ordinal)).ToArray();
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }
    internal static string Add(string url) {
        string queued = Enqueue("rooms", url);
        MergeIfIdle();
        // MergeChanges deletes the files it reads, so a queued file still present means a worker
        // was running and the edit waits for a later merge.
        return url + (File.Exists(queued) ? " 已提交，录制引擎会在下一轮加入。" : " 已加入直播间列表。");
    }
    internal static int MergeChanges() {
        string[] pending = Pending("rooms");
        int changed = 0;
        if (pending.Length > 0) {
            string path = UrlConfigPath, text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            // The same line endings as RecordingOptions.MergePending keeps.
            string newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
            HashSet<string> links = new HashSet<string>(text.Split('\n').Select(line => line.Trim()), StringComparer.Ordinal);
            string merged = text;
            foreach (string file in pending) {
                string url = File.ReadAllText(file, Encoding.UTF8);
                // Existing lines are trimmed so a CRLF line still matches; a link already listed,
                // or queued twice, is skipped. A last line without a newline gets one first:
                // "a\nb" plus "c" gives "a\nb\nc\n".
                if (links.Add(url)) merged += (merged.Length > 0 && !merged.EndsWith("\n") ? newline : "") + url + newline;
            }
            if (merged != text) {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Desktop.WriteFile(path, Encoding.UTF8.GetBytes(merged));
                changed = 1;
            }
            // Every file read is deleted, duplicates included, even when nothing was written.
            foreach (string file in pending) File.Delete(file);
        }
        return changed + RecordingOptions.MergePending();
    }
    internal static int MergeIfIdle() {
        return Worker.Running() ? 0 : MergeChanges();
    }
}
