using System.Text;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Core.Display;
using UndergroundTool2.Desktop.Services;
using Microsoft.Extensions.Logging;
using RemoteTouchAction = UndergroundTool2.Core.Display.TouchAction;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// Plays the handset's screen and drives it, for one device the owner has
/// consented to show.
/// </summary>
/// <remarks>
/// One background task pumps frames; every decoded image crosses to the UI
/// thread before it is shown; stopping is idempotent and is what closing
/// the window means. The server stream and the input stream are opened in
/// sequence. If the input connection is refused, watching still works and
/// the window says the device is watch-only.
/// </remarks>
public sealed partial class RemoteScreenViewModel : ObservableObject
{
    /// <summary>
    /// How long one send through a write gate is given.
    /// </summary>
    private static readonly TimeSpan WriteBound = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long to wait before the picture or the input side is tried
    /// again.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Cancelled by Stop and disposed only after the loop has finished; the Closing property covers
    /// any read that comes after disposal.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly System.Net.EndPoint	adbServerEndPoint;
    private readonly string serial;
    private readonly string deviceName;
    private readonly IUiDispatcher dispatcher;
    private readonly ILogger<RemoteScreenViewModel>	logger;
    private readonly Func<CancellationToken,	Task>? askForScreen;
    private readonly WriteableBitmap?[] _surfaces = new WriteableBitmap?[2];
    private readonly InputWriteGate _moves;
    private readonly InputWriteGate _wheel;
    private readonly StringBuilder _typed = new();

    /// <summary>
    /// Index of the surface the next frame decodes into. It stays in 0..1 and moves on only after a
    /// decode succeeds.
    /// </summary>
    private int _next;

    /// <summary>The background task, so a second start cannot happen.</summary>
    private Task? _loop;

    private InputSession? _input;
    /// <summary>
    /// True between a forwarded Down and its Up or Cancel. It gates Move, and it keeps a release
    /// from going out without a press.
    /// </summary>
    private bool _touching;

    /// <summary>
    /// Whether the stall caption is up, so the next frame knows to take it
    /// down again.
    /// </summary>
    private bool reportedAStall;

    [ObservableProperty]
    private WriteableBitmap? _frame;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _isStalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAskForAMissingGrant))]
    [NotifyCanExecuteChangedFor(nameof(AskForScreenCommand))]
    private bool _isFinished;

    /// <summary>
    /// Whether the caption says that showing the screen was refused, where
    /// asking the owner again can help.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAskForAMissingGrant))]
    [NotifyCanExecuteChangedFor(nameof(AskForScreenCommand))]
    private bool _isWaitingForGrant;

    [ObservableProperty]
    private string? _askStatus;

    public RemoteScreenViewModel(
	System.Net.EndPoint	adbServerEndPoint,
	string serial,
	string deviceName,
	IUiDispatcher dispatcher,
	ILogger<RemoteScreenViewModel>	logger,
	Func<CancellationToken,	Task>? askForScreen = null)
    {
	// The endpoint and serial are used for both the picture and the input connections, including
	// every retry.
	this.adbServerEndPoint	= adbServerEndPoint;
	this.serial		= serial;
	this.deviceName	= deviceName;
	this.dispatcher		= dispatcher;
	this.logger		= logger;
	this.askForScreen	= askForScreen;
	_moves			= new InputWriteGate(WriteBound);
	_wheel			= new InputWriteGate(WriteBound);
	_status			= Connecting;
    }

    /// <summary>
    /// The token that says this window is closing, or one that is already
    /// cancelled once the window has let go of the source.
    /// </summary>
    private CancellationToken Closing
    {
	get
	{
	    try
	    {
		return _stopping.Token;
	    }
	    catch (ObjectDisposedException)
	    {
		// Sends that start after disposal get a token that is already cancelled, so they end at
		// once instead of throwing ObjectDisposedException from a disposed source.
		return new CancellationToken(canceled: true);
	    }
	}
    }

    /// <summary>The window's caption.</summary>
    public string Title =>
	_input is null ? deviceName + " · screen (watch-only)" : deviceName + " · screen";

    /// <summary>
    /// Whether the caption, on top of the picture, has anything to say.
    /// </summary>
    /// <remarks>
    /// Once there is a picture it has nothing to say until the screen
    /// stalls or the session ends.
    /// </remarks>
    public bool IsStatusVisible => Frame is null || IsFinished || IsStalled;

    /// <summary>Started once; a second call is ignored.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stopping.Token));

    /// <summary>
    /// Stops the view; the source is disposed once the loop has finished.
    /// </summary>
    /// <remarks>
    /// The source's token is asked about again between steps and in a
    /// finally block, so disposing it while the loop unwound could call a
    /// method on a disposed object on another thread.
    /// </remarks>
    public void Stop()
    {
	// Only the first call cancels. Later calls return here, so the source is never scheduled for
	// disposal twice.
	if (_stopping.IsCancellationRequested)
	{
	    return;
	}

	_stopping.Cancel();
	// If the loop exists, disposal waits for it to finish, because its finally block still reads
	// the token. If Start never ran, nothing else holds the source, so it is disposed off this
	// thread.
	if (_loop?.ContinueWith(_ => _stopping.Dispose(), TaskScheduler.Default) is null)
	{
	    _ = Task.Run(_stopping.Dispose);
	}
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
	try
	{
	    // The server's socket may not exist yet, so opening the picture is
	    // tried again until it succeeds or the window closes.
	    DisplaySession? session;
	    // A Stop that comes before the task runs ends the loop here, before any connection is
	    // tried.
	    cancellationToken.ThrowIfCancellationRequested();
	    // A null result means the reason is already on the caption. The loop waits RetryInterval
	    // and tries again, forever, until the window closes.
	    while ((session = await TryOpenDisplayAsync(cancellationToken).ConfigureAwait(false)) is null)
	    {
		await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
		cancellationToken.ThrowIfCancellationRequested();
	    }

	    using (session)
	    using (CancellationTokenSource watching =
		CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
	    {
		// The picture is the part that must not wait. The input side is
		// tried once, and then kept being tried in the background until
		// it succeeds or the screen is closed.
		await OpenInputAsync(cancellationToken).ConfigureAwait(false);
		// This runs on its own token, so it can be stopped when the picture ends even if the
		// window stays open.
		Task	watcher   = WatchForInputAsync(watching.Token);

		try
		{
		    await PumpAsync(session, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
		    // The watcher is cancelled and awaited before the input is disposed. Otherwise it
		    // could open a new session and put it in _input after this block had cleared it, and
		    // that session would never be disposed.
		    await watching.CancelAsync().ConfigureAwait(false);
		    await watcher.ConfigureAwait(false);
		    if (_input is not null)
		    {
			// Unsubscribe before disposing, so a late capability change cannot post updates for a
			// session that is gone.
			_input.CapabilitiesChanged -= OnCapabilitiesChanged;
		    }

		    _input?.Dispose();
		    _input	= null;
		    // The word being built belonged to the closed editor buffer. It is cleared on the UI
		    // thread, where typing happens.
		    dispatcher.Post(EndTypedRun);
		}
	    }
	}
	catch (OperationCanceledException)
	{
	    // Closing the window is the normal way out.
	}
	catch (Exception exception) when (
	    exception is CloudGatewayException or Core.Adb.AdbServiceRefusedException)
	{
	    // Their message is meant for the user and is shown as it is.
	    logger.LogError(exception, "The screen view for {Serial} ended", serial);
	    // These exceptions carry text written for the user. Any other exception gets a prefix
	    // instead.
	    Show(exception.Message);
	}
	catch (Exception exception)
	{
	    logger.LogError(exception, "The screen view for {Serial} ended", serial);
	    Show("This computer could not show the screen: " + exception.Message);
	}
    }

    /// <summary>
    /// Opens the picture once; null, with the reason shown, when it is not
    /// available yet.
    /// </summary>
    private async Task<DisplaySession?> TryOpenDisplayAsync(CancellationToken cancellationToken)
    {
	try
	{
	    DisplaySession session = await DisplaySession.OpenAsync(
		adbServerEndPoint,
		serial,
		cancellationToken).ConfigureAwait(false);
	    // A successful open clears a refusal shown earlier, so the ask button goes away.
	    Waiting(Connecting, grantRefused: false);
	    return session;
	}
	catch (CloudGatewayException exception)
	{
	    logger.LogInformation(exception, "The screen of {Serial} is not available yet", serial);
	    // Only a capture refusal turns on asking the owner. Other gateway reasons just wait for
	    // the next retry.
	    Waiting(exception.Message, exception is ScreenCaptureRefusedException);
	    return null;
	}
    }

    /// <summary>
    /// May the remote handset be asked again, across the kinds of caption.
    /// </summary>
    /// <remarks>
    /// There is nothing to ask with when no asker was given. A finished
    /// session cannot ask, even while its failure caption still shows.
    /// </remarks>
    public bool CanAskForAMissingGrant => askForScreen is not null && IsWaitingForGrant && !IsFinished;

    /// <summary>Asks the device's owner for the screen.</summary>
    [RelayCommand(CanExecute = nameof(CanAskForAMissingGrant))]
    private async Task AskForScreenAsync()
    {
	if (askForScreen is null)
	{
	    return;
	}

	try
	{
	    await askForScreen(_stopping.Token);
	    ReportAsk(CloudScreenShareText.Asked(deviceName));
	}
	catch (OperationCanceledException)
	{
	    // The window stopped; the caption is going away with it.
	}
	catch (Exception exception)
	{
	    logger.LogWarning(exception, "Could not ask the owner of {Serial} for the screen", serial);
	    ReportAsk("Could not send the request: " + exception.Message);
	}
    }

    /// <summary>
    /// Reports how the asking ended, unless the session has finished.
    /// </summary>
    /// <remarks>
    /// A finished session's caption is its failure, and an answer to the
    /// asking is not shown under it.
    /// </remarks>
    private void ReportAsk(string message)
    {
	// Checked on the UI thread after the await. A session that finished while the request was out
	// keeps its failure caption on its own.
	if (IsFinished)
	{
	    return;
	}

	AskStatus = message;
    }

    /// <summary>
    /// Opens the input side; when it fails or takes no touch, the screen
    /// stays watch-only.
    /// </summary>
    private async Task OpenInputAsync(CancellationToken cancellationToken)
    {
	try
	{
	    _input = await InputSession.OpenAsync(
		adbServerEndPoint,
		serial,
		cancellationToken).ConfigureAwait(false);
	    // Subscribed before the touch check, so the disposal below has to leave the handler
	    // attached to a session that is dropped at once.
	    _input.CapabilitiesChanged += OnCapabilitiesChanged;

	    // A session that takes no touch is not offered as one: watching,
	    // and the caption saying so.
	    if (!_input.Hello.AcceptsTouch)
	    {
		_input.Dispose();
		_input = null;
	    }
	}
	catch (OperationCanceledException)
	{
	    throw;
	}
	catch (Exception exception)
	{
	    // Watch-only, and the window says which.
	    logger.LogInformation(exception, "The screen of {Serial} is watch-only", serial);
	    _input = null;
	}

	// Runs after every attempt, whether it succeeded or failed. Each capability and command is
	// refreshed because _input may have changed in either direction.
	dispatcher.Post(() =>
	{
	    EndTypedRun();
	    OnPropertyChanged(nameof(Title));
	    OnPropertyChanged(nameof(CanNavigate));
	    OnPropertyChanged(nameof(CanType));
	    OnPropertyChanged(nameof(CanSubmit));
	    GoBackCommand.NotifyCanExecuteChanged();
	    GoHomeCommand.NotifyCanExecuteChanged();
	    ShowRecentsCommand.NotifyCanExecuteChanged();
	    WakeCommand.NotifyCanExecuteChanged();
	    ShowPowerDialogCommand.NotifyCanExecuteChanged();
	});
    }

    /// <summary>
    /// Keeps trying the input side while the picture runs, until a session
    /// is open or watching stops.
    /// </summary>
    private async Task WatchForInputAsync(CancellationToken cancellationToken)
    {
	try
	{
	    // Stops when OpenInputAsync has set _input. A session that was refused for lacking touch
	    // leaves it null, so that case is retried every RetryInterval.
	    while (!cancellationToken.IsCancellationRequested && _input is null)
	    {
		await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
		await OpenInputAsync(cancellationToken).ConfigureAwait(false);
	    }
	}
	catch (OperationCanceledException)
	{
	}
    }

    /// <summary>
    /// Shows a waiting reason, through the shared dispatcher because the
    /// pump that produces it is not on the UI thread.
    /// </summary>
    /// <remarks>
    /// A refusal is kept apart from other reasons, because only a refusal
    /// is helped by asking the owner again.
    /// </remarks>
    private void Waiting(string message, bool grantRefused)
    {
	dispatcher.Post(() =>
	{
	    Status = message;
	    IsWaitingForGrant = grantRefused;
	    OnPropertyChanged(nameof(IsStatusVisible));
	});
    }

    /// <summary>
    /// Forwards one pointer event from the window, as coordinates on its
    /// own surface. A no-op when the handset offered no input.
    /// </summary>
    /// <remarks>
    /// The window knows the picture's coordinate space and its own size;
    /// the server's own frame size is known only here, so the mapping
    /// happens at the send, and a point that cannot be mapped is dropped.
    /// A release there ends the press rather than leaving it down.
    /// </remarks>
    public void Touch(RemoteTouchAction action, double pointerX, double pointerY, double width, double height)
    {
	InputSession? input = _input;
	if (input is null)
	{
	    return;
	}

	// A Move with no press in progress, such as hovering, is never sent.
	if (action == RemoteTouchAction.Move && !_touching)
	{
	    return;
	}

	int frameWidth = input.Hello.ScreenWidth;
	int frameHeight = input.Hello.ScreenHeight;
	if (!DisplayInputMapper.TryMap(pointerX, pointerY, width, height, frameWidth, frameHeight, out int x, out int y))
	{
	    // A release outside the picture still has to lift the finger already down on the handset,
	    // so it becomes a Cancel.
	    if (action is RemoteTouchAction.Up or RemoteTouchAction.Cancel)
	    {
		CancelTouch();
	    }

	    return;
	}

	switch (action)
	{
	    case RemoteTouchAction.Down:
		// Set before the send is queued, so a Move that arrives straight after is forwarded.
		_touching = true;
		// A tap on the picture ends the word being built.
		EndTypedRun();
		break;
	    case RemoteTouchAction.Up or RemoteTouchAction.Cancel:
		// A release with no press forwarded before is dropped. That covers one outside the picture
		// whose press was already cancelled.
		if (!_touching)
		{
		    return;
		}

		_touching = false;
		break;
	}

	Send(input, action, x, y, frameWidth, frameHeight);
    }

    /// <summary>Whether an input session is open.</summary>
    public bool CanNavigate => _input is not null;

    /// <summary>Whether the handset offers Back.</summary>
    public bool CanGoBack	=> _input?.Hello.Offers(GlobalActionBack) == true;

    /// <summary>Whether the handset offers Home.</summary>
    public bool CanGoHome	=> _input?.Hello.Offers(GlobalActionHome) == true;

    /// <summary>Whether the handset offers Recents.</summary>
    public bool CanShowRecents => _input?.Hello.Offers(GlobalActionRecents) == true;

    /// <summary>Whether the handset offers the power dialog.</summary>
    public bool CanShowPowerDialog	=> _input?.Hello.Offers(GlobalActionPowerDialog) == true;

    /// <summary>Whether the handset accepts a request to wake its display.</summary>
    public bool CanWake => _input?.Hello.AcceptsWake == true;

    /// <summary>Back; see <see cref="CanGoBack" />.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack() => Navigate(GlobalActionBack);

    /// <summary>See <see cref="GoBack" />.</summary>
    [RelayCommand(CanExecute = nameof(CanGoHome))]
    private void GoHome() => Navigate(GlobalActionHome);

    /// <summary>See <see cref="CanShowRecents" />.</summary>
    [RelayCommand(CanExecute = nameof(CanShowRecents))]
    private void ShowRecents() => Navigate(GlobalActionRecents);

    /// <summary>See <see cref="CanShowPowerDialog" />.</summary>
    [RelayCommand(CanExecute = nameof(CanShowPowerDialog))]
    private void ShowPowerDialog() => Navigate(GlobalActionPowerDialog);

    /// <summary>Wakes the display; see <see cref="CanWake" />.</summary>
    [RelayCommand(CanExecute = nameof(CanWake))]
    private void Wake()
    {
	InputSession? input = _input;
	if (input is null)
	{
	    return;
	}

	EndTypedRun();
	_ = ReportFailureAsync(
	    () => input.SendWakeAsync(Closing),
	    exception => logger.LogWarning(exception, "A wake for {Serial} was not delivered", serial));
    }

    private void Navigate(int actionId)
    {
	InputSession? input = _input;
	if (input is null)
	{
	    return;
	}

	EndTypedRun();
	_ = ReportFailureAsync(
	    () => input.SendActionAsync(actionId, Closing),
	    exception => logger.LogWarning(exception, "A navigation action for {Serial} was not delivered", serial));
    }

    /// <summary>
    /// Forwards one scroll-wheel step at a point on the window, as
    /// coordinates on its own surface.
    /// </summary>
    /// <remarks>
    /// Dropped when the handset offered no scroll, or when the point is
    /// outside the picture: a wheel has no press to cancel, so nothing is
    /// left dangling whichever way it is decided.
    /// </remarks>
    public void Scroll(
	double pointerX,
	double pointerY,
	double width,
	double height,
	double dx,
	double dy)
    {
	InputSession? input = _input;
	// A zero step in both axes would move nothing, so no write is spent on it.
	if (input is null || !input.Hello.AcceptsScroll || (dx == 0 && dy == 0))
	{
	    return;
	}

	int frameWidth = input.Hello.ScreenWidth;
	int frameHeight = input.Hello.ScreenHeight;
	if (!DisplayInputMapper.TryMap(pointerX, pointerY, width, height, frameWidth, frameHeight, out int x, out int y))
	{
	    return;
	}

	// A separate gate from touch moves, so scrolling and dragging do not hold up each other's
	// latest write.
	_wheel.TryWrite(
	    () => input.SendScrollAsync(x, y, frameWidth, frameHeight, dx, dy, (uint)Environment.TickCount64, Closing),
	    exception => logger.LogWarning(exception, "A scroll for {Serial} was not delivered", serial));
    }

    /// <summary>Whether the handset accepts typed text.</summary>
    public bool CanType => _input?.Hello.AcceptsText == true;

    /// <summary>
    /// Whether the handset accepts a request to confirm its keyboard's
    /// action.
    /// </summary>
    public bool CanSubmit => _input?.Hello.AcceptsImeAction == true;

    /// <summary>
    /// Confirms whatever the handset's keyboard has open.
    /// </summary>
    /// <returns>
    /// True when the request was sent; false when the handset offers none.
    /// </returns>
    public bool Submit()
    {
	InputSession? input = _input;
	// CanSubmit is read again here because capabilities can change after the session opens.
	if (input is null || !CanSubmit)
	{
	    return false;
	}

	EndTypedRun();
	_ = ReportFailureAsync(
	    () => input.SendImeActionAsync(Closing),
	    exception => logger.LogWarning(exception, "A submit for {Serial} was not delivered", serial));
	return true;
    }

    /// <summary>
    /// These numbers are sent to the handset as they are, and the Offers checks use the same
    /// values.
    /// </summary>
    private const int GlobalActionBack = 1;
    private const int GlobalActionHome = 2;
    private const int GlobalActionRecents = 3;
    private const int GlobalActionPowerDialog = 6;

    /// <summary>
    /// Adds typed text, without control characters, to the word being
    /// built and sends the whole word again.
    /// </summary>
    /// <returns>
    /// False when nothing is left to add, or when the word would grow
    /// beyond 4096 bytes of UTF-8.
    /// </returns>
    public bool Type(string typed)
    {
	if (string.IsNullOrEmpty(typed) || !CanType)
	{
	    return false;
	}

	// Every control character, including newline and tab, is stripped. Text made only of them adds
	// nothing and returns false.
	string	printable    = new string(typed.Where(character => !char.IsControl(character)).ToArray());
	if (printable.Length == 0)
	{
	    return false;
	}

	// This counts UTF-8 bytes, not characters. For example, 4090 bytes already built plus "ééé" (6
	// bytes) makes 4096 and is allowed, while one more "é" makes 4098 and is refused.
	if (Encoding.UTF8.GetByteCount(printable) + Encoding.UTF8.GetByteCount(_typed.ToString()) > InputMessageWriter.MaxTextBytes)
	{
	    return false;
	}

	_typed.Append(printable);
	// The whole uncommitted run goes out each time, replacing what was sent before, so one lost
	// send is repaired by the next one.
	SendTypedRun();
	return true;
    }

    /// <summary>See <see cref="Type" />.</summary>
    public bool Backspace()
    {
	if (!CanType || _typed.Length == 0)
	{
	    return false;
	}

	// One Unicode codepoint, not one UTF-16 unit: half a surrogate pair
	// is never left behind.
	_typed.Length -= char.IsLowSurrogate(_typed[^1]) && _typed.Length > 1 ? 2 : 1;
	SendTypedRun();
	return true;
    }

    /// <summary>Ends the word being built, for a fresh editor buffer.</summary>
    private void EndTypedRun()
    {
	_typed.Clear();
    }

    /// <summary>Sends the word being built, as text not yet committed.</summary>
    private void SendTypedRun()
    {
	InputSession? input = _input;
	if (input is null)
	{
	    return;
	}

	string	run = _typed.ToString();
	_ = ReportFailureAsync(
	    () => input.SendTextAsync(run, insertAtCursor: false, Closing),
	    exception => logger.LogWarning(exception, "Text for {Serial} was not delivered", serial));
    }

    private void OnCapabilitiesChanged(object? sender, EventArgs e)
	=> dispatcher.Post(() =>
	{
	    OnPropertyChanged(nameof(CanType));
	    OnPropertyChanged(nameof(CanSubmit));
	    OnPropertyChanged(nameof(CanWake));
	    WakeCommand.NotifyCanExecuteChanged();
	    GoBackCommand.NotifyCanExecuteChanged();
	    GoHomeCommand.NotifyCanExecuteChanged();
	    ShowRecentsCommand.NotifyCanExecuteChanged();
	    ShowPowerDialogCommand.NotifyCanExecuteChanged();
	});

    /// <summary>
    /// Ends any press-in-progress with a cancellation, so a pointer that
    /// left the window mid-touch does not leave a finger down on the
    /// handset.
    /// </summary>
    public void CancelTouch()
    {
	if (!_touching)
	{
	    return;
	}

	_touching = false;
	InputSession? input = _input;
	if (input is not null)
	{
	    // A Cancel's position is not mapped, so 0,0 is sent together with the server's frame size.
	    Send(input, RemoteTouchAction.Cancel, 0, 0, input.Hello.ScreenWidth, input.Hello.ScreenHeight);
	}
    }

    /// <summary>
    /// Sends one touch event, with backpressure: Move goes through its
    /// write gate, so a dragging finger cannot grow a backlog; press and
    /// release are always written.
    /// </summary>
    private void Send(InputSession input, RemoteTouchAction action, int x, int y, int width, int height)
    {
	// Nothing below waits on the device, so the window's event thread
	// returns at once.
	if (action == RemoteTouchAction.Move)
	{
	    // A Move refused by the gate is dropped. A later Move carries the newer position anyway.
	    _moves.TryWrite(
		() => input.SendTouchAsync(action, x, y, width, height, (uint)Environment.TickCount64, Closing),
		exception => logger.LogWarning(exception, "A remote touch for {Serial} was not delivered", serial));
	    return;
	}

	// A press and its release are never dropped, whatever Move is doing.
	// A refusal is still reported rather than lost.
	_ = ReportFailureAsync(
	    () => input.SendTouchAsync(action, x, y, width, height, (uint)Environment.TickCount64, Closing),
	    exception => logger.LogWarning(exception, "A remote touch for {Serial} was not delivered", serial));
    }

    /// <summary>
    /// Never throws. Its callers discard the task, so every failure is logged here instead of going
    /// unobserved.
    /// </summary>
    private static async Task ReportFailureAsync(Func<Task> write, Action<Exception> onFailure)
    {
	try
	{
	    await write().ConfigureAwait(false);
	}
	catch (Exception exception)
	{
	    onFailure(exception);
	}
    }

    /// <summary>
    /// Reads frames until the stream ends or the window closes, and shows
    /// each decoded picture.
    /// </summary>
    private async Task PumpAsync(DisplaySession session, CancellationToken cancellationToken)
    {
	    // Stays null until a codec-config frame arrives. Picture frames before that are skipped.
	    H264Decoder?	decoder = null;
	    bool	seenAPicture = false;

	try
	{
	    while (!cancellationToken.IsCancellationRequested)
	    {
		// ReportAStall is called from inside the read while it waits. Any return, even null at end
		// of stream, clears the caption.
		DisplayFrame? frame = await session.ReadFrameAsync(ReportAStall, cancellationToken).ConfigureAwait(false);
		ClearAStall();
		if (frame is null)
		{
		    // The message depends on whether any frame ever decoded, which tells a stream that
		    // stopped apart from one that never started.
		    Show(seenAPicture
			? "The device stopped sending. Screen capture may have been switched off on the handset, or the session ended."
			: "The device opened its screen and then sent nothing.");
		    return;
		}

		if (frame.IsCodecConfig)
		{
		    // A new config may change the size or parameters, so the old decoder is replaced
		    // rather than fed the new data.
		    decoder?.Dispose();
		    decoder = H264Decoder.Create(session.Header, frame.Payload);
		}
		else if (decoder is not null)
		{
		    seenAPicture |= Present(decoder, frame);
		}
	    }
	}
	finally
	{
	    decoder?.Dispose();
	    // Posted after the decoder is disposed. The surfaces are released on the UI thread, where
	    // Frame may still point at one of them.
	    ReleaseSurfaces();
	}
    }

    /// <summary>Shows that no picture has arrived for a while.</summary>
    private void ReportAStall()
    {
	reportedAStall = true;
	dispatcher.Post(() =>
	{
	    Status = Stalled;
	    IsStalled = true;
	    OnPropertyChanged(nameof(IsStatusVisible));
	});
    }

    /// <summary>Takes the stall caption down once a frame arrives again.</summary>
    private void ClearAStall()
    {
	if (!reportedAStall)
	{
	    return;
	}

	reportedAStall = false;
	dispatcher.Post(() =>
	{
	    IsStalled = false;
	    // The Connecting text comes back only while no picture has been shown. Once a frame
	    // exists, the caption is hidden anyway.
	    if (Frame is null)
	    {
		Status = Connecting;
	    }

	    OnPropertyChanged(nameof(IsStatusVisible));
	});
    }

    /// <summary>
    /// Lets go of the shown picture and disposes the surfaces, on the UI
    /// thread.
    /// </summary>
    private void ReleaseSurfaces() => dispatcher.Post(() =>
    {
	// Frame is cleared before disposal, so the view never renders a disposed bitmap.
	Frame = null;
	for (int index = 0; index < _surfaces.Length; index++)
	{
	    _surfaces[index]?.Dispose();
	    _surfaces[index] = null;
	}
    });

    /// <summary>
    /// Decodes into the next surface and shows it on the dispatcher
    /// thread.
    /// </summary>
    private bool Present(H264Decoder decoder, DisplayFrame frame)
    {
	// Each surface is created lazily at the decoder's size when it is first used and then reused.
	// After a size change in the decoder (the handset rotated or changed resolution) a surface of
	// the old size is disposed on the UI thread, after the posts that may still show it, and made anew.
	if (_surfaces[_next] is { } stale && stale.PixelSize != new Avalonia.PixelSize(decoder.Width, decoder.Height))
	{
	    _surfaces[_next] = null;
	    dispatcher.Post(stale.Dispose);
	}
	_surfaces[_next] ??= new WriteableBitmap(
	    new Avalonia.PixelSize(decoder.Width, decoder.Height),
	    new Avalonia.Vector(96, 96),
	    Avalonia.Platform.PixelFormat.Bgra8888,
	    Avalonia.Platform.AlphaFormat.Opaque);
	WriteableBitmap	surface   = _surfaces[_next]!;

	bool	drew;
	using (Avalonia.Platform.ILockedFramebuffer buffer = surface.Lock())
	{
	    drew = decoder.TryDecode(frame.Payload, buffer);
	}

	// A picture that changed the decoder's size was clipped to this surface, so it is not shown;
	// the next one is drawn into a surface of the new size.
	if (!drew || surface.PixelSize != new Avalonia.PixelSize(decoder.Width, decoder.Height))
	{
	    return false;
	}

	// Two surfaces alternate. While surface 0 is shown, frame n+1 is written into surface 1, and
	// then 0 again.
	_next = (_next + 1) % _surfaces.Length;
	dispatcher.Post(() =>
	{
	    Frame = surface;
	    OnPropertyChanged(nameof(IsStatusVisible));
	});

	return true;
    }

    private void Show(string message) =>
	dispatcher.Post(() =>
	{
	    Status = message;
	    // Finished is final. It hides the ask button and any ask answer, and the caption stays
	    // visible from then on.
	    IsFinished = true;
	    IsStalled = false;
	    AskStatus = null;
	    OnPropertyChanged(nameof(IsStatusVisible));
	});

    private const string	Connecting = "Connecting…";

    private const string Stalled =
	"This screen has stopped updating. What is underneath is the last " +
	"picture the handset sent, not what it is showing now. The device may " +
	"have dropped off the network, or the link may just be slow. Taps are " +
	"not being sent while this is up, because they would land on a screen " +
	"nobody here can see. Nothing has given up yet: if frames start " +
	"arriving again this clears itself, and if the connection is really " +
	"gone the session ends within about seventy seconds and says so.";
}
