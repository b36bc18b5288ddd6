using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Security;

namespace UndergroundTool2.Desktop.Views;

/// <summary>The password prompt behind every access-protected service action. Password
/// reveal is the entry field's own behaviour.</summary>
public partial class ServicePasswordDialog : FAContentDialog
{
    private readonly ServicePasswordVerifier _verifier;

    public ServicePasswordDialog(ServicePasswordVerifier verifier)
    {
        _verifier = verifier;
        InitializeComponent();
        // The field is focused only after the dialog has opened, so the user can type straight
        // away.
        Opened += (_, _) => PasswordInput.Focus();
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    /// <summary>Names the operation the prompt guards.</summary>
    public void AskFor(string prompt) => PromptText.Text = prompt;

    /// <summary>True once the password was verified.</summary>
    public bool Unlocked { get; private set; }

    /// <summary>True when the unlock should be remembered on this computer.</summary>
    public bool Remember { get; private set; }

    /// <summary>
    /// Without this override, Avalonia would look up styles keyed on this subclass and find no
    /// control template, so the dialog renders with the stock FAContentDialog template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    private void OnPrimaryButtonClick(FAContentDialog sender, FAContentDialogButtonClickEventArgs args)
    {
        var password = PasswordInput.Text ?? "";
        if (password.Length == 0)
        {
            // Cancelling keeps the dialog open for another try; otherwise it would close with
            // Unlocked still false.
            args.Cancel = true;
            ShowMessage("Enter password...");
            return;
        }

        if (!_verifier.Verify(password))
        {
            args.Cancel = true;
            ShowMessage("Invalid password!");
            // The wrong entry is selected so the next keystrokes replace it.
            PasswordInput.SelectAll();
            PasswordInput.Focus();
            return;
        }

        Unlocked = true;
        // Remember is only ever set after a successful verify, so it stays false on cancel or
        // failure.
        Remember = RememberInput.IsChecked == true;
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.IsVisible = true;
    }
}
