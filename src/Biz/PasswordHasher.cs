/*
 * Derives salted PBKDF2-SHA256 hashes of passwords and checks a password against a stored hash.
 * HashPassword draws a fresh random 16-byte salt, derives a 32-byte key, and stores salt and key
 * as two Base64 fields joined by a colon. VerifyPassword splits that string, derives again with
 * the same salt and settings, and compares the two keys.
 */
using System.Security.Cryptography;

namespace TorroZo.Services.Platform.Biz;

public class PasswordHasher : IPasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// The stored string records none of Iterations, KeySize or the algorithm, so changing any of
    /// them makes every hash already stored fail verification.
    /// </summary>
    private const int Iterations = 100000;
    private const char Delimiter = ':';

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

        return $"{Convert.ToBase64String(salt)}{Delimiter}{Convert.ToBase64String(hash)}";
    }

    public bool VerifyPassword(string password, string hashedPassword)
    {
        var parts = hashedPassword.Split(Delimiter);
        // Base64 text never contains ':', so a value made by HashPassword splits into exactly two
        // parts; any other count returns false.
        if (parts.Length != 2) return false;

        var salt = Convert.FromBase64String(parts[0]);
        var hash = Convert.FromBase64String(parts[1]);

        var computedHash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

        return computedHash.Length == hash.Length && computedHash.SequenceEqual(hash);
    }
}
