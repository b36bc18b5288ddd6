namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// Everything needed to run a flash.
/// Parameterized so the UI logic can be tested without a GUI.
/// 
/// The partition is NOT here: it follows from Scope.
/// </summary>
public sealed record FlashRequest(
    string PackagePath,
    FlashScope Scope,
    string Model,
    string TargetBrand,
    string CurrentBrand);

/// <summary>
/// Reports which step a running flash is on, so a long operation shows what it
/// is doing rather than sitting silent.
///
/// Message is plain English.
/// </summary>
public sealed record FlashProgress(
    int Step,
    int TotalSteps,
    string Message);
