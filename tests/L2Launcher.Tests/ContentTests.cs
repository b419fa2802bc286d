using L2Launcher.Content;

namespace L2Launcher.Tests;

public class ContentTests
{
    private static object Feed(string lang, string title) => new
    {
        news = new[] { new { slug = "s-" + lang, category = "event", publishedAt = "2026-12-10T18:00:00Z", title, summary = "Sum", lang } },
        changelog = new[] { new { date = "2026-12-03", text = "Fixed" } },
        sieges = new[] { new { castle = "Giran", nextSiege = "2026-12-20T20:00:00Z", owner = "Wolves" } },
        rankings = new { clans = new[] { new { rank = 1, name = "Wolves", leader = "K", level = 8, reputation = 5, castle = "Giran" } } },
        season = "  Season One  ",
    };

    [Fact]
    public async Task ShowsTheFeedOfTheChosenLanguage()
    {
        using var launcher = new Harness();
        launcher.Http.Json(Harness.ContentUrl + "/en.json", Feed("en", "Festival"));
        launcher.Http.Json(Harness.ContentUrl + "/pt.json", Feed("pt", "Festa"));

        await launcher.Controller.RefreshContentAsync();
        await launcher.Send(new { type = "ready" });
        var state = launcher.Shell.State;
        Assert.False(state.GetProperty("offline").GetBoolean());
        Assert.Equal("Festival", state.GetProperty("news")[0].GetProperty("title").GetString());
        Assert.Equal("2026-12-03", state.GetProperty("changelog")[0].GetProperty("date").GetString());
        Assert.Equal("Wolves", state.GetProperty("sieges")[0].GetProperty("owner").GetString());
        Assert.Equal("Wolves", state.GetProperty("rankings").GetProperty("clans")[0].GetProperty("name").GetString());
        Assert.Equal("Season One", state.GetProperty("season").GetString());

        await launcher.Send(new { type = "setLanguage", lang = "pt" });
        Assert.Equal("Festa", launcher.Shell.State.GetProperty("news")[0].GetProperty("title").GetString());
        Assert.Equal("pt", launcher.Store.Load().Language);
    }

    [Fact]
    public async Task FallsBackToTheBundledNewsWhenTheServiceIsDownOrAnswersGarbage()
    {
        using var launcher = new Harness();
        await launcher.Controller.RefreshContentAsync();
        Assert.True(launcher.Shell.State.GetProperty("offline").GetBoolean());
        Assert.NotEqual(0, launcher.Shell.State.GetProperty("news").GetArrayLength());

        launcher.Http.Bodies[Harness.ContentUrl + "/en.json"] = "<html>"u8.ToArray();
        var snapshot = await new NewsService(new System.Net.Http.HttpClient(launcher.Http), Harness.ContentUrl).LoadAsync("en");
        Assert.True(snapshot.Offline);
        Assert.Equal(NewsFile.Load().Select(n => n.Slug), snapshot.News.Select(n => n.Slug));
    }

    [Fact]
    public void NewsFileKeepsOnlyWellFormedEntries()
    {
        static string Entry(string slug, string category, string date, string title, string body) =>
            $"---\nslug: {slug}\ncategory: {category}\ndate: {date}\ntitle: {title}\n---\n{body}\n";

        var items = NewsFile.Parse(
            Entry("good-one", "fix", "2026-12-01", "Good", "Body line\nsecond line")
            + Entry("Bad-Slug", "fix", "2026-12-01", "Bad slug", "Body")
            + Entry("bad-category", "gossip", "2026-12-01", "Bad category", "Body")
            + Entry("bad-date", "news", "someday", "Bad date", "Body")
            + Entry("no-body", "news", "2026-12-01", "No body", "")
            + Entry("long-body", "news", "2026-12-01", "Long body", new string('x', 401)));

        var item = Assert.Single(items);
        Assert.Equal("good-one", item.Slug);
        Assert.Equal("Body line\nsecond line", item.Summary);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), item.PublishedAt);
    }

    [Fact]
    public void SeasonIsTrimmedAndBounded()
    {
        Assert.Equal("Winter", NewsService.ValidSeason(" Winter "));
        Assert.Null(NewsService.ValidSeason("   "));
        Assert.Null(NewsService.ValidSeason(null));
        Assert.Null(NewsService.ValidSeason(new string('s', 65)));
    }
}
