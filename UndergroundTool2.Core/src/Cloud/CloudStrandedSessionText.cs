namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Words for a cloud session the gateway still holds after its connection is gone.
/// </summary>
public static class CloudStrandedSessionText
{
	/// <summary>
	/// What a still-held session stands for.
	/// </summary>
	public const string Explained = "The gateway is still holding a session this computer opened, and there is no connection left behind it. Disconnect asks the gateway to end that session and let the device go.";

	/// <summary>
	/// What an accepted release is called, in the past tense an operator wants.
	/// </summary>
	public static string Released(string device) => "Asked the gateway to end the session still open on " + device + ".";
}
