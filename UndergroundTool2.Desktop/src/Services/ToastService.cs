using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Pops a notification in the window's corner.
/// </summary>
/// <remarks>
/// The manager has to wait for the window its host is building — it renders into
/// that window — so each warning names the window it is spoken through rather than
/// assuming the main one.
/// </remarks>
public sealed class ToastService : IToastService
{
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Read on every notification, not once, so a replaced main window is picked up.
    /// </summary>
    private readonly Func<Window?> _window;
    private WindowNotificationManager? _manager;
    private Window? _managerWindow;
    private bool _ready;

    public ToastService(ITopLevelProvider topLevelProvider)
        : this(() => topLevelProvider.MainWindow)
    {
    }

    private readonly System.Collections.Generic.Queue<Notification> _pending = new();

    private ToastService(Func<Window?> window)
    {
        _window = window;
    }

    /// <summary>
    /// Speaks through the window each call of <paramref name="window"/> names at the
    /// time of the warning — for work that outlives the window it was asked from, which
    /// by then is likely closed.
    /// </summary>
    public static ToastService For(Func<Window?> window) => new(window);

    /// <inheritdoc />
    public void ShowSuccess(string title, string message)
    {
        Show(title, message, NotificationType.Success);
    }

    public void ShowWarning(string title, string message)
    {
        Show(title, message, NotificationType.Warning);
    }

    public void ShowPersistentWarning(string title, string message, Action onClick)
    {
        // A zero expiration keeps the notification until it is dismissed or clicked.
        Show(title, message, NotificationType.Warning, TimeSpan.Zero, onClick);
    }

    public void ShowPersistentInfo(string title, string message, Action onClick)
    {
        Show(title, message, NotificationType.Information, TimeSpan.Zero, onClick);
    }

    private void Show(
        string title,
        string message,
        NotificationType type,
        TimeSpan? expiration = null,
        Action? onClick = null)
    {
        // Asked from the caller's thread or a background one: the notification is
        // made and shown on Avalonia's UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            (WindowNotificationManager? manager, bool created) = Resolve();
            if (manager is null)
            {
                return;
            }

            // A freshly made manager is not used until its window has been laid out,
            // including for the backlog built while its window was being opened.
            if (created)
            {
                // A new manager, for a first or replaced window, drops the ready flag, so
                // notifications wait for that window's layout.
                _ready = false;
            }

            var notification = new Notification(title, message, type, expiration ?? Duration, onClick);
            if (_ready)
            {
                manager.Show(notification);
            }
            else
            {
                _pending.Enqueue(notification);

                // Only the first queued item posts a flush; later ones ride on it.
                if (_pending.Count is 1)
                {
                    // Once per backlog rather than on every call: the flush runs at
                    // Loaded priority, after the window's layout.
                    Dispatcher.UIThread.Post(() => Flush(manager), DispatcherPriority.Loaded);
                }
            }
        });
    }

    /// <summary>
    /// Shows what was raised before the manager was ready, and lets later
    /// notifications go straight through.
    /// </summary>
    private void Flush(WindowNotificationManager manager)
    {
        // Set before draining, so anything raised afterwards goes straight to the manager.
        _ready = true;

        while (_pending.Count > 0)
        {
            manager.Show(_pending.Dequeue());
        }
    }

    /// <summary>Gets the manager for the current window, rebuilding it if the window changed.</summary>
    private (WindowNotificationManager? Manager, bool Created) Resolve()
    {
        Window? window = _window();
        if (window is null)
        {
            return (null, false);
        }

        // Reference equality, so the manager is rebuilt only when a different window instance
        // appears.
        if (_manager is not null && ReferenceEquals(_managerWindow, window))
        {
            return (_manager, false);
        }

        _managerWindow = window;
        _manager = new WindowNotificationManager(window)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 3,
        };
        return (_manager, true);
    }
}
