/*
 * Shows the connected device's property list fetched through the adb service, filters it by a text
 * substring, and lets the user copy selected rows or save rows to a text file. RefreshAsync
 * fetches name/value pairs inside BusyAsync, sorts them by name into _allProperties, and
 * ApplyFilter derives the visible Properties from that list. Each filter pass clears the
 * selection, re-evaluates the Copy and Save commands, and recomputes the empty message and status
 * line. The view must call OnSelectionChanged after it edits SelectedProperties, because a plain
 * list raises no change events.
 */
using System.IO;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>Read-only view of the connected device's build.prop / getprop values.</summary>
public partial class PropertiesPageViewModel : PageViewModelBase
{
    /// <summary>
    /// Passed to the save picker so the offered file type is .txt with a text/plain MIME type.
    /// </summary>
    private static readonly FilePickerFileType TextFiles = new("Text File (.txt)")
    {
        Patterns = ["*.txt"],
        MimeTypes = ["text/plain"],
    };

    private readonly IAdbService _adbService;
    private readonly IToastService _toastService;
    private readonly IClipboardService _clipboardService;
    private readonly IFilePickerService _filePicker;

    /// <summary>Every property the device returned, unfiltered, in Name order.</summary>
    private IReadOnlyList<DeviceProperty> _allProperties = [];

    /// <summary>
    /// When the filter is empty, this is the same list instance as _allProperties.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<DeviceProperty> _properties = [];

    /// <summary>
    /// Every change runs ApplyFilter through OnFilterChanged.
    /// </summary>
    [ObservableProperty]
    private string _filter = "";

    [ObservableProperty]
    private string _emptyMessage = "";

    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>The rows currently highlighted in the grid, updated by the view.</summary>
    public IList<DeviceProperty> SelectedProperties { get; } = new List<DeviceProperty>();

    public PropertiesPageViewModel(
        IDeviceMonitorService monitor,
        IAdbService adbService,
        IDialogService dialogService,
        IUiDispatcher dispatcher,
        IToastService toastService,
        IClipboardService clipboardService,
        IFilePickerService filePicker,
        ILogger<PropertiesPageViewModel> logger)
        : base(monitor, dialogService, dispatcher, logger)
    {
        _adbService = adbService;
        _toastService = toastService;
        _clipboardService = clipboardService;
        _filePicker = filePicker;
        // Sets EmptyMessage and Status before the first load, so they are not left blank.
        UpdateEmptyState();
    }

    /// <summary>
    /// Hook from the base class that re-evaluates whether each of the three commands can run.
    /// </summary>
    protected override void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        SaveAsCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Save works from the visible rows, so a filter that matches nothing disables it even when the
    /// page is not busy.
    /// </summary>
    private bool CanSave() => !IsBusy && Properties.Count > 0;

    /// <summary>
    /// Copy depends only on the selection, not on IsBusy.
    /// </summary>
    private bool CanCopy() => HasSelection;
    private bool HasSelection => SelectedProperties.Count > 0;

    /// <summary>
    /// Only Copy's enablement is refreshed here, because CanSave does not look at the selection.
    /// </summary>
    public void OnSelectionChanged()
    {
        CopyCommand.NotifyCanExecuteChanged();
        UpdateStatus();
    }

    partial void OnFilterChanged(string value) => ApplyFilter();

    protected override async Task LoadAsync()
    {
        // Drops rows left over from a device that has gone offline; ApplyFilter then shows the
        // connect-a-device message.
        if (OnlineSerial is null)
        {
            _allProperties = [];
            ApplyFilter();
            return;
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RefreshAsync()
    {
        // Read once, so the null check and the fetch use the same serial.
        var serial = OnlineSerial;
        if (serial is null)
        {
            return;
        }

        await BusyAsync(async token =>
        {
            var properties = await _adbService.GetPropertiesAsync(serial, token);
            // Ordinal order compares character codes, so uppercase sorts first: "ro.Z" comes
            // before "ro.a".
            _allProperties = properties
                .Select(pair => new DeviceProperty(pair.Key, pair.Value))
                .OrderBy(row => row.Name, StringComparer.Ordinal)
                .ToList();
            ApplyFilter();
        }, "Properties", false);
    }

    /// <summary>
    /// Writes the visible rows — or, when some rows are selected, just those rows —
    /// to <c>&lt;model&gt;_&lt;serial&gt;_properties_&lt;date&gt;.txt</c> at a user-chosen location.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsAsync()
    {
        // Read once, so the dialog title, the file content and the toast count all agree.
        var isSelection = HasSelection;
        // The selection is copied so that changes made while the picker is open do not alter what
        // is written or counted.
        var rows = isSelection
            ? SelectedProperties.ToList()
            : Properties;
        try
        {
            // The file text is built before the dialog opens; a null path returns with no toast.
            var path = await _filePicker.SaveFileAsync(
                isSelection ? "Save selected properties" : "Save properties",
                DefaultFileName(),
                TextFiles,
                DeviceProperty.ToTabSeparated(rows));
            if (path is null)
            {
                return;
            }

            // For example, "1 property selected" or "12 properties".
            var scope = isSelection ? Counted(rows.Count) + " selected" : Counted(rows.Count);
            _toastService.ShowSuccess("Properties saved", $"{scope} written to {path}.");
        }
        catch (Exception ex)
        {
            await ReportErrorAsync("Save properties", ex);
        }
    }

    /// <summary>
    /// Copies just the highlighted rows to the clipboard, tab-separated.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAsync()
    {
        if (!HasSelection)
        {
            return;
        }

        // Counted before the await, so the toast reports the rows that were actually copied.
        var rows = SelectedProperties.Count;
        var text = DeviceProperty.ToTabSeparated(SelectedProperties);
        try
        {
            // A false result ends the copy quietly with no toast; only exceptions are reported.
            if (!await _clipboardService.SetTextAsync(text))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            await ReportErrorAsync("Copy to clipboard", ex);
            return;
        }

        _toastService.ShowSuccess("Copied", $"{Counted(rows)} copied.");
    }

    /// <summary>Singular/plural that reads correctly for the property count it names.</summary>
    private static string Counted(int count) => $"{count} propert{(count == 1 ? "y" : "ies")}";

    /// <summary><c>&lt;model&gt;_&lt;serial&gt;_properties_&lt;date&gt;.txt</c>, with anything a filesystem rejects replaced.</summary>
    private string DefaultFileName()
    {
        // The model comes from ro.hw.modelname, falling back to ro.product.model. Blank parts are
        // skipped, so with no model and no serial the name is properties_<date>.txt. The invariant
        // culture keeps the date digits the same in every locale.
        var parts = new[]
        {
            PropertyValue("ro.hw.modelname") ?? PropertyValue("ro.product.model"),
            ActiveSerial,
            "properties",
            DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
        return Sanitised(string.Join('_', parts.Where(part => !string.IsNullOrWhiteSpace(part)))) + ".txt";
    }

    /// <summary>The value of one of the device's own properties, if it returned one.</summary>
    private string? PropertyValue(string name)
    {
        // Searches the unfiltered list with an exact, case-sensitive name match, so the current
        // filter never changes the file name.
        var value = _allProperties.FirstOrDefault(property => property.Name == name)?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string Sanitised(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character the platform rejects in file names becomes '_'; for example, "A/B"
        // becomes "A_B".
        return new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]);
    }

    private void ApplyFilter()
    {
        // The match is a case-insensitive substring test on name or value, so "SDK" matches a name
        // like ro.build.version.sdk.
        Properties = string.IsNullOrEmpty(Filter)
            ? _allProperties
            : [.. _allProperties.Where(row =>
                row.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase) ||
                row.Value.Contains(Filter, StringComparison.OrdinalIgnoreCase))];
        // Filtering rebuilds the visible rows, so any selection from the previous set
        // is gone — drop it rather than leave Save armed over rows no longer on show.
        SelectedProperties.Clear();
        OnSelectionChanged();
        // Properties.Count may have changed, which affects CanSave.
        SaveAsCommand.NotifyCanExecuteChanged();
        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        IsEmpty = Properties.Count == 0;
        // The message is chosen in order of precedence: no device, then nothing returned, then
        // nothing matching the filter.
        EmptyMessage = OnlineSerial is null
            ? "Connect a device to read its properties."
            : _allProperties.Count == 0
                ? "No properties returned by the device."
                : "No properties match the filter.";
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (IsEmpty)
        {
            // The status is cleared so the empty message stands on its own.
            Status = "";
            return;
        }

        // For example, "3 of 40 selected", or "40 of 512 properties" when a filter hides some
        // rows.
        Status = HasSelection
            ? $"{SelectedProperties.Count} of {Properties.Count} selected"
            : $"{Properties.Count} of {_allProperties.Count} properties";
    }
}
