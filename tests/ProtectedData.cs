// Test-only pass-through for DPAPI, which does not run on Linux: the tests compile Account.cs
// against it instead of the System.Security.Cryptography.ProtectedData package.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => (byte[])encryptedData.Clone();
}
