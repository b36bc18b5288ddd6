using System.Net.WebSockets;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Opens WebSockets to the gateway; see <see cref="ClientWebSocketFactory"/>.
/// </summary>
public interface ICloudWebSocketFactory
{
	/// <summary>Connects a socket to <paramref name="uri"/>; the caller owns, closes and disposes it.</summary>
	Task<WebSocket> ConnectAsync(Uri uri, CancellationToken cancellationToken = default);
}
