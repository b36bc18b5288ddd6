using Avalonia;
using Avalonia.Controls;

namespace UndergroundTool2.Desktop.Controls;

public partial class BusyStrip : UserControl
{
    /// <summary>
    /// Defaults to true so the Cancel button follows CanCancel alone unless the host sets this
    /// false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowCancelProperty =
        AvaloniaProperty.Register<BusyStrip, bool>(nameof(ShowCancel), true);

    public bool ShowCancel
    {
        get => GetValue(ShowCancelProperty);
        set => SetValue(ShowCancelProperty, value);
    }

    /// <summary>
    /// Bindings inherit DataContext from the host, which must supply IsBusy, Status, IsCancellable
    /// and CancelCommand.
    /// </summary>
    public BusyStrip()
    {
        InitializeComponent(true);
    }
}
