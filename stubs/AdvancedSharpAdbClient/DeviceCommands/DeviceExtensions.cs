// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Text;
using System.Text.RegularExpressions;
using AdvancedSharpAdbClient.Models;
using AdvancedSharpAdbClient.Receivers;

namespace AdvancedSharpAdbClient.DeviceCommands;

public static partial class DeviceExtensions
{
    /// <summary>Runs <c>getprop</c> on the device and reads its <c>[key]: [value]</c> lines.</summary>
    public static async Task<Dictionary<string, string>> GetPropertiesAsync(this IAdbClient client, DeviceData device,
        CancellationToken cancellationToken = default)
    {
        ConsoleOutputReceiver receiver = new() { ParsesErrors = false };
        await client.ExecuteRemoteCommandAsync("/system/bin/getprop", device, receiver, Encoding.UTF8, cancellationToken)
            .ConfigureAwait(false);
        Dictionary<string, string> properties = [];
        foreach (Match match in PropertyLine().Matches(receiver.ToString()))
        {
            properties[match.Groups[1].Value] = match.Groups[2].Value;
        }
        return properties;
    }

    [GeneratedRegex(@"^\[([^]]+)\]:\s*\[(.*)\]$", RegexOptions.Multiline)]
    private static partial Regex PropertyLine();
}
