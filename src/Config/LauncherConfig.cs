using System.Text.Json;

namespace L2Launcher.Config;

/// <summary>
/// The launcher's settings, read from <c>launcher.config.json</c> beside the exe.
/// </summary>
public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string ServerHost { get; set; } = string.Empty;

    public int LoginPort { get; set; }

    public int GamePort { get; set; }

    /// <summary>Base address of the content service; the feed is <c>{ContentUrl}/{lang}.json</c>.</summary>
    public string ContentUrl { get; set; } = string.Empty;

    /// <summary>Base address of the patch server; empty when there is none.</summary>
    public string PatchUrl { get; set; } = string.Empty;

    public LauncherLinks Links { get; set; } = new();

    public static LauncherConfig Load(string path) =>
        JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions) ?? new LauncherConfig();
}

/// <summary>
/// The external links the page may ask to open; an empty one is not shown.
/// </summary>
public sealed class LauncherLinks
{
    public string Website { get; set; } = string.Empty;

    public string Discord { get; set; } = string.Empty;

    public string Support { get; set; } = string.Empty;
}
