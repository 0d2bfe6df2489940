using System.Net;
using System.Text;
using Xunit;

namespace FoxTrotHelper.Tests;

// The Helper's own classes, joined as the program joins them, against the site stand-in.
public class SiteJobs
{
    const string Id = "s1t3j0bst3st01";
    static readonly CancellationToken None = CancellationToken.None;

    public SiteJobs() => Site.Use();

    [Fact]
    public async Task APassSendsABatchWritesItsReceiptAndTheNextFindsNothingNew()
    {
        var game = Home.Game(Home.Make(), Home.Notes(Id, 1, 1796664465));
        var state = new State { GameFolder = game };
        var sync = new Sync(state);

        Assert.Equal(1, await sync.RunOnce(None));
        Assert.Equal(1796664465, state.Sent[Id].Saved);
        Assert.Contains($"[\"{Id}\"] = {{ batch = 1, saved = 1796664465 }}", File.ReadAllText(Path.Combine(Home.AddOn(game), "Sent.lua")));

        Assert.Equal(0, await sync.RunOnce(None));
        Assert.True(sync.NothingNew);
    }

    [Fact]
    public async Task TheNicknameIsSavedReadBackAndRefusedInTheSitesWords()
    {
        Assert.Equal("Swiftpaw", await Web.SetNickname("  Swiftpaw ", None));
        Assert.Equal("Swiftpaw", (await Web.Me(None)).Nickname);

        var refused = await Assert.ThrowsAsync<WebFailure>(() => Web.SetNickname(new string('x', 21), None));
        Assert.Equal("a nickname has 20 characters at most", refused.Message);

        Assert.Null(await Web.SetNickname(null!, None));
        Assert.Null((await Web.Me(None)).Nickname);
    }

    [Fact]
    public async Task TheBadgesNumbersComeBackFromMeAfterASend()
    {
        HelperKey.Forget();
        var game = Home.Game(Home.Make(), Home.Notes("b4dg3n0mb3rs01", 1, 1796664465, creatures: 59));
        Assert.Equal(1, await new Sync(new State { GameFolder = game }).RunOnce(None));

        var me = await Web.Me(None);

        Assert.Equal((60, "scout", true, (int?)1, 1, 0), (me.Finds, me.Rank, me.Founding, me.Place, me.Sent, me.Waiting));
        Assert.True(DateTime.UtcNow - DateTime.Parse(me.LastCheck).ToUniversalTime() < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task ForgetLeavesAFreshAccountAndANewKey()
    {
        var game = Home.Game(Home.Make(), Home.Notes("f0rg3tt3st0001", 1, 1796664465));
        await new Sync(new State { GameFolder = game }).RunOnce(None);
        await Web.SetNickname("Swiftpaw", None);
        var key = HelperKey.Get();

        await Web.Forget(None);
        HelperKey.Forget();

        Assert.Equal(new MeInfo(null!, 0, null!, false, null, 0, 0, null!), await Web.Me(None));
        Assert.NotEqual(key, HelperKey.Get());
    }

    [Fact]
    public async Task LiveFindsWaitWhilePausedAndAreSentWhenNot()
    {
        var sender = new LiveSender(new State());
        sender.Add([new LiveFind("npc", "6510", "Bloodpetal Flayer", 51, "Un'Goro Crater"), new LiveFind("item", "11018", "Un'Goro Soil", null, "Un'Goro Crater")]);

        Assert.Equal(0, await sender.Flush(true, None));
        Assert.Equal(2, sender.Waiting);
        Assert.Equal(2, await sender.Flush(false, None));
        Assert.Equal((0, 2, (string?)null), (sender.Waiting, sender.Today, sender.LastProblem));
    }

    [Fact]
    public async Task LiveFindsBackOffWhenTheSiteCannotBeReached()
    {
        var sender = new LiveSender(new State());
        sender.Add([new LiveFind("npc", "6510", "Bloodpetal Flayer", 51, "Un'Goro Crater")]);
        Site.Stop();
        try
        {
            Assert.Equal(0, await sender.Flush(false, None));
            Assert.StartsWith("could not reach", sender.LastProblem);
        }
        finally { Site.Start(); }

        Assert.Equal(0, await sender.Flush(false, None));   // still backing off, though the site is back
        Assert.Equal(1, sender.Waiting);
    }

    [Fact]
    public void ChooseGameFolderTakesTheStandInAndRefusesAFolderWithoutWtf()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "wow"));

        Assert.Equal([Path.Combine(stubs, "_retail_")], Game.GameFolders(stubs));
        Assert.Empty(Game.GameFolders(Home.Make()));
    }

    [Fact]
    public void OnceRetriesWhenTheReceiptDoesNotMatchWhatWasSent()
    {
        var home = Home.Make();
        var game = Home.Game(home, Home.Notes(Id, 1, 1796664465));
        Home.State(home, new { GameFolder = game });
        var address = "http://127.0.0.1:" + Home.FreePort();
        using var site = new HttpListener();
        site.Prefixes.Add(address + "/");
        site.Start();
        _ = Task.Run(() =>
        {
            while (true)
            {
                var c = site.GetContext();
                var answer = Encoding.UTF8.GetBytes($"{{\"receipt\": {{\"id\": \"{Id}\", \"batch\": 9, \"saved\": 1796664465}}}}");
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
            }
        });

        var (code, output) = Home.RunAgainst(home, address, "--once");

        Assert.Equal(1, code);
        Assert.Contains("not sent yet: the website's receipt did not match what was sent", output);
        Assert.DoesNotContain(Id, File.ReadAllText(Path.Combine(Home.AddOn(game), "Sent.lua")));
    }

    [Fact]
    public void OnceRetriesWhenTheSiteCannotBeReached()
    {
        var home = Home.Make();
        Home.State(home, new { GameFolder = Home.Game(home, Home.Notes(Id, 1, 1796664465)) });

        var (code, output) = Home.RunAgainst(home, "http://127.0.0.1:" + Home.FreePort(), "--once");

        Assert.Equal(1, code);
        Assert.Contains("not sent yet: could not reach scoreboard.example", output);
        Assert.Contains("sent 0 batch(es)", output);
    }
}
