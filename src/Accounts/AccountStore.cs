using System.Text.Json;
using System.Text.Json.Serialization;
using L2Launcher.Bridge;
using L2Launcher.Security;

namespace L2Launcher.Accounts;

public sealed class SavedAccount
{
    /// <summary>The account's login name.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// Host-encrypted password. Never sent to the UI.
    /// </summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>When this account was last signed in with — drives most-recently-used order.</summary>
    public DateTimeOffset LastUsedUtc { get; set; }
}

public sealed class LauncherSettings
{
    public string Language { get; set; } = "en";

    public List<SavedAccount> Accounts { get; set; } = [];
}

/// <summary>
/// Launcher settings persisted as JSON at <c>%AppData%\Ironveil\launcher.json</c>. On first
/// run it picks up the settings an earlier release left behind so existing accounts and
/// passwords carry over.
/// </summary>
public sealed class AccountStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string filePath;
    private readonly IPasswordProtector protector;

    public AccountStore(string filePath, IPasswordProtector protector)
    {
        this.filePath = filePath;
        this.protector = protector;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Elratra", "launcher.json");

    /// <summary>Pre-rename data folders, most recent first.</summary>
    public static string[] LegacyPaths =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelrotia", "launcher.json"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "L2_SyveNia_Throne", "launcher.json")
    ];

    public LauncherSettings LoadOrMigrate(params string[] legacyPaths)
    {
        // Takes the first existing legacy file in the order given, so callers should pass the most
        // recent first.
        var source = Array.Find(legacyPaths, File.Exists);
        // Migration only happens when no current file exists, so it never overwrites current
        // settings.
        if (!File.Exists(filePath) && source is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // The legacy file is copied, not moved, leaving the old release's data in place.
            File.Copy(source, filePath);
        }

        return Load();
    }

    /// <summary>
    /// Names match case-insensitively, so "Hero" and "hero" are one account.
    /// </summary>
    public static SavedAccount? Find(LauncherSettings settings, string name) =>
        settings.Accounts.Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    public LauncherSettings Load()
    {
        if (!File.Exists(filePath))
        {
            return new LauncherSettings();
        }

        try
        {
            // A JSON literal null deserializes to null and becomes fresh settings like a missing
            // file.
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(filePath), JsonOptions)
                ?? new LauncherSettings();

            // An unrecognized or missing stored language falls back to English.
            if (!BridgeParser.Languages.Contains(settings.Language))
            {
                settings.Language = "en";
            }

            return settings;
        }
        catch (JsonException)
        {
            return new LauncherSettings();
        }
    }

    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        // Write fully to a temp file then move into place, so an interrupted write can
        // never leave launcher.json truncated (which would reset every setting).
        var tempPath = filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        // overwrite: true replaces the existing file in one step; without it the move fails once
        // launcher.json exists.
        File.Move(tempPath, filePath, overwrite: true);
    }

    /// <summary>
    /// Changes only the in-memory settings; the caller must call Save to persist.
    /// </summary>
    public void Remember(LauncherSettings settings, string name, string password)
    {
        var entry = Find(settings, name);
        if (entry is null)
        {
            entry = new SavedAccount { Name = name };
            settings.Accounts.Add(entry);
        }

        // An empty password clears any saved one instead of protecting an empty string.
        entry.ProtectedPassword = string.IsNullOrEmpty(password) ? null : protector.Protect(password);

        // Most recently used first — the order the UI lists accounts in.
        entry.LastUsedUtc = DateTimeOffset.UtcNow;
    }

    public string? GetPassword(SavedAccount account)
    {
        if (account.ProtectedPassword is null)
        {
            return null;
        }

        try
        {
            // A password that can no longer be decrypted is treated as not saved rather than
            // failing the launch flow.
            return protector.Unprotect(account.ProtectedPassword);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            return null;
        }
    }

    public static void Forget(LauncherSettings settings, string name) =>
        settings.Accounts.RemoveAll(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
}
