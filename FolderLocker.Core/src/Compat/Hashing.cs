using System;
using System.Security.Cryptography;

namespace FolderLocker.Compat;

/// <summary>The hashing and random helpers the store and the secret hasher build on.</summary>
public static class Hashing
{
    /// <summary>PBKDF2 with HMAC-SHA256.</summary>
    public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, int length)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length);

    /// <summary>Compares in time that does not depend on where the inputs differ.</summary>
    public static bool FixedTimeEquals(byte[] left, byte[] right)
        => CryptographicOperations.FixedTimeEquals(left, right);

    /// <summary>A cryptographically random integer in [0, <paramref name="toExclusive"/>).</summary>
    public static int NextInt(int toExclusive) => RandomNumberGenerator.GetInt32(toExclusive);

    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    /// <summary>Lower-case hexadecimal text of the bytes.</summary>
    public static string ToHex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
}
