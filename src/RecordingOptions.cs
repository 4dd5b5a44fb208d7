/*
 * Save validates the options, writes the five values as newline-separated lines into a pending
 * file through RoomList, and lets MergePending fold the last pending file into the config section.
 * Read prefers that same last pending file over the config, so an unmerged edit is already what it
 * returns. Merging rewrites existing key lines in place, appends missing keys, creates the section
 * when it is absent, and deletes the pending files after writing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Reads and saves the [录制设置] section of the engine's config.ini; edits are queued as pending
// files and merged into the config file.

internal sealed class RecordingOptions {
    internal const int DefaultSegmentSeconds = 600;
    internal static readonly string[] Qualities = new[] { "原画", "蓝光", "超清", "高清", "标清", "流畅" };
    static readonly string[] Keys = new[] { "直播保存路径(不填则默认)", "循环时间(秒)", "分段录制是否开启", "原画|超清|高清|标清|流畅", "视频分段时间(秒)" };
    /// <summary>
    /// Emits a byte-order mark as its preamble and throws on invalid bytes, so a corrupt config
    /// makes reading fail instead of silently replacing characters.
    /// </summary>
    static readonly UTF8Encoding ConfigEncoding = new UTF8Encoding(true, true);
    /// <summary>
    /// The lazy body runs from after the header line to the first later line starting with '[', or
    /// to the end of the text.
    /// </summary>
    static readonly Regex Section = new Regex(@"(?m)^[ \t]*\[录制设置\][ \t]*\r?$\n?(?<body>[\s\S]*?)(?=^[ \t]*\[|\z)");
    static string ConfigPath { get { return Path.Combine(Desktop.Engine, "config", "config.ini"); } }
    internal readonly string SavePath;
    internal readonly int SegmentSeconds;
    readonly string legacyInterval;
    internal readonly bool Split;
    internal readonly string Quality;
    internal RecordingOptions(string savePath, int segmentSeconds, bool split, string quality, string legacyInterval = null) {
        SavePath = savePath; SegmentSeconds = segmentSeconds; this.legacyInterval = legacyInterval; Split = split; Quality = quality;
    }
    internal static RecordingOptions Read() {
        var pending = RoomList.Pending("settings");
        string text = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath, ConfigEncoding) : "";
        string body = Section.Match(text).Groups["body"].Value;
        // The last pending file wins over the config; the config body is still passed in because a
        // four-line file takes its segment time from it.
        if (pending.Length > 0) {
            return ParsePending(File.ReadAllText(pending[pending.Length - 1], ConfigEncoding), body);
        }
        int seconds = ReadSegmentSeconds(body);
        string split = Get(body, Keys[2]), quality = Get(body, Keys[3]);
        // A missing or unlisted quality falls back to the first entry, and only the exact value 是
        // turns splitting on.
        return new RecordingOptions(Get(body, Keys[0]), seconds, split == "是", Qualities.Contains(quality, StringComparer.Ordinal) ? quality : Qualities[0]);
    }
    internal bool Save() {
        Validate();
        string queued = RoomList.Enqueue("settings", string.Join("\n", Values()));
        RoomList.MergeIfIdle();   // apply now if idle
        // True when the queued file is gone because a merge consumed it; otherwise it stays
        // pending and Read keeps reporting it.
        return !File.Exists(queued);
    }
    void Validate() {
        if (SegmentSeconds < 1 || !Qualities.Contains(Quality, StringComparer.Ordinal))
            throw new ArgumentException("请填写大于 0 的视频分段时间，并选择清晰度。");
        if (SavePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || SavePath.Contains("\r") || SavePath.Contains("\n"))
            throw new ArgumentException("保存路径包含无效字符。");
        // An empty path passes and leaves the key blank; a path naming an existing file is
        // refused.
        if (SavePath.Length > 0 && File.Exists(Path.GetFullPath(SavePath)))
            throw new ArgumentException("直播保存路径需要是文件夹。");
    }
    string[] Values() {
        return new[] { SavePath, legacyInterval, Split ? "是" : "否", Quality, SegmentSeconds.ToString(CultureInfo.InvariantCulture) };
    }
    internal static int MergePending() {
        var pending = RoomList.Pending("settings");
        if (pending.Length == 0) return 0;
        string path = ConfigPath, text = File.Exists(path) ? File.ReadAllText(path, ConfigEncoding) : "";
        // CRLF when the file already uses it or has no LF at all, which includes an empty file; a
        // file with only bare LF keeps LF.
        string newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
        Match section = Section.Match(text);
        string body = section.Groups["body"].Value;
        if (section.Success && !section.Value.Contains("\n")) body = newline;   // the header is the file's last line: end it first
        var saved = ParsePending(File.ReadAllText(pending[pending.Length - 1], ConfigEncoding), body);
        string[] values = saved.Values();
        for (int i = 0; i < Keys.Length; i++) {
            // legacyInterval is null unless the pending file holds a loop interval (a four-line file, or
            // a five-line file saved from one), so the loop-interval key is only rewritten then.
            if (values[i] == null) continue;   // keys without a pending value stay as they are
            Regex keyPattern = KeyPattern(Keys[i]);
            if (keyPattern.IsMatch(body))
                body = keyPattern.Replace(body, match => match.Groups[1].Value + values[i]);   // not $-substituted, so '$' in paths is literal
            else
                body += (body.Length > 0 && !body.EndsWith("\n") ? newline : "") + Keys[i] + " = " + values[i] + newline;
        }
        // Splicing at the body's index leaves the header and everything after the section
        // untouched.
        string merged = section.Success
            ? text.Substring(0, section.Groups["body"].Index) + body + text.Substring(section.Index + section.Length)
            : "[录制设置]" + newline + body + newline + text;
        if (text != merged) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // GetBytes does not include the preamble, so the BOM is prepended here.
            byte[] preamble = ConfigEncoding.GetPreamble(), content = ConfigEncoding.GetBytes(merged);
            Desktop.WriteFile(path, preamble.Concat(content).ToArray());
        }
        // Every pending file is removed, since only the last one was applied; if ParsePending
        // throws, none is deleted.
        foreach (string file in pending) File.Delete(file);
        return text != merged ? 1 : 0;
    }
    static int ReadSegmentSeconds(string section) {
        int seconds;
        // For example, '0', '-5' or a missing key all give 600.
        return int.TryParse(Get(section, Keys[4]), out seconds) && seconds > 0 ? seconds : DefaultSegmentSeconds;
    }
    static RecordingOptions ParsePending(string text, string section) {
        string[] values = text.Split('\n');
        // Four lines are path, interval, split and quality, with the segment time taken from the
        // current config; five lines follow the Keys order.
        bool legacy = values.Length == 4;
        // The length check comes first, so values[2] is read only once there are four or five
        // lines.
        if (!legacy && values.Length != Keys.Length || (values[2] != "是" && values[2] != "否"))
            throw new InvalidDataException("待保存的录制设置无效。");
        int seconds;
        string legacyInterval = values[1].Length > 0 ? values[1] : null;   // a four-line file's interval, or a five-line file's saved from one
        if (legacy) {
            int interval;
            if (!int.TryParse(values[1], out interval) || interval < 1)
                throw new InvalidDataException("待保存的循环时间无效。");
            seconds = ReadSegmentSeconds(section);
        } else if (!int.TryParse(values[4], out seconds)) {
            throw new InvalidDataException("待保存的视频分段时间无效。");
        }
        var saved = new RecordingOptions(values[0], seconds, values[2] == "是", values[3], legacyInterval);
        saved.Validate();
        return saved;
    }
    static Regex KeyPattern(string key) {
        // Group 1 holds indentation, key, '=' and spaces and is kept on replacement; group 2 is
        // the value, stopping before any trailing CR.
        return new Regex(@"(?m)^([ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*)([^\r\n]*)(?=\r?$)");
    }
    static string Get(string section, string key) {
        // A missing key gives an empty string, because a failed match has empty groups.
        return KeyPattern(key).Match(section).Groups[2].Value.Trim();
    }
}
