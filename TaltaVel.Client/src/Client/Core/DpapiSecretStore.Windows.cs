using System.Security.Cryptography;

namespace TaltaVel.Client.Core;

/// <summary>DPAPI for the current Windows user: another account, or another machine, cannot read them.</summary>
public sealed partial class DpapiSecretStore
{
    private static byte[] Protect(byte[] secret) => ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] protectedBytes)
        => ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
}
