/*
 * Per-account game session states shown in the UI, plus Ver413Key values.
 */
namespace L2Launcher.Launch;

public enum SessionStatus
{
    Ready,
    Starting,
    InGame
}

public enum Ver413Key
{
    Community,
    Official
}
