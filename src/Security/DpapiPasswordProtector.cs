using System.Security.Cryptography;
using System.Text;

namespace L2Launcher.Security;

/// <summary>
/// Protects passwords with DPAPI for the current user; the result is Base64 text.
/// </summary>
public sealed class DpapiPasswordProtector : IPasswordProtector
{
    public string Protect(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedPassword) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
}
