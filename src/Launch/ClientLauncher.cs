using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace L2Launcher.Launch;

/// <summary>
/// Finds, checks and starts the game client. Each client it starts is noted in a small record
/// file in the launcher's data folder, so a later launcher finds the ones still running.
/// </summary>
public sealed class ClientLauncher : IProcessRunner
{
    private const int MaxLength = 32;

    private readonly string _recordsPath;

    /// <param name="recordsPath">The record file of started clients.</param>
    public ClientLauncher(string recordsPath) => _recordsPath = recordsPath;

    /// <summary>The client executable, <c>system/l2.exe</c> under the folder, or null when it is not there.</summary>
    public static string? FindClientExe(string folder)
    {
        var exe = ExePath(folder);
        return File.Exists(exe) ? exe : null;
    }

    private static string ExePath(string folder) => Path.Combine(folder, "system", "l2.exe");

    /// <summary>Null when the name can go on the client's command line, else why not.</summary>
    public static string? ValidateAccount(string name) => Validate(name, "Account name");

    /// <summary>Null when the password can go on the client's command line, else why not.</summary>
    public static string? ValidatePassword(string password) => Validate(password, "Password");

    private static string? Validate(string value, string what) =>
        value.Length == 0 ? $"{what} is empty."
        : value.Length > MaxLength ? $"{what} is longer than {MaxLength} characters."
        : value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '"' or '\'' or '=')
            ? $"{what} may not hold blanks, quotes, '=' or control characters."
            : null;

    public IGameProcess Start(string clientExe, string account, string password)
    {
        var process = Process.Start(new ProcessStartInfo(clientExe, $"account={account} password={password}")
        {
            WorkingDirectory = Path.GetDirectoryName(clientExe)!,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("The client did not start.");

        var records = Live().Select(r => r.Record).ToList();
        records.Add(new ClientRecord(process.Id, process.StartTime, account, Path.GetFullPath(clientExe)));
        Directory.CreateDirectory(Path.GetDirectoryName(_recordsPath)!);
        File.WriteAllText(_recordsPath, JsonSerializer.Serialize(records));
        return new GameProcess(process);
    }

    public IReadOnlyList<(string Account, IGameProcess Process)> FindRunning(string clientFolder)
    {
        var exe = Path.GetFullPath(ExePath(clientFolder));
        var found = new List<(string, IGameProcess)>();
        foreach (var (record, process) in Live())
        {
            if (record.Exe == exe)
            {
                found.Add((record.Account, new GameProcess(process)));
            }
            else
            {
                process.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// The recorded clients still running, the same process (by start time) as the one started.
    /// </summary>
    private List<(ClientRecord Record, Process Process)> Live()
    {
        var records = File.Exists(_recordsPath)
            ? JsonSerializer.Deserialize<List<ClientRecord>>(File.ReadAllText(_recordsPath)) ?? []
            : [];
        var live = new List<(ClientRecord, Process)>();
        foreach (var record in records)
        {
            try
            {
                var process = Process.GetProcessById(record.Pid);
                if (!process.HasExited && Math.Abs((process.StartTime - record.Started).TotalSeconds) < 1)
                {
                    live.Add((record, process));
                    continue;
                }

                process.Dispose();
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // Gone: the record is dropped.
            }
        }

        return live;
    }

    private sealed record ClientRecord(int Pid, DateTime Started, string Account, string Exe);
}

/// <summary>A game client process.</summary>
public sealed class GameProcess : IGameProcess
{
    private const int SwRestore = 9;

    private readonly Process _process;

    public GameProcess(Process process)
    {
        _process = process;
        _process.Exited += (_, e) => Exited?.Invoke(this, e);
        _process.EnableRaisingEvents = true;
    }

    public event EventHandler? Exited;

    public bool HasExited => _process.HasExited;

    /// <summary>Restores and raises the client's window; a process without one is left alone.</summary>
    public void BringToFront()
    {
        var window = _process.MainWindowHandle;
        if (window == IntPtr.Zero)
        {
            return;
        }

        ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
    }

    public void Dispose() => _process.Dispose();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
