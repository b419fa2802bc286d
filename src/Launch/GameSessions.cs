namespace L2Launcher.Launch;

/// <summary>One account to start the client for, with its password in clear.</summary>
public sealed record LaunchRequest(string Account, string Password);

/// <summary>The result of a play: the accounts whose client could not be started.</summary>
public sealed record PlayOutcome(IReadOnlyList<string> Failed);

/// <summary>
/// The game clients this launcher tracks, one per account, and their status.
/// </summary>
public sealed class GameSessions
{
    private readonly IProcessRunner _runner;
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public GameSessions(IProcessRunner runner) => _runner = runner;

    /// <summary>Raised on every status change, from whichever thread made it.</summary>
    public event Action? Changed;

    public SessionStatus StatusOf(string account)
    {
        lock (_gate)
        {
            return _sessions.TryGetValue(account, out var session) ? session.Status : SessionStatus.Ready;
        }
    }

    /// <summary>Starts the client for each account that has none running yet.</summary>
    public async Task<PlayOutcome> PlayAsync(string clientExe, string clientFolder, IReadOnlyList<LaunchRequest> requests)
    {
        foreach (var (account, process) in _runner.FindRunning(clientFolder))
        {
            Adopt(account, process);
        }

        var failed = new List<string>();
        foreach (var request in requests)
        {
            lock (_gate)
            {
                if (_sessions.ContainsKey(request.Account))
                {
                    continue;
                }

                _sessions[request.Account] = new Session(SessionStatus.Starting, null);
            }

            Changed?.Invoke();
            try
            {
                var process = await Task.Run(() => _runner.Start(clientExe, request.Account, request.Password)).ConfigureAwait(false);
                lock (_gate)
                {
                    _sessions[request.Account] = new Session(SessionStatus.InGame, process);
                }

                Watch(request.Account, process);
            }
            catch (Exception)
            {
                lock (_gate)
                {
                    _sessions.Remove(request.Account);
                }

                failed.Add(request.Account);
                Changed?.Invoke();
            }
        }

        return new PlayOutcome(failed);
    }

    /// <summary>Brings the account's client forward; false when none is tracked.</summary>
    public bool Focus(string account)
    {
        IGameProcess? process;
        lock (_gate)
        {
            process = _sessions.TryGetValue(account, out var session) ? session.Process : null;
        }

        process?.BringToFront();
        return process is not null;
    }

    /// <summary>Tracks a client found running; one for an account already tracked is disposed.</summary>
    public void Adopt(string account, IGameProcess process)
    {
        lock (_gate)
        {
            if (_sessions.ContainsKey(account))
            {
                process.Dispose();
                return;
            }

            _sessions[account] = new Session(SessionStatus.InGame, process);
        }

        Watch(account, process);
    }

    private void Watch(string account, IGameProcess process)
    {
        process.Exited += (_, _) => OnExited(account, process);
        Changed?.Invoke();
        if (process.HasExited)
        {
            OnExited(account, process);
        }
    }

    private void OnExited(string account, IGameProcess process)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(account, out var session) || session.Process != process)
            {
                return;
            }

            _sessions.Remove(account);
        }

        process.Dispose();
        Changed?.Invoke();
    }

    private sealed record Session(SessionStatus Status, IGameProcess? Process);
}
