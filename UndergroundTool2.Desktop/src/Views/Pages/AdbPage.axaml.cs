/*
 * Wires the ADB page view to its view model, forwarding load, unload and terminal input events to
 * it.
 */
using Avalonia.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class AdbPage : UserControl
{
    public AdbPage(AdbPageViewModel viewModel)
    {
        // Must run before the Terminal subscription, since it creates that named control.
        InitializeComponent();
        DataContext = viewModel;

        Loaded += (_, _) => viewModel.OnNavigatedTo();
        Unloaded += (_, _) => viewModel.OnNavigatedFrom();
        Terminal.InputAvailable += viewModel.SendTerminalInput;
    }
}
