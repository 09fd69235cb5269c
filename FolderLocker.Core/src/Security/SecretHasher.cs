/*
 * Turns secrets into salted PBKDF2 strings, checks secrets against those strings, and makes
 * human-readable recovery codes. Hash writes "prefix$iterations$base64 salt$base64 key". Verify
 * splits that format, rederives the key with the stored iteration count and key length, and
 * compares the result with the stored key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using FolderLocker.Compat;

namespace FolderLocker.Core.Security;

public static class SecretHasher
{
    /// <summary>
    /// Applies only to new hashes; Verify reads the count from the stored string, so strings made
    /// with another count still verify.
    /// </summary>
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const string Prefix = "pbkdf2-sha256";

    // net472 has no static RandomNumberGenerator.GetBytes, so use an instance.
    private static byte[] NewSalt(int size)
    {
        var data = new byte[size];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(data);
        }

        return data;
    }

    public static string Hash(string secret)
    {
        var salt = NewSalt(SaltSize);

        var hash = Hashing.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, Iterations, KeySize);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string secret, string? stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }

        var parts = stored.Split('$');
        // A null or empty stored value, a wrong field count, an unknown prefix or a non-numeric
        // count returns false instead of attempting a derivation.
        if (parts.Length != 4 || parts[0] != Prefix)
        {
            return false;
        }

        if (!int.TryParse(parts[1], out var iterations))
        {
            return false;
        }

        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        // The output length is taken from the stored key, so a stored key of any length is matched
        // at that length.
        var actual = Hashing.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, iterations, expected.Length);

        return Hashing.FixedTimeEquals(actual, expected);
    }

    /// <summary>A human-readable recovery code, shown once at creation.</summary>
    public static string CreateRecoveryCode()
    {
        // 20 chars from a 32-char set gives ~100 bits.
        const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        var sb = new StringBuilder(24);
        // A dash is added before characters 5, 10 and 15, giving four groups of five, for example
        // ABCDE-FGHJK-LMNPQ-RSTUV, which is 23 characters.
        for (var i = 0; i < 20; i++)
        {
            if (i > 0 && i % 5 == 0)
            {
                sb.Append('-');
            }

            sb.Append(alphabet[Hashing.NextInt(alphabet.Length)]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Removes dashes and spaces and upper-cases the text, so "abcde fghjk-lmnpq rstuv" becomes
    /// "ABCDEFGHJKLMNPQRSTUV".
    /// </summary>
    public static string NormalizeRecoveryCode(string code)
        => code.Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
}
