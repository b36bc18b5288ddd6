namespace UndergroundTool2.Core.Settings;

/// <summary>
/// The UI theme. System is member zero, the default when settings name none.
/// </summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
