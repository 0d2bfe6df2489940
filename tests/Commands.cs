using System.Text.Json;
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
        var game = Home.Game(home, Home.Notes("y4cpkrj7wxh1jbr1", 3, 1796664465).Replace(" 51,", " 51.5, 2e-05,"));
        Home.State(home, new { GameFolder = game });

        var (code, output) = Home.Run(home, "--dump", "payload.json");

        Assert.Equal(0, code);
        Assert.Contains("Account 1: id=y4cpkrj7wxh1jbr1 batch=3 saved=1796664465 on=True notes=2 problem=none", output);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "payload.json")));
        var notes = doc.RootElement.GetProperty("notes");
        Assert.Equal("y4cpkrj7wxh1jbr1", notes.GetProperty("id").GetString());
        var npc = notes.GetProperty("npc").GetProperty("6510");
        Assert.Equal("Bloodpetal Flayer", npc[0].GetString());
        Assert.Equal((3, 51.5, 2e-05), (npc.GetArrayLength(), npc[1].GetDouble(), npc[2].GetDouble()));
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

    [Fact]
    public void PictureDrawsTheWindowsControlsAndTheSamplesNickname()
    {
        var home = Home.Make();

        Assert.Equal(0, Home.Run(home, "--picture", "none.png").code);
        Assert.Equal(0, Home.Run(home, "--picture", "founding.png", "founding").code);

        using var none = new Bitmap(Path.Combine(home, "none.png"));
        using var founding = new Bitmap(Path.Combine(home, "founding.png"));
        var colours = new HashSet<int>();
        for (var y = 0; y < none.Height; y += 3)
            for (var x = 0; x < none.Width; x += 3)
                colours.Add(none.GetPixel(x, y).ToArgb());
        Assert.True(colours.Count > 10, "the picture is the bare background");
        // The nickname field (24,318 at 96 DPI): "Swiftpaw" with the founding sample, empty without one.
        Assert.NotEqual(Pixels(none, new Rectangle(24, 318, 400, 34)), Pixels(founding, new Rectangle(24, 318, 400, 34)));
    }

    static string Pixels(Bitmap b, Rectangle r) =>
        string.Join(",", Enumerable.Range(r.Top, r.Height).SelectMany(y => Enumerable.Range(r.Left, r.Width).Select(x => b.GetPixel(x, y).ToArgb())));
}
