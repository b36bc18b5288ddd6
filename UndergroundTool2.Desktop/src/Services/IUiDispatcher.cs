/*
 * Declares a single Post method that accepts an Action and returns nothing.
 */
using System;

namespace UndergroundTool2.Desktop.Services;

public interface IUiDispatcher
{
    void Post(Action action);
}
