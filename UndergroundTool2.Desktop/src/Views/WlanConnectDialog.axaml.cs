/*
 * Binds a view model to a Fluent content dialog and lets it start its open-time work whenever the
 * dialog opens.
 */
using System;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

// Fluent dialog for ADB-over-WiFi: connect + the one USB prerequisite.
public partial class WlanConnectDialog : FAContentDialog
{
    public WlanConnectDialog(WlanConnectViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Runs on every Opened event, not only the first.
        Opened += (_, _) => viewModel.OnOpenedAsync();
    }

    /// <summary>
    /// Reuses the base dialog's control theme, which Avalonia would otherwise look up under this
    /// subclass's type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);
}
