namespace UndergroundTool2.Core.Guide;

/// <summary>The wording of the two startup callouts, shared so the presenters agree.</summary>
/// <remarks>
/// None of this is localized.
/// </remarks>
public static class StartupNoticeText
{
    /// <summary>The heading of the what's-new callout.</summary>
    public const string WhatsNewTitle = "What's new";

    /// <summary>The heading of the welcome callout.</summary>
    public const string WelcomeTitle = "Welcome";

    /// <summary>The welcome callout's line.</summary>
    public const string Welcome = "New to UndergroundTool 2? Click to open the user guide.";

    /// <summary>The what's-new callout's line, given the version the guide is rendered for.</summary>
    public static string WhatsNew(string version) => "Updated to " + version + ". Click to see what's new.";
}
