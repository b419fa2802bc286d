using System.Security.Cryptography;

namespace L2Launcher.Tests;

public class PatchingTests
{
    private static string Hash(byte[] data) =>
        string.Concat(SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2")));

    private static void Serve(Harness launcher, string? client = null, string[]? outdated = null)
    {
        var data = "reference data"u8.ToArray();
        launcher.Http.Json(Harness.PatchUrl + "/manifest.json", new
        {
            client = client ?? Hash(File.ReadAllBytes(launcher.Exe)),
            outdated = outdated ?? [],
            files = new[] { new { path = "system/l2.dat", sha256 = Hash(data) } },
        });
        launcher.Http.Bodies[Harness.PatchUrl + "/files/system/l2.dat"] = data;
    }

    [Fact]
    public async Task StartCheckRepairsAMissingFileAndPlayGoesAhead()
    {
        using var launcher = new Harness(patchServer: true);
        Serve(launcher);
        await launcher.AddAccounts("hero");

        await launcher.Controller.PrepareOnStartAsync();
        Assert.Equal("reference data", File.ReadAllText(Path.Combine(launcher.Client, "system", "l2.dat")));
        Assert.Contains("ServerAddr=127.0.0.1", File.ReadAllLines(Path.Combine(launcher.Client, "system", "l2.ini")));
        await Harness.Until(() => launcher.Shell.Of("progress").Count == 4);
        var stages = launcher.Shell.Of("progress").Select(p => p.GetProperty("stage").GetString()).OrderBy(s => s);
        Assert.Equal(["checking", "checking", "patching", "verified"], stages);

        await launcher.Send(new { type = "play", accounts = new[] { "hero" } });
        await Harness.Until(() => launcher.StartedWith().Length == 1);
        Assert.Empty(launcher.Shell.NoticeKeys);
    }

    [Fact]
    public async Task PlayChecksTheClientAgainWhenTheStartCheckThrew()
    {
        using var launcher = new Harness(patchServer: true);
        launcher.Http.Json(Harness.PatchUrl + "/manifest.json", new { client = Hash(File.ReadAllBytes(launcher.Exe)), files = new object?[] { null } });
        await launcher.AddAccounts("hero");
        await launcher.Controller.PrepareOnStartAsync();
        Assert.Contains(launcher.Log, line => line.StartsWith("NullReferenceException"));

        Serve(launcher);
        await launcher.Send(new { type = "play", accounts = new[] { "hero" } });
        Assert.Empty(launcher.Shell.NoticeKeys);
        await Harness.Until(() => launcher.StartedWith().Length == 1);
    }

    [Theory]
    [InlineData("unsupported", "clientUpdating")]
    [InlineData("outdated", "clientOutdated")]
    [InlineData("down", "patchFailed")]
    public async Task PlayIsRefusedWhenTheClientCannotBeReadied(string server, string notice)
    {
        using var launcher = new Harness(patchServer: true);
        var exeHash = Hash(File.ReadAllBytes(launcher.Exe));
        if (server != "down")
        {
            Serve(launcher, client: new string('0', 64), outdated: server == "outdated" ? [exeHash] : null);
        }

        await launcher.AddAccounts("hero");
        await launcher.Controller.PrepareOnStartAsync();
        Assert.Empty(launcher.Shell.NoticeKeys);

        await launcher.Send(new { type = "play", accounts = new[] { "hero" } });
        Assert.Equal([notice], launcher.Shell.NoticeKeys);
        Assert.Empty(launcher.StartedWith());
        Assert.Equal("patching", launcher.Shell.Of("progress").Last().GetProperty("stage").GetString());
    }
}
