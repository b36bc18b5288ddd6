/*
 * Declares toast notifications: success and warning toasts take only text, while the persistent
 * warning and info toasts also take a click Action.
 */
using System;

namespace UndergroundTool2.Desktop.Services;

public interface IToastService
{
    void ShowSuccess(string title, string message);

    void ShowWarning(string title, string message);

    void ShowPersistentWarning(string title, string message, Action onClick);

    void ShowPersistentInfo(string title, string message, Action onClick);
}
