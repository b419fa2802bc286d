using System.Globalization;
using System.Text.Json;
using L2Launcher.Accounts;
using L2Launcher.Config;
using L2Launcher.Content;
using L2Launcher.Launch;

namespace L2Launcher.Bridge;

/// <summary>
/// Live game-server figures pushed in the state.
/// </summary>
public sealed record ServerState(string Login, string Game, int? Players)
{
    public static readonly ServerState Unknown = new("unknown", "unknown", null);
}

/// <summary>
/// One line queued for the UI's notice bar: a severity (<c>success</c>, <c>warning</c> or
/// <c>error</c>) and a key into the launcher's strings. Args let a key carry host-side detail
/// (a filename, a count) the UI can't know on its own.
/// </summary>
public sealed record Notice(string Level, string Key, IReadOnlyDictionary<string, string>? Args = null);

/// <summary>
/// Builds the JSON state pushed to the UI. Never includes a password — only whether one is
/// saved — so the state is safe to hold in memory and send on every change.
/// </summary>
public static class StateBuilder
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Build(
        LauncherSettings settings,
        Func<SavedAccount, bool> hasPassword,
        Func<string, SessionStatus> statusOf,
        ServerState server,
        ContentSnapshot content,
        bool clientFolderOk,
        LauncherLinks links,
        string version = "")
    {
        // Saved accounts, most recently used first; a game that's starting or running shows its
        // session status instead of a password status.
        var accounts = settings.Accounts.OrderByDescending(a => a.LastUsedUtc).Select(account =>
        {
            // Session status wins over password status, so a running account shows "inGame" even
            // with no saved password.
            var status = statusOf(account.Name);
            var saved = hasPassword(account);
            var pwd = status switch
            {
                SessionStatus.Starting => "starting",
                SessionStatus.InGame => "inGame",
                _ => saved ? "ready" : "noPassword"
            };
            // Only the boolean reaches the UI; ProtectedPassword is never read here.
            return new { name = account.Name, hasPassword = saved, pwd };
        });

        // `offline` lets the UI suppress the green "launch ready" dot while the content service
        // is unreachable — otherwise an offline launcher reads as armed and live.
        return JsonSerializer.Serialize(
            new
            {
                type = "state",
                version,
                lang = settings.Language,
                server = new { login = server.Login, game = server.Game, players = server.Players },
                accounts,
                news = content.News.Select(n => new
                {
                    slug = n.Slug,
                    category = n.Category,
                    publishedAt = n.PublishedAt,
                    title = n.Title,
                    summary = n.Summary,
                    body = n.Body ?? Array.Empty<string>(),
                    lang = n.Lang
                }),
                changelog = content.Changelog.Select(c =>
                    new { date = c.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), text = c.Text }),
                sieges = content.Sieges.Select(s => new { castle = s.Castle, next = s.NextSiege, owner = s.Owner }),
                rankings = content.Rankings ?? ContentRankings.Empty,
                offline = content.Offline,
                season = NewsService.ValidSeason(content.Season),
                clientFolderOk,
                links = new { website = links.Website.Length > 0, discord = links.Discord.Length > 0, support = links.Support.Length > 0 }
            },
            JsonOptions);
    }

    /// <summary>
    /// Web defaults give camelCase names, matching the anonymous objects' lowercase fields.
    /// </summary>
    public static string BuildProgress(int done, int total, string stage = "patching") =>
        JsonSerializer.Serialize(new { type = "progress", done, total, stage }, JsonOptions);

    public static string BuildNotice(Notice notice) =>
        JsonSerializer.Serialize(
            new { type = "notice", level = notice.Level, key = notice.Key, args = notice.Args ?? new Dictionary<string, string>() },
            JsonOptions);
}
