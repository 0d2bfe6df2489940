using System.Diagnostics;
using System.Text.Json;
using FoxTrotHelper;
using Xunit;

namespace FoxTrotHelper.Tests;

// The diagnostic commands, run as a user runs them: the built Helper under Mono, with its own HOME.
public class Commands
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        Assert.Equal(0, SelfTest.Run());
    }

    [Fact]
    public void DumpWritesThePayloadOfTheChosenGameFolder()
    {
        var home = Home.Make();
        var game = Home.Game(home, ("ONE", Home.Notes("y4cpkrj7wxh1jbr1", 3, 1796664465)));
        Home.State(home, new { GameFolder = game });

        var (code, output) = Home.Run(home, "--dump", "payload.json");

        Assert.Equal(0, code);
        Assert.Contains("Account 1: id=y4cpkrj7wxh1jbr1 batch=3 saved=1796664465 on=True notes=2 problem=none", output);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "payload.json")));
        var notes = doc.RootElement.GetProperty("notes");
        Assert.Equal("y4cpkrj7wxh1jbr1", notes.GetProperty("id").GetString());
        Assert.Equal("Bloodpetal Flayer", notes.GetProperty("npc").GetProperty("6510")[0].GetString());
    }

    [Fact]
    public void DumpWithNoNotesSaysSoAndExitsOne()
    {
        var home = Home.Make();

        var (code, output) = Home.Run(home, "--dump", "payload.json");

        Assert.Equal(1, code);
        Assert.Contains("no FoxTrot notes found", output);
        Assert.False(File.Exists(Path.Combine(home, "payload.json")));
    }
}

// A home folder for one run of the Helper, with a game folder in it when asked.
static class Home
{
    public static string Make()
    {
        var home = Path.Combine(Path.GetTempPath(), "foxtrot-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static string Notes(string id, int batch, long saved, bool on = true) =>
        $"FoxTrotNotes = {{\n[\"id\"] = \"{id}\",\n[\"batch\"] = {batch},\n[\"saved\"] = {saved},\n[\"on\"] = {(on ? "true" : "false")},\n" +
        "[\"npc\"] = {\n[6510] = { \"Bloodpetal Flayer\", 51, },\n},\n[\"item\"] = {\n[11018] = { \"Un'Goro Soil\", 1, },\n},\n}\n";

    // A game install with its FoxTrot add-on and one notes file per account; gives the install's folder.
    public static string Game(string home, params (string account, string notes)[] accounts)
    {
        var game = Path.Combine(home, "World of Warcraft");
        Directory.CreateDirectory(Path.Combine(game, "_retail_", "Interface", "AddOns", "FoxTrot"));
        File.WriteAllText(Path.Combine(game, "_retail_", "Interface", "AddOns", "FoxTrot", "FoxTrot.toc"), "## Title: FoxTrot\n");
        foreach (var (account, notes) in accounts)
        {
            var saved = Path.Combine(game, "_retail_", "WTF", "Account", account, "SavedVariables");
            Directory.CreateDirectory(saved);
            File.WriteAllText(Path.Combine(saved, "FoxTrot.lua"), notes);
        }
        return game;
    }

    public static void State(string home, object state)
    {
        var root = Path.Combine(home, ".local", "share", "FoxTrot Helper");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "state.json"), JsonSerializer.Serialize(state));
    }

    public static (int code, string output) Run(string home, params string[] args)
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
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}
