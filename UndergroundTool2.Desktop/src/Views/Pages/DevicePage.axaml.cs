/*
 * A device page that binds the given view model as its data context and opens an ADB-enabling help
 * dialog owned by its window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class DevicePage : UserControl
{
    public DevicePage(DevicePageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private async void OnShowEnableAdbHelp(object? sender, RoutedEventArgs e)
    {
        // If the page is not hosted in a Window, no owner is found and no dialog is shown.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await new EnableAdbDialog().ShowAsync(owner);
    }
}
