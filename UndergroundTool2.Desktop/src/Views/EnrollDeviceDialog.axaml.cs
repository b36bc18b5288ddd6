/*
 * Hosts an enrollment view model in a FluentAvalonia content dialog and forwards preparation
 * calls, so callers load group choices, or a device to re-enrol, before showing it.
 */
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using UndergroundTool2.Core.Cloud;
using System.Collections.Generic;

namespace UndergroundTool2.Desktop.Views;

public partial class EnrollDeviceDialog : FAContentDialog
{
    private readonly EnrollDeviceViewModel _viewModel;

    public EnrollDeviceDialog(EnrollDeviceViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        // Any close of the dialog calls Cancel on the view model.
        Closed += (_, _) => viewModel.Cancel();
    }

    /// <summary>
    /// Reuses the base dialog's style and template rather than looking for styles keyed to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    public void Prepare(IEnumerable<CloudGroupChoice> groups) => _viewModel.Prepare(groups);

    public void PrepareReEnrolment(IEnumerable<CloudGroupChoice> groups, CloudDevice device)
        => _viewModel.PrepareReEnrolment(groups, device);
}
