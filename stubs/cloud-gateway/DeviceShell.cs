// Stand-in for the cloud gateway (hosts.md §5): what the device's agent would do on the gateway's
// behalf (install, uninstall, re-report, a notice to the owner), done here as one adb shell command
// over the device stand-in's own adb transport (hosts.md §2.1: CNXN without AUTH, then OPEN/OKAY/WRTE/CLSE).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace UndergroundTool2.Stubs.CloudGateway;

static class DeviceShell
{
    private const uint Cnxn = 0x4e584e43, Open = 0x4e45504f, Okay = 0x59414b4f, Wrte = 0x45545257, Clse = 0x45534c43;
    private const uint LocalId = 1;

    /// <summary>Runs <paramref name="command"/> with <c>shell:</c> on the device at "host:port" and returns what it printed.</summary>
    public static async Task<string> RunAsync(string endpoint, string command, TimeSpan timeout)
    {
        using var deadline = new CancellationTokenSource(timeout);
        using var client = await Model.DialAsync(endpoint, TimeSpan.FromSeconds(5), deadline.Token);
        var stream = client.GetStream();
        await WriteAsync(stream, Cnxn, 0x01000001, 256 * 1024, "host::\0", deadline.Token);
        while ((await ReadAsync(stream, deadline.Token)).Command != Cnxn)
        {
        }

        await WriteAsync(stream, Open, LocalId, 0, $"shell:{command}\0", deadline.Token);
        var output = new MemoryStream();
        while (true)
        {
            var (what, remote, _, data) = await ReadAsync(stream, deadline.Token);
            switch (what)
            {
                case Wrte:
                    output.Write(data);
                    await WriteAsync(stream, Okay, LocalId, remote, "", deadline.Token);
                    break;
                case Clse:
                    return Encoding.UTF8.GetString(output.ToArray());
            }
        }
    }

    /// <summary>A shell argument in single quotes, as the program writes them.</summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    private static async Task WriteAsync(NetworkStream stream, uint command, uint arg0, uint arg1, string payload, CancellationToken cancellationToken)
    {
        var data = Encoding.UTF8.GetBytes(payload);
        var packet = new byte[24 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(0), command);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), arg0);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), arg1);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16), (uint)data.Sum(b => (long)b));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(20), command ^ 0xffffffff);
        data.CopyTo(packet, 24);
        await stream.WriteAsync(packet, cancellationToken);
    }

    private static async Task<(uint Command, uint Arg0, uint Arg1, byte[] Data)> ReadAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var header = new byte[24];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var data = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
        await stream.ReadExactlyAsync(data, cancellationToken);
        return (BinaryPrimitives.ReadUInt32LittleEndian(header), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)),
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), data);
    }
}
