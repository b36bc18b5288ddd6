using System.Security.Cryptography;
using System.Text;

namespace UndergroundTool2.Core.Security;

// Tamper-evident tokens for unlock state. A token is an HMAC over this machine's
// name, the purpose and an optional binding, so a token copied between machines or
// purposes doesn't validate. The key ships with the program, so this marks out the
// channel rather than defending it.
public static class SealedUnlockGuard
{
    private static readonly byte[] Key = "REPLACE_WITH_SERVICE_MODE_KEY"u8.ToArray();

    /// <summary>
    /// Output is upper-case hex, 64 characters for SHA-256.
    /// </summary>
    public static string CreateToken(string purpose, string? binding = null) =>
        Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(Message(purpose, binding))));

    public static bool IsValid(string? token, string purpose, string? binding = null)
    {
        if (token is null)
        {
            return false;
        }

        // The UTF-8 bytes are compared exactly, so a lower-case copy of a token does not validate.
        var provided = Encoding.UTF8.GetBytes(token);
        // Constant-time, so the comparison doesn't leak timing.
        return CryptographicOperations.FixedTimeEquals(provided, Encoding.UTF8.GetBytes(CreateToken(purpose, binding)));
    }

    /// <summary>
    /// Example: machine "PC1", purpose "svc" and no binding give "PC1|svc|unlocked"; with binding
    /// "b" it becomes "PC1|svc|b|unlocked". Renaming the machine invalidates every stored token.
    /// </summary>
    private static string Message(string purpose, string? binding) =>
        Environment.MachineName + "|" + (binding is null ? purpose : purpose + "|" + binding) + "|unlocked";
}
