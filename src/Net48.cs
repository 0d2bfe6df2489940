using System.IO.Compression;

namespace FoxTrotHelper;

// What the code calls from newer .NET and net48 lacks, given here in its plain net48 form so the
// lines that call it stay as written.
static class Net48
{
    extension(Application)
    {
        /// <summary>net48 takes its DPI mode from the app's config, not from code; nothing is changed here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>net48's TextBox draws no placeholder; the hint is kept for screen readers.</summary>
        public string PlaceholderText { set => box.AccessibleDescription = value; }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description inside it, never as its title.</summary>
        public bool UseDescriptionForTitle { set { } }
    }

    extension(DirectoryInfo info)
    {
        /// <summary>net48 cannot read where a link points, so every folder is taken as it stands.</summary>
        public string? LinkTarget => null;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(CompressionLevel)
    {
        /// <summary>net48's strongest level.</summary>
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));
    }
}

enum HighDpiMode { PerMonitorV2 }

/// <summary>net48's handler; connection lifetime is left to its ServicePointManager.</summary>
sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; }
}
