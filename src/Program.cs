/*
 * Starts the launcher. It reads launcher.config.json from the exe's folder, which is also the
 * client folder, and loads or migrates the stored accounts. It then builds the window and wires a
 * BridgeController from the config, account store, session tracker, news feed, TCP probe and an
 * optional patcher, and runs the message loop. ProbeAsync is the controller's reachability check
 * for a host and port.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using L2Launcher.Accounts;
using L2Launcher.Bridge;
using L2Launcher.Config;
using L2Launcher.Content;
using L2Launcher.Launch;
using L2Launcher.Patching;
using L2Launcher.Security;

namespace L2Launcher;

public static class Program
{
    private const int ProbeTimeoutMilliseconds = 3000;

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The launcher is installed into the game folder: its own folder is the client's.
        var clientFolder = AppDomain.CurrentDomain.BaseDirectory;
        var config = LauncherConfig.Load(Path.Combine(clientFolder, "launcher.config.json"));
        var dataFolder = Path.GetDirectoryName(AccountStore.DefaultPath)!;
        var store = new AccountStore(AccountStore.DefaultPath, new DpapiPasswordProtector());
        var settings = store.LoadOrMigrate(AccountStore.LegacyPaths);

        // The form comes first: it installs the UI SynchronizationContext the controller captures.
        using var form = new LauncherForm(Path.Combine(dataFolder, "WebView2"));
        // One HttpClient with a 30-second timeout serves both the news feed and the patcher. A
        // timed-out request surfaces as TaskCanceledException, which both of them catch.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The same ClientLauncher goes to GameSessions and to the controller, so both work from
        // one clients.json record file.
        var runner = new ClientLauncher(Path.Combine(dataFolder, "clients.json"));
        // An empty PatchUrl passes null in place of a ClientPreparer.
        var controller = new BridgeController(
            config,
            store,
            settings,
            new GameSessions(runner),
            runner,
            new NewsService(http, config.ContentUrl),
            ProbeAsync,
            form,
            line => Trace.WriteLine(line),
            clientFolder,
            config.PatchUrl.Length > 0 ? new ClientPreparer(http, config.PatchUrl, clientFolder, config.ServerHost) : null,
            typeof(Program).Assembly.GetName().Version?.ToString(3) ?? string.Empty);
        form.Attach(controller);
        Application.Run(form);
    }

    /// <summary>Whether a TCP connection to the port opens within a short timeout.</summary>
    public static async Task<bool> ProbeAsync(string host, int port)
    {
        using var client = new TcpClient();
        var connect = client.ConnectAsync(host, port);
        // If the 3000 ms delay finishes first, the pending connect is abandoned and the client is
        // disposed on return. A connect that fails sooner, such as a refused port, reaches the
        // catch below instead.
        if (await Task.WhenAny(connect, Task.Delay(ProbeTimeoutMilliseconds)).ConfigureAwait(false) != connect)
        {
            return false;
        }

        try
        {
            await connect.ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
