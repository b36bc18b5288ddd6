using Avalonia.Controls;

namespace UndergroundTool2.Desktop.Controls;

/// <summary>
/// Who sees a group: everyone, only the creator, or the people ticked. The DataContext is a
/// <see cref="ViewModels.CloudAudiencePicker"/>.
/// </summary>
public partial class AudiencePicker : UserControl
{
    public AudiencePicker()
    {
        InitializeComponent();
    }
}
