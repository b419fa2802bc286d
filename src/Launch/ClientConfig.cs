namespace L2Launcher.Launch;

/// <summary>The client's own settings file, <c>l2.ini</c>, a plain-text ini beside the exe.</summary>
public static class ClientConfig
{
    private const string ServerAddr = "ServerAddr";

    public static string IniPathFor(string clientExe) => Path.Combine(Path.GetDirectoryName(clientExe)!, "l2.ini");

    /// <summary>Points the client at <paramref name="host"/>: sets the ServerAddr line, or adds it, keeping every other line.</summary>
    public static void ApplyServerAddress(string iniPath, string host)
    {
        var lines = File.ReadAllLines(iniPath).ToList();
        var line = $"{ServerAddr}={host}";
        var index = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(ServerAddr, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            lines.Add(line);
        }
        else
        {
            lines[index] = line;
        }

        File.WriteAllLines(iniPath, lines);
    }
}
