using System.Diagnostics;
using L2Launcher.Launch;

namespace L2Launcher.Tests;

public class LaunchTests
{
    private static string Status(Harness launcher, string name) =>
        launcher.Shell.State.GetProperty("accounts").EnumerateArray()
            .Single(a => a.GetProperty("name").GetString() == name).GetProperty("pwd").GetString()!;

    [Fact]
    public async Task PlayStartsTheClientForEachAccountAndTracksItUntilItExits()
    {
        using var launcher = new Harness();
        await launcher.AddAccounts("hero", "alt");
        launcher.Settings.Accounts.Add(new() { Name = "ghost" });

        await launcher.Send(new { type = "play", accounts = new[] { "hero", "ghost", "alt" } });

        Assert.Equal(["accountNeedsPassword"], launcher.Shell.NoticeKeys);
        await Harness.Until(() => launcher.StartedWith().Length == 2);
        Assert.Equal(["account=alt password=pw-alt", "account=hero password=pw-hero"], launcher.StartedWith());
        Assert.Equal("inGame", Status(launcher, "hero"));
        Assert.Contains("ServerAddr=127.0.0.1", File.ReadAllLines(launcher.Exe.Replace("l2.exe", "l2.ini")));
        Assert.True(launcher.Sessions.Focus("HERO"));
        Assert.False(launcher.Sessions.Focus("ghost"));

        await launcher.Send(new { type = "play", accounts = new[] { "hero" } });
        Assert.Equal(2, launcher.StartedWith().Length);

        var heroPid = Directory.GetFiles(launcher.Client, "args-*")
            .Single(f => File.ReadAllText(f).Contains("hero")).Split('-').Last();
        Process.GetProcessById(int.Parse(heroPid)).Kill();
        await Harness.Until(() => launcher.Sessions.StatusOf("hero") == SessionStatus.Ready);
        launcher.Controller.PushState(force: true);
        Assert.Equal("ready", Status(launcher, "hero"));
        Assert.Equal(SessionStatus.InGame, launcher.Sessions.StatusOf("alt"));
    }

    [Fact]
    public async Task ASecondLauncherAdoptsTheRunningClientsInsteadOfStartingThemAgain()
    {
        using var first = new Harness();
        await first.AddAccounts("hero");
        await first.Send(new { type = "play", accounts = new[] { "hero" } });
        await Harness.Until(() => first.StartedWith().Length == 1);

        var second = new GameSessions(new ClientLauncher(Path.Combine(first.Root, "data", "clients.json")));
        Assert.Equal(SessionStatus.Ready, second.StatusOf("hero"));
        await first.Controller.RefreshStatusAsync();
        await second.PlayAsync(first.Exe, first.Client, [new LaunchRequest("hero", "pw-hero")]);
        Assert.Equal(SessionStatus.InGame, second.StatusOf("hero"));
        Assert.Single(first.StartedWith());
        Assert.Empty(new ClientLauncher(Path.Combine(first.Root, "data", "clients.json")).FindRunning(Path.GetTempPath()));
    }

    [Fact]
    public async Task PlayReportsAMissingClientAndAClientThatFailsToStart()
    {
        using (var bare = new Harness(client: false))
        {
            await bare.AddAccounts("hero");
            await bare.Send(new { type = "play", accounts = new[] { "hero" } });
            Assert.Equal(["clientNotFound"], bare.Shell.NoticeKeys);
        }

        using var launcher = new Harness();
        await launcher.AddAccounts("hero");
        Harness.Chmod("-x", launcher.Exe);
        await launcher.Send(new { type = "play", accounts = new[] { "hero" } });
        Assert.Equal(["startFailed"], launcher.Shell.NoticeKeys);
        Assert.Equal(SessionStatus.Ready, launcher.Sessions.StatusOf("hero"));
    }

    [Theory]
    [InlineData("hero", null)]
    [InlineData("", "Account name is empty.")]
    [InlineData("he ro", "Account name may not hold blanks, quotes, '=' or control characters.")]
    [InlineData("he\"ro", "Account name may not hold blanks, quotes, '=' or control characters.")]
    [InlineData("a=b", "Account name may not hold blanks, quotes, '=' or control characters.")]
    [InlineData("he\tro", "Account name may not hold blanks, quotes, '=' or control characters.")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", "Account name is longer than 32 characters.")]
    public void AccountsAndPasswordsMustSurviveTheCommandLine(string value, string? problem)
    {
        Assert.Equal(problem, ClientLauncher.ValidateAccount(value));
        Assert.Equal(problem?.Replace("Account name", "Password"), ClientLauncher.ValidatePassword(value));
    }

    [Fact]
    public void ServerAddressIsSetOrAddedAndTheRestKept()
    {
        var ini = Path.GetTempFileName();
        File.WriteAllLines(ini, ["[URL]", "serveraddr = old.host", "Port=2106"]);
        ClientConfig.ApplyServerAddress(ini, "play.test");
        Assert.Equal(["[URL]", "ServerAddr=play.test", "Port=2106"], File.ReadAllLines(ini));

        File.WriteAllLines(ini, ["[Video]", "Width=800"]);
        ClientConfig.ApplyServerAddress(ini, "play.test");
        Assert.Equal(["[Video]", "Width=800", "ServerAddr=play.test"], File.ReadAllLines(ini));
        File.Delete(ini);
    }
}
