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
