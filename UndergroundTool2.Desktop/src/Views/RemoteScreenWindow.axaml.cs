/*
 * Turns pointer, wheel and keyboard input into calls on the view model, passing each position with
 * the picture's current size. The view model starts when the window opens and stops when it
 * closes. The power button's press, its release and a delayed task share two fields, so that a
 * long hold opens the dialog and a short press wakes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using UndergroundTool2.Core.Display;
using UndergroundTool2.Desktop.ViewModels;

namespace UndergroundTool2.Desktop.Views;

// The screen-share window. Press, drag and release on the picture become
// touches on the phone. A right click is Back, a middle click is Home and the
// mouse's back button is the recents list. A click on the power button wakes
// the screen; holding it opens the phone's power dialog.
public partial class RemoteScreenWindow : Window
{
    /// <summary>
    /// How long the left button must stay down on the power button before the dialog opens instead
    /// of a wake.
    /// </summary>
    private static readonly TimeSpan PowerHold = TimeSpan.FromMilliseconds(600);

    private readonly RemoteScreenViewModel _viewModel;
    /// <summary>
    /// Replaced on each left press on the power button, and cancelled on release or lost capture.
    /// </summary>
    private CancellationTokenSource? _powerHold;
    /// <summary>
    /// Set once the timer fires, so the release that follows skips Wake.
    /// </summary>
    private bool _powerHeld;

    public RemoteScreenWindow(RemoteScreenViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();
        DataContext = viewModel;

        Closed += (_, _) => _viewModel.Stop();

        Picture.PointerPressed += OnPointerPressed;
        Picture.PointerMoved += OnPointerMoved;
        Picture.PointerReleased += OnPointerReleased;
        Picture.PointerCaptureLost += OnPointerCaptureLost;
        Picture.PointerWheelChanged += OnPointerWheel;

        // Tunnelled, so the handlers see the pointer before the button
        // itself handles it.
        Power.AddHandler(
            PointerPressedEvent,
            OnPowerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        Power.AddHandler(
            PointerReleasedEvent,
            OnPowerReleased,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        // Losing capture before the hold time ends keeps the power dialog from opening.
        Power.PointerCaptureLost += (_, _) => _powerHold?.Cancel();

        // Tunnelled and with handledEventsToo, so typing still reaches the phone when a focused
        // control would consume it.
        AddHandler(
            InputElement.TextInputEvent,
            OnTextInput,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        AddHandler(
            InputElement.KeyDownEvent,
            OnKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Text))
        {
            // The view model's return value decides whether the text counts as handled.
            e.Handled = _viewModel.Type(e.Text);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        e.Handled = e.Key switch
        {
            Key.Back when _viewModel.CanType => _viewModel.Backspace(),
            Key.Enter => _viewModel.Submit(),
            _ => false,
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Focus goes to the picture so key and text events arrive without a first click.
        Picture.Focus();
        _viewModel.Start();
    }

    private void Send(TouchAction action, PointerEventArgs e)
    {
        Point position = e.GetPosition(Picture);
        // The picture's size goes along, so the view model can scale the point. For example, (200,
        // 300) on a 400 by 600 picture is its centre.
        _viewModel.Touch(
            action,
            position.X,
            position.Y,
            Picture.Bounds.Width,
            Picture.Bounds.Height);
    }

    private void OnPointerPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(Picture).Properties;
        switch (properties.PointerUpdateKind)
        {
            case PointerUpdateKind.LeftButtonPressed:
                // Capture keeps Move and Up events reaching the picture even if the pointer leaves
                // it mid-drag.
                e.Pointer.Capture(Picture);
                Send(TouchAction.Down, e);
                break;
            case PointerUpdateKind.RightButtonPressed:
                Run(_viewModel.GoBackCommand);
                break;
            case PointerUpdateKind.MiddleButtonPressed:
                Run(_viewModel.GoHomeCommand);
                break;
            case PointerUpdateKind.XButton1Pressed:
                Run(_viewModel.ShowRecentsCommand);
                break;
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Sent on every move, whether or not a button is down.
        Send(TouchAction.Move, e);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Right, middle and back buttons already ran their command on press, so only a left
        // release ends a touch.
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        Send(TouchAction.Up, e);
        e.Pointer.Capture(null);
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Ends a touch whose capture went away, as well as after a normal release.
        _viewModel.CancelTouch();
    }

    private void OnPowerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(Power).Properties.PointerUpdateKind
            != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }

        _powerHeld = false;
        // A still-pending timer from an earlier press is cancelled before a new one replaces it.
        _powerHold?.Cancel();
        _powerHold = new CancellationTokenSource();
        CancellationToken token = _powerHold.Token;
        // With the token and OnlyOnRanToCompletion, a cancelled delay never posts. The post brings
        // the flag and the command back onto the UI thread.
        Task.Delay(PowerHold, token).ContinueWith(
            _ => Dispatcher.UIThread.Post(() =>
            {
                _powerHeld = true;
                Run(_viewModel.ShowPowerDialogCommand);
            }),
            token,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
    }

    private void OnPowerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        _powerHold?.Cancel();
        // If the timer already fired, this release only ends the hold, so a short press alone
        // sends Wake.
        if (!_powerHeld)
        {
            Run(_viewModel.WakeCommand);
        }
    }

    private void OnPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        Point position = e.GetPosition(Picture);
        _viewModel.Scroll(
            position.X,
            position.Y,
            Picture.Bounds.Width,
            Picture.Bounds.Height,
            e.Delta.X,
            e.Delta.Y);
    }

    /// <summary>
    /// Each command gets a null parameter and is skipped when CanExecute refuses it.
    /// </summary>
    private static void Run(System.Windows.Input.ICommand command)
    {
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
