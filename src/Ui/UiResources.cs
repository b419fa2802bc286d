namespace L2Launcher.Ui;

/// <summary>
/// Serves the page, embedded in the launcher, for the synthetic origin <c>https://app.elratra/</c>.
/// </summary>
public static class UiResources
{
    private const string Origin = "https://app.elratra/";

    private static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
    };

    /// <summary>The body and type of the embedded file the address names; false for anything else.</summary>
    public static bool TryGet(string uri, out byte[] body, out string mime)
    {
        body = [];
        mime = string.Empty;
        var path = uri.StartsWith(Origin, StringComparison.Ordinal) ? new Uri(uri).AbsolutePath : string.Empty;
        if (!Mimes.TryGetValue(Path.GetExtension(path), out var type))
        {
            return false;
        }

        using var stream = typeof(UiResources).Assembly.GetManifestResourceStream("ui" + path);
        if (stream is null)
        {
            return false;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        body = copy.ToArray();
        mime = type;
        return true;
    }
}
