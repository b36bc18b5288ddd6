using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using UndergroundTool2.Desktop.ViewModels;
using Button = Avalonia.Controls.Button;
using DataGrid = Avalonia.Controls.DataGrid;
using Grid = Avalonia.Controls.Grid;
using TextBox = Avalonia.Controls.TextBox;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Dialog for managing the users of the cloud service. All interaction
/// passes through its ViewModel; this class only wires the dialog's footer,
/// the list's row activation and the panel chrome to it.
/// </summary>
public partial class UsersDialog : FAContentDialog
{
    /// <summary>
    /// The dialog's ViewModel, the only source of panel state this class reads.
    /// </summary>
    private readonly UsersDialogViewModel _viewModel;
    private readonly ILogger<UsersDialog> _logger;
    /// <summary>
    /// Null until OnApplyTemplate finds the templated button, so ApplyPanelChrome before the
    /// template skips the emphasis classes and only sets pseudo-classes.
    /// </summary>
    private Button? _primaryButton;

    public UsersDialog( UsersDialogViewModel viewModel, ILogger<UsersDialog> logger )
    {
        InitializeComponent();
        _viewModel = viewModel;
        _logger = logger;
        DataContext = viewModel;

        Opened += OnOpened;
        // Unsubscribing here keeps a closed dialog from restyling itself when the ViewModel
        // changes later.
        Closed += ( _, _ ) =>
        {
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel.Close();
        };
        // Losing admin rights hides the dialog at once instead of waiting for the user to close
        // it.
        viewModel.AdminLost += ( _, _ ) => Hide();

        // Tunnel routing lets the list see presses and Enter before the DataGrid handles them and
        // changes selection.
        UserList.AddHandler(
            PointerPressedEvent,
            OnListPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false );
        UserList.AddHandler(
            KeyDownEvent,
            OnListKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: false );
        UsersRoot.AddHandler(
            PointerPressedEvent,
            OnRootPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false );

        // Registered after OnOpened, so the chrome is applied when the dialog shows, before the
        // ViewModel reports any State change.
        Opened += ( _, _ ) => ApplyPanelChrome();
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // The footer buttons. The primary button never closes the dialog; it
        // hands the press to the ViewModel. The close button goes back one
        // panel where there is one to go back to and closes the dialog
        // otherwise.
        PrimaryButtonClick += ( _, args ) =>
        {
            // Cancelling keeps the dialog open; the ViewModel decides what the primary press does
            // for the current panel.
            args.Cancel = true;
            _viewModel.PressFooterPrimary();
        };
        // TryGoBack returning true cancels the close, so the button acts as Back while a previous
        // panel exists.
        CloseButtonClick += ( _, args ) => args.Cancel = _viewModel.TryGoBack();
        DialogSizing.TrackWindowHeight( this, UsersRoot, 0.6 );
    }

    /// <summary>
    /// Shows or hides the footer buttons for the current panel through the
    /// dialog's pseudo-classes and gives the primary button the emphasis
    /// class the ViewModel asks for.
    /// </summary>
    private void ApplyPanelChrome()
    {
        PseudoClasses.Set( ":primary", _viewModel.HasFooterPrimary );
        // An empty close text hides the close button; the text is never null here because Length
        // is read directly.
        PseudoClasses.Set( ":close", _viewModel.FooterCloseText.Length > 0 );
        if ( _primaryButton is null ) return;

        // Both classes are cleared first so a panel with no emphasis does not keep the previous
        // panel's class.
        _primaryButton.Classes.Remove( "accent" );
        _primaryButton.Classes.Remove( "danger" );
        switch ( _viewModel.FooterPrimaryEmphasis )
        {
            case FooterEmphasis.Strong:
                _primaryButton.Classes.Add( "accent" );
                break;
            case FooterEmphasis.Destructive:
                _primaryButton.Classes.Add( "danger" );
                break;
        }
    }

    private void OnViewModelPropertyChanged(
        object? sender, PropertyChangedEventArgs e )
    {
        if ( e.PropertyName == nameof( UsersDialogViewModel.State ) )
        {
            ApplyPanelChrome();
        }
    }

    /// <summary>
    /// Keyboard activation of a row opens the detail panel.
    /// </summary>
    private void OnListKeyDown( object? sender, KeyEventArgs e )
    {
        if ( e.Key != Key.Enter ) return;
        _viewModel.ShowDetailCommand.TryExecute();
        e.Handled = true;
    }

    /// <summary>
    /// Mouse row activation. Every press on a row is consumed; only a left
    /// press opens that user. The row is hit-tested at the press rather than
    /// read from SelectedItem, which would still be the previous row.
    /// </summary>
    private void OnListPointerPressed( object? sender, PointerPressedEventArgs e )
    {
        // Presses outside a data row, such as on headers or empty space, fall through to the grid
        // unchanged.
        if (
            e.Source is not Avalonia.Visual source
            || source.FindAncestorOfType<DataGridRow>( includeSelf: true )
                is not { DataContext: CloudUserItem user }
        )
        {
            return;
        }

        e.Handled = true;
        if ( e.GetCurrentPoint( UserList ).Properties.IsLeftButtonPressed )
        {
            _viewModel.OpenUserCommand.TryExecute( user );
        }
    }

    /// <summary>
    /// The panel shown at the first press of a click sequence. A later press
    /// of the same sequence that finds another panel is swallowed, so a
    /// double click does not act on the panel its first click opened.
    /// </summary>
    private UsersDialogState _panelAtFirstClick;

    private void OnRootPointerPressed( object? sender, PointerPressedEventArgs e )
    {
        // ClickCount 0 or 1 starts a new sequence, for example ClickCount 2 on a double click
        // compares against this stored panel.
        if ( e.ClickCount <= 1 )
        {
            _panelAtFirstClick = _viewModel.State;
            return;
        }

        if ( _viewModel.State != _panelAtFirstClick )
        {
            e.Handled = true;
        }
    }

    private async void OnOpened( object? sender, EventArgs e )
    {
        try
        {
            await _viewModel.OpenAsync();
        }
        catch ( Exception ex )
        {
            // Exceptions are logged rather than rethrown because an async void handler would
            // otherwise crash the application.
            _logger.LogError( ex, "Could not read the user list" );
        }
    }

    protected override void OnApplyTemplate(
        Avalonia.Controls.Primitives.TemplateAppliedEventArgs e )
    {
        base.OnApplyTemplate( e );
        _primaryButton = e.NameScope.Find<Button>( "PrimaryButton" );
    }

    protected override Type StyleKeyOverride => typeof( FAContentDialog );
}
