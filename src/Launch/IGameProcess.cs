namespace L2Launcher.Launch;

/// <summary>A running game client process the launcher started or found already open.</summary>
public interface IGameProcess : IDisposable
{
    /// <summary>
    /// Raised when the game process ends; lets the launcher clear that account's session status.
    /// </summary>
    event EventHandler? Exited;

    bool HasExited { get; }

    void BringToFront();
}

public interface IProcessRunner
{
    /// <summary>
    /// The password is passed in clear, so the caller must unprotect it first.
    /// </summary>
    IGameProcess Start(string clientExe, string account, string password);

    /// <summary>
    /// Game clients already running against <paramref name="clientFolder"/>, with their account.
    /// Lets the launcher reconnect to clients it (or another launcher) started.
    /// </summary>
    IReadOnlyList<(string Account, IGameProcess Process)> FindRunning(string clientFolder);
}
