using CommunityToolkit.Mvvm.Input;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Which global footer chrome applies across workflows.
/// </summary>
internal readonly record struct FooterShape(
    string PrimaryText,
    IRelayCommand Primary,
    string? CloseText,
    IRelayCommand? Back,
    FooterEmphasis Emphasis);
