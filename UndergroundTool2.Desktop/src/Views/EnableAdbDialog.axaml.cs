using Avalonia.Controls;
using FluentAvalonia.UI.Controls;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Help dialog explaining how to enable developer options and USB debugging on an Android
/// device.
/// </summary>
public partial class EnableAdbDialog : FAContentDialog
{
    public EnableAdbDialog()
    {
        // The title, button text and help body are defined in XAML, so the constructor only loads
        // them.
        InitializeComponent();
    }

    // The control theme registered for this type targets the base FAContentDialog, not this
    // subclass; without this override Avalonia cannot resolve it.
    protected override Type StyleKeyOverride => typeof(FAContentDialog);
}
