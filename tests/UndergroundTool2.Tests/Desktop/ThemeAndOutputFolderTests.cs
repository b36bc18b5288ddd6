/*
 * Checks two Settings-page services against the running program's shared instances: theme
 * application, and per-kind capture folders. The theme test sets the Theme setting and calls
 * ApplyCurrent, then reads back the application's requested variant and the FluentAvalonia accent
 * colour. The folder test points OutputDirectory at nothing and then at a fresh temp root, and
 * watches which folders get made. Both tests change shared settings, so each restores the old
 * value in a finally block.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>The rules under the Settings page's theme and captured-files jobs, on the program's own services.</summary>
public class ThemeAndOutputFolderTests
{
    [AvaloniaFact]
    public void Theme_EachChoiceSetsItsVariantAndTheAccentFollowsTheResolvedOne()
    {
        var settings = TestProgram.Get<ISettingsService>().Settings;
        var themes = TestProgram.Get<ThemeService>();
        var app = Application.Current!;
        var accent = app.Styles.OfType<FluentAvaloniaTheme>().Single();
        // The services are shared across tests, so the old theme is kept here and reapplied in the
        // finally block.
        var before = settings.Theme;
        try
        {
            settings.Theme = AppTheme.Dark;
            themes.ApplyCurrent();
            Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
            Assert.Equal(Color.FromRgb(0x89, 0xB4, 0xFA), accent.CustomAccentColor);

            settings.Theme = AppTheme.Light;
            themes.ApplyCurrent();
            Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
            Assert.Equal(Color.FromRgb(0x01, 0x21, 0x69), accent.CustomAccentColor);

            // 42 is not a named AppTheme value, and the service treats it like System.
            foreach (var followsSystem in new[] { AppTheme.System, (AppTheme)42 })
            {
                settings.Theme = followsSystem;
                themes.ApplyCurrent();
                Assert.Equal(ThemeVariant.Default, app.RequestedThemeVariant);
                // The expected accent is read from ActualThemeVariant, so this holds whether the
                // host resolves to dark or light.
                Assert.Equal(app.ActualThemeVariant == ThemeVariant.Dark ? Color.FromRgb(0x89, 0xB4, 0xFA) : Color.FromRgb(0x01, 0x21, 0x69),
                    accent.CustomAccentColor);
            }
        }
        finally
        {
            settings.Theme = before;
            themes.ApplyCurrent();
        }
    }

    [AvaloniaFact]
    public async Task OutputFolder_OneFolderPerKindUnderTheRootAndStampedNames()
    {
        var settings = TestProgram.Get<ISettingsService>();
        var folders = TestProgram.Get<IOutputFolderService>();
        var before = settings.Settings.OutputDirectory;
        try
        {
            // No root and a picker that is turned down: nothing is made.
            settings.Settings.OutputDirectory = null;
            Assert.Null(await folders.GetOutputFolderAsync(OutputCategory.Logs));
            Assert.Null(folders.TryGetExistingFolder(OutputCategory.Logs));

            // A fresh, uniquely named root means no Bugreports folder exists yet, which makes the
            // null on the next check meaningful.
            var root = Directory.CreateTempSubdirectory("ut2-output-").FullName;
            settings.Settings.OutputDirectory = root;
            Assert.Null(folders.TryGetExistingFolder(OutputCategory.Bugreports));
            var path = await folders.GetNewFilePathAsync(OutputCategory.Bugreports, "bugreport", ".zip");
            Assert.Equal(Path.Combine(root, "Bugreports"), Path.GetDirectoryName(path));
            // Asking for a new file path creates the kind's folder, so TryGetExistingFolder now
            // finds it.
            Assert.Equal(Path.Combine(root, "Bugreports"), folders.TryGetExistingFolder(OutputCategory.Bugreports));
            var name = Path.GetFileNameWithoutExtension(path)!;
            Assert.StartsWith("bugreport_", name);
            // Invariant culture keeps this parse of the millisecond timestamp independent of the
            // machine's locale.
            Assert.True(DateTime.TryParseExact(name["bugreport_".Length..], "yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
            Assert.Equal(".zip", Path.GetExtension(path));
            // Only the path is reserved; the file itself is never created.
            Assert.False(File.Exists(path));
        }
        finally
        {
            settings.Settings.OutputDirectory = before;
        }
    }
}
