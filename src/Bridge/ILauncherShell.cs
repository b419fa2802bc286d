namespace L2Launcher.Bridge;

/// <summary>
/// The single API surface the UI talks to the launcher host through.
/// </summary>
public interface ILauncherShell
{
    /// <summary>Deliver a JSON message to the UI (the WebView2 → page direction).</summary>
    void Post(string json);

    void OpenUrl(string url);

    void Minimize();

    void ToggleMaximize();

    void Close();
}
