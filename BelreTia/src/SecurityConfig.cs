/*
 * Stores an optional password as a base64 salt and hash from PBKDF2-SHA256, 32 bytes over 200000
 * iterations. SetPassword takes a fresh 16-byte salt on each call, and Verify rehashes with the
 * stored salt and compares in fixed time.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BelreTia;

/// <summary>An optional password, stored only as a salted PBKDF2-SHA256 hash.</summary>
public sealed class SecurityConfig
{
    private const int Iterations = 200000;

    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public bool Locked { get; set; }

    [JsonIgnore]
    public bool HasPassword => !string.IsNullOrEmpty(PasswordHash) && !string.IsNullOrEmpty(PasswordSalt);

    public void SetPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        PasswordSalt = Convert.ToBase64String(salt);
        PasswordHash = Convert.ToBase64String(Hash(password, salt));
    }

    public void ClearPassword()
    {
        PasswordHash = null;
        PasswordSalt = null;
        Locked = false;
    }

    public bool Verify(string? password)
    {
        // Without both stored fields no input matches, and a null candidate never matches.
        if (!HasPassword || password == null) return false;
        // A hand-edited, non-base64 hash or salt throws FormatException, which counts as a
        // mismatch rather than an error.
        try
        {
            var expected = Convert.FromBase64String(PasswordHash!);
            return CryptographicOperations.FixedTimeEquals(
                Hash(password, Convert.FromBase64String(PasswordSalt!)), expected);
        }
        catch (FormatException) { return false; }
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
