namespace UndergroundTool2.Core.Security;

/// <summary>
/// An unlock that holds for the session and, when remembered, across restarts; see
/// <see cref="SealedUnlockStore"/>.
/// </summary>
public interface ISealedUnlockStore
{
    bool IsUnlocked { get; }

    void Unlock(bool remember);

    void Lock();
}

/// <summary>The service-mode unlock.</summary>
public interface IServiceModeStore : ISealedUnlockStore;

/// <summary>The service-options unlock, bound to the service password.</summary>
public interface IServiceOptionsStore : ISealedUnlockStore;
