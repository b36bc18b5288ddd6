/*
 * View model for a user-management dialog that talks to a cloud gateway client and switches
 * between panels (list, detail, new user, bearer, orphans, remove, regenerate) through State.
 * Gateway calls run inside RunAsync, which sets IsBusy so that commands gated on IsIdle turn off
 * while a call is in flight, and which shows any failure in Error. OpenAsync subscribes to the
 * gateway's user, orphan-group and identity events and Close unsubscribes; the handlers post their
 * work through the dispatcher. Before an edit, Expect records what the next orphan report is for,
 * so ApplyOrphans either opens the orphans panel or prices a pending removal. The footer's texts,
 * command and emphasis are all derived from State.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Cloud;
using UndergroundTool2.Desktop.Services;

namespace UndergroundTool2.Desktop.ViewModels;

public sealed partial class UsersDialogViewModel : ObservableObject
{
    /// <summary>
    /// Serves as the list title and also as the Detail title when no DetailUser is set.
    /// </summary>
    private const string UsersHeading = "Users";
    private const string NewUserHeading = "New user";

    private readonly ICloudGatewayClient _gateway;
    private readonly CloudTokenRotation _tokenRotation;
    private readonly IClipboardService _clipboard;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<UsersDialogViewModel> _logger;
    /// <summary>
    /// Latest full list received from the gateway, kept even when Users is cleared; rows read it
    /// through Peers, and ShowOrphans picks transfer targets from it.
    /// </summary>
    private IReadOnlyList<CloudUser> _table = [];
    /// <summary>
    /// True while the event handlers are subscribed, so repeated OpenAsync calls do not subscribe
    /// twice and Close only unsubscribes once.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// User that the pending orphan report or removal concerns, set only through Expect;
    /// RemoveUserAsync removes this user.
    /// </summary>
    private CloudUser? _subject;
    /// <summary>
    /// Row chosen in ShowRegenerate, consumed and cleared by ConfirmRegenerateAsync or
    /// CancelRegenerate.
    /// </summary>
    private CloudUserItem? _regenerating;
    /// <summary>
    /// What the next orphan report is for; ApplyOrphans resets it to None, so one Expect is
    /// answered by at most one report.
    /// </summary>
    private OrphanReportPurpose _awaiting;
    /// <summary>
    /// Whether any orphan group was resolved since the orphans panel opened; BackToTheListAsync
    /// refetches users only when it is set.
    /// </summary>
    private bool _resolvedAny;

    public UsersDialogViewModel(
        ICloudGatewayClient gateway,
        CloudTokenRotation tokenRotation,
        IClipboardService clipboard,
        IUiDispatcher dispatcher,
        ILogger<UsersDialogViewModel> logger)
    {
        _gateway = gateway;
        _tokenRotation = tokenRotation;
        _clipboard = clipboard;
        _dispatcher = dispatcher;
        _logger = logger;
        // The filter reads SearchTerm each time the view refreshes, so ApplyListFilter has to call
        // Refresh whenever SearchTerm or Users change.
        ListedUsers = new DataGridCollectionView(Users)
        {
            Filter = candidate =>
                candidate is CloudUserItem row
                && CloudUserSearch.Matches(row.User, SearchTerm),
        };
    }

    public ObservableCollection<CloudUserItem> Users { get; } = [];
    public DataGridCollectionView ListedUsers { get; }
    public ObservableCollection<CloudOrphanItem> Orphans { get; } = [];

    [ObservableProperty]
    public partial UsersDialogState State { get; set; }

    public bool IsListShowing => State == UsersDialogState.List;
    public bool IsDetailShowing => State == UsersDialogState.Detail;
    public bool IsNewUserShowing => State == UsersDialogState.NewUser;
    public bool IsBearerShowing => State == UsersDialogState.Bearer;
    public bool IsOrphansShowing => State == UsersDialogState.Orphans;
    public bool IsRemoveShowing => State == UsersDialogState.Remove;
    public bool IsRegenerateShowing => State == UsersDialogState.Regenerate;

    /// <summary>
    /// The listed commands re-query CanExecute whenever a call starts or ends, so buttons gated on
    /// IsIdle disable for the duration of RunAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFooterPrimaryEnabled))]
    [NotifyCanExecuteChangedFor(
        nameof(ShowNewUserCommand),
        nameof(ShowListCommand),
        nameof(ShowDetailCommand),
        nameof(CreateUserCommand),
        nameof(SaveDisplayNameCommand),
        nameof(ToggleAdminCommand),
        nameof(SetEnabledCommand),
        nameof(RotateTokenCommand),
        nameof(ResolveGroupsCommand),
        nameof(ShowRemoveCommand),
        nameof(CancelRemoveCommand),
        nameof(ShowRegenerateCommand),
        nameof(CancelRegenerateCommand),
        nameof(ConfirmRegenerateCommand),
        nameof(RemoveUserCommand),
        nameof(TakeOverCommand),
        nameof(TransferCommand),
        nameof(DeleteOrphanCommand),
        nameof(CloseOrphansCommand))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyMessage))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// False until the Price report for the user being removed arrives in ApplyOrphans; until then
    /// Remove stays disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFooterPrimaryEnabled))]
    [NotifyCanExecuteChangedFor(nameof(RemoveUserCommand))]
    public partial bool IsPriced { get; set; }

    [ObservableProperty]
    public partial string OrphanHeading { get; set; } = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowDetailCommand))]
    public partial CloudUserItem? SelectedUser { get; set; }

    /// <summary>
    /// Detail shows the opened user's name and falls back to the list heading when DetailUser is
    /// null.
    /// </summary>
    public string DialogTitle => State switch
    {
        UsersDialogState.Detail => DetailUser?.Name ?? UsersHeading,
        UsersDialogState.NewUser => NewUserHeading,
        UsersDialogState.Bearer => BearerHeading,
        UsersDialogState.Orphans => CloudUserText.OrphansHeading,
        UsersDialogState.Remove => RemoveHeading,
        UsersDialogState.Regenerate => RegenerateHeading,
        _ => UsersHeading,
    };
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogTitle))]
    public partial CloudUserItem? DetailUser { get; set; }

    [ObservableProperty]
    public partial string RemoveHeading { get; set; } = "";

    [ObservableProperty]
    public partial string RegenerateHeading { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Description))]
    public partial string RegenerateWarning { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Description))]
    public partial string RemoveWarning { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFooterPrimaryEnabled))]
    [NotifyCanExecuteChangedFor(nameof(CreateUserCommand))]
    public partial string NewUserName { get; set; } = "";

    [ObservableProperty]
    public partial string NewUserDisplayName { get; set; } = "";

    [ObservableProperty]
    public partial bool NewUserIsAdmin { get; set; } = false;

    [ObservableProperty]
    public partial string Bearer { get; set; } = "";

    [ObservableProperty]
    public partial string BearerHeading { get; set; } = "";

    [ObservableProperty]
    public partial string CopyStatus { get; set; } = "";

    [ObservableProperty]
    public partial string BearerNote { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyMessage))]
    public partial string Error { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Description))]
    public partial string Notice { get; set; } = "";

    [ObservableProperty]
    public partial string SearchTerm { get; set; } = "";

    /// <summary>
    /// Rebuilt on every read from State; a null Primary hides the primary button (Orphans), and a
    /// null Back makes TryGoBack return false (List and Detail).
    /// </summary>
    private FooterShape Footer => State switch
    {
        UsersDialogState.List => new FooterShape(NewUserHeading, ShowNewUserCommand, "Close", null, FooterEmphasis.Strong),
        UsersDialogState.Detail => new FooterShape("Back to users", ShowListCommand, "Close", null, FooterEmphasis.None),
        UsersDialogState.NewUser => new FooterShape("Create user", CreateUserCommand, "Cancel", ShowListCommand, FooterEmphasis.Strong),
        UsersDialogState.Bearer => new FooterShape(CloudUserText.CopyTokenAction, CopyBearerCommand, "Done", ShowListCommand, FooterEmphasis.Strong),
        UsersDialogState.Orphans => new FooterShape("", null, "Later", CloseOrphansCommand, FooterEmphasis.None),
        UsersDialogState.Remove => new FooterShape("Remove", RemoveUserCommand, "Cancel", CancelRemoveCommand, FooterEmphasis.Destructive),
        UsersDialogState.Regenerate => new FooterShape(CloudUserText.RegenerateAction, ConfirmRegenerateCommand, "Cancel", CancelRegenerateCommand, FooterEmphasis.Strong),
        _ => throw new ArgumentOutOfRangeException(nameof(State), State, null),
    };

    /// <summary>
    /// The line under the error: the warning of a panel that asks to confirm, otherwise the latest
    /// notice.
    /// </summary>
    public string Description => State switch
    {
        UsersDialogState.Remove => RemoveWarning,
        UsersDialogState.Regenerate => RegenerateWarning,
        _ => Notice,
    };

    /// <summary>The gateway listed nobody, as opposed to a search hiding everyone or a call failing.</summary>
    public bool ShowEmptyMessage => IsListShowing && !IsBusy && Users.Count == 0 && Error.Length == 0;

    /// <summary>
    /// Shown only when ShowEmptyMessage holds, that is, the gateway returned no rows and there is
    /// no error.
    /// </summary>
    public string EmptyMessage => "There are no users yet. New user adds one.";

    /// <summary>There are users, but the search hides every one of them.</summary>
    public bool ShowNoMatchMessage => IsListShowing && Users.Count > 0 && ListedUsers.Count == 0;

    /// <summary>
    /// The search term is passed through CloudSearchTerm.Of before it is quoted.
    /// </summary>
    public string NoMatchMessage => $"No user matches “{CloudSearchTerm.Of(SearchTerm)}”.";

    public string FooterPrimaryText => Footer.PrimaryText;

    public bool HasFooterPrimary => Footer.Primary is not null;

    public string FooterCloseText => Footer.CloseText;

    /// <summary>
    /// Asks the current primary command directly, so it follows IsIdle, IsPriced or the new-user
    /// name; false when the panel has no primary.
    /// </summary>
    public bool IsFooterPrimaryEnabled => Footer.Primary?.CanExecute(null) ?? false;

    public FooterEmphasis FooterPrimaryEmphasis => Footer.Emphasis;

    /// <summary>
    /// Does nothing on a panel without a primary command, such as Orphans.
    /// </summary>
    public void PressFooterPrimary() => Footer.Primary?.TryExecute();

    /// <summary>
    /// Runs the panel's back command and reports true; in List and Detail there is none and the
    /// caller gets false.
    /// </summary>
    public bool TryGoBack()
    {
        if (Footer.Back is not { } back)
        {
            return false;
        }
        back.TryExecute();
        return true;
    }

    /// <summary>
    /// Subscribes on the first call only, then loads the user list each time the dialog opens.
    /// </summary>
    public async Task OpenAsync()
    {
        if (!_attached)
        {
            _gateway.UsersChanged += OnUsersChanged;
            _gateway.OrphanGroupsReported += OnOrphanGroupsReported;
            _gateway.IdentityChanged += OnIdentityChanged;
            _attached = true;
        }
        await LoadAsync();
    }

    public event EventHandler? AdminLost;

    /// <summary>
    /// Unsubscribes from gateway events and wipes the shown token and its texts; State itself is
    /// left unchanged.
    /// </summary>
    public void Close()
    {
        if (_attached)
        {
            _gateway.UsersChanged -= OnUsersChanged;
            _gateway.OrphanGroupsReported -= OnOrphanGroupsReported;
            _gateway.IdentityChanged -= OnIdentityChanged;
            _attached = false;
        }
        ForgetBearer();
    }

    /// <summary>
    /// Only a change to a non-admin identity raises AdminLost, posted through the dispatcher like
    /// the other gateway handlers.
    /// </summary>
    private void OnIdentityChanged(object? sender, CloudIdentity identity)
    {
        if (identity.IsAdmin)
        {
            return;
        }
        _dispatcher.Post(() => AdminLost?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Fetches the full list and applies it; a failure ends up in Error via RunAsync.
    /// </summary>
    private async Task LoadAsync() =>
        await RunAsync(async () =>
        {
            var users = await _gateway.ListUsersAsync();
            Apply(users);
        });

    /// <summary>
    /// Clears the form so nothing typed earlier carries over into a new user.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void ShowNewUser()
    {
        NewUserName = "";
        NewUserDisplayName = "";
        NewUserIsAdmin = false;
        ShowPanel(UsersDialogState.NewUser);
    }

    /// <summary>
    /// Needs a selected row as well as no call in flight.
    /// </summary>
    private bool CanShowDetail() => IsIdle() && SelectedUser is not null;

    [RelayCommand(CanExecute = nameof(CanShowDetail))]
    private void ShowDetail() => OpenUser(SelectedUser);

    /// <summary>
    /// A null row is ignored and the panel does not change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void OpenUser(CloudUserItem? user)
    {
        if (user is null)
        {
            return;
        }
        DetailUser = user;
        ShowPanel(UsersDialogState.Detail);
    }

    /// <summary>
    /// Drops any shown token and any pending orphan expectation before returning to the list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void ShowList()
    {
        ForgetBearer();
        Expect(OrphanReportPurpose.None);
        ShowPanel(UsersDialogState.List);
    }

    /// <summary>
    /// A name made only of whitespace trims to an empty string, so "   " keeps Create disabled.
    /// </summary>
    private bool CanCreateUser() => IsIdle() && NewUserName.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanCreateUser))]
    private async Task CreateUserAsync()
    {
        var name = NewUserName.Trim();
        // A blank display name is sent as null rather than as an empty string.
        var displayName = string.IsNullOrWhiteSpace(NewUserDisplayName) ? null : NewUserDisplayName.Trim();
        await RunAsync(async () =>
        {
            // NewUserIsAdmin is read here when the call runs; on success the one-time token is
            // shown in the Bearer panel.
            var bearer = await _gateway.CreateUserAsync(name, displayName, NewUserIsAdmin);
            ShowBearer(
                CloudUserText.BearerFor(name),
                CloudUserText.BearerShownOnce,
                bearer.Token);
        });
    }

    /// <summary>
    /// Clears any pending orphan expectation so that a report following this edit is ignored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SaveDisplayNameAsync(CloudUserItem? item)
    {
        Expect(OrphanReportPurpose.None);
        await EditAsync(item, row => _gateway.UpdateUserAsync(row.User.UserId, displayName: CloudUserDisplayName.ForUpdate(row.EditDisplayName)));
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ToggleAdminAsync(CloudUserItem? item)
    {
        Expect(OrphanReportPurpose.None);
        await EditAsync(item, row => _gateway.UpdateUserAsync(row.User.UserId, isAdmin: !row.IsAdmin));
    }

    /// <summary>
    /// Disabling a user (row currently enabled) expects a Resolve report for that user, so groups
    /// left without an owner open the orphans panel; enabling expects nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SetEnabledAsync(CloudUserItem? item)
    {
        if (item is { IsEnabled: true })
        {
            Expect(OrphanReportPurpose.Resolve, item.User);
        }
        else
        {
            Expect(OrphanReportPurpose.None);
        }
        await EditAsync(item, row => _gateway.UpdateUserAsync(row.User.UserId, isEnabled: !row.IsEnabled));
    }

    /// <summary>
    /// Expects a Resolve report for the user and sends an update with no changed fields;
    /// ApplyOrphans then opens the panel only if NeedsResolving says so.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ResolveGroupsAsync(CloudUserItem? item)
    {
        if (item is null)
        {
            return;
        }
        Expect(OrphanReportPurpose.Resolve, item.User);
        await EditAsync(item, row => _gateway.UpdateUserAsync(row.User.UserId));
    }

    /// <summary>
    /// Opens Remove with the pricing warning and Remove disabled, then sends an update with no
    /// changed fields; a Price report later replaces the warning with the cost and sets IsPriced.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ShowRemoveAsync(CloudUserItem? item)
    {
        if (item is null)
        {
            return;
        }
        Expect(OrphanReportPurpose.Price, item.User);
        RemoveHeading = CloudUserText.RemoveHeading(item.Name);
        RemoveWarning = CloudUserText.PricingRemoval;
        IsPriced = false;
        ShowPanel(UsersDialogState.Remove);
        await EditAsync(item, row => _gateway.UpdateUserAsync(row.User.UserId));
    }

    /// <summary>
    /// Heading and warning differ when the chosen row is the signed-in caller, so rotating one's
    /// own token is worded separately.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void ShowRegenerate(CloudUserItem? item)
    {
        if (item is null)
        {
            return;
        }
        _regenerating = item;
        var caller = _gateway.CurrentUser;
        var isSelf = caller is not null && CloudUserGuards.IsSelf(item.User, caller);
        RegenerateHeading = isSelf ? CloudUserText.RegenerateOwnHeading : CloudUserText.RegenerateHeading(item.Name);
        RegenerateWarning = isSelf
            ? CloudUserText.RegeneratingYourOwn
            : CloudUserText.RegeneratingSomebodyElse(item.Name);
        ShowPanel(UsersDialogState.Regenerate);
    }

    /// <summary>
    /// Returns to Detail when a user is open, otherwise to the list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void CancelRegenerate()
    {
        _regenerating = null;
        ShowPanel(DetailUser is null ? UsersDialogState.List : UsersDialogState.Detail);
    }

    /// <summary>
    /// The row is taken and cleared before the call; if rotation moved to Bearer the state is left
    /// alone, otherwise State is set directly rather than through ShowPanel so an Error or Notice
    /// from the rotation stays visible.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ConfirmRegenerateAsync()
    {
        var item = _regenerating;
        _regenerating = null;
        await RotateTokenAsync(item);
        if (State == UsersDialogState.Regenerate)
        {
            State = DetailUser is null ? UsersDialogState.List : UsersDialogState.Detail;
        }
    }

    /// <summary>
    /// Clearing the expectation means a Price report arriving after cancel no longer changes the
    /// warning or enables Remove.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void CancelRemove()
    {
        Expect(OrphanReportPurpose.None);
        ShowPanel(DetailUser is null ? UsersDialogState.List : UsersDialogState.Detail);
    }

    /// <summary>
    /// Remove stays disabled until the removal has been priced.
    /// </summary>
    private bool CanRemoveUser() => IsIdle() && IsPriced;

    /// <summary>
    /// Removes the user captured by Expect in ShowRemoveAsync; with no subject nothing happens.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveUser))]
    private async Task RemoveUserAsync()
    {
        var subject = _subject;
        if (subject is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var users = await _gateway.RemoveUserAsync(subject.UserId);
            Apply(users);
            Expect(OrphanReportPurpose.None);
            // Apply sets Error when no user is signed in, in which case no removal notice is
            // shown.
            if (Error.Length == 0)
            {
                Notice = CloudUserText.Removed(subject.Name);
            }
            // Set directly rather than through ShowPanel so that the removal notice survives.
            State = UsersDialogState.List;
        });
    }

    /// <summary>
    /// Hands the group to an admin; no target user id is sent.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task TakeOverAsync(CloudOrphanItem? orphan) =>
        ResolveAsync(orphan, CloudOrphanAction.TransferToAdmin, null);

    /// <summary>
    /// Sends the row's chosen target; with no target chosen ResolveAsync ignores the request.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task TransferAsync(CloudOrphanItem? orphan) =>
        ResolveAsync(orphan, CloudOrphanAction.TransferToUser, orphan?.TransferTarget?.UserId);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task DeleteOrphanAsync(CloudOrphanItem? orphan) =>
        ResolveAsync(orphan, CloudOrphanAction.Delete, null);

    /// <summary>
    /// Skips a null row, or a transfer with no target user. On success the row is dropped and, once
    /// none remain, the dialog returns to the list; on failure the row stays and Error is set.
    /// </summary>
    private async Task ResolveAsync(CloudOrphanItem? orphan, CloudOrphanAction action, string? userId)
    {
        if (orphan is null || (action == CloudOrphanAction.TransferToUser && userId is null))
        {
            return;
        }
        await RunAsync(async () =>
        {
            await _gateway.ResolveOrphanGroupAsync(orphan.GroupId, action, userId);
            Orphans.Remove(orphan);
            _resolvedAny = true;
            if (Orphans.Count == 0)
            {
                await BackToTheListAsync();
            }
        });
    }

    /// <summary>
    /// Goes through RunAsync so the refetch in BackToTheListAsync is guarded and its failure shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task CloseOrphansAsync() => await RunAsync(BackToTheListAsync);

    /// <summary>
    /// Runs inside an existing RunAsync and so calls the gateway directly; the flag is reset before
    /// the fetch so one resolution triggers at most one refetch.
    /// </summary>
    private async Task BackToTheListAsync()
    {
        if (_resolvedAny)
        {
            _resolvedAny = false;
            var users = await _gateway.ListUsersAsync();
            Apply(users);
        }
        Expect(OrphanReportPurpose.None);
        Orphans.Clear();
        State = UsersDialogState.List;
    }

    /// <summary>
    /// Both fields are overwritten together, so a call without a subject also clears _subject.
    /// </summary>
    private void Expect(OrphanReportPurpose purpose, CloudUser? subject = null)
    {
        _awaiting = purpose;
        _subject = subject;
    }

    /// <summary>
    /// Clears Error and Notice; code that sets State directly keeps them.
    /// </summary>
    private void ShowPanel(UsersDialogState state)
    {
        Error = "";
        Notice = "";
        State = state;
    }

    /// <summary>
    /// The edit returns the refreshed list, which is applied at once; a null row is ignored.
    /// </summary>
    private async Task EditAsync(CloudUserItem? item, Func<CloudUserItem, Task<IReadOnlyList<CloudUser>>> edit)
    {
        if (item is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var users = await edit(item);
            Apply(users);
        });
    }

    /// <summary>
    /// Rotating the caller's own token goes through CloudTokenRotation; another user's new token is
    /// shown once in the Bearer panel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task RotateTokenAsync(CloudUserItem? item)
    {
        if (item is null)
        {
            return;
        }
        var caller = _gateway.CurrentUser;
        if (caller is not null && CloudUserGuards.IsSelf(item.User, caller))
        {
            await RotateOwnTokenAsync();
            return;
        }
        var name = item.Name;
        await RunAsync(async () =>
        {
            var bearer = await _gateway.RotateTokenAsync(item.User.UserId);
            ShowBearer(
                CloudUserText.BearerFor(name),
                CloudUserText.BearerShownOnce,
                bearer.Token);
        });
    }

    /// <summary>
    /// A failed rotation sets Error, a rotation with a token opens the Bearer panel, and one
    /// without a token only sets Notice. Ended sessions are then appended: Notice "Done" with 2
    /// sessions becomes "Done " plus the sessions text; after ShowBearer, which clears Notice, the
    /// sessions text stands alone.
    /// </summary>
    private async Task RotateOwnTokenAsync()
    {
        await RunAsync(async () =>
        {
            var outcome = await _tokenRotation.RotateOwnTokenAsync();
            if (outcome.Result != CloudRotationResult.Rotated)
            {
                Error = outcome.Message;
            }
            else if (outcome.Token is { Length: > 0 } token)
            {
                ShowBearer(CloudUserText.RotatedOwnHeading, outcome.Message, token);
            }
            else
            {
                Notice = outcome.Message;
            }
            if (outcome.SessionsEnded > 0)
            {
                var detail = CloudUserText.SessionsEnded(outcome.SessionsEnded);
                Notice = Notice.Length == 0 ? detail : Notice + " " + detail;
            }
        });
    }

    /// <summary>
    /// Copy is offered only while a token is held.
    /// </summary>
    private bool CanCopyBearer() => Bearer.Length > 0;

    /// <summary>
    /// A false result from the clipboard gets its own status; an exception is logged and reported
    /// as refused instead of propagating.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyBearer))]
    private async Task CopyBearerAsync()
    {
        try
        {
            var copied = await _clipboard.SetTextAsync(Bearer);
            CopyStatus = copied
                ? CloudUserText.Copied
                : CloudUserText.NoWindowToCopyThrough;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not copy a bearer to the clipboard");
            CopyStatus = CloudUserText.ClipboardRefused;
        }
    }

    private bool IsIdle() => !IsBusy;

    /// <summary>
    /// Resets CopyStatus so a status from an earlier token is not shown beside a new one.
    /// </summary>
    private void ShowBearer(string heading, string note, string token)
    {
        Bearer = token;
        BearerHeading = heading;
        BearerNote = note;
        CopyStatus = "";
        ShowPanel(UsersDialogState.Bearer);
    }

    private void ForgetBearer()
    {
        Bearer = "";
        BearerHeading = "";
        BearerNote = "";
        CopyStatus = "";
    }

    /// <summary>
    /// A call made while busy returns without running the action. Error and Notice are cleared
    /// first; gateway exceptions show their message without logging, other exceptions are logged
    /// too, and IsBusy is reset in finally on every path.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        Error = "";
        Notice = "";
        try
        {
            await action();
        }
        catch (CloudGatewayException ex)
        {
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A user-management call failed");
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Posted through the dispatcher so Users and bound properties are changed from the
    /// dispatcher's context.
    /// </summary>
    private void OnUsersChanged(object? sender, IReadOnlyList<CloudUser> users) =>
        _dispatcher.Post(() => Apply(users));

    private void OnOrphanGroupsReported(object? sender, IReadOnlyList<CloudOrphanGroup> orphans) =>
        _dispatcher.Post(() => ApplyOrphans(orphans));

    /// <summary>
    /// Reads and resets the expectation first, so a later report is ignored unless Expect runs
    /// again. A Resolve report with nothing needing resolution and a report with no expectation
    /// change nothing; a Price report rewrites the warning with the cost and enables Remove.
    /// </summary>
    private void ApplyOrphans(IReadOnlyList<CloudOrphanGroup> orphans)
    {
        var awaiting = _awaiting;
        _awaiting = OrphanReportPurpose.None;
        switch (awaiting)
        {
            case OrphanReportPurpose.Resolve when CloudOrphanResolution.NeedsResolving(orphans):
                ShowOrphans(orphans);
                break;
            case OrphanReportPurpose.Price:
                RemoveWarning = CloudUserText.Removing(_subject?.Name ?? "", CloudRemovalCost.Of(orphans));
                IsPriced = true;
                break;
        }
    }

    /// <summary>
    /// Transfer targets are built once from _table, filtered by CanReceive, and shared by every
    /// row; the heading names the subject, or uses an empty name when there is none.
    /// </summary>
    private void ShowOrphans(IReadOnlyList<CloudOrphanGroup> orphans)
    {
        IReadOnlyList<CloudTransferTarget> targets =
        [
            .. _table
                .Where(CloudOrphanResolution.CanReceive)
                .Select(user => new CloudTransferTarget(user.UserId, user.Name)),
        ];
        Orphans.Clear();
        foreach (var group in orphans)
        {
            Orphans.Add(new CloudOrphanItem(group)
            {
                Targets = targets,
                TakeOverCommand = TakeOverCommand,
                TransferCommand = TransferCommand,
                DeleteCommand = DeleteOrphanCommand,
            });
        }
        OrphanHeading = CloudUserText.OrphanedBy(_subject?.Name ?? "");
        _resolvedAny = false;
        ShowPanel(UsersDialogState.Orphans);
    }

    /// <summary>
    /// Keeps the full list in _table before anything else. With no signed-in user every row is
    /// cleared and Error is set.
    /// </summary>
    private void Apply(IReadOnlyList<CloudUser> users)
    {
        _table = users;
        if (_gateway.CurrentUser is null)
        {
            Users.Clear();
            SelectedUser = null;
            DetailUser = null;
            Error = CloudUserText.NoUserManagement;
            LeaveDetailWithoutARow();
            return;
        }
        // When the incoming ids match the current rows in the same order, rows are updated in
        // place so selection and row objects survive; any other change, e.g. [a, b] becoming [b,
        // a], rebuilds them.
        if (!Users.Select(item => item.User.UserId).SequenceEqual(users.Select(user => user.UserId), StringComparer.Ordinal))
        {
            Rebuild(users);
        }
        else
        {
            for (var i = 0; i < users.Count; i++)
            {
                Users[i].Update(users[i]);
            }
        }
        ApplyListFilter();
        LeaveDetailWithoutARow();
    }

    /// <summary>
    /// Refreshes the filtered view and the empty and no-match messages for the new term.
    /// </summary>
    partial void OnSearchTermChanged(string value) => ApplyListFilter();

    private void ApplyListFilter()
    {
        ListedUsers.Refresh();
        OnPropertyChanged(nameof(ShowEmptyMessage));
        OnPropertyChanged(nameof(ShowNoMatchMessage));
        OnPropertyChanged(nameof(NoMatchMessage));
    }

    /// <summary>
    /// Raises every property derived from State. Search is cleared when entering the list from any
    /// panel except Detail, so going back from a user keeps a term such as "ann"; the selection is
    /// cleared on every entry to the list.
    /// </summary>
    partial void OnStateChanged(UsersDialogState oldValue, UsersDialogState newValue)
    {
        OnPropertyChanged(nameof(IsListShowing));
        OnPropertyChanged(nameof(IsDetailShowing));
        OnPropertyChanged(nameof(IsNewUserShowing));
        OnPropertyChanged(nameof(IsBearerShowing));
        OnPropertyChanged(nameof(IsOrphansShowing));
        OnPropertyChanged(nameof(IsRemoveShowing));
        OnPropertyChanged(nameof(IsRegenerateShowing));
        OnPropertyChanged(nameof(DialogTitle));
        OnPropertyChanged(nameof(FooterPrimaryText));
        OnPropertyChanged(nameof(FooterCloseText));
        OnPropertyChanged(nameof(IsFooterPrimaryEnabled));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(ShowEmptyMessage));
        OnPropertyChanged(nameof(ShowNoMatchMessage));
        if (newValue == UsersDialogState.List && oldValue != UsersDialogState.Detail)
        {
            SearchTerm = "";
        }
        if (newValue == UsersDialogState.List)
        {
            SelectedUser = null;
        }
    }

    /// <summary>
    /// Falls back to the list when the opened user vanished, e.g. after a rebuild no longer
    /// contains that id.
    /// </summary>
    private void LeaveDetailWithoutARow()
    {
        if (State == UsersDialogState.Detail && DetailUser is null)
        {
            State = UsersDialogState.List;
        }
    }

    /// <summary>
    /// Remembers the selected and opened ids and finds them again among the new rows, or sets null
    /// if they are gone. Each row's rotate and remove actions open the confirm panels rather than
    /// acting directly.
    /// </summary>
    private void Rebuild(IReadOnlyList<CloudUser> users)
    {
        var selectedId = SelectedUser?.User.UserId;
        var detailId = DetailUser?.User.UserId;
        Users.Clear();
        foreach (var user in users)
        {
            Users.Add(new CloudUserItem(user)
            {
                Caller = () => _gateway.CurrentUser,
                Peers = () => _table,
                SaveDisplayNameCommand = SaveDisplayNameCommand,
                ToggleAdminCommand = ToggleAdminCommand,
                SetEnabledCommand = SetEnabledCommand,
                RotateTokenCommand = ShowRegenerateCommand,
                RemoveCommand = ShowRemoveCommand,
                ResolveGroupsCommand = ResolveGroupsCommand,
            });
        }
        SelectedUser = Lookup(selectedId);
        DetailUser = Lookup(detailId);
    }

    /// <summary>
    /// Ordinal id match; a null id or an id not in Users yields null.
    /// </summary>
    private CloudUserItem? Lookup(string? userId) =>
        userId is null ? null : Users.FirstOrDefault(row => string.Equals(row.User.UserId, userId, StringComparison.Ordinal));
}
