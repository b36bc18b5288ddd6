/*
 * Hands the view model to the page as its data context and ties its refresh and navigation calls
 * to the control's load and unload events.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class FastbootPage : UserControl
{
    public FastbootPage(FastbootPageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            // Service options are refreshed before OnNavigatedTo on every load.
            viewModel.RefreshServiceOptions();
            viewModel.OnNavigatedTo();
        };
        Unloaded += (_, _) => viewModel.OnNavigatedFrom();
    }
}
