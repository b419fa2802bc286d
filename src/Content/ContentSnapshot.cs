/*
 * Bundles the news, changelog and siege lists with an offline flag, plus optional rankings and
 * season.
 */
namespace L2Launcher.Content;

public sealed record ContentSnapshot(
    IReadOnlyList<NewsItem> News,
    IReadOnlyList<ChangelogItem> Changelog,
    IReadOnlyList<SiegeItem> Sieges,
    bool Offline,
    ContentRankings? Rankings = null,
    string? Season = null)
{
    /// <summary>
    /// Builds a snapshot with three empty lists and leaves Rankings and Season null.
    /// </summary>
    public static ContentSnapshot Empty(bool offline = false) => new(
        Array.Empty<NewsItem>(),
        Array.Empty<ChangelogItem>(),
        Array.Empty<SiegeItem>(),
        offline);
}
