// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AdvancedSharpAdbClient.Models;
using AdvancedSharpAdbClient.Receivers;

namespace AdvancedSharpAdbClient;

public interface IAdbClient
{
    /// <summary>Where the adb server listens.</summary>
    EndPoint EndPoint { get; }

    /// <summary>Asks the server to exit (<c>host:kill</c>); no answer is read.</summary>
    Task KillAdbAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs <c>shell:&lt;command&gt;</c> on the device and hands each output line to the receiver
    /// until the command ends or the receiver returns false. Cancelling closes the connection.
    /// </summary>
    Task ExecuteRemoteCommandAsync(string command, DeviceData device, IShellOutputReceiver? receiver,
        Encoding encoding, CancellationToken cancellationToken = default);

    /// <summary>The server's device list (<c>host:devices-l</c>).</summary>
    Task<IEnumerable<DeviceData>> GetDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary><c>host:connect:&lt;host&gt;:&lt;port&gt;</c>; returns the server's message ("connected to …", "failed to connect …").</summary>
    Task<string> ConnectAsync(string host, int port, CancellationToken cancellationToken = default);

    /// <summary>Forwards <paramref name="local"/> to <paramref name="remote"/> on the device; returns the local port.</summary>
    Task<int> CreateForwardAsync(DeviceData device, string local, string remote, bool allowRebind,
        CancellationToken cancellationToken = default);
}

/// <summary>Talks to the adb server on 127.0.0.1:5037, one connection per request.</summary>
public class AdbClient : IAdbClient
{
    public const int AdbServerPort = 5037;

    public EndPoint EndPoint { get; } = new IPEndPoint(IPAddress.Loopback, AdbServerPort);

    public async Task KillAdbAsync(CancellationToken cancellationToken = default)
    {
        using AdbSocket socket = new(EndPoint);
        await socket.SendAdbRequestAsync("host:kill", cancellationToken).ConfigureAwait(false);
    }

    public async Task ExecuteRemoteCommandAsync(string command, DeviceData device, IShellOutputReceiver? receiver,
        Encoding encoding, CancellationToken cancellationToken = default)
    {
        using AdbSocket socket = new(EndPoint);
        await socket.SetDeviceAsync(device, cancellationToken).ConfigureAwait(false);
        await socket.SendAdbRequestAsync($"shell:{command}", cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);

        // Closing the socket ends a read that waits on a command which never stops by itself.
        using CancellationTokenRegistration registration = cancellationToken.Register(socket.Dispose);
        using StreamReader reader = new(socket.Socket.GetStream(), encoding, detectEncodingFromByteOrderMarks: false);
        try
        {
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (receiver is not null && !await receiver.AddOutputAsync(line, cancellationToken).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested
                                          && exception is IOException or SocketException or ObjectDisposedException)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (receiver is not null)
        {
            await receiver.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IEnumerable<DeviceData>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        using AdbSocket socket = new(EndPoint);
        await socket.SendAdbRequestAsync("host:devices-l", cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        return DeviceData.ParseList(await socket.ReadStringAsync(cancellationToken).ConfigureAwait(false));
    }

    public async Task<string> ConnectAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        using AdbSocket socket = new(EndPoint);
        await socket.SendAdbRequestAsync($"host:connect:{host}:{port}", cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        return await socket.ReadStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CreateForwardAsync(DeviceData device, string local, string remote, bool allowRebind,
        CancellationToken cancellationToken = default)
    {
        using AdbSocket socket = new(EndPoint);
        string rebind = allowRebind ? string.Empty : "norebind:";
        await socket.SendAdbRequestAsync($"host-serial:{device.Serial}:forward:{rebind}{local};{remote}",
            cancellationToken).ConfigureAwait(false);
        // The first OKAY takes the request, the second (or a FAIL) says whether the forward is in place.
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
        string port = await socket.ReadStringAsync(cancellationToken).ConfigureAwait(false);
        return int.Parse(port, CultureInfo.InvariantCulture);
    }
}
