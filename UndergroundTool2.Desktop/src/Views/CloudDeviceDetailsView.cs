using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

public sealed partial class CloudDeviceDetailsView : ObservableObject
{
    /// <summary>
    /// Starts as an empty array, never null; replacing the whole list raises change notification,
    /// but mutating items in place does not.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<CloudDetailSection> _sections = Array.Empty<CloudDetailSection>();

    /// <summary>
    /// Required init means every construction must set Device, and it cannot change afterwards.
    /// </summary>
    public required CloudDeviceItem Device { get; init; }

    public CloudDeviceDetailsView()
    {
    }
}
