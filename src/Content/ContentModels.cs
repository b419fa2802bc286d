namespace L2Launcher.Content;

/// <summary>News / patch-notes entry. Slug is the per-item id;
/// PublishedAt is tz-aware; Body is optional.</summary>
public sealed record NewsItem(
    string Slug,
    string Category,
    DateTimeOffset PublishedAt,
    string Title,
    string Summary,
    string Lang,
    IReadOnlyList<string>? Body = null);

/// <summary>Changelog line.</summary>
public sealed record ChangelogItem(DateTime Date, string Text);

/// <summary>Castle siege entry. NextSiege is null when no date is known;
/// Owner is the owning clan's name, if any.</summary>
public sealed record SiegeItem(string Castle, DateTimeOffset? NextSiege, string? Owner = null);

/// <summary>Clan ranking row.</summary>
public sealed record ClanRank(int Rank, string Name, string Leader, int Level, int Reputation, string Castle);

/// <summary>PvP ranking row.</summary>
public sealed record PvpRank(int Rank, string Name, string ClassName, int Level, int Kills, string Clan);

/// <summary>Olympiad ranking row.</summary>
public sealed record OlympiadRank(int Rank, string Name, string ClassName, int Points);
