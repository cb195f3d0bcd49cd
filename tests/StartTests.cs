using System.Text;
using Xunit;

namespace ReBlocksLauncher.Tests;

public sealed class StartTests : IClassFixture<Site>
{
    private readonly Site site;

    public StartTests(Site site) => this.site = site;

    private static string Session(string extra = "", string era = "2010", string map = "Baseplate.rbxl", string username = "builder_1") =>
        $$"""{"place": {"name": "Baseplate", "era": "{{era}}", "map": "{{map}}"}, "user": {"username": "{{username}}", "verified": true, "officialAdmin": false, "isStaff": false}{{extra}}}""";

    [Fact]
    public void RegistersTheHandlerForThisExe_AndNothingForABadOrigin()
    {
        using (Launch launch = new(site.App, null, false))
        {
            launch.WaitForExit();
            Assert.Contains($"&quot;{site.App}/ReBlocksLauncher.exe&quot; &quot;%1&quot;", launch.Handler());
        }
        string badOrigin = site.CopyApp("ftp://127.0.0.1/");
        using (Launch refused = new(badOrigin, null, false))
        {
            refused.WaitFor("Set a valid website origin in launcher.json.");
            Assert.False(Directory.Exists(Path.Combine(refused.Home, ".mono/registry/CurrentUser/software/classes/reblocks")));
        }
        Directory.Delete(Path.GetDirectoryName(badOrigin)!, true);
    }

    [Fact]
    public void SoloPlay_StartsTheClientWithTheSoloBootstrap_AndTheTicketOnlyOnce()
    {
        string link = site.Play(Session(""", "avatar": {"colors": {"parts": {"head": "#FF8000", "torso": "red"}}}"""));
        using (Launch launch = new(site.App, null, false, link))
        {
            launch.WaitFor("client arguments: -script | delay(2, function() dofile('rbxasset://reblocks-solo.lua'); " +
                $"reblocksStart('builder_1', true, false, {{}}, true, {{head=16744448}}) end) | {site.App}/places/Baseplate.rbxl");
            launch.WaitFor("client bootstrap: reblocksStart(");
        }
        using Launch again = new(site.App, null, false, link);
        again.WaitFor("This ticket expired or was already used.");
    }

    [Fact]
    public void UploadedPlace_ReplacesTheBundledMap()
    {
        string place = Convert.ToBase64String(Encoding.UTF8.GetBytes("""<roblox version="4"><Item class="Workspace" referent="A"/></roblox>"""));
        using Launch launch = new(site.App, null, false, site.Play(Session($", \"placeData\": \"{place}\"")));
        Assert.EndsWith("/Published-Place.rbxl", launch.WaitFor("client arguments:"));
        launch.WaitFor("client items: 1");
    }

    [Fact]
    public async Task MultiplayerJoin_RelaysTheClientsDatagramThroughTheWebsite()
    {
        using Launch launch = new(site.App, null, false, site.Play(Session(""", "multiplayer": {"gameId": 123456789}""")));
        Assert.EndsWith("/Connecting.rbxl", launch.WaitFor("client arguments:"));
        Assert.Matches(@"reblocksJoin\([0-9]+, 123456789, 'builder_1'\)\z", launch.WaitFor("client bootstrap:"));
        launch.WaitFor("client dedicated answer: client datagram");
        using DedicatedConnection refused = new();
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync(new Uri(Site.Origin), new string('0', 64)));
    }

    [Fact]
    public void Hats_AreInstalledAndWrittenIntoTheSessionMap()
    {
        using Launch launch = new(site.App, null, false, site.Play(Session(
            """, "legacyHats": [{"key": "catalog-7-0123456789abcdef", "mount": "head", "parts": 2}, {"key": "archive-1", "mount": "torso"}]""")));
        launch.WaitFor("client hat mesh: rbxasset://reblocks-hats-v2/catalog-7-0123456789abcdef-1.mesh");
        launch.WaitFor("client hat mesh: rbxasset://reblocks-hats-v2/catalog-7-0123456789abcdef-2.mesh");
        launch.WaitFor("client hat mesh: rbxasset://reblocks-hats-v2/archive-1.mesh");
        launch.WaitFor("{{'catalog-7-0123456789abcdef-1','head'},{'catalog-7-0123456789abcdef-2','head'},{'archive-1','torso'}}");
        foreach (string file in new[] { "catalog-7-0123456789abcdef-1", "catalog-7-0123456789abcdef-2", "archive-1" })
        {
            Assert.True(File.Exists(Path.Combine(site.App, "clients/2010/content/reblocks-hats-v2", file + ".mesh")));
            Assert.True(File.Exists(Path.Combine(site.App, "clients/2010/content/reblocks-hats-v2", file + ".png")));
        }
    }

    [Fact]
    public void Update_InstallsTheRelease_OrHandsTheLinkToAnInstalledLauncherAtItsVersion()
    {
        using (Launch launch = new(site.App, null, true, site.Play(Session())))
        {
            launch.WaitFor($"client arguments: -script | delay(2, function() dofile('rbxasset://reblocks-solo.lua'); " +
                $"reblocksStart('builder_1', true, false, {{}}, true, {{}}) end) | {launch.InstallRoot}/places/Baseplate.rbxl");
            Assert.Contains($"&quot;{launch.InstallRoot}/ReBlocksLauncher.exe&quot; &quot;%1&quot;", launch.Handler());
        }
        string home = Site.NewFolder();
        string installed = Path.Combine(home, ".local/share/ReBlocks");
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        Directory.Move(site.CopyApp(Site.Origin), installed);
        using Launch handedOver = new(site.App, home, true, site.Play(Session()));
        handedOver.WaitFor($"| {installed}/places/Baseplate.rbxl");
        Assert.Contains($"&quot;{installed}/ReBlocksLauncher.exe&quot; &quot;%1&quot;", handedOver.Handler());
        Assert.Empty(Directory.GetDirectories(home, "ReBlocks-download-*"));
    }

    [Fact]
    public void Play_RefusesAnotherSite_AnotherEra_AnUnlistedMap_ABadName_AndAChangedClient()
    {
        (string link, string message)[] refusals =
        {
            (site.Play(Session()).Replace("%3A5091", "%3A5092"), "This Play link is for a different website or has an invalid ticket."),
            (site.Play(Session(era: "2008")), "This launcher plays games on the 2010 client."),
            (site.Play(Session(map: "Other.rbxl")), "This game does not have a local map in the launcher."),
            (site.Play(Session(username: "no'quote")), "The website returned an invalid player name."),
        };
        foreach ((string link, string message) in refusals)
        {
            using Launch launch = new(site.App, null, false, link);
            launch.WaitFor(message);
        }
        string changed = site.CopyApp(Site.Origin);
        File.AppendAllText(Path.Combine(changed, "clients/2010/RobloxApp.exe"), " ");
        using (Launch launch = new(changed, null, false, site.Play(Session())))
        {
            launch.WaitFor("The client build did not match its package manifest.");
        }
        Directory.Delete(Path.GetDirectoryName(changed)!, true);
    }

    [Fact]
    public void Update_InstallsNothingFromAnArchiveWhoseHashDiffers()
    {
        string home = Site.NewFolder();
        string archive = Path.Combine(home, "release.zip");
        File.Copy(site.Release, archive);
        using System.Diagnostics.Process gone = System.Diagnostics.Process.Start("true")!;
        gone.WaitForExit();
        using Launch launch = new(site.App, home, false, "--update", archive, new string('0', 64),
            new FileInfo(archive).Length.ToString(), "1.0.0", gone.Id.ToString(), site.Play(Session()));
        launch.WaitFor("ReBlocks 1.0.0 could not be installed. The download does not match the release.");
        Assert.False(Directory.Exists(launch.InstallRoot));
    }
}
