/*
 * Code-behind for the main window: it connects the view models to a navigation view and a content
 * frame. Choosing a navigation item navigates the frame to the page type stored in that item's
 * Tag, and the first menu item is selected once the window has loaded. F1 opens the guide for the
 * page that is shown. View model events open the WLAN dialog or switch to the settings page, whose
 * updates card is shown once the page has loaded.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using System;
using System.Linq;
using UndergroundTool2.Desktop.Services;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Desktop.Views;

public partial class MainWindow : FAAppWindow
{
    private readonly MainWindowViewModel _viewModel;
    private readonly GuideWindowService _guide;
    private readonly SettingsPageViewModel _settingsViewModel;

    public MainWindow(
        IFANavigationPageFactory pageFactory,
        MainWindowViewModel viewModel,
        DeviceBarViewModel deviceBarViewModel,
        SettingsPageViewModel settingsViewModel,
        GuideWindowService guide,
        Func<WlanConnectDialog> wlanDialogFactory)
    {
        _viewModel = viewModel;
        _settingsViewModel = settingsViewModel;
        _guide = guide;

        InitializeComponent();
        // Each request builds a new dialog from the factory. An InvalidOperationException from
        // building or showing it is caught, and that request is dropped.
        deviceBarViewModel.WlanDialogRequested += async (_, _) =>
        {
            try
            {
                var dialog = wlanDialogFactory();
                await dialog.ShowAsync(this);
            }
            catch (InvalidOperationException)
            {
            }
        };
        viewModel.UpdatesRequested += (_, _) => ShowUpdates();
        DeviceBarControl.DataContext = deviceBarViewModel;
        DataContext = viewModel;

        TitleBar.ExtendsContentIntoTitleBar = true;
        TitleBar.Height = 58;
        TitleBar.BackgroundColor = Avalonia.Media.Colors.Transparent;
        TitleBar.InactiveBackgroundColor = Avalonia.Media.Colors.Transparent;

        ContentFrame.NavigationPageFactory = pageFactory;
        // The tunnel strategy lets the window see F1 before a focused child control can handle the
        // key.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        Loaded += OnLoaded;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F1 || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        e.Handled = true;
        // Passes the class name of the page in the frame, or null if the frame is empty.
        _guide.ShowPage(ContentFrame.Content?.GetType().Name);
    }

    private void OnNavigationItemInvoked(object? sender, FANavigationViewItemInvokedEventArgs e)
    {
        if (ReferenceEquals(e.InvokedItemContainer, UserGuideItem))
        {
            _guide.Open();
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing means the first item is selected only on the first load, not on any later
        // Loaded event.
        Loaded -= OnLoaded;
        RootNavigation.SelectedItem = RootNavigation.MenuItems.FirstOrDefault();
    }

    public void ShowCloudCredentials()
    {
        _settingsViewModel.EditCloudCredentials();
        ShowSettings();
    }

    private void ShowUpdates()
    {
        ShowSettings();
        // Posting at Loaded priority lets the frame navigate to SettingsPage first. If the frame
        // then holds another page, nothing is shown.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => (ContentFrame.Content as SettingsPage)?.ShowUpdatesCard(),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void ShowSettings()
    {
        // The settings item is the first footer item whose Tag is the SettingsPage type. If there
        // is none, the selection stays unchanged.
        var settings = RootNavigation.FooterMenuItems
            .OfType<FANavigationViewItem>()
            .FirstOrDefault(item => Equals(item.Tag, typeof(SettingsPage)));
        if (settings is not null)
        {
            RootNavigation.SelectedItem = settings;
        }
    }

    private void OnNavigationSelectionChanged(object? sender, FANavigationViewSelectionChangedEventArgs e)
    {
        // Items whose Tag is not a Type, such as an item handled only when invoked, leave the
        // frame as it is.
        if (e.SelectedItem is FANavigationViewItem item
            && item.Tag is Type pageType)
        {
            ContentFrame.Navigate(pageType);
        }
    }

    private void OnLogoTapped(object? sender, PointerReleasedEventArgs e)
    {
        // Only a release of a press made with the left button counts as a tap.
        if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
        {
            _viewModel.RegisterLogoTap();
        }
    }
}
