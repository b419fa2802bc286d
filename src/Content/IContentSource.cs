namespace L2Launcher.Content;

public interface IContentSource
{
    /// <summary>
    /// Loads the feed for lang, as opposed to a kept copy.
    /// </summary>
    Task<ContentSnapshot> LoadAsync(string lang, CancellationToken cancellationToken = default);

    /// <summary>
    /// The last-known feed, if one was kept; null otherwise.
    /// </summary>
    Task<ContentSnapshot?> LoadCachedAsync(string lang, CancellationToken cancellationToken = default);
}
