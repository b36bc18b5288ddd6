/*
 * Shows modal FluentAvalonia content dialogs for confirmations, info and error messages, a text
 * prompt and a copyable token. Each one runs on the UI thread and is owned by the main window when
 * there is one. Every dialog is assembled by Build and displayed by ShowOwnedAsync. ConfirmAsync
 * reads only the Primary result as yes. The token dialog copies through the clipboard service and
 * reports the outcome in wording the caller supplies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// The copy button label, then the status texts for a successful copy, for no window to copy
/// through, and for a copy that threw.
/// </summary>
public sealed record TokenDialogText(string Copy, string Copied, string NoWindow, string Refused);

public sealed class DialogService : IDialogService
{
    readonly ITopLevelProvider _topLevelProvider;
    readonly IClipboardService _clipboard;
    readonly ILogger<DialogService> _logger;

    public DialogService(ITopLevelProvider topLevelProvider, IClipboardService clipboard, ILogger<DialogService> logger)
    {
        _topLevelProvider = topLevelProvider;
        _clipboard = clipboard;
        _logger = logger;
    }

    /// <summary>
    /// Only the primary button gives true; the close button or any other way of dismissing gives
    /// false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Yes", string cancelText = "No")
        => await ShowAsync(title, message, confirmText, cancelText) == FAContentDialogResult.Primary;

    /// <summary>
    /// A null primary text leaves just the close button, so these dialogs can never return Primary.
    /// </summary>
    public Task ShowInfoAsync(string title, string message)
        => ShowAsync(title, message, null, "OK");

    public Task ShowErrorAsync(string title, string message)
        => ShowAsync(title, message, null, "OK");

    // FAContentDialog has no text input, so the dialog is built with a StackPanel carrying the
    // label and a TextBox, which keeps the dialog's own styling, focus behaviour and keyboard
    // handling.
    public Task<string> PromptAsync(string title, string message, string defaultValue = "")
    {
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var input = new TextBox { Text = defaultValue, Margin = new Thickness(0, 8, 0, 0) };
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            content.Children.Add(input);

            var dialog = Build(title, content, "OK", "Cancel");
            // Focus moves to the box once the dialog is open, so typing goes straight into it.
            dialog.Opened += (_, _) => input.Focus();

            // Cancelling and confirming an empty box both return null.
            if (await ShowOwnedAsync(dialog) != FAContentDialogResult.Primary || !(input.Text?.Length > 0))
            {
                return null;
            }
            return input.Text;
        });
    }

    // A token is shown selectable and copyable until the user closes the dialog.
    public Task ShowTokenAsync(string title, string message, string token, TokenDialogText words)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var body = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            body.Classes.Add("body");

            var value = new TextBox { Text = token, IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            value.Classes.Add("mono");

            var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), IsVisible = false };
            status.Classes.Add("caption");

            // The fixed width makes a long token wrap inside the box instead of widening the
            // dialog.
            var content = new StackPanel { Width = 440 };
            content.Children.Add(body);
            content.Children.Add(value);
            content.Children.Add(status);

            // The copy button keeps the dialog open and says what happened.
            var dialog = Build(title, content, words.Copy, "Done");
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // Cancelling the click keeps the dialog open, so only Done closes it and the token
                // can be copied again.
                args.Cancel = true;
                status.Text = await CopyAsync(token, words);
                status.IsVisible = true;
            };
            // A failure to show is logged and not rethrown, so the returned task still completes
            // normally.
            try
            {
                await ShowOwnedAsync(dialog);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not show the token dialog");
            }
        });

    async Task<string> CopyAsync(string token, TokenDialogText words)
    {
        try
        {
            // The clipboard service returns false when there is no main window, which maps to
            // NoWindow; a thrown exception maps to Refused instead.
            return await _clipboard.SetTextAsync(token) ? words.Copied : words.NoWindow;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not copy a token to the clipboard");
            return words.Refused;
        }
    }

    Task<FAContentDialogResult> ShowAsync(string title, string message, string? primaryText, string closeText)
    {
        // Build runs inside the UI-thread delegate because it creates controls.
        return Dispatcher.UIThread.InvokeAsync(() => ShowOwnedAsync(Build(
            title,
            new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            primaryText,
            closeText)));
    }

    // Dialogs are shown over the main window when there is one.
    Task<FAContentDialogResult> ShowOwnedAsync(FAContentDialog dialog)
    {
        var window = _topLevelProvider.MainWindow;
        // Without a main window the dialog is shown with no owner.
        return window is null ? dialog.ShowAsync() : dialog.ShowAsync(window);
    }

    static FAContentDialog Build(string title, Control content, string? primaryText, string closeText)
    {
        var dialog = new FAContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = closeText,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (primaryText is not null)
        {
            dialog.PrimaryButtonText = primaryText;
            // Enter triggers the primary button.
            dialog.DefaultButton = FAContentDialogButton.Primary;
        }
        return dialog;
    }
}
