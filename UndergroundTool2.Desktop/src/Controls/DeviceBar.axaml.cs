using Avalonia.Controls;

namespace UndergroundTool2.Desktop.Controls;

public partial class DeviceBar : UserControl
{
    public DeviceBar()
    {
        // Loads the XAML tree; bindings expect a DeviceBarViewModel DataContext.
        InitializeComponent();
    }
}
