/*
 * Finds World of Warcraft game folders by pooling guesses from a chosen path, running processes
 * whose names start with "Wow", the registry install path and common folders on fixed drives, then
 * keeps only those that hold a WTF folder. From those folders it collects each account's
 * SavedVariables FoxTrot.lua and parses it through LuaSaved into a NoteSet. Read returns a Problem
 * text instead of throwing. Payload turns a NoteSet's notes and reports into JSON with the
 * recursive Json writer. Separately, SentLua builds a Sent.lua receipt, and WriteReceipts writes
 * it into each FoxTrot addon folder after Real has resolved any junctions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FoxTrotHelper;

/// <summary>One WTF folder's saved notes for FoxTrot.</summary>
sealed class NoteSet
{
    public required string File { get; init; }
    public required string Label { get; init; }
    public string? Id { get; init; }
    /// <summary>
    /// Zero unless the saved "batch" value is a whole number from 1 to 1,000,000 (see Whole).
    /// </summary>
    public int Batch { get; init; }
    /// <summary>
    /// Zero unless the saved value is a double strictly between 0 and 1e11.
    /// </summary>
    public long Saved { get; init; }
    /// <summary>
    /// Total entries across the tables named in Tables, with "walk" counted one level deeper.
    /// </summary>
    public int Count { get; init; }
    public Dictionary<object, object>? Notes { get; init; }
    public object? Reports { get; init; }
    /// <summary>
    /// Set when the file cannot be used, in which case the data fields keep their defaults.
    /// </summary>
    public string? Problem { get; init; }
    /// <summary>
    /// True unless the saved "on" value is exactly false.
    /// </summary>
    public bool On { get; init; } = true;
}

/// <summary>World of Warcraft folders and FoxTrot's saved notes, read from Lua files on this computer.</summary>
static class Game
{
    /// <summary>
    /// Candidates are tried in this order: the chosen path, processes, registry, then drive
    /// guesses. Each found path also adds its parent, so a chosen C:\WoW\_retail_ brings in C:\WoW,
    /// whose _*_ scan then finds sibling game folders too.
    /// </summary>
    public static List<string> GameFolders(string? chosen)
    {
        var candidates = new List<string>();
        // The trailing backslash is trimmed first: for "D:\WoW\" GetDirectoryName would return
        // "D:\WoW" again, while "D:\WoW" gives the real parent "D:\".
        if (!string.IsNullOrWhiteSpace(chosen)) { candidates.Add(chosen); candidates.Add(Path.GetDirectoryName(chosen.TrimEnd('\\')) ?? chosen); }
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Reading MainModule can throw for processes this one may not inspect; the empty
                // catch skips those, and finally disposes every process, including skipped ones.
                if (!p.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase)) continue;
                var dir = p.MainModule?.FileName is { } f ? Path.GetDirectoryName(f) : null;
                if (dir != null) { candidates.Add(dir); candidates.Add(Path.GetDirectoryName(dir) ?? dir); }
            }
            catch { }
            finally { p.Dispose(); }
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft");
            if (key?.GetValue("InstallPath") is string s && s.Length > 0) { candidates.Add(s); candidates.Add(Path.GetDirectoryName(s.TrimEnd('\\')) ?? s); }
        }
        catch { }
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are probed, each for four conventional install
                // locations.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                candidates.Add(Path.Combine(drive.RootDirectory.FullName, "World of Warcraft"));
                candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Games", "World of Warcraft"));
                candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Program Files (x86)", "World of Warcraft"));
                candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Program Files", "World of Warcraft"));
            }
            catch { }
        }
        var verified = new List<string>();
        // Case-insensitive de-duplication happens before any disk access, so each spelling is
        // checked once.
        foreach (var raw in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(raw)) continue;
                // A folder counts if it holds WTF itself, and each of its _retail_-style
                // subfolders counts on its own if it holds WTF.
                if (Directory.Exists(Path.Combine(raw, "WTF"))) verified.Add(raw);
                foreach (var sub in Directory.EnumerateDirectories(raw, "_*_"))               // _retail_, _classic_, …
                    if (Directory.Exists(Path.Combine(sub, "WTF"))) verified.Add(sub);
            }
            catch { }
        }
        // Paths are normalised and stripped of trailing backslashes before a second
        // de-duplication, because the same folder can arrive from different sources spelled
        // differently.
        return verified.Select(f => Path.GetFullPath(f).TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Result order follows the given folders, then account folder names sorted case-insensitively.
    /// A folder whose enumeration throws contributes nothing.
    /// </summary>
    public static List<string> NotesFiles(IEnumerable<string> folders)
    {
        var files = new List<string>();
        foreach (var folder in folders)
        {
            try
            {
                var acct = Path.Combine(folder, "WTF", "Account");
                if (!Directory.Exists(acct)) continue;
                foreach (var d in Directory.EnumerateDirectories(acct).OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
                {
                    var f = Path.Combine(d, "SavedVariables", "FoxTrot.lua");
                    if (File.Exists(f)) files.Add(f);
                }
            }
            catch { }
        }
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Where the FoxTrot addon sits, under the game folders, so receipts can go there next to the other files in its own folder.</summary>
    public static List<string> AddonFolders(IEnumerable<string> folders) => folders
        .Select(g => Real(Path.Combine(g, "Interface", "AddOns", "FoxTrot")))
        .Where(d => File.Exists(Path.Combine(d, "FoxTrot.toc")))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>AddOns\FoxTrot may be a junction. File.WriteAllBytes writes <i>through</i> a junction, which would put the receipts in a different folder from where
    /// <c>FoxTrot_Sent</c> lives — the game reads the folder it sits in. So the route under the junction (and whatever a junction under that in turn points at) is resolved
    /// first, and Sent.lua is written there.</summary>
    static string Real(string dir)
    {
        try
        {
            // Follows at most 8 links, which stops a circular chain of junctions from looping
            // forever; a relative target is resolved against the link's parent folder.
            for (var n = 0; n < 8; n++)
            {
                var info = new DirectoryInfo(dir);
                var target = info.Exists ? info.LinkTarget : null;
                if (target == null) break;
                dir = Path.GetFullPath(target, info.Parent?.FullName ?? dir);
            }
        }
        catch { }
        // On any error, the last resolved folder is returned.
        return dir;
    }

    public static NoteSet Read(string file, string label)
    {
        try
        {
            // A file larger than MaxFileBytes (64 MiB) is reported, not parsed.
            if (new FileInfo(file).Length > LuaSaved.MaxFileBytes)
                return new NoteSet { File = file, Label = label, Problem = "the saved file is unexpectedly large" };
            string text;
            // ReadWrite and Delete sharing let the game keep writing or replacing the file while
            // it is read here.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                text = reader.ReadToEnd();
            var root = LuaSaved.Parse(text);
            object? reports = null;
            // Reports are kept only when FoxTrotDB is a table with a "reports" entry, whatever
            // type that entry holds.
            if (root.TryGetValue("FoxTrotDB", out var d) && d is Dictionary<object, object> db && db.TryGetValue("reports", out var r)) reports = r;
            if (!root.TryGetValue("FoxTrotNotes", out var n) || n is not Dictionary<object, object> notes)
                return new NoteSet { File = file, Label = label, Problem = "no notes yet (FoxTrot 1.3.0 or newer notes the game world)" };
            var id = notes.GetValueOrDefault("id") as string;
            return new NoteSet
            {
                File = file,
                Label = label,
                Id = id != null && IdShape.IsMatch(id) ? id : null,
                Batch = Whole(notes.GetValueOrDefault("batch")),
                Saved = notes.GetValueOrDefault("saved") is double v && v is > 0 and < 1e11 ? (long)v : 0,
                On = notes.GetValueOrDefault("on") is not false,
                Count = Count(notes),
                Notes = notes,
                Reports = reports
            };
        }
        catch (Exception ex)
        {
            // Every failure, including a parse error, becomes a Problem carrying the exception
            // message.
            return new NoteSet { File = file, Label = label, Problem = "could not read it just now (" + ex.Message + ")" };
        }
    }

    /// <summary>
    /// For example, 3.0 gives 3, while 2.5, 0 and 2e6 all give 0.
    /// </summary>
    static int Whole(object? v) => v is double v2 && v2 is >= 1 and <= 1_000_000 && v2 == Math.Floor(v2) ? (int)v2 : 0;

    static int Count(Dictionary<object, object> notes)
    {
        var n = 0;
        foreach (var table in Tables)
        {
            if (notes.GetValueOrDefault(table) is not Dictionary<object, object> t) continue;
            // "walk" holds one table per day, so its inner entries are summed: walk = { d1 = {a,
            // b}, d2 = {c} } counts 3, not 2.
            if (table == "walk") { foreach (var day in t.Values) if (day is Dictionary<object, object> d) n += d.Count; }
            else n += t.Count;
        }
        return n;
    }

    /// <summary>The payload sent to FoxTrot: one JSON document with FoxTrot's stored notes and reports.</summary>
    public static byte[] Payload(NoteSet set)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray reads the stream; hence
        // the inner using block.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("app", AppInfo.Version);
            w.WritePropertyName("notes"); Json(w, set.Notes, 0);
            w.WritePropertyName("reports");
            // Reports that are not a table are written as an empty array.
            if (set.Reports is Dictionary<object, object> rd) Json(w, rd, 0); else { w.WriteStartArray(); w.WriteEndArray(); }
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static void Json(Utf8JsonWriter w, object? v, int depth)
    {
        // Values nested deeper than 24 levels are written as null, which bounds the recursion.
        if (depth > 24) { w.WriteNullValue(); return; }
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case bool b: w.WriteBooleanValue(b); break;
            case string s: w.WriteStringValue(s); break;
            case double d:
                // NaN and infinities have no JSON form, so they become null.
                if (!double.IsFinite(d)) { w.WriteNullValue(); break; }
                // Whole values below 9e15 stay within the range a double holds exactly, so 42.0 is
                // written as 42; anything else is written as a fraction.
                if (d == Math.Floor(d) && Math.Abs(d) < 9e15) w.WriteNumberValue((long)d); else w.WriteNumberValue(d);
                break;
            case Dictionary<object, object> t:
                if (IsList(t))
                {
                    w.WriteStartArray();
                    // Array elements are written in key order 1..n, looked up by double keys.
                    for (var i = 1; i <= t.Count; i++) Json(w, t[(double)i], depth + 1);
                    w.WriteEndArray();
                }
                else
                {
                    w.WriteStartObject();
                    foreach (var (k, val) in t)
                    {
                        w.WritePropertyName(KeyText(k));
                        Json(w, val, depth + 1);
                    }
                    w.WriteEndObject();
                }
                break;
            // Any type other than null, bool, string, double or table is written as null.
            default: w.WriteNullValue(); break;
        }
    }

    /// <summary>A Lua table used as an array: the keys are 1..n and nothing else.</summary>
    public static bool IsList(Dictionary<object, object> t)
    {
        // An empty table is reported as not a list, so it is written as an object {}.
        if (t.Count == 0) return false;
        foreach (var k in t.Keys)
        {
            // Keys are distinct, so Count whole keys all within 1..Count must be exactly 1..n:
            // {1,2,3} passes, but {1,2,4} fails because 4 exceeds the count of 3.
            if (k is double d && d >= 1 && d <= t.Count && d == Math.Floor(d)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Whole-number keys print without a decimal point, other numbers print in round-trip form, and
    /// bools print as Lua literals.
    /// </summary>
    static string KeyText(object k) => k switch
    {
        double d => d == Math.Floor(d) && Math.Abs(d) < 9e15 ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
                                                             : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => k.ToString() ?? ""
    };

    // --- The send receipt -----------------------------------------------------------------------------------------------------------------------
    public static readonly Regex IdShape = new("^[a-z0-9]{12,32}$");

    /// <summary>
    /// Entries are sorted by ordinal key so the same records always give the same text, and the
    /// stamp has its own line so WithoutStamp can ignore it.
    /// </summary>
    public static string SentLua(IReadOnlyDictionary<string, SentRecord> sent, long helperAt)
    {
        var b = new StringBuilder();
        b.Append("-- Written by the FoxTrot Helper after it sends a batch of FoxTrot's notes (see Collect.lua).\n");
        b.Append("-- The Helper replaces this file; never edit it by hand.\n");
        b.Append("FoxTrotHelperAt = ").Append(helperAt.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        b.Append("FoxTrotSent = {\n");
        foreach (var (id, rec) in sent.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Only ids of lowercase letters and digits are placed inside the quotes, and records
            // whose batch or saved is below 1 are dropped.
            if (!IdShape.IsMatch(id) || rec.Batch < 1 || rec.Saved < 1) continue;
            b.Append("    [\"").Append(id).Append("\"] = { batch = ").Append(rec.Batch.ToString(System.Globalization.CultureInfo.InvariantCulture))
             .Append(", saved = ").Append(rec.Saved.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" },\n");
        }
        b.Append("}\n");
        return b.ToString();
    }

    /// <summary>
    /// Line endings are normalised and stamp lines removed, so two receipts compare only by their
    /// entries.
    /// </summary>
    static string WithoutStamp(string text) => string.Join('\n', text.Replace("\r\n", "\n").Split('\n')
        .Where(l => !l.StartsWith("FoxTrotHelperAt", StringComparison.Ordinal)));

    /// <summary>Write the receipts into every AddOns\FoxTrot folder the Helper can find. Skipped when a file of the same content already holds a receipt less than half a
    /// day old, so a few rounds in quick succession do not each re-save the file.</summary>
    public static int WriteReceipts(IEnumerable<string> addonFolders, IReadOnlyDictionary<string, SentRecord> sent)
    {
        // One timestamp and one text are used for every folder in this round.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var text = SentLua(sent, now);
        var written = 0;
        foreach (var folder in addonFolders)
        {
            var path = Path.Combine(folder, "Sent.lua");
            try
            {
                if (File.Exists(path))
                {
                    var old = File.ReadAllText(path);
                    var m = Regex.Match(old, @"FoxTrotHelperAt\s*=\s*(\d+)");
                    // A rewrite is skipped when the existing stamp is under 43200 seconds (12
                    // hours) old, no more than 300 seconds ahead of now, and the entries are
                    // unchanged. A same-content file stamped one hour ago is kept, while one
                    // stamped 13 hours ago is rewritten to refresh its stamp.
                    if (m.Success && long.TryParse(m.Groups[1].Value, out var at) && now - at < 43200 && at <= now + 300
                        && WithoutStamp(old) == WithoutStamp(text))
                        continue;
                }
                var bytes = Encoding.UTF8.GetBytes(text);
                // Text over 64 KiB is logged and not written.
                if (bytes.Length > 64 * 1024) { Log.Write("receipt: refusing to write an oversized Sent.lua"); continue; }
                Paths.WriteAtomic(path, bytes);
                written++;
                Log.Write($"receipt: wrote Sent.lua ({sent.Count} receipt(s)) in {folder}");
            }
            catch (Exception ex)
            {
                Log.Write("receipt: could not write Sent.lua in " + folder + ": " + ex.Message);
            }
        }
        // Counts only folders actually written, not those skipped or that failed.
        return written;
    }

    /// <summary>
    /// Only these tables feed Count; other tables in the notes are still sent in the payload but
    /// are not counted.
    /// </summary>
    static readonly string[] Tables = { "npc", "obj", "item", "sp", "loot", "skin", "gold", "vend", "train", "svc", "qst", "taxi", "fly",
                                        "trips", "walk", "cross", "ride", "cast", "ah", "rare", "place", "area", "say", "ann" };
}
