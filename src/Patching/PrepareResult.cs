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
