/*
 * Persists an unlock as a file holding a SealedUnlockGuard token, and answers IsUnlocked by
 * recomputing the expected token for the stored purpose and binding and comparing it with the
 * file's contents. An in-memory flag set by Unlock covers the current session whether or not the
 * token was written, and Lock clears both the flag and the file. One instance implements all three
 * store interfaces over the same file and flag.
 */
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Security;

// File-backed unlock state, keyed by SealedUnlockGuard with the purpose and optional
// binding given at construction.
public sealed class SealedUnlockStore : IServiceModeStore, ISealedUnlockStore, IServiceOptionsStore
{
    private readonly string _filePath;
    private readonly string _purpose;
    private readonly ILogger<SealedUnlockStore> _logger;
    /// <summary>
    /// The optional password hash becomes the token's binding, so a token written under one hash
    /// stops validating once a different hash is passed in.
    /// </summary>
    private readonly string? _binding;

    // Holds an unlock for the rest of the session, also when it isn't remembered.
    private bool _grantedThisSession;

    public SealedUnlockStore(string filePath, string purpose, ILogger<SealedUnlockStore> logger, string? passwordHashBase64 = null)
    {
        _filePath = filePath;
        _purpose = purpose;
        _logger = logger;
        _binding = passwordHashBase64;
    }

    public bool IsUnlocked
    {
        get
        {
            if (_grantedThisSession)
            {
                return true;
            }

            try
            {
                // Trim drops a trailing newline or spaces around the hex token; a missing file, or
                // a blanked one that trims to empty, counts as locked, and read errors fall
                // through to the catch.
                return File.Exists(_filePath) && SealedUnlockGuard.IsValid(File.ReadAllText(_filePath).Trim(), _purpose, _binding);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read {Purpose} state; treating as locked", _purpose);
                return false;
            }
        }
    }

    public void Unlock(bool remember)
    {
        // Set before any disk work so the unlock holds for this session even if writing the token
        // below fails.
        _grantedThisSession = true;
        if (!remember)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Writing a sibling temp file and then moving it over the target means a reader never
            // sees a half-written token.
            var tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, SealedUnlockGuard.CreateToken(_purpose, _binding));
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // The failure is only logged; the session flag stays set, so the store still reports
            // unlocked until the process ends.
            _logger.LogError(ex, "Failed to persist {Purpose} state to {Path}", _purpose, _filePath);
        }
    }

    // Deleting the file is the normal clear; if that fails the token is blanked,
    // which no longer validates.
    public void Lock()
    {
        // Cleared first so the session unlock ends even when the file can't be removed.
        _grantedThisSession = false;
        if (!File.Exists(_filePath))
        {
            return;
        }

        try
        {
            File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(_filePath, string.Empty);
                _logger.LogWarning(ex, "Could not delete {Purpose} state at {Path}; blanked the token instead", _purpose, _filePath);
            }
            catch (Exception retryEx)
            {
                _logger.LogError(retryEx, "Failed to clear {Purpose} state at {Path}", _purpose, _filePath);
            }
        }
    }
}
