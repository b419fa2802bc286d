using System.Net.Http;
using System.Text.Json;

namespace L2Launcher.Content;

/// <summary>
/// Loads the content feed, <c>{contentUrl}/{lang}.json</c>, from the content service. When the
/// service can't be reached or answers garbage, the snapshot is offline and holds the bundled news.
/// </summary>
public sealed class NewsService : IContentSource
{
    private const int MaxSeasonLength = 64;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _contentUrl;

    public NewsService(HttpClient http, string contentUrl)
    {
        _http = http;
        _contentUrl = contentUrl.TrimEnd('/');
    }

    public async Task<ContentSnapshot> LoadAsync(string lang, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync($"{_contentUrl}/{lang}.json", cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var feed = JsonSerializer.Deserialize<Feed>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions)
                ?? throw new JsonException("The feed is empty.");
            return new ContentSnapshot(
                feed.News ?? [], feed.Changelog ?? [], feed.Sieges ?? [], false, feed.Rankings, feed.Season);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or NotSupportedException
                                              or InvalidOperationException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return ContentSnapshot.Empty(offline: true) with { News = NewsFile.Load() };
        }
    }

    /// <summary>No feed is kept between runs.</summary>
    public Task<ContentSnapshot?> LoadCachedAsync(string lang, CancellationToken cancellationToken = default) =>
        Task.FromResult<ContentSnapshot?>(null);

    /// <summary>The season label to show: trimmed, non-empty and at most 64 characters, else null.</summary>
    public static string? ValidSeason(string? season) =>
        season?.Trim() is { Length: > 0 and <= MaxSeasonLength } trimmed ? trimmed : null;

    private sealed record Feed(
        List<NewsItem>? News,
        List<ChangelogItem>? Changelog,
        List<SiegeItem>? Sieges,
        ContentRankings? Rankings,
        string? Season);
}
