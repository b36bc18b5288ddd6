namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Releases sessions the gateway still holds for this computer after their connection here is gone.
/// It works from the moment it is built; disposing it stops it.
/// </summary>
public interface ICloudBridgeSweeper : IDisposable
{
}
