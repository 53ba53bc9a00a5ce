/*
 * Keeps the SQL connection string in a file in the service data folder, encrypted with Windows
 * DPAPI at machine scope plus a fixed entropy value. TryRead decrypts it and also accepts a second
 * entropy value, re-saving such files with the first. Save writes the file readable only by
 * LocalSystem, Administrators and the current account. TryRead returns null instead of throwing
 * when not on Windows, when the file is missing or blank, and on access, crypto or I/O errors.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Valralin.TallySync.Service;

internal static class SecretStore
{
    private static readonly byte[] Entropy = "Valralin.TallySync.Sql.v1"u8.ToArray();

    private static readonly byte[] LegacyEntropy = "GalvoDor.TallySync.Sql.v1"u8.ToArray();

    public static string FilePath => Path.Combine(ServicePaths.DataFolder, "sql.dat");

    public static string? TryRead()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            var plain = Unprotect(File.ReadAllBytes(FilePath), Entropy, LegacyEntropy, out var legacy);
            var text = Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            if (legacy)
            {
                // Re-encrypts with the primary entropy so later reads succeed on the first
                // attempt; if this save fails with an access or I/O error, the handler below makes
                // the whole read return null.
                Save(text);
            }
            return text;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or CryptographicException or IOException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public static void Save(string connectionString)
    {
        Directory.CreateDirectory(ServicePaths.DataFolder);

        var plain = Encoding.UTF8.GetBytes(connectionString);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        CryptographicOperations.ZeroMemory(plain);

        // The temporary file is encrypted and restricted before a single move replaces the real
        // file, so readers see either the old or the new content.
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, cipher);
        new FileInfo(temp).SetAccessControl(OwnerOnlySecurity());
        File.Move(temp, FilePath, overwrite: true);
    }

    [SupportedOSPlatform("windows")]
    internal static byte[] Unprotect(byte[] cipher, byte[] entropy, byte[] legacyEntropy, out bool legacy)
    {
        try
        {
            legacy = false;
            // Any CryptographicException here triggers the second attempt; if that also fails, its
            // exception reaches the caller.
            return ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            legacy = true;
            return ProtectedData.Unprotect(cipher, legacyEntropy, DataProtectionScope.LocalMachine);
        }
    }

    [SupportedOSPlatform("windows")]
    internal static FileSecurity OwnerOnlySecurity()
    {
        var security = new FileSecurity();
        // Drops inherited rules so only the explicit entries below grant access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var trusted = new List<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null)
        };

        var current = WindowsIdentity.GetCurrent().User;
        // The current account is added only when it is not already LocalSystem or Administrators.
        if (current != null && !trusted.Contains(current))
        {
            trusted.Add(current);
        }

        foreach (var sid in trusted)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl, AccessControlType.Allow));
        }

        return security;
    }
}
