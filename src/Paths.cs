using System;
using System.IO;

namespace FoxTrotHelper;

/// <summary>Where the Helper keeps its own data — under %LOCALAPPDATA%.</summary>
static class Paths
{
    public static string Root { get; } = Make(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoxTrot Helper"));
    public static string Logs { get; } = Make(Path.Combine(Root, "logs"));
    public static string State => Path.Combine(Root, "state.json");
    public static string Key => Path.Combine(Root, "key.bin");

    static string Make(string dir)
    {
        // Creation is best effort; a folder that cannot be made only shows up as an error when a
        // file inside it is later opened.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    /// <summary>Write to a temporary file and move it over the destination — never leaves a half-written file behind.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        // Overwrite is required because state.json and Sent.lua usually exist already.
        File.Move(tmp, path, true);
    }
}
