/*
 * Code-behind for the cloud devices page. It makes the view model the page's data context and
 * tells it when the page is loaded or unloaded. An "Options" button on a device opens a dialog
 * around a panel the view model supplies. Once that dialog closes, the choice made there is
 * carried out: pairing and re-enrolment open further dialogs, while forgetting a device or
 * updating its agent run commands on the device item. The `_showingDevice` flag stops a second
 * device dialog from opening while one is already showing.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views.Pages
{
    /// <summary>
    /// Every device the gateway knows about, and what to do with it: connect it
    /// into adb, put it through the agent, pair it, update its agent, forget it,
    /// bring it back under a new key.
    ///
    /// The page renders whichever panel the view model opens for a device
    /// (<see cref="CloudDevicePanel"/>) and acts on what was asked for there.
    /// </summary>
    public partial class CloudPage : UserControl
    {
        private readonly CloudPageViewModel _viewModel;
        private readonly Func<EnrollDeviceDialog> _enrollDialogFactory;
        private readonly Func<PairDeviceDialog> _pairDialogFactory;
        private readonly ILogger<CloudPage> _logger;

        /// <summary>
        /// True only while the device dialog is open, so that a repeated click on "Options" returns
        /// early instead of stacking a second dialog.
        /// </summary>
        private bool _showingDevice;

        public CloudPage(
            CloudPageViewModel viewModel,
            Func<EnrollDeviceDialog> enrollDialogFactory,
            Func<PairDeviceDialog> pairDialogFactory,
            ILogger<CloudPage> logger)
        {
            InitializeComponent();

            _viewModel = viewModel;
            _enrollDialogFactory = enrollDialogFactory;
            _pairDialogFactory = pairDialogFactory;
            _logger = logger;

            DataContext = viewModel;

            // Each time the page is attached, the lock state is refreshed before the navigated-to
            // hook runs; the navigated-from hook in Unloaded is its counterpart.
            Loaded += (_, _) =>
            {
                viewModel.RefreshLock();
                viewModel.OnNavigatedTo();
            };
            Unloaded += (_, _) => viewModel.OnNavigatedFrom();
        }

        /// <summary>
        /// "Options" on a device.
        /// </summary>
        private async void OnShowDeviceDetails(object? sender, RoutedEventArgs e)
        {
            // Clicks from anything other than a button whose data context is a device item are
            // ignored.
            if (sender is not Button { DataContext: CloudDeviceItem item })
                return;

            await ShowDeviceAsync(item);
        }

        private async Task ShowDeviceAsync(CloudDeviceItem item)
        {
            if (_showingDevice)
                return;

            // The dialogs need an owner window, so nothing opens while the page is not hosted in
            // one.
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;

            _showingDevice = true;
            CloudDeviceDialog.Request? requested;
            try
            {
                // The `using` keeps the panel alive while the dialog shows and `Requested` is
                // read, then disposes it when the try block ends.
                using var panel = _viewModel.OpenDevicePanel(item);
                var dialog = new CloudDeviceDialog(item, panel);
                await dialog.ShowAsync(owner);

                requested = dialog.Requested;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the device panel");
                // On a failure the switch below is skipped; the finally block still clears the
                // flag.
                return;
            }
            finally
            {
                // The flag is cleared before any follow-up action runs, so the guard covers only
                // the device dialog itself.
                _showingDevice = false;
            }

            // A null request, such as when the dialog is closed without a choice, matches no case
            // and does nothing.
            switch (requested)
            {
                case CloudDeviceDialog.Request.Pair:
                    await PairAsync(owner, item);
                    break;
                case CloudDeviceDialog.Request.ReEnrol:
                    await ReEnrolAsync(owner, item);
                    break;
                case CloudDeviceDialog.Request.Forget:
                    Run(item.ForgetCommand, item);
                    break;
                case CloudDeviceDialog.Request.UpdateAgent:
                    Run(item.UpdateAgentCommand, item);
                    break;
            }
        }

        private static void Run(
            System.Windows.Input.ICommand? command,
            CloudDeviceItem item)
        {
            // Does nothing when the command is missing or refuses the item; the item is passed as
            // the parameter to both calls.
            if (command is not null && command.CanExecute(item))
                command.Execute(item);
        }

        private async Task PairAsync(Window owner, CloudDeviceItem item)
        {
            try
            {
                var dialog = _pairDialogFactory();
                dialog.Prepare(item.Device);
                await dialog.ShowAsync(owner);

                // Success is reported only when the dialog says the device paired; a cancelled
                // dialog reports nothing.
                if (dialog.Paired)
                    await _viewModel.ReportPairingSucceededAsync(item.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the pairing dialog");
            }
        }

        /// <summary>
        /// Asks first, then opens the enrolment dialog on the device's last record.
        /// </summary>
        private async Task ReEnrolAsync(Window owner, CloudDeviceItem item)
        {
            try
            {
                // A declined confirmation returns before the enrolment dialog is created.
                if (!await _viewModel.ConfirmReEnrolAsync(item))
                    return;

                var dialog = _enrollDialogFactory();
                dialog.PrepareReEnrolment(_viewModel.MoveTargets, item.Device);
                await dialog.ShowAsync(owner);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the re-enrolment dialog");
            }
        }

        /// <summary>
        /// Shown when a key has to be turned on, which is something
        /// Settings → Cloud is built for.
        /// </summary>
        private void OnOpenSettings(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless the page is hosted directly in the main window.
            if (TopLevel.GetTopLevel(this) is MainWindow window)
                window.ShowCloudCredentials();
        }

        /// <summary>
        /// The flyout under the button names the new group.
        /// </summary>
        private void OnNewGroup(object? sender, RoutedEventArgs e)
        {
            _viewModel.BeginNewGroup();
        }

        private async void OnEnrolDevice(object? sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;

            try
            {
                var dialog = _enrollDialogFactory();
                // Fresh enrolment is given only the move targets, unlike re-enrolment, which also
                // receives the device's existing record.
                dialog.Prepare(_viewModel.MoveTargets);
                await dialog.ShowAsync(owner);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the enrollment dialog");
            }
        }
    }
}
