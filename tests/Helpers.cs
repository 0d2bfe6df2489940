using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Xunit;

// The Helper keeps one state and one key in its data folder, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxTrotHelper.Tests;

// A home folder for one run of the Helper, with a game folder in it when asked.
static class Home
{
    public static string Make()
    {
        var home = Path.Combine(Path.GetTempPath(), "foxtrot-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    // FoxTrot's notes for one account: the given number of creatures and one item.
    public static string Notes(string id, int batch, long saved, int creatures = 1) =>
        $"FoxTrotNotes = {{\n[\"id\"] = \"{id}\",\n[\"batch\"] = {batch},\n[\"saved\"] = {saved},\n[\"on\"] = true,\n[\"npc\"] = {{\n" +
        string.Concat(Enumerable.Range(0, creatures).Select(i => $"[{6510 + i}] = {{ \"Bloodpetal Flayer\", 51, }},\n")) +
        "},\n[\"item\"] = {\n[11018] = { \"Un'Goro Soil\", 1, },\n},\n}\n";

    // A game install with its FoxTrot add-on and one account's notes; gives the install's folder.
    public static string Game(string home, string notes)
    {
        var game = Path.Combine(home, "World of Warcraft");
        Directory.CreateDirectory(AddOn(game));
        File.WriteAllText(Path.Combine(AddOn(game), "FoxTrot.toc"), "## Title: FoxTrot\n");
        Directory.CreateDirectory(Path.GetDirectoryName(NotesFile(game))!);
        WriteNotes(game, notes);
        return game;
    }

    public static string AddOn(string game) => Path.Combine(game, "_retail_", "Interface", "AddOns", "FoxTrot");

    static string NotesFile(string game) => Path.Combine(game, "_retail_", "WTF", "Account", "WOW1", "SavedVariables", "FoxTrot.lua");

    // As the game saves them; the time stamp moves on even within the same second.
    public static void WriteNotes(string game, string notes)
    {
        File.WriteAllText(NotesFile(game), notes);
        File.SetLastWriteTimeUtc(NotesFile(game), DateTime.UtcNow.AddSeconds(Interlocked.Increment(ref _writes)));
    }

    static int _writes;

    public static void State(string home, object state)
    {
        var root = Path.Combine(home, ".local", "share", "FoxTrot Helper");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "state.json"), JsonSerializer.Serialize(state));
    }

    public static string Log(string home)
    {
        var logs = Path.Combine(home, ".local", "share", "FoxTrot Helper", "logs");
        return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(f => File.ReadAllText(f))) : "";
    }

    // The built Helper under Mono, with this home; site, when given, is its FOXTROT_HELPER_SITE.
    public static Process Start(string home, string? site, params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FoxTrotHelper.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            WorkingDirectory = home,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (site != null) start.EnvironmentVariables["FOXTROT_HELPER_SITE"] = site;
        return Process.Start(start)!;
    }

    public static (int code, string output) Run(string home, params string[] args) => RunAgainst(home, null, args);

    public static (int code, string output) RunAgainst(string home, string? site, params string[] args)
    {
        using var p = Start(home, site, args);
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

// The site stand-in (stubs/site), started once for the run; the Helper's classes in this process
// are pointed at it through FOXTROT_HELPER_SITE, as the start command points the Helper.
static class Site
{
    static readonly int Port = Home.FreePort();
    public static readonly string Address = "http://127.0.0.1:" + Port;
    static Process? _process;

    static Site()
    {
        Environment.SetEnvironmentVariable("FOXTROT_HELPER_SITE", Address);
        Start();
        AppDomain.CurrentDomain.DomainUnload += (_, _) => Stop();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    // Called first by every test that reaches the site, so that it is up before Web is first used.
    public static void Use() { }

    public static void Start()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteStandIn.exe");
        _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        for (var tries = 0; ; tries++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public static void Stop()
    {
        try { _process?.Kill(); _process?.WaitForExit(); } catch { }
    }
}

// The window, reached as its own handlers reach it.
static class Ui
{
    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    // Runs the window's messages until the condition holds or the time is up.
    public static bool Pump(Func<bool> until, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            if (until()) return true;
            Thread.Sleep(20);
        }
        return until();
    }

    // A start of the window, as Program starts it, pointed at the site stand-in.
    public static MainForm Open(State state)
    {
        Site.Use();
        state.Save();
        var form = new MainForm(state, false);
        form.Show();
        Pump(() => false, 0.5);
        return form;
    }

    public static ToolStripItem TrayItem(MainForm form, string text) =>
        Field<ContextMenuStrip>(Field<Tray>(form, "_tray"), "_menu").Items.Cast<ToolStripItem>().First(i => i.Text == text);

    public static void Quit(MainForm form)
    {
        TrayItem(form, "Quit").PerformClick();
        Pump(() => form.IsDisposed, 5);
    }
}
