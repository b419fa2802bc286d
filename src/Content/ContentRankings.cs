/*
 * Groups the clan, PvP and Olympiad ranking lists into one immutable record, with a shared
 * all-empty instance.
 */
namespace L2Launcher.Content;

public sealed record ContentRankings(
    IReadOnlyList<ClanRank> Clans,
    IReadOnlyList<PvpRank> Pvp,
    IReadOnlyList<OlympiadRank> Olympiad)
{
    public static readonly ContentRankings Empty = new(Array.Empty<ClanRank>(), Array.Empty<PvpRank>(), Array.Empty<OlympiadRank>());
}
