/*
 * Code-behind for the settings page: the constructor builds the layout, binds the view model as
 * DataContext and refreshes it each time the page loads. Button handlers open modal dialogs owned
 * by the page's window and pass the outcome back to the view model. An unlocked password dialog
 * unlocks service options, and confirming the update-notes dialog starts the update. The notes and
 * users handlers log exceptions so they don't escape an async void method.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        private readonly SettingsPageViewModel _viewModel;
        /// <summary>
        /// Each factory is invoked once per click, so every opening gets a fresh dialog instance.
        /// </summary>
        private readonly Func<ServicePasswordDialog> _passwordDialogFactory;
        private readonly Func<UsersDialog> _usersDialogFactory;
        private readonly ILogger<SettingsPage> _logger;

        public SettingsPage(
            SettingsPageViewModel viewModel,
            Func<ServicePasswordDialog> passwordDialogFactory,
            Func<UsersDialog> usersDialogFactory,
            ILogger<SettingsPage> logger)
        {
            _viewModel = viewModel;
            _passwordDialogFactory = passwordDialogFactory;
            _usersDialogFactory = usersDialogFactory;
            _logger = logger;

            BuildLayout();

            DataContext = viewModel;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Runs on every Loaded event, so each time the page is attached the view model is
            // refreshed again.
            _viewModel.Refresh();
        }

        public void ShowUpdatesCard()
        {
            // FindControl returns null when no control named UpdatesCard exists, and then nothing
            // scrolls.
            this.FindControl<Border>("UpdatesCard")?.BringIntoView();
        }

        private async void OnUnlockServiceOptions(object? sender, RoutedEventArgs e)
        {
            // The dialog needs an owning Window; if the page's top level is not a Window, the
            // click is ignored.
            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            var dialog = _passwordDialogFactory();
            await dialog.ShowAsync(owner);

            if (dialog.Unlocked)
            {
                _viewModel.UnlockServiceOptions(dialog.Remember);
            }
        }

        private async void OnShowUpdateNotes(object? sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is not Window owner
                || _viewModel.AvailableUpdate is not AvailableUpdate update)
            {
                return;
            }

            try
            {
                var dialog = new UpdateNotesDialog(update);
                var result = await dialog.ShowAsync(owner);
                // The command only runs if the dialog closed with its primary button and the
                // command currently allows execution.
                if (result == FAContentDialogResult.Primary && _viewModel.UpdateNowCommand.CanExecute(null))
                {
                    await _viewModel.UpdateNowCommand.ExecuteAsync(null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the release notes dialog");
            }
        }

        private async void OnManageUsers(object? sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                return;
            }

            try
            {
                var dialog = _usersDialogFactory();
                // The dialog's result is not used here.
                await dialog.ShowAsync(owner);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the users dialog");
            }
        }
    }
}
