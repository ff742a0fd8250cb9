/*
 * Protects a saved connection password with Windows DPAPI for the current user and returns it as
 * Base64 text, and Decrypt reverses this. Both directions derive the same extra entropy from the
 * machine's MachineGuid and the connection identity. A value therefore decrypts only for the same
 * Windows user, the same MachineGuid and the identical identity string that was passed to Encrypt.
 * The intermediate byte arrays are zeroed in finally blocks once the result string has been
 * produced.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DorviTia.Services;

public sealed class EncryptedCredentialService
{
    public string Encrypt(string password, string connectionIdentity)
    {
        byte[] plaintext = Encoding.UTF8.GetBytes(password);
        byte[] entropy = BuildEntropy(connectionIdentity);
        try
        {
            // A CryptographicException from DPAPI is rethrown below as InvalidOperationException,
            // and the original is kept as the inner exception.
            byte[] encrypted = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Convert.ToBase64String(encrypted);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException("Windows could not encrypt this connection credential for the current user and machine.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    public string Decrypt(string encryptedPassword, string connectionIdentity)
    {
        // Decoding happens before the try, so malformed Base64 surfaces as FormatException rather
        // than the wrapped InvalidOperationException.
        byte[] ciphertext = Convert.FromBase64String(encryptedPassword);
        byte[] entropy = BuildEntropy(connectionIdentity);
        try
        {
            byte[] plaintext = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(plaintext);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException("This credential cannot be decrypted for the current Windows user, machine, and connection.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    private static byte[] BuildEntropy(string identity)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string machine = key?.GetValue("MachineGuid")?.ToString()
            ?? throw new InvalidOperationException("Windows MachineGuid is unavailable; credentials cannot be saved securely.");
        // Hashing gives 32 bytes of entropy whatever the identity length. Changing the prefix, the
        // separators or the identity makes earlier ciphertexts undecryptable.
        return SHA256.HashData(Encoding.UTF8.GetBytes($"DorviTia|{machine}|{identity}"));
    }
}
