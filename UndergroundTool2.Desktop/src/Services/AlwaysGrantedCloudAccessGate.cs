using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.Services;

// Grants every request: nothing in this build is gated.
public sealed class AlwaysGrantedCloudAccessGate : ICloudAccessGate
{
    public bool IsGranted => true;

    public Task<bool> RequestAsync() => Task.FromResult(true);

    public void Revoke()
    {
    }
}
