using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Security;
using UndergroundTool2.Desktop.Views;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Asks for the service password before cloud support is used, through the same
/// dialog as every other locked service.
/// </summary>
/// <remarks>
/// The dialog is shown over the main window rather than over the page that wanted
/// cloud, so it is modal to the whole application. That is deliberate: cloud is an
/// application-wide capability, and a modal scoped to one page would read as a
/// feature of that page.
/// </remarks>
public sealed class ServicePasswordCloudAccessGate : ICloudAccessGate
{
    /// <summary>
    /// Why the user is being asked — stated where they will not have to guess. The
    /// dialog itself says only "this tool is password protected".
    /// </summary>
    private const string Prompt = "Cloud support is password protected.";

    private readonly Func<ServicePasswordDialog> dialogFactory;
    private readonly IServiceOptionsStore store;
    private readonly ITopLevelProvider topLevelProvider;
    private readonly ILogger<ServicePasswordCloudAccessGate> logger;

    /// <summary>
    /// The ask in flight, if any. The cloud button can be clicked again while the
    /// dialog is still up, and every caller then hears the same answer rather than
    /// being stacked under a second prompt.
    /// </summary>
    private Task<bool>? _asking;

    public ServicePasswordCloudAccessGate(
        Func<ServicePasswordDialog> dialogFactory,
        IServiceOptionsStore store,
        ITopLevelProvider topLevelProvider,
        ILogger<ServicePasswordCloudAccessGate> logger)
    {
        this.dialogFactory = dialogFactory;
        this.store = store;
        this.topLevelProvider = topLevelProvider;
        this.logger = logger;
    }

    /// <inheritdoc />
    public bool IsGranted => store.IsUnlocked;

    /// <inheritdoc />
    public Task<bool> RequestAsync()
    {
        // Already unlocked means no dialog and an immediately completed task.
        if (IsGranted)
        {
            return Task.FromResult(true);
        }

        // Only a caller arriving while no ask is in flight starts a new one; the rest share its
        // task and its answer.
        return _asking ??= AskAsync();
    }

    /// <inheritdoc />
    public void Revoke()
    {
        // Locks the store itself, so IsGranted reads false for every later caller.
        store.Lock();
        logger.LogInformation("Cloud support locked again");
    }

    private async Task<bool> AskAsync()
    {
        try
        {
            // Yield first, so the caller has stored this task in _asking before the
            // finally below clears it.
            await Task.Yield();
            return await AskCoreAsync();
        }
        finally
        {
            // Cleared whatever the outcome, so a refused or failed ask does not leave later
            // requests stuck with the old answer.
            _asking = null;
        }
    }

    private async Task<bool> AskCoreAsync()
    {
        Avalonia.Controls.Window? window = topLevelProvider.MainWindow;
        if (window is null)
        {
            logger.LogWarning("No window to ask for the service password through");
            // With no main window there is nothing to show the dialog over, so the request counts
            // as refused.
            return false;
        }

        ServicePasswordDialog dialog = dialogFactory();
        dialog.AskFor(Prompt);
        await dialog.ShowAsync(window);

        // Closing or cancelling the dialog leaves the store locked.
        if (!dialog.Unlocked)
        {
            return false;
        }

        // Remember is passed straight to the store, which decides whether the unlock outlives this
        // session.
        store.Unlock(dialog.Remember);
        logger.LogInformation(
            "Cloud support unlocked{Remembered}",
            dialog.Remember ? " and remembered on this computer" : "");
        return true;
    }
}
