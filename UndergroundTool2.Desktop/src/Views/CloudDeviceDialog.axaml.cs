using System;
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

public partial class CloudDeviceDialog : FluentAvalonia.UI.Controls.FAContentDialog
{
    private CloudDeviceItem _device;
    private CloudDevicePanel _panel;

    public Request? Requested { get; private set; }

    public CloudDeviceDialog(CloudDeviceItem device, CloudDevicePanel panel)
    {
        InitializeComponent();
        _device = device;
        _panel = panel;
        Title = panel.Device.Name;

        var view = new CloudDeviceDetailsView { Sections = panel.Sections, Device = device };
        DataContext = view;

        // Changed can be raised off the UI thread, so the refresh is posted to the dispatcher
        // before it touches Title or the bound sections.
        panel.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Title = panel.Device.Name;
            view.Sections = panel.Sections;
        });

        DialogSizing.TrackWindow(this, DetailsRoot, Scroll, 0.5, 0.6);
    }

    public CloudDeviceItem Device => _device;

    private void OnPair(object? sender, RoutedEventArgs e) => Defer(Request.Pair);
    private void OnReEnrol(object? sender, RoutedEventArgs e) => Defer(Request.ReEnrol);
    private void OnForget(object? sender, RoutedEventArgs e) => Defer(Request.Forget);
    private void OnUpdateAgent(object? sender, RoutedEventArgs e) => Defer(Request.UpdateAgent);

    /// <summary>Re-arm the device's own adbd through the agent's `adb`.</summary>
    private async void OnGrant(object? sender, RoutedEventArgs e)
    {
        // A null result means the grant went through; anything else is the refusal text shown in
        // the toast.
        var whyNot = await _panel.GrantAsync();
        if (whyNot is null)
            return;
        // TimeSpan.Zero keeps the warning up until it is dismissed, and MaxItems=1 means a new
        // refusal replaces the old one.
        Toasts.Show(new Notification(CloudDeviceDetails.GrantRefused(_panel.Device.Name), whyNot,
                                     NotificationType.Warning, TimeSpan.Zero));
    }

    /// <summary>
    /// The caller does the work once the dialog is away, so it runs on its own
    /// terms and on the window that actually owns the list.
    /// </summary>
    private void Defer(Request request)
    {
        Requested = request;
        // Stops further clicks from reaching the buttons while the dialog closes, so a second
        // request can't overwrite Requested.
        IsHitTestVisible = false;
        Hide();
    }

    /// <summary>
    /// The bound command has already run by the time Click fires, so this only closes the dialog.
    /// </summary>
    private void OnActed(object? sender, RoutedEventArgs e) => Hide();

    protected override Type StyleKeyOverride => typeof(FluentAvalonia.UI.Controls.FAContentDialog);

    /// <summary>What the dialog asked the caller to do once it is away.</summary>
    public enum Request
    {
        Pair,
        ReEnrol,
        Forget,
        UpdateAgent,
    }
}
