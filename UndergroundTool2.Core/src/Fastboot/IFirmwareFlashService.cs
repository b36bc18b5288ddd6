namespace UndergroundTool2.Core.Fastboot;

/// <summary>
/// Flashes a firmware package; see <see cref="FirmwareFlashService"/>.
/// </summary>
public interface IFirmwareFlashService
{
    Task FlashAsync(FlashRequest request, IProgress<FlashProgress> progress);
}
