using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>A user row; which actions show depends on the caller's role.</summary>
public sealed partial class CloudUserItem(CloudUser user) : ObservableObject
{
    /// <summary>
    /// Derived getters below read User directly, so they are not notified automatically when it
    /// changes; Refresh raises them by hand.
    /// </summary>
    [ObservableProperty]
    private CloudUser _user = user;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveDisplayName))]
    private string _editDisplayName = user.DisplayName ?? "";

    /// <summary>
    /// Invoked on every read of the guard properties; a null result means no caller is known yet.
    /// </summary>
    public required Func<CloudIdentity?> Caller { get; init; }

    /// <summary>The full user table, for last-admin checks on edits.</summary>
    public Func<IReadOnlyList<CloudUser>>? Peers { get; init; }

    public ICommand? SaveDisplayNameCommand { get; init; }
    public ICommand? ToggleAdminCommand { get; init; }
    public ICommand? SetEnabledCommand { get; init; }
    public ICommand? RotateTokenCommand { get; init; }
    public ICommand? RemoveCommand { get; init; }
    public ICommand? ResolveGroupsCommand { get; init; }

    public string Name => User.Name;

    public string DisplayName => User.DisplayName;

    public string Status => CloudUserText.Status(User);

    public bool IsAdmin => User.IsAdmin is true;

    public bool IsEnabled => User.Enabled is not false;

    /// <summary>Why the caller can't remove this user, or null when they can.</summary>
    public string? RemoveBlockedReason =>
        Identity is not { } caller ? null : CloudUserGuards.Removing(User, caller);

    public bool CanRemove => RemoveBlockedReason is null;

    /// <summary>True when the user can resolve orphan group memberships.</summary>
    public bool CanResolveGroups => CloudOrphanResolution.HasUnresolved(User);

    private string? DisableBlockedReason =>
        Identity is not { } caller ? null : CloudUserGuards.Disabling(User, caller, Table);

    /// <summary>Why the caller can't flip this user's admin role, or null when they can.</summary>
    public string? AdminBlockedReason =>
        CloudUserGuards.Demoting(User, Table);

    public bool CanToggleAdmin => AdminBlockedReason is null;

    /// <summary>True when the display name field differs from what is saved.</summary>
    public bool CanSaveDisplayName =>
        CloudUserDisplayName.HasChanged(User, EditDisplayName);

    public string AdminActionText => IsAdmin ? "Remove admin" : "Make admin";

    public string EnabledActionText => IsEnabled ? "Disable" : "Enable";

    /// <summary>
    /// Enabling is never blocked; only disabling an enabled user goes through the guard.
    /// </summary>
    public bool CanChangeEnabled => !IsEnabled || DisableBlockedReason is null;

    public string? EnabledBlockedReason => IsEnabled ? DisableBlockedReason : null;

    /// <summary>
    /// Without Peers the guards see an empty table.
    /// </summary>
    private IReadOnlyList<CloudUser> Table => Peers?.Invoke() ?? [];

    private CloudIdentity? Identity => Caller();

    /// <summary>Swaps the record in place, keeping bindings.</summary>
    public void Update(CloudUser user)
    {
        User = user;
        // Resets the edit field to the saved name, so any unsaved edit is discarded and
        // CanSaveDisplayName turns false.
        EditDisplayName = user.DisplayName ?? "";
        // Needed after every swap because none of the computed properties track User on their own.
        Refresh();
    }

    /// <summary>Re-reads derived state when the caller's role changes.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(CanSaveDisplayName));
        OnPropertyChanged(nameof(AdminBlockedReason));
        OnPropertyChanged(nameof(CanToggleAdmin));
        OnPropertyChanged(nameof(AdminActionText));
        OnPropertyChanged(nameof(EnabledActionText));
        OnPropertyChanged(nameof(CanChangeEnabled));
        OnPropertyChanged(nameof(EnabledBlockedReason));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(RemoveBlockedReason));
        OnPropertyChanged(nameof(CanResolveGroups));
    }
}
