using System.Collections.Generic;
using System.Text.Json;
using L2Launcher.Config;
using L2Launcher.Launch;

namespace L2Launcher.Bridge;

/// <summary>A command the page sent to the launcher.</summary>
public abstract record BridgeCommand;

/// <summary>
/// The window finished loading; push the initial state.
/// </summary>
public sealed record ReadyCommand : BridgeCommand;

/// <summary>
/// Start the game client for the named accounts.
/// </summary>
/// <param name="Accounts">The account names to launch.</param>
public sealed record PlayCommand(IReadOnlyList<string> Accounts) : BridgeCommand;

/// <summary>
/// Bring an already-running client window to the front.
/// </summary>
/// <param name="Account">The account whose window to focus.</param>
public sealed record FocusCommand(string Account) : BridgeCommand;

/// <summary>
/// Remember an account, storing its password.
/// </summary>
/// <param name="Name">The account name.</param>
/// <param name="Password">The password to remember.</param>
public sealed record AddAccountCommand(string Name, string Password) : BridgeCommand
{
    /// <summary>
    /// Describes the command without its password.
    /// </summary>
    public override string ToString() => "AddAccountCommand { Name = " + Name + " }";
}

/// <summary>
/// Forget a remembered account.
/// </summary>
/// <param name="Name">The account name to forget.</param>
public sealed record RemoveAccountCommand(string Name) : BridgeCommand;

/// <summary>
/// Set the content language.
/// </summary>
/// <param name="Language">The language code.</param>
public sealed record SetLanguageCommand(string Language) : BridgeCommand;

/// <summary>
/// Open one of the external links. Only a known id is honored — the
/// launcher never opens a URL the page named.
/// </summary>
/// <param name="Id">The link to open.</param>
/// <param name="Slug">The article path to open. Used with the news link.</param>
public sealed record OpenLinkCommand(string Id, string? Slug) : BridgeCommand;

/// <summary>
/// Control the window.
/// </summary>
/// <param name="Action">The window action to take.</param>
public sealed record WindowCommand(string Action) : BridgeCommand;

/// <summary>
/// Decodes the page's JSON messages.
/// </summary>
public static partial class BridgeParser
{
    /// <summary>
    /// Decodes the page's JSON message. Anything malformed, unknown or missing
    /// its fields is dropped: the page is untrusted, and a bad message must
    /// never reach a launch.
    /// </summary>
    /// <param name="json">The raw message text.</param>
    /// <returns>The decoded command, or null if the message is not a valid command.</returns>
    public static BridgeCommand? Parse(string? json)
    {
        // Null, empty and whitespace-only text never reaches the JSON reader; it is dropped as not
        // a command.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // The document is pooled and disposed at the end of Parse, so every command built below
        // copies out plain strings rather than holding JsonElements.
        using var document = Try(json);
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var root = document.RootElement;
        // A missing or non-string "command" is dropped rather than defaulted, so a number or
        // object in that field can never pick a branch.
        if (!root.TryGetProperty("command", out var name) || name.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        switch (name.GetString())
        {
            case "ready":
                return new ReadyCommand();

            case "play":
                var accounts = Strings(root, "accounts");
                // A play with no usable account names is dropped here, so a PlayCommand always
                // carries at least one name.
                return accounts.Count == 0 ? null : new PlayCommand(accounts);

            case "focus":
                return Text(root, "account") is { } account
                    ? new FocusCommand(account)
                    : null;

            case "addAccount":
                if (Text(root, "account") is not { } added)
                {
                    return null;
                }

                // A missing password becomes an empty string rather than dropping the message; the
                // controller's password check decides whether that is acceptable.
                return new AddAccountCommand(added, Text(root, "password") ?? string.Empty);

            case "removeAccount":
                return Text(root, "account") is { } removed
                    ? new RemoveAccountCommand(removed)
                    : null;

            case "setLanguage":
                return Text(root, "language") is { } language
                    ? new SetLanguageCommand(language)
                    : null;

            case "openLink":
                // The slug is optional and may be null; only the id decides whether the link is
                // honored.
                return Text(root, "id") is { } link
                    ? new OpenLinkCommand(link, Text(root, "slug"))
                    : null;

            case "window":
                return Text(root, "action") is { } action
                    ? new WindowCommand(action)
                    : null;

            // Unknown command names are dropped, never treated as a fallback action.
            default:
                return null;
        }
    }

    private static JsonDocument? Try(string json)
    {
        try
        {
            // Only JsonException is caught; any other failure from the reader propagates to the
            // caller.
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
