namespace UndergroundTool2.Core.Security;

/// <summary>
/// The stored service password: a PBKDF2 hash of the password, the salt that produced it, and how many
/// iterations were used.
/// </summary>
/// <remarks>
/// Nothing here is secret — the hash and salt are meant to be stored in plain text, which is exactly
/// how a password hash is supposed to be stored. The work is in the hashing, not in hiding the bytes.
/// </remarks>
/// <param name="HashBase64">The PBKDF2-SHA256 derivation of the password, base64 encoded.</param>
/// <param name="SaltBase64">The random salt the hash was derived with, base64 encoded.</param>
/// <param name="Iterations">How many PBKDF2 iterations produced the hash. Has to match what the generator used.</param>
public sealed record ServicePasswordConfig(string HashBase64, string SaltBase64, int Iterations);
