namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// The local legs of gateway sessions; see <see cref="CloudSessionService"/>.
/// </summary>
public interface ICloudSessionService
{
	/// <summary>The sessions running now, as a snapshot.</summary>
	IReadOnlyList<CloudBridgedSession> Sessions { get; }

	/// <summary>Raised once for each session that ends, whoever ended it.</summary>
	event EventHandler<CloudBridgedSession>? SessionEnded;

	/// <summary>
	/// Opens the loopback listener for <paramref name="ticket"/> and attaches its data socket, so adb
	/// can dial the session's serial.
	/// </summary>
	Task<CloudBridgedSession> StartAsync(CloudGatewayEndpoint endpoint, CloudSessionTicket ticket, CancellationToken cancellationToken = default);

	/// <summary>Stops one session; an unknown id does nothing.</summary>
	Task StopAsync(string sessionId);

	/// <summary>Whether the device behind the session has sent anything yet.</summary>
	bool DeviceAnswered(string sessionId);
}
