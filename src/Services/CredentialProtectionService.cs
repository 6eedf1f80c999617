/*
 * Encrypts and decrypts strings with Windows DPAPI tied to the current user account, adding fixed
 * entropy bytes and storing the ciphertext as Base64. Empty input stays empty in both directions.
 */
using System.Security.Cryptography;
using System.Text;

namespace JALLETO.App.Services;

public static class CredentialProtectionService
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes; changing them leaves earlier stored
    /// values unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JALLETO.EmailAccount.v1");

    public static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }

        // Bad Base64, another user's data or different entropy all come back as an empty string,
        // the same result as an empty stored value.
        try
        {
            var protectedBytes = Convert.FromBase64String(protectedText);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }
}
