namespace L2Launcher.Content;

public interface IContentSource
{
    Task<ContentSnapshot> LoadAsync(string lang, CancellationToken cancellationToken);

    /// <summary>
    /// The last-known feed, if one was kept; null otherwise. Optional (default
    /// null).
    /// </summary>
    Task<ContentSnapshot?> LoadCachedAsync(string lang, CancellationToken cancellationToken)
        => Task.FromResult<ContentSnapshot?>(null);
}
