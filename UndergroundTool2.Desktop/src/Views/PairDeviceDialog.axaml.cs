using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Pairs a cloud device's wireless debugging with the team key, through a pairing session the
/// gateway opens.
/// </summary>
public partial class PairDeviceDialog : FAContentDialog
{
    private readonly PairDeviceViewModel _viewModel;

    public PairDeviceDialog(PairDeviceViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        // A dialog closed before pairing finished lets go of its tunnel; a finished one has
        // already closed it.
        Closed += (_, _) =>
        {
            if (!viewModel.IsPaired)
                viewModel.Cancel();
        };
    }

    /// <summary>Whether the pairing went through before the dialog closed.</summary>
    public bool Paired => _viewModel.IsPaired;

    /// <summary>
    /// Keeps the base dialog's style for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    public void Prepare(CloudDevice device) => _viewModel.Prepare(device);
}
