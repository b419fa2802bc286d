/*
 * Turns a raw message string from the page into a typed bridge command or null. Parse rejects
 * oversize text, parses it with JsonDocument, and requires an object whose "type" is a string of 1
 * to 64 characters. It then switches on that type, and each branch accepts the message only if
 * Only finds no extra or duplicated properties and the Try helpers validate the fields it needs.
 * Allowlists gate languages, window actions and link ids, and JSON, argument and invalid-operation
 * exceptions become null.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace L2Launcher.Bridge;

/// <summary>
/// Parses JavaScript → host bridge messages. Every message is a single JSON object with a known
/// `type`; anything malformed or unknown parses to <c>null</c> and is ignored. Size-capped.
/// </summary>
public static partial class BridgeParser
{
    /// <summary>Languages the launcher supports. Source of truth for settings validation.</summary>
    public static readonly IReadOnlyList<string> Languages = ["en", "pt", "es", "ru"];

    /// <summary>Display links the host may open. A fixed set that maps to configured URLs.</summary>
    private static readonly string[] LinkIds = ["website", "discord", "support", "news"];

    private static readonly string[] WindowActions = ["minimize", "maximize", "close"];

    public const int MaxMessageLength = 16 * 1024;
    private const int MaxStringLength = 64;
    private const int MaxSlugLength = 80;
    private const int MaxPlayAccounts = 10;

    /// <summary>
    /// Matches lowercase letters and digits in segments joined by single hyphens, e.g.
    /// "patch-notes-2" but not "a--b" or "-a"; \z stops a trailing newline from matching, unlike $.
    /// </summary>
    private static readonly Regex Slug = new("^[a-z0-9]+(-[a-z0-9]+)*\\z");

    private static partial Regex SlugPattern();

    private static partial Regex SlugPattern() => Slug;

    public static BridgeCommand? Parse(string json)
    {
        // Length is counted in UTF-16 chars, so a 16,385-char message is refused before any
        // parsing work.
        if (json.Length > MaxMessageLength)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A root that is not an object, such as an array or a bare string, is dropped here.
            if (root.ValueKind != JsonValueKind.Object || !TryString(root, "type", MaxStringLength, out var type))
            {
                return null;
            }

            // Type names match case-sensitively; an unrecognized type falls through to null.
            return type switch
            {
                "ready" => Only(root) ? new ReadyCommand() : null,
                "play" => Only(root, "accounts") && TryStringArray(root, "accounts", out var accounts)
                    ? new PlayCommand(accounts)
                    : null,
                "focus" => Only(root, "account") && TryString(root, "account", MaxStringLength, out var focused)
                    ? new FocusCommand(focused)
                    : null,
                "addAccount" => Only(root, "name", "password")
                    && TryString(root, "name", MaxStringLength, out var name)
                    && TryString(root, "password", MaxStringLength, out var password)
                    ? new AddAccountCommand(name, password)
                    : null,
                "removeAccount" => Only(root, "name") && TryString(root, "name", MaxStringLength, out var removed)
                    ? new RemoveAccountCommand(removed)
                    : null,
                "setLanguage" => Only(root, "lang")
                    && TryString(root, "lang", MaxStringLength, out var lang)
                    && Languages.Contains(lang)
                    ? new SetLanguageCommand(lang)
                    : null,
                "openLink" => ParseOpenLink(root),
                "window" => Only(root, "action")
                    && TryString(root, "action", MaxStringLength, out var action)
                    && WindowActions.Contains(action)
                    ? new WindowCommand(action)
                    : null,
                _ => null
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            // Exception types outside this filter are not caught and reach the caller.
            return null;
        }
    }

    private static OpenLinkCommand? ParseOpenLink(JsonElement root)
    {
        if (!Only(root, "id", "slug")
            || !TryString(root, "id", MaxStringLength, out var id)
            || !LinkIds.Contains(id))
        {
            return null;
        }

        // With no slug, any allowed id opens its plain link; a slug that is present is only
        // accepted for news.
        if (!root.TryGetProperty("slug", out _))
        {
            return new OpenLinkCommand(id, null);
        }

        return id == "news"
            && TryString(root, "slug", MaxSlugLength, out var slug)
            && SlugPattern().IsMatch(slug)
                ? new OpenLinkCommand(id, slug)
                : null;
    }

    /// <summary>
    /// Only rejects extra fields, never missing ones, so callers rely on the Try helpers to check
    /// presence. Duplicate names fail through seen.Add, so
    /// {"type":"focus","account":"a","account":"b"} returns false, and the ordinal set keeps "Name"
    /// distinct from "name".
    /// </summary>
    private static bool Only(JsonElement root, params string[] fields)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return root.EnumerateObject().All(p => seen.Add(p.Name) && (p.Name == "type" || fields.Contains(p.Name)));
    }

    private static bool TryString(JsonElement root, string name, int maxLength, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString()!;
        // Length counts UTF-16 chars, so an empty name, or a 65-char name against the 64 limit,
        // returns false.
        return value.Length > 0 && value.Length <= maxLength;
    }

    private static bool TryBool(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(name, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = element.GetBoolean();
        return true;
    }

    private static bool TryStringArray(JsonElement root, string name, out IReadOnlyList<string> values)
    {
        values = [];
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var length = element.GetArrayLength();
        // Play takes 1 to MaxPlayAccounts (10) names; an empty or 11-item array is refused
        // outright.
        if (length < 1 || length > MaxPlayAccounts)
        {
            return false;
        }

        var collected = new List<string>(length);
        foreach (var item in element.EnumerateArray())
        {
            // A single non-string, empty or over-long item rejects the whole array, and values
            // stays empty.
            if (item.ValueKind is not JsonValueKind.String
                || item.GetString() is not { Length: > 0 and <= MaxStringLength } value)
            {
                return false;
            }

            collected.Add(value);
        }

        values = collected;
        return true;
    }
}
