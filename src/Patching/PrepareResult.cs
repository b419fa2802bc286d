namespace L2Launcher.Patching;

/// <summary>
/// Outcome of getting the game client ready to launch; only Ready means launching may go ahead.
/// </summary>
public enum PrepareStatus
{
    Ready,
    UnsupportedClient,
    OutdatedClient,
    Failed
}

public enum ExePatchState
{
    AlreadyPatched,
    Patched
}

/// <summary>
/// What getting the client ready came to; Message says why when it failed.
/// </summary>
public sealed record PrepareResult(PrepareStatus Status, string? Message = null);

/// <summary>
/// How far the client check has got: Done of Total files, in the stage "checking" or "patching".
/// </summary>
public sealed record PatchProgress(int Done, int Total, string Stage);
