/*
 * Declares awaitable dialogs: a confirmation with button labels that default to "Yes" and "No",
 * info and error notices, a text prompt with a default value, and a token display.
 */
using System.Threading.Tasks;

namespace UndergroundTool2.Desktop.Services;

public interface IDialogService
{
    Task<bool> ConfirmAsync(string title, string message, string ok = "Yes", string cancel = "No");

    Task ShowInfoAsync(string title, string message);

    Task ShowErrorAsync(string title, string message);

    Task<string> PromptAsync(string title, string message, string defaultValue = "");

    /// <summary>
    /// A TokenDialogText object supplies the wording for the token dialog, in addition to its title
    /// and message.
    /// </summary>
    Task ShowTokenAsync(string title, string message, string token, TokenDialogText words);
}
