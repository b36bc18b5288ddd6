using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// An orphaned group: its description, its delete text and the commands to
/// take it over, transfer it and delete it.
/// </summary>
public sealed partial class CloudOrphanItem : ObservableObject
{
    /// <summary>
    /// A change of target also raises CanTransfer, so the transfer button updates with the
    /// selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTransfer))]
    private CloudTransferTarget? _transferTarget;

    public CloudOrphanItem(CloudOrphanGroup group)
    {
        GroupId = group.GroupId;
        Summary = CloudUserText.OrphanedGroup(group);
        DeleteText = CloudUserText.DeleteRetires(group.DeviceCount);
        // Defaults to empty rather than null, so binding works without an init value.
        Targets = System.Array.Empty<CloudTransferTarget>();
    }

    /// <summary>The orphaned group's id.</summary>
    public System.Guid GroupId { get; }

    public string Summary { get; }
    public string DeleteText { get; }
    public IReadOnlyList<CloudTransferTarget> Targets { get; init; }
    /// <summary>
    /// The commands are null unless set in an initializer; every creator must supply all three.
    /// </summary>
    public ICommand TakeOverCommand { get; init; } = null!;
    public ICommand TransferCommand { get; init; } = null!;
    public ICommand DeleteCommand { get; init; } = null!;

    public bool CanTransfer => TransferTarget is not null;
}
