/*
 * Declares one awaitable call that takes a string of text and yields a bool.
 */
using System.Threading.Tasks;

namespace UndergroundTool2.Desktop.Services;

public interface IClipboardService
{
    Task<bool> SetTextAsync(string text);
}
