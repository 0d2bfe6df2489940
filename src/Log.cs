/*
 * Appends timestamped lines to a daily file under Paths.Logs, moving on to numbered segments once
 * a file passes the cap, and then raises Line. Quiet suppresses both, and any failure is
 * swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FoxTrotHelper;

/// <summary>The local activity log — plain text, under %LOCALAPPDATA%\FoxTrot Helper\logs.</summary>
static class Log
{
    /// <summary>
    /// 5 &lt;&lt; 20 is 5,242,880 bytes.
    /// </summary>
    const long SegmentCap = 5L << 20;
    static readonly object Gate = new();
    public static event Action<string>? Line;
    public static bool Quiet { get; set; }

    public static void Write(string line)
    {
        if (Quiet) return;
        try
        {
            lock (Gate)
            {
                var day = DateTime.Now.ToString("yyyy-MM-dd");
                var path = Path.Combine(Paths.Logs, "helper-" + day + ".log");
                // Picks helper-day.log, then .1.log, .2.log and so on, stopping at the first that
                // is missing or not over the cap.
                for (var n = 1; File.Exists(path) && new FileInfo(path).Length > SegmentCap; n++)
                    path = Path.Combine(Paths.Logs, "helper-" + day + "." + n + ".log");
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff}  {line}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { /* The log is allowed to fail. */ }
        // Raised outside the lock, even when the file write failed.
        try { Line?.Invoke(line); } catch { }
    }

    public static long FolderBytes()
    {
        try { return new DirectoryInfo(Paths.Logs).EnumerateFiles().Sum(f => f.Length); } catch { return 0; }
    }
}
