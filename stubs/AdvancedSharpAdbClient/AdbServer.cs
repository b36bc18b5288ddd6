// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AdvancedSharpAdbClient.Models;

namespace AdvancedSharpAdbClient;

public interface IAdbServer
{
    /// <summary>
    /// Makes sure an adb server answers on 127.0.0.1:5037: starts one with <c>&lt;adbPath&gt; start-server</c>
    /// when none answers, and with <paramref name="restartServerIfNewer"/> replaces one older than that binary.
    /// </summary>
    Task<StartServerResult> StartServerAsync(string adbPath, bool restartServerIfNewer,
        CancellationToken cancellationToken = default);
}

public sealed partial class AdbServer : IAdbServer
{
    private static readonly EndPoint ServerEndPoint = new IPEndPoint(IPAddress.Loopback, AdbClient.AdbServerPort);

    public static IAdbServer Instance { get; } = new AdbServer();

    public async Task<StartServerResult> StartServerAsync(string adbPath, bool restartServerIfNewer,
        CancellationToken cancellationToken = default)
    {
        int? running = await GetServerVersionAsync(cancellationToken).ConfigureAwait(false);
        if (running is { } version)
        {
            // A missing binary has no version to compare; the running server is used as it is.
            if (!restartServerIfNewer || !File.Exists(adbPath)
                || await GetBinaryVersionAsync(adbPath, cancellationToken).ConfigureAwait(false) <= version)
            {
                return StartServerResult.AlreadyRunning;
            }

            await new AdbClient().KillAdbAsync(cancellationToken).ConfigureAwait(false);
            // The old server lets go of the port only when it has exited.
            for (int i = 0; i < 50 && await GetServerVersionAsync(cancellationToken).ConfigureAwait(false) is not null; i++)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        // start-server returns once the server answers (or it gave up).
        await RunAsync(adbPath, "start-server", cancellationToken).ConfigureAwait(false);
        if (await GetServerVersionAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return StartServerResult.Starting;
        }
        return running is null ? StartServerResult.Started : StartServerResult.RestartedOutdatedDaemon;
    }

    /// <summary><c>host:version</c>: the server's protocol version, or null when nothing answers.</summary>
    private static async Task<int?> GetServerVersionAsync(CancellationToken cancellationToken)
    {
        using AdbSocket socket = new(ServerEndPoint);
        try
        {
            await socket.SendAdbRequestAsync("host:version", cancellationToken).ConfigureAwait(false);
            await socket.ReadAdbResponseAsync(cancellationToken).ConfigureAwait(false);
            return int.Parse(await socket.ReadStringAsync(cancellationToken).ConfigureAwait(false),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is SocketException or IOException)
        {
            return null;
        }
    }

    /// <summary>The last number of "Android Debug Bridge version 1.0.N" from <c>&lt;adbPath&gt; version</c>.</summary>
    private static async Task<int> GetBinaryVersionAsync(string adbPath, CancellationToken cancellationToken)
    {
        string output = await RunAsync(adbPath, "version", cancellationToken).ConfigureAwait(false);
        Match match = VersionLine().Match(output);
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    private static async Task<string> RunAsync(string fileName, string arguments, CancellationToken cancellationToken)
    {
        using Process process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        Task<string> output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        Task<string> error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return await output.ConfigureAwait(false) + await error.ConfigureAwait(false);
    }

    [GeneratedRegex(@"version \d+\.\d+\.(\d+)")]
    private static partial Regex VersionLine();
}
