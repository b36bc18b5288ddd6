using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using UndergroundTool2.Core.Settings;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Applies the user's <see cref="AppTheme"/> choice to application styling.
/// </summary>
/// <remarks>
/// <para>
/// Two things have to be done for the choice to show immediately. The platform brushes
/// are re-evaluated by setting <c>RequestedThemeVariant</c>, but FluentAvalonia's accent
/// colour does not follow on its own, so <c>CustomAccentColor</c> is set as well —
/// without it, the accent keeps the colour of the previous variant.
/// </para>
/// <para>
/// Under <see cref="AppTheme.System"/> the variant is <c>Default</c> and follows the OS,
/// so the accent follows the resolved variant from
/// <c>Application.ActualThemeVariantChanged</c> rather than being set statically.
/// </para>
/// </remarks>
public sealed class ThemeService
{
    /// <summary>The brand's blue — the accent on a light surface.</summary>
    private static readonly Color SyranexNavy = Color.FromRgb(0x01, 0x21, 0x69);
    /// <summary>Catppuccin Blue — the equivalent of <see cref="SyranexNavy"/> on a dark surface.</summary>
    private static readonly Color CatppuccinBlue = Color.FromRgb(0x89, 0xB4, 0xFA);

    private readonly ISettingsService settingsService;
    private Application? _application;

    public ThemeService(ISettingsService settingsService)
    {
        this.settingsService = settingsService;
    }

    /// <summary>Binds to the application and applies the saved choice.</summary>
    public void Attach(Application application)
    {
        _application = application;
        ApplyCurrent();
        // Under System the OS can switch variant at any time, and the accent follows it here.
        application.ActualThemeVariantChanged += (_, _) => ApplyAccent(application);
    }

    /// <summary>Re-reads the saved choice and applies it.</summary>
    public void ApplyCurrent()
    {
        if (_application is not { } application)
        {
            return;
        }

        // An unknown stored value falls back to Default, following the OS.
        application.RequestedThemeVariant = settingsService.Settings.Theme switch
        {
            AppTheme.System => ThemeVariant.Default,
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        // The accent is set straight after the variant, since setting the variant does not update
        // it.
        ApplyAccent(application);
    }

    private static void ApplyAccent(Application application)
    {
        // Without a FluentAvalonia theme in the styles there is no accent to set, and the variant
        // change alone applies.
        FluentAvaloniaTheme? theme = application.Styles.OfType<FluentAvaloniaTheme>().FirstOrDefault();
        if (theme is null)
        {
            return;
        }

        // The resolved variant is read, not the requested one, so System resolves to a real light
        // or dark before the colour is picked.
        theme.CustomAccentColor = application.ActualThemeVariant == ThemeVariant.Dark
            ? CatppuccinBlue
            : SyranexNavy;
    }
}
