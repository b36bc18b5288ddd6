using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// One group in the cloud list. Holds its own collection of device rows.
/// </summary>
public sealed partial class CloudGroupItem : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isMatch;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private string? _editName;
    [ObservableProperty] private bool _isEditingAudience;
    [ObservableProperty] private bool _isEditingName;

    public CloudGroupItem(CloudDeviceSection section)
    {
        GroupId = section.GroupId;
        Group = section.Group;
        // The backing fields are set directly so that construction raises no change notifications
        // and the edit field starts out equal to the name.
        _name = section.Name;
        _isMatch = true;
        // Groups start open; a search tracks the ones the user shuts through
        // CollapsedBeforeSearch.
        _isExpanded = true;
        _editName = section.Name;
        Audience = new CloudAudiencePicker();
        Devices = new ObservableCollection<CloudDeviceItem>();
    }

    public Guid? GroupId { get; }
    public CloudGroup? Group { get; private set; }
    /// <summary>
    /// Without a group behind the row it reads as shared with no members, not as private.
    /// </summary>
    public CloudGroupVisibility Visibility => Group?.Visibility ?? CloudGroupVisibility.Unmanaged;
    public IReadOnlyList<CloudGroupMember> Members => Group?.Members ?? Array.Empty<CloudGroupMember>();
    public bool IsPrivate => Visibility == CloudGroupVisibility.Managed;

    /// <summary>
    /// Whether the user had this group shut when a search opened it. Only meaningful while a
    /// search is running, because that is the only thing that opens groups the user had shut:
    /// it is what lets the clear put each one back, and what keeps it from putting back one it
    /// only ever opened for the search, when it makes the change outright instead.
    /// </summary>
    public bool CollapsedBeforeSearch { get; set; }

    /// <summary>Who is looking, for showing a private group its creator alone may edit.</summary>
    public Func<CloudIdentity?>? Caller { get; init; }

    /// <summary>Whom the owner may share with.</summary>
    public Func<IReadOnlyList<CloudUser>>? Colleagues { get; init; }

    private CloudIdentity? Identity => Caller?.Invoke();
    private IReadOnlyList<CloudUser> Users => Colleagues?.Invoke() ?? Array.Empty<CloudUser>();

    public ICommand? RenameCommand { get; init; }
    public ICommand? BeginRenameCommand { get; init; }
    public ICommand? CancelRenameCommand { get; init; }
    public ICommand? DeleteCommand { get; init; }
    public ICommand? EditVisibilityCommand { get; init; }
    public ICommand? SetVisibilityCommand { get; init; }
    public ICommand? CancelVisibilityCommand { get; init; }

    /// <summary>Hidden where there is no group behind the row or nobody is signed in.</summary>
    public bool CanSetVisibility => Group is not null && Identity is not null;

    public CloudAudiencePicker Audience { get; }
    public ObservableCollection<CloudDeviceItem> Devices { get; }
    /// <summary>
    /// Counts only rows still matching the search, formatted for the current culture; for example,
    /// five devices of which two match show as "Name (2)".
    /// </summary>
    public string Header => $"{Name} ({Devices.Count(device => device.IsMatch).ToString(System.Globalization.CultureInfo.CurrentCulture)})";

    /// <summary>
    /// For a count that changed without the group being re-read: a device coming back to
    /// the list on its own, or one of a search's two sides being re-run over devices the
    /// other was only ever holding.
    /// </summary>
    public void NotifyCountChanged() => OnPropertyChanged(nameof(Header));

    public void Update(CloudDeviceSection section)
    {
        // The old group is kept so an open audience picker can tell whether its audience really
        // changed before reseeding and throwing away the user's edits.
        var wasGroup = Group;
        Name = section.Name;
        Group = section.Group;
        // Group has a private setter and is not observable, so every member that reads it is
        // raised here by hand.
        OnPropertyChanged(nameof(Visibility));
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(IsPrivate));
        OnPropertyChanged(nameof(CanSetVisibility));

        if (!IsEditingAudience)
        {
            return;
        }

        // An open picker is redone only when its audience really moved.
        if (Group is not { } now)
        {
            // The group behind the row has gone, so there is nothing left to edit and the picker
            // closes.
            IsEditingAudience = false;
        }
        else if (wasGroup is null || !CloudGroupAudience.SameAudience(wasGroup, now))
        {
            SeedAudience(now);
        }
    }

    public void BeginAudienceEdit()
    {
        if (Group is not { } group || Identity is null)
        {
            return;
        }

        SeedAudience(group);
        IsEditingAudience = true;
        IsExpanded = true;
    }

    private void SeedAudience(CloudGroup group)
    {
        // Losing the signed-in identity in the middle of an edit closes the picker instead of
        // seeding it for nobody.
        if (Identity is not { } who)
        {
            IsEditingAudience = false;
            return;
        }

        Audience.Seed(CloudGroupAudience.Seed(group, Users, who), CloudGroupAudience.Of(group, who));
    }

    /// <summary>Opens the rename field regardless of which toolbar button was used.</summary>
    public void BeginNameEdit()
    {
        // A row with no GroupId has no group to rename, so the field never opens for it.
        if (!GroupId.HasValue)
        {
            return;
        }

        // The field is reset from the current name each time, so a cancelled edit leaves no stale
        // text behind.
        EditName = Name;
        IsEditingName = true;
        IsExpanded = true;
    }

    public void CancelNameEdit() => IsEditingName = false;

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(Header));
}
