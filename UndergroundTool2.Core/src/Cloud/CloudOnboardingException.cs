namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Setting up a device over the cable failed.
/// </summary>
public sealed class CloudOnboardingException : Exception
{
    public CloudOnboardingException(string message, bool linkSpent, Exception? innerException = null)
        : base(message, innerException)
    {
        LinkSpent = linkSpent;
    }

    /// <summary>
    /// The enrolment link had already been handed to the device when the setup failed. It is
    /// single use, so only a freshly minted link can be tried again.
    /// </summary>
    public bool LinkSpent { get; }
}
