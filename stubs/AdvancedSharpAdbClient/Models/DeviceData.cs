// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Models;

/// <summary>One line of the server's device list (host:devices / host:devices-l).</summary>
public class DeviceData
{
    public string Serial { get; set; } = string.Empty;

    public DeviceState State { get; set; }

    public string Product { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>The <c>device:</c> field.</summary>
    public string Name { get; set; } = string.Empty;

    public string TransportId { get; set; } = string.Empty;

    public override string ToString() => Serial;

    internal static List<DeviceData> ParseList(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Parse).ToList();

    /// <summary>
    /// <c>serial state [product:P model:M device:D transport_id:N]</c>, split on any whitespace; the
    /// state "no permissions" is two words followed by free text, so the fields are looked for by key.
    /// </summary>
    internal static DeviceData Parse(string line)
    {
        string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        DeviceData device = new()
        {
            Serial = words[0],
            State = (words.ElementAtOrDefault(1) ?? string.Empty).ToLowerInvariant() switch
            {
                "device" => DeviceState.Online,
                "offline" => DeviceState.Offline,
                "bootloader" => DeviceState.Bootloader,
                "recovery" => DeviceState.Recovery,
                "sideload" => DeviceState.Sideload,
                "rescue" => DeviceState.Rescue,
                "unauthorized" => DeviceState.Unauthorized,
                "authorizing" => DeviceState.Authorizing,
                "connecting" => DeviceState.Connecting,
                "host" => DeviceState.Host,
                "no" when words.ElementAtOrDefault(2) == "permissions" => DeviceState.NoPermissions,
                _ => DeviceState.Unknown,
            },
        };
        foreach (string word in words.Skip(2))
        {
            int colon = word.IndexOf(':');
            string value = word[(colon + 1)..];
            switch (colon > 0 ? word[..colon] : null)
            {
                case "product": device.Product = value; break;
                case "model": device.Model = value; break;
                case "device": device.Name = value; break;
                case "transport_id": device.TransportId = value; break;
            }
        }
        return device;
    }
}
