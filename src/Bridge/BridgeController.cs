using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using L2Launcher.Accounts;
using L2Launcher.Config;
using L2Launcher.Content;
using L2Launcher.Launch;
using L2Launcher.Patching;

namespace L2Launcher.Bridge;

/// <summary>
/// Takes the page's messages apart and does what the launcher is responsible
/// for: launching, refreshing news, remembering accounts. It does no rendering
/// and knows nothing about WebView2 — only the shell does.
/// </summary>
public sealed class BridgeController
{
    /// <summary>
    /// Captured at construction, so the controller must be built on the UI thread for session
    /// change pushes to be marshalled back to it.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly LauncherConfig _config;
    private readonly AccountStore _store;
    private readonly LauncherSettings _settings;
    private readonly GameSessions _sessions;
    private readonly IProcessRunner _runner;
    private readonly IContentSource _content;
    private readonly Func<string, int, Task<bool>> _probe;
    private readonly ILauncherShell _shell;
    private readonly Action<string> _log;
    private readonly string? _clientFolder;
    private readonly ClientPreparer? _preparer;
    private readonly string _version;
    private ContentSnapshot _snapshot = ContentSnapshot.Empty();
    private string? _snapshotLanguage;
    private ServerState _server = ServerState.Unknown;
    private Task<bool>? _prepared;
    private string? _lastState;

    /// <param name="preparer">Prepares the installed client. Null means there is no patch server — the client is then not repaired, only pointed at the configured server.</param>
    public BridgeController(
        LauncherConfig config,
        AccountStore store,
        LauncherSettings settings,
        GameSessions sessions,
        IProcessRunner runner,
        IContentSource content,
        Func<string, int, Task<bool>> probe,
        ILauncherShell shell,
        Action<string> log,
        string? clientFolder,
        ClientPreparer? preparer = null,
        string version = "")
    {
        _config = config;
        _store = store;
        _settings = settings;
        _sessions = sessions;
        _runner = runner;
        _content = content;
        _probe = probe;
        _shell = shell;
        _log = log;
        _clientFolder = clientFolder;
        _preparer = preparer;
        _version = version;
        // Subscribed for the controller's lifetime; there is no matching unsubscribe.
        _sessions.Changed += OnSessionsChanged;
    }

    /// <summary>
    /// Handles one message from the page. Never throws; only a cancelled
    /// operation may unwind this.
    /// </summary>
    /// <param name="json">The raw message text.</param>
    public async Task HandleAsync(string json)
    {
        try
        {
            await HandleCoreAsync(json).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the one exception allowed out; everything else becomes a log line
            // and an "internalError" notice.
            throw;
        }
        catch (Exception exception)
        {
            _log($"{exception.GetType().Name}: {exception.Message}");
            Notify("error", "internalError");
        }
    }

    private async Task HandleCoreAsync(string json)
    {
        switch (BridgeParser.Parse(json))
        {
            case null:
                _log("Dropped an invalid message from the page.");
                return;

            case ReadyCommand:
                // Forced because the page just loaded and has nothing yet, even if the state
                // equals the last one sent.
                PushState(force: true);
                break;

            case PlayCommand play:
                await PlayAsync(play.Accounts).ConfigureAwait(true);
                break;

            case FocusCommand focus:
                // The result of Focus is ignored; focusing an account with no running client does
                // nothing visible.
                _ = _sessions.Focus(focus.Account);
                break;

            case AddAccountCommand add:
                AddAccount(add);
                break;

            case RemoveAccountCommand remove:
                AccountStore.Forget(_settings, remove.Name);
                SaveAndPush();
                break;

            case SetLanguageCommand language:
                // The language string is stored as sent; it is later spliced into the news link
                // path.
                _settings.Language = language.Language;
                SaveAndPush();
                // Saving and pushing first lets the page see the new language at once, before the
                // content for it arrives.
                await RefreshContentAsync().ConfigureAwait(true);
                break;

            case OpenLinkCommand link:
                OpenLink(link);
                break;

            case WindowCommand { Action: "minimize" }:
                _shell.Minimize();
                break;

            case WindowCommand { Action: "maximize" }:
                _shell.ToggleMaximize();
                break;

            // Any window action other than minimize or maximize closes the window.
            case WindowCommand:
                _shell.Close();
                break;
        }
    }

    /// <summary>
    /// Checks the live server and pushes the result.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        try
        {
            // Both probes are started before either is awaited, so the two ports are checked
            // concurrently.
            var loginProbe = _probe(_config.ServerHost, _config.LoginPort);
            var gameProbe = _probe(_config.ServerHost, _config.GamePort);
            var loginOpen = await loginProbe.ConfigureAwait(true);
            var gameOpen = await gameProbe.ConfigureAwait(true);

            _server = new ServerState(
                loginOpen ? "online" : "offline",
                gameOpen ? "online" : "offline",
                null);

            // Adoption runs on every status refresh, so clients started outside this launcher are
            // picked up within one poll.
            AdoptRunningClients();
            PushState(force: false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _log($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Picks up clients that are already running in this folder, so a new
    /// launcher instance tracks them instead of starting a second one. A no-op
    /// when there is no client here.
    /// </summary>
    private void AdoptRunningClients()
    {
        if (_clientFolder is null || ClientLauncher.FindClientExe(_clientFolder) is null)
        {
            return;
        }

        foreach (var (account, process) in _runner.FindRunning(_clientFolder))
        {
            _sessions.Adopt(account, process);
        }
    }

    /// <summary>
    /// Checks the installed client once, at startup. A no-op when there is no
    /// client here.
    /// </summary>
    public async Task PrepareOnStartAsync()
    {
        var clientExe = _clientFolder is null ? null : ClientLauncher.FindClientExe(_clientFolder);
        if (clientExe is null)
        {
            return;
        }

        try
        {
            // The startup check is shared through _prepared, so a play issued while it is still
            // running awaits that same task instead of starting a second one.
            _prepared ??= PrepareClientAsync(clientExe, quiet: true);
            await _prepared.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _log($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Loads the content for the active language and pushes it. A failure keeps
    /// whatever is already shown.
    /// </summary>
    public async Task RefreshContentAsync()
    {
        try
        {
            var language = _settings.Language;
            // The cached snapshot is shown only when the language actually changed and is still
            // current after the load, giving the page something while the live load runs.
            if (_snapshotLanguage != language &&
                await _content.LoadCachedAsync(language).ConfigureAwait(true) is { } cached &&
                language == _settings.Language)
            {
                _snapshot = cached;
                _snapshotLanguage = language;
                PushState(force: false);
            }

            var snapshot = await _content.LoadAsync(language).ConfigureAwait(true);
            // A load for a language the user has already left is thrown away so it cannot
            // overwrite the newer one.
            if (language != _settings.Language)
            {
                return; // The language moved on while this loaded.
            }

            _snapshot = snapshot;
            _snapshotLanguage = language;
            PushState(force: false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _log($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Pushes the current state to the page. Skipped when nothing changed, so
    /// the poll loops can call it freely.
    /// </summary>
    /// <param name="force">Push even if the page already has this state — it just finished loading.</param>
    public void PushState(bool force = false)
    {
        try
        {
            PushStateCore(force);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _log($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    private void OnSessionsChanged()
    {
        // The sessions raise this from whatever thread their process sweep
        // runs on. The state must be read and pushed on the UI thread — that
        // is what keeps "read lastState, decide, post" from racing with the
        // poll loop and pushing two interleavings out of order.
        if (_context is null)
        {
            PushState(force: false);
        }
        else
        {
            _context.Post(_ => PushState(force: false), null);
        }
    }

    private void PushStateCore(bool force)
    {
        var installed = _clientFolder is not null && ClientLauncher.FindClientExe(_clientFolder) is not null;
        var state = StateBuilder.Build(
            _settings,
            account => _store.GetPassword(account) is not null,
            _sessions.StatusOf,
            _server,
            _snapshot,
            installed,
            _config.Links,
            _version);

        // Comparing the serialized state means repeated polls with no change send nothing to the
        // page.
        if (!force && state == _lastState)
        {
            return;
        }

        _lastState = state;
        _shell.Post(state);
    }

    private async Task PlayAsync(IReadOnlyList<string> names)
    {
        var clientExe = _clientFolder is null ? null : ClientLauncher.FindClientExe(_clientFolder);
        if (clientExe is null || _clientFolder is null)
        {
            Notify("error", "clientNotFound");
            return;
        }

        var requests = new List<LaunchRequest>();
        foreach (var name in names)
        {
            var account = AccountStore.Find(_settings, name);
            // Looking up the password only for a found account keeps an unknown name and a missing
            // password on the same notice.
            var password = account is null ? null : _store.GetPassword(account);
            if (account is null || password is null)
            {
                Notify("error", "accountNeedsPassword", ("account", name));
                continue;
            }

            // Malformed input is stopped here.
            var problem = ClientLauncher.ValidateAccount(account.Name)
                       ?? ClientLauncher.ValidatePassword(password);
            if (problem is not null)
            {
                Notify("error", "accountInvalid", ("message", problem));
                continue;
            }

            requests.Add(new LaunchRequest(account.Name, password));
            // The timestamp is set in memory only; it is persisted by the Save just before the
            // sessions start.
            account.LastUsedUtc = DateTimeOffset.UtcNow;
        }

        // When every requested account was rejected, no client check or launch is attempted.
        if (requests.Count == 0)
        {
            return;
        }

        // Check the client now if the startup check never ran, failed or threw.
        if (_prepared is null || (_prepared.IsCompleted && (_prepared.Status != TaskStatus.RanToCompletion || !_prepared.Result)))
        {
            _prepared = PrepareClientAsync(clientExe, quiet: false);
        }

        if (!await _prepared.ConfigureAwait(true))
        {
            return;
        }

        Save();
        // Individual start failures are reported per account; the others still launch.
        var outcome = await _sessions.PlayAsync(clientExe, _clientFolder, requests).ConfigureAwait(true);
        foreach (var failed in outcome.Failed)
        {
            Notify("error", "startFailed", ("account", failed));
        }

        PushState(force: false);
    }

    /// <summary>
    /// Brings the installed client up to date with the server.
    /// </summary>
    /// <param name="clientExe">The client executable.</param>
    /// <param name="quiet">True for the startup check, which reports problems itself rather than as notices.</param>
    private async Task<bool> PrepareClientAsync(string clientExe, bool quiet)
    {
        if (_preparer is null)
        {
            // No patch server to ask, so there is nothing to repair — make sure
            // the server address in l2.ini is still the configured one.
            try
            {
                // Failures writing the ini are caught only for the listed I/O and data errors;
                // anything else reaches HandleAsync's catch-all.
                ClientConfig.ApplyServerAddress(ClientConfig.IniPathFor(clientExe), _config.ServerHost);
                return true;
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException
                                                        or System.IO.InvalidDataException or ArgumentException)
            {
                _log($"Could not write l2.ini: {exception.Message}");
                if (!quiet)
                {
                    Notify("error", "iniWriteFailed");
                }

                return false;
            }
        }

        // Announce every check, not only the ones that find work.
        _shell.Post(StateBuilder.BuildProgress(0, 1, "checking"));

        var progress = new Progress<PatchProgress>(
            p => _shell.Post(StateBuilder.BuildProgress(p.Done, p.Total, p.Stage)));

        var outcome = await _preparer
            .PrepareAsync(progress)
            .ConfigureAwait(true);

        // Any status other than these three counts as ready, so statuses added later launch by
        // default.
        var ready = outcome.Status
                    is not (PrepareStatus.UnsupportedClient or PrepareStatus.OutdatedClient or PrepareStatus.Failed);
        // A failed check ends on "patching" rather than "verified", so the page never shows a
        // client it could not confirm.
        _shell.Post(StateBuilder.BuildProgress(1, 1, ready ? "verified" : "patching"));

        switch (outcome.Status)
        {
            case PrepareStatus.UnsupportedClient:
                if (!quiet)
                {
                    Notify("error", "clientUpdating");
                }

                return false;

            case PrepareStatus.OutdatedClient:
                if (!quiet)
                {
                    Notify("error", "clientOutdated");
                }

                return false;

            case PrepareStatus.Failed:
                _log($"Could not prepare the client: {outcome.Message}");
                if (!quiet)
                {
                    // The Failed status is assumed to carry a message; the null-forgiving operator
                    // passes it through unchecked.
                    Notify("error", "patchFailed", ("message", outcome.Message!));
                }

                return false;

            default:
                return true;
        }
    }

    private void AddAccount(AddAccountCommand add)
    {
        // Validated before it is stored: a remembered password is what feeds
        // the command line, so one the client would misread may not be kept
        // or offered again.
        var problem = ClientLauncher.ValidateAccount(add.Name)
                   ?? ClientLauncher.ValidatePassword(add.Password);
        // Nothing is stored when either check fails, so the store never holds a pair the launch
        // path would reject.
        if (problem is not null)
        {
            Notify("error", "accountInvalid", ("message", problem));
            return;
        }

        _store.Remember(_settings, add.Name, add.Password);
        SaveAndPush();
    }

    private void OpenLink(OpenLinkCommand link)
    {
        // Only known ids open anything. The page says what it wants to show,
        // not what to load.
        var website = _config.Links.Website.TrimEnd('/');
        // Unknown ids map to an empty URL, which opens nothing; the page never supplies the
        // address itself.
        var url = link.Id switch
        {
            "website" => _config.Links.Website,
            "discord" => _config.Links.Discord,
            "support" => _config.Links.Support,
            "news" => website.Length > 0
                ? $"{website}/{_settings.Language}/news{(link.Slug is null ? string.Empty : "/" + link.Slug)}"
                : string.Empty,
            _ => string.Empty,
        };

        if (url.Length > 0)
        {
            _shell.OpenUrl(url);
        }
    }

    private void SaveAndPush()
    {
        Save();
        PushState(force: false);
    }

    private void Save()
    {
        try
        {
            _store.Save(_settings);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into a "saveFailed" notice; other failures
            // propagate to the caller.
            _log($"Could not save settings: {exception.Message}");
            Notify("error", "saveFailed");
        }
    }

    /// <summary>
    /// Duplicate argument names would make ToDictionary throw, so each call must pass distinct
    /// names.
    /// </summary>
    private void Notify(string level, string key, params (string Name, string Value)[] args) =>
        _shell.Post(StateBuilder.BuildNotice(
            new Notice(level, key, args.ToDictionary(a => a.Name, a => a.Value))));
}
