namespace UndergroundTool2.Core.Adb;

/// <summary>
/// One device the ADB server lists. <paramref name="Online"/> is true
/// only for the bare "device" state -- unauthorized, offline and recovery
/// devices are still listed, so a UI can say why nothing is connected rather
/// than looking broken.
/// </summary>
public sealed record AdbTransport(string Serial, bool Online);
