using Microsoft.Extensions.Logging;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The one rule every event raiser in this namespace repeats: an exception from one subscriber is
/// logged and does not reach the sender.
///
/// The logger is the caller's, per instance.
/// </summary>
internal static class CloudEvent
{
    /// <summary>
    /// The caller passes a raise delegate that invokes the event itself, and a "what" label for the
    /// log.
    /// </summary>
    public static void Raise(Action raise, ILogger logger, string what)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            // Every exception is swallowed here. If the delegate invokes several subscribers,
            // those after the one that threw are not called.
            logger.LogWarning(ex, "A {What} subscriber threw", what);
        }
    }
}
