using System.Net;
using System.Net.Sockets;
using L2Launcher.Bridge;
using L2Launcher.Ui;

namespace L2Launcher.Tests;

public class PageTests
{
    [Fact]
    public void ServesThePageAndRefusesEverythingElse()
    {
        Assert.True(UiResources.TryGet("https://app.elratra/index.html", out var body, out var mime));
        Assert.StartsWith("text/html", mime);
        Assert.Contains("app.js", System.Text.Encoding.UTF8.GetString(body));
        Assert.True(UiResources.TryGet("https://app.elratra/app.js?v=1", out _, out mime));
        Assert.StartsWith("text/javascript", mime);

        Assert.False(UiResources.TryGet("https://app.elratra/missing.js", out _, out _));
        Assert.False(UiResources.TryGet("https://app.elratra.example/index.html", out _, out _));
    }

    [Theory]
    [InlineData("{\"type\":\"play\",\"accounts\":[\"a\",\"b\"]}", true)]
    [InlineData("{\"type\":\"play\",\"accounts\":[]}", false)]
    [InlineData("{\"type\":\"play\",\"accounts\":[\"1\",\"2\",\"3\",\"4\",\"5\",\"6\",\"7\",\"8\",\"9\",\"10\",\"11\"]}", false)]
    [InlineData("{\"type\":\"ready\",\"extra\":1}", false)]
    [InlineData("{\"type\":\"setLanguage\",\"lang\":\"de\"}", false)]
    [InlineData("{\"type\":\"openLink\",\"id\":\"news\",\"slug\":\"patch-notes-2\"}", true)]
    [InlineData("{\"type\":\"openLink\",\"id\":\"website\",\"slug\":\"patch-notes-2\"}", false)]
    [InlineData("{\"type\":\"openLink\",\"id\":\"news\",\"slug\":\"../x\"}", false)]
    [InlineData("{\"type\":\"addAccount\",\"name\":\"a\",\"name\":\"b\",\"password\":\"p\"}", false)]
    public void ParserAcceptsOnlyWellFormedCommands(string json, bool accepted) =>
        Assert.Equal(accepted, BridgeParser.Parse(json) is not null);

    [Fact]
    public async Task LinksAndWindowCommandsReachTheShell()
    {
        using var launcher = new Harness();
        await launcher.Send(new { type = "openLink", id = "news", slug = "patch-notes-2" });
        await launcher.Send(new { type = "openLink", id = "discord" });
        await launcher.Send(new { type = "window", action = "minimize" });
        await launcher.Send(new { type = "window", action = "maximize" });
        await launcher.Send(new { type = "window", action = "close" });
        Assert.Equal(["open https://site.test/en/news/patch-notes-2", "minimize", "maximize", "close"], launcher.Shell.Calls);
    }

    [Fact]
    public async Task StatusShowsWhichServerPortsAnswer()
    {
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            using var launcher = new Harness();
            launcher.Config.LoginPort = ((IPEndPoint)open.LocalEndpoint).Port;
            launcher.Config.GamePort = closedPort;
            await launcher.Controller.RefreshStatusAsync();
            var server = launcher.Shell.State.GetProperty("server");
            Assert.Equal("online", server.GetProperty("login").GetString());
            Assert.Equal("offline", server.GetProperty("game").GetString());
        }
        finally
        {
            open.Stop();
        }
    }
}
