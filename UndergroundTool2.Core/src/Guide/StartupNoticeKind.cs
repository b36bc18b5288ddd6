namespace UndergroundTool2.Core.Guide;

/// <summary>Which startup callout <see cref="StartupNotice"/> decided on.</summary>
public enum StartupNoticeKind
{
    None,
    GettingStarted,
    WhatsNew,
}
