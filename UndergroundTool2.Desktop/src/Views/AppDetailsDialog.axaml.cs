using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Desktop.Views;

public partial class AppDetailsDialog : FAContentDialog
{
    private readonly AppDetailsView _view;
    private readonly Func<string, string, bool, CancellationToken, Task<AppDetails>>? _setPermission;

    // Held until the dialog closes and cancelled then, so a grant still in flight when
    // the dialog goes away is dropped instead of landing against an object the View
    // has already released.
    private readonly CancellationTokenSource _closed = new();

    private readonly IBrush _granted;
    private readonly IBrush _denied;
    private readonly IBrush _normal;

    public AppDetailsDialog(AppDetails details, Func<string, string, bool, CancellationToken, Task<AppDetails>>? setPermission)
    {
        InitializeComponent();
        Title = details.PackageName;
        _setPermission = setPermission;

        // Resolved once rather than on every permission row.
        _granted = Brush("StatusOnlineBrush", Colors.MediumSeaGreen);
        _denied = Brush("SyranexDangerBrush", Colors.IndianRed);
        _normal = Brush("TextFillColorTertiaryBrush", Colors.Gray);

        _view = BuildView(details);
        DataContext = _view;
        DialogSizing.TrackWindow(this, DetailsRoot, Scroll, 0.72, 0.65);

        // Cancelling on close drops any grant still in flight. Its await then ends in
        // OperationCanceledException, which is swallowed.
        Closed += (_, _) => { _closed.Cancel(); _closed.Dispose(); };
    }

    // The dialog's styles are keyed on FAContentDialog, so this has to report that type.
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    private AppDetailsView BuildView(AppDetails d)
    {
        var overview = new List<AppDetailRow>();

        void Add(string label, string? value)
        {
            // Null or empty values add no row, so unknown fields disappear instead of showing
            // blank.
            if (!string.IsNullOrEmpty(value))
                overview.Add(new AppDetailRow(label, value));
        }

        var type = d.Type switch
        {
            AppType.User          => "User app",
            AppType.System        => "System app",
            AppType.UpdatedSystem => "System app, updated",
            _                     => (string?)null
        };

        Add("Type", type);
        Add("Version", d.VersionName);
        Add("Version code", d.VersionCode);
        Add("Min SDK", d.MinSdk);
        Add("Target SDK", d.TargetSdk);
        // With a secondary ABI the value reads, for example, "arm64-v8a, armeabi-v7a".
        Add("ABI", d.SecondaryAbi is null ? d.PrimaryAbi : $"{d.PrimaryAbi}, {d.SecondaryAbi}");
        Add("Signing", Signing(d));
        // A size of zero or below is treated as unknown and left out.
        Add("APK size", d.ApkSizeBytes > 0 ? Formatting.Bytes(d.ApkSizeBytes) : null);
        Add("First install", d.FirstInstallTime);
        Add("Last update", d.LastUpdateTime);
        Add("Installer", d.Installer);
        Add("Data dir", d.DataDir);
        Add("Code path", d.CodePath);

        // Ordinal ordering keeps the list the same regardless of the machine's culture.
        var permissions = d.Permissions
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => Describe(new PermissionRow(p.Name, _setPermission is not null), p))
            .ToList();

        var components = new List<ComponentGroup>
        {
            Group("Activities", d.Activities),
            Group("Services",   d.Services),
            Group("Receivers",  d.Receivers),
            Group("Providers",  d.Providers)
        };

        return new AppDetailsView
        {
            PackageName = d.PackageName,
            Overview = overview,
            PermissionsHeader = $"Permissions ({permissions.Count})",
            Permissions = permissions,
            Components = components
        };
    }

    private PermissionRow Describe(PermissionRow row, AppPermission p)
    {
        // Only a runtime permission has a grant that can be flipped. A signature or
        // install-time permission is a static fact, and a switch bound to nothing
        // would read as a broken control.
        (row.State, row.Color) = p is { Kind: PermissionKind.Runtime }
            ? p.Granted ? (Fixed("granted", p), _granted) : (Fixed("denied", p), _denied)
            : ("install-time", _normal);

        row.IsGranted = p.Granted;
        // A row gets a switch only when a setter was supplied, because HasSwitchColumn comes from
        // _setPermission being non-null. Without a setter, even a changeable permission shows as
        // read-only.
        row.IsChangeable = p.IsChangeable && row.HasSwitchColumn;
        return row;
    }

    private static string Fixed(string state, AppPermission permission) =>
        permission.IsFixed ? $"{state}, fixed" : state;

    private async void OnPermissionClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything other than a permission switch, and clicks when no setter
        // was given.
        if (sender is not ToggleSwitch { DataContext: PermissionRow row } toggle || _setPermission is null)
            return;

        var grant = toggle.IsChecked == true;
        // Both messages are cleared first, so a notice or error from an earlier change never sits
        // beside the result of this one.
        _view.Notice = "";
        _view.Error = "";

        // Disables the whole permission list for the duration, so a second switch cannot start a
        // change while one is still pending.
        _view.IsChanging = true;
        try
        {
            // The device is read back after the change, so rows reflect what it actually holds
            // rather than what the switch asked for. A cancelled call skips this, and the finally
            // block then restores each switch from its existing row.
            Reconcile(await _setPermission(_view.PackageName, row.Name, grant, _closed.Token));
            _view.Notice = grant
                ? AppActionText.PermissionGranted(row.Name)
                : AppActionText.PermissionRevoked(row.Name);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _view.Error = ex.Message;
        }
        finally
        {
            // The bound value does not move under a switch the device refused, so put
            // the record back by hand either way rather than leave a switch showing a
            // state the device does not have.
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, row.IsGranted);
            _view.IsChanging = false;
        }
    }

    // Updates the existing rows in place from the freshly re-read grants.
    private void Reconcile(AppDetails details)
    {
        // Permission names must be unique under ordinal comparison, or ToDictionary throws. A row
        // whose name is absent from the fresh read keeps its previous state.
        var by = details.Permissions.ToDictionary(p => p.Name, StringComparer.Ordinal);

        foreach (var row in _view.Permissions)
            if (by.TryGetValue(row.Name, out var p))
                Describe(row, p);
    }

    /// <summary>
    /// An empty group shows a single "None" entry and starts collapsed, while its title still
    /// counts zero, e.g. "Services (0)".
    /// </summary>
    private static ComponentGroup Group(string kind, IReadOnlyList<string> items) =>
        new(
            $"{kind} ({items.Count})",
            items.Count > 0 ? items : new[] { "None" },
            items.Count > 0
        );

    private static string? Signing(AppDetails d)
    {
        if (d.SigningScheme is null && d.SignatureDigest is null)
            return null;

        return d.SignatureDigest is not null
            ? $"{d.SigningScheme} · {d.SignatureDigest}"
            : d.SigningScheme;
    }

    // Falls back to a literal colour, so a brush can never go missing outright.
    private IBrush Brush(string key, Color fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush brush
            ? brush
            : new SolidColorBrush(fallback);
}
