using System.Reflection;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>
/// The desktop's file and folder pickers for a test. A headless window has none of its own (every picker comes back
/// cancelled) and Avalonia 12's <c>IStorageProvider</c> cannot be implemented outside Avalonia, so for the length of an
/// action a window gets Avalonia's own managed chooser (Avalonia.Dialogs), which opens as a dialog window; the test then
/// answers it as a user would, through <see cref="ChooserAsync"/>: navigate, name the file, OK.
/// </summary>
public static class Picker
{
    private static readonly FieldInfo Provider =
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static async Task WithChooserAsync(TopLevel window, Func<Task> action)
    {
        var previous = Provider.GetValue(window);
        Provider.SetValue(window, Activator.CreateInstance(
            typeof(ManagedFileDialogOptions).Assembly.GetType("Avalonia.Dialogs.ManagedStorageProvider")!, window, null));
        try
        {
            await action();
        }
        finally
        {
            Provider.SetValue(window, previous);
        }
    }

    /// <summary>The chooser that is open now.</summary>
    public static async Task<ManagedFileChooserViewModel> ChooserAsync()
    {
        await TestProgram.WaitFor(() => TestProgram.Windows.Any(w => w.DataContext is ManagedFileChooserViewModel));
        return (ManagedFileChooserViewModel)TestProgram.Windows.First(w => w.DataContext is ManagedFileChooserViewModel).DataContext!;
    }
}
