/*
 * Declares one awaitable restart operation that takes no arguments and returns no result.
 */
using System.Threading.Tasks;

namespace UndergroundTool2.Desktop.Services;

public interface IAdbServerRestart
{
    Task RestartAsync();
}
