using System.Globalization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// When an offline device was last heard from, said once: in the status line where it is worth
/// saying, so the detail line can leave it out.
/// </summary>
public static class CloudLastHeardText
{
    /// <summary>Whether <see cref="For"/> carries the last-heard time: an offline device that has been heard from.</summary>
    public static bool IsSaid(CloudDevice device) => device is { Online: false, Disabled: false, LastSeen: not null };

    /// <summary>
    /// The row's state with the last-heard time, or the device's own account of leaving where it
    /// gave one.
    /// </summary>
    public static string For(string stateText, CloudDevice device)
    {
        if (!IsSaid(device))
            return stateText;

        var stamp = Stamp(device.LastSeen!.Value);
        return CloudDepartureText.Row(device, stamp) ?? $"{stateText}, last heard {stamp}";
    }

    /// <summary>Local time: the time alone for today, the date and time before that.</summary>
    public static string Stamp(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.ToString(local.Date == DateTime.Today ? "t" : "g", CultureInfo.CurrentCulture);
    }
}
