using System.Security.Cryptography;

namespace UndergroundTool2.Core.Security;

/// <summary>
/// Checks a typed password against a stored <see cref="ServicePasswordConfig"/>.
/// </summary>
/// <remarks>
/// This can only ever tell you "yes" or "no"; the password cannot be read off the config.
/// </remarks>
public sealed class ServicePasswordVerifier
{
    private readonly ServicePasswordConfig _config;

    public ServicePasswordVerifier(ServicePasswordConfig config)
    {
        _config = config;
    }

    /// <summary>True when <paramref name="password"/> is the password the config was made from.</summary>
    public bool Verify(string password)
    {
        // A null or empty password is rejected before any hashing is done.
        if (string.IsNullOrEmpty(password))
            return false;

        // A salt or hash that is not base64, as the placeholders of a build without a service password are, matches
        // no password.
        if (!IsBase64(_config.SaltBase64) || !IsBase64(_config.HashBase64))
            return false;

        var salt = Convert.FromBase64String(_config.SaltBase64);
        var expected = Convert.FromBase64String(_config.HashBase64);

        // Deriving exactly as many bytes as the stored hash makes the two arrays the same length
        // for the comparison. A different salt, iteration count or password yields different
        // bytes.
        var derived = Rfc2898DeriveBytes.Pbkdf2(password, salt, _config.Iterations, HashAlgorithmName.SHA256, expected.Length);

        // Constant time compare.
        return CryptographicOperations.FixedTimeEquals(derived, expected);
    }

    private static bool IsBase64(string text) => Convert.TryFromBase64String(text, new byte[text.Length], out _);
}
