/*
 * Declares showing a screen for a serial and an optional CloudDevice, returning a bool.
 */
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.Services;

public interface IRemoteScreenService
{
    bool Show(string serial, CloudDevice? device);
}
