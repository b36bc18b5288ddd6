/*
 * Runs posted actions on Avalonia's UI thread for code that depends on IUiDispatcher.
 */
using Avalonia.Threading;

namespace UndergroundTool2.Desktop.Services;

public sealed class UiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }
}
