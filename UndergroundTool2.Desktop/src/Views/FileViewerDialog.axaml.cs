using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// A small text editor over one file on the device, with a dirty check, Ctrl+S, and two-click
/// discard/overwrite guards.
/// </summary>
public partial class FileViewerDialog : FAContentDialog
{
    private readonly DeviceTextFile _file;
    private readonly Func<DeviceTextFile, string, bool, Task<SaveOutcome>> _save;

    // Accessed on the GUI thread only.
    private bool _saving;

    // First-click guards: both flags clear on the next edit.
    private bool _discardArmed;
    private bool _overwriteArmed;
    private Button _primaryButton;

    public FileViewerDialog(DeviceTextFile file, Func<DeviceTextFile, string, bool, Task<SaveOutcome>> save)
    {
        InitializeComponent();
        _file = file;
        _save = save;
        Title = file.Name;
        PathText.Text = file.Path;

        // Keep the device's LF line endings.
        ContentBox.NewLine = "\n";
        ContentBox.Text = file.Text;

        if (file.NotEditable is { } reason)
        {
            // Shown, never saved.
            PrimaryButtonText = "";
            ContentBox.IsReadOnly = true;
            ShowNotice(DeviceFileText.NotEditable(reason));
            DialogSizing.TrackWindow(this, ViewerRoot, ContentBox, 0.78, 0.65);
            // Read-only mode attaches no Closing guard, so Close never asks for confirmation.
            return;
        }

        IsPrimaryButtonEnabled = CanSave;
        ContentBox.TextChanged += (_, _) => OnTextChanged();
        PrimaryButtonClick += (sender, args) =>
        {
            // Keep the dialog open; the save reports its result in the banner.
            args.Cancel = true;
            _ = SaveAsync();
        };
        Closing += OnClosing;
        // Tunnel routing lets Ctrl+S reach the dialog before the TextBox handles the key.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Opened += delegate
        {
            _primaryButton?.Classes.Add("accent");
            ContentBox.Focus();
        };
        // Edit mode: don't be tiny.
        ContentBox.MinHeight = 200;
        DialogSizing.TrackWindowSize(this, ViewerRoot, 0.78, 0.65);
    }

    /// <summary>Relative to the text last loaded or saved: a save records its text in the file.</summary>
    private bool IsDirty => (ContentBox.Text ?? "") != _file.Text;

    /// <summary>
    /// A new file can be saved even when its text is unchanged.
    /// </summary>
    private bool CanSave => IsDirty || _file.IsNew;

    /// <summary>
    /// The subclass would otherwise look for a style keyed to its own type and get no template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // This can be null if the template has no such part, which is why Opened uses ?.
        _primaryButton = e.NameScope.Find<Button>("PrimaryButton");
    }

    private void OnTextChanged()
    {
        _discardArmed = false;
        _overwriteArmed = false;
        HideBanner();
        // An edit made during a save must not re-enable the button.
        IsPrimaryButtonEnabled = !_saving && CanSave;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            _ = SaveAsync();
        }
    }

    private void OnClosing(FAContentDialog sender, FAContentDialogClosingEventArgs args)
    {
        // Keeps a save from being cut off mid-flight.
        if (_saving)
        {
            args.Cancel = true;
            return;
        }

        if (IsDirty && !_discardArmed)
        {
            args.Cancel = true;
            _discardArmed = true;
            ShowNotice(DeviceFileText.UnsavedChanges, warning: true);
        }
    }

    private async Task SaveAsync()
    {
        // Ctrl+S and the button can both call this while a save is running; this check drops the
        // second call.
        if (_saving || !CanSave)
        {
            return;
        }

        _saving = true;
        IsPrimaryButtonEnabled = false;
        var text = ContentBox.Text ?? "";
        try
        {
            // The third argument says whether to overwrite a file that changed on the device since
            // it was loaded.
            var outcome = await _save(_file, text, _overwriteArmed);
            // Only a ChangedOnDevice outcome arms the overwrite, so the next Save passes true
            // and overwrites; any other outcome disarms it.
            _overwriteArmed = outcome == SaveOutcome.ChangedOnDevice;
            switch (outcome)
            {
                case SaveOutcome.Saved:
                    ShowNotice(DeviceFileText.Saved(_file.Name));
                    break;
                // Every outcome other than Saved is reported as a change on the device.
                default:
                    ShowNotice(DeviceFileText.ChangedOnDevice,
                        warning: true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Broad catch: an escaping exception here would go unhandled on the GUI thread.
            _overwriteArmed = false;
            ShowError(ex.Message);
        }
        finally
        {
            _saving = false;
            // A save records its text as the file's, so after one the button stays enabled only
            // while the text was edited again or the save failed.
            IsPrimaryButtonEnabled = CanSave;
        }
    }

    private void ShowNotice(string text, bool warning = false)
    {
        ErrorText.IsVisible = false;
        // The class is toggled on each call, so a plain notice clears an earlier warning style.
        NoticeText.Classes.Set("warning", warning);
        NoticeText.Text = text;
        NoticeText.IsVisible = true;
    }

    private void ShowError(string text)
    {
        NoticeText.IsVisible = false;
        ErrorText.Text = text;
        ErrorText.IsVisible = true;
    }

    private void HideBanner()
    {
        NoticeText.IsVisible = false;
        ErrorText.IsVisible = false;
    }
}
