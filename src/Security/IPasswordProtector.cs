/*
 * Reversible password encryption: Unprotect turns Protect's output back into the password.
 */
namespace L2Launcher.Security;

public interface IPasswordProtector
{
    string Protect(string password);

    string Unprotect(string protectedPassword);
}
