/*
 * Outcome of an update attempt: nothing needed, installed, or failed.
 */
namespace L2Launcher.Updating;

public enum UpdateStatus
{
    UpToDate,
    Installed,
    Failed
}
