/*
 * Builds the whole settings page in code: a scrollable column of setting cards whose controls bind
 * by path name to properties and commands on the page's data context. BuildLayout reads the shared
 * card spacing once and adds two page-level styles. It then builds each card through its own Build
 * method, sets the result as the page content, and finally registers the updates card in a new
 * name scope. Many cards use a grid whose first column stretches for the label text while later
 * Auto columns size to their controls. Many parts show or hide through boolean bindings, often in
 * pairs with opposite paths, and a few buttons call page handlers through Click instead of a bound
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using FluentAvalonia.UI.Controls;

namespace UndergroundTool2.Desktop.Views.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Builds and installs the page's visual tree. It has to run before anything looks up
    /// UpdatesCard by name on this page, because the name scope holding that entry is only attached
    /// at the end. Each call replaces Content with a new tree and adds two more styles to Styles.
    /// </summary>
    private void BuildLayout()
    {
        // The gap is read once here and passed by value into the cards that use it. Because
        // Thickness is a struct, a later change to the CardGap resource does not move cards that
        // are already built.
        var cardGap = FindCardGap();

        // Every card built in this page carries both the card and setting classes, so this setter
        // gives each of them 20 left and right and 16 top and bottom of inner space. Cards that
        // set a Margin of their own are not affected, because that setter is padding, not margin.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card").Class("setting"))
        {
            Setters = { new Setter(Decorator.PaddingProperty, new Thickness(20, 16, 20, 16)) }
        });
        // Sets the default spacing for description lines: 3 above and 16 on the right, which keeps
        // wrapped text clear of the control in the next column. A TextBlock that sets Margin
        // itself overrides this, since a local value outranks a style setter. For example, the adb
        // footnote's local 0,4,0,0 wins over 0,3,16,0.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("settingDescription"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 16, 0)) }
        });

        // The updates card is built ahead of the tree and kept in a variable so the same instance
        // can be placed in the stack below and registered in the name scope afterwards. Calling
        // BuildUpdatesCard again would create a second, unregistered card.
        var updatesCard = BuildUpdatesCard(cardGap);

        // Horizontal scrolling is disabled, so the stack gets the viewport's width and wrapping
        // text lines break there instead of widening the page. Vertical scrolling appears only
        // when the cards are taller than the view. The children appear top to bottom in the order
        // listed.
        Content = new Border
        {
            Classes = { "pageRoot" },
            Child = new ScrollViewer
            {
                Classes = { "gutter" },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Classes = { "pageTitle" }, Text = "Settings" },
                        new TextBlock { Classes = { "pageSubtitle" }, Text = "Most preferences are saved as you change them." },
                        BuildCapturedFilesCard(),
                        BuildThemeCard(cardGap),
                        BuildDebugLoggingCard(cardGap),
                        BuildAdbServerCard(cardGap),
                        BuildServiceOptionsCard(cardGap),
                        BuildCloudGatewayCard(cardGap),
                        updatesCard,
                        BuildAboutCard(),
                    },
                },
            },
        };

        // Controls built in code are not entered into any name scope just by setting Name. Without
        // this scope, a name lookup for UpdatesCard on this page would find nothing.
        var nameScope = new NameScope();
        // The key matches the Name set on the card's border, so a lookup by either the scope or
        // the control's own name gives the same result.
        nameScope.Register("UpdatesCard", updatesCard);
        // The scope is attached to the page itself, so it becomes the scope for lookups that start
        // from this control.
        NameScope.SetNameScope(this, nameScope);
        // Marks the scope as complete. After this point any further Register call on it fails, so
        // every name must be added before this line.
        nameScope.Complete();
    }

    /// <summary>
    /// Returns the margin that separates the cards, taken from the application's resources. It
    /// returns a zero Thickness when there is no current application, no resource named CardGap, or
    /// a resource of another type. In that case the cards sit directly against each other.
    /// </summary>
    private static Thickness FindCardGap()
    {
        // Each condition must hold in turn: an application exists, the key is found, and the value
        // is a Thickness. A CardGap resource defined as a plain number fails the type test and
        // falls through to the default.
        if (Application.Current is { } app && app.TryFindResource("CardGap", out var value) && value is Thickness gap)
            return gap;
        // The default Thickness has all four sides at zero.
        return default;
    }

    /// <summary>
    /// The first card uses a fixed 20 top margin instead of cardGap, which separates it from the
    /// subtitle above. Its description line shows the bound OutputDirectory, and the Change button
    /// runs ChangeOutputFolderCommand. Both bindings resolve against the inherited data context.
    /// </summary>
    private static Border BuildCapturedFilesCard() => new Border
    {
        Classes = { "card", "setting" },
        Margin = new Thickness(0, 20, 0, 0),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // Column 0 takes the star width, meaning everything the Auto button column
                    // leaves over. A long path therefore gets the spare width while the button
                    // keeps its own size.
                    [Grid.ColumnProperty] = 0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Classes = { "body", "settingTitle" }, Text = "Captured files" },
                        new TextBlock
                        {
                            Classes = { "caption", "settingDescription" },
                            [!TextBlock.TextProperty] = new Binding("OutputDirectory"),
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "Change",
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Button.CommandProperty] = new Binding("ChangeOutputFolderCommand"),
                },
            },
        },
    };

    /// <summary>
    /// The combo box lists the items from Themes. Its selection binds TwoWay, so picking an entry
    /// writes it back to SelectedTheme, and a change to SelectedTheme moves the visible selection.
    /// MinWidth 140 keeps the box from shrinking to its shortest entry.
    /// </summary>
    private static Border BuildThemeCard(Thickness cardGap) => new Border
    {
        Classes = { "card", "setting" },
        Margin = cardGap,
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // The description here is fixed text. Only the combo box in column 1 is bound.
                    [Grid.ColumnProperty] = 0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Classes = { "body", "settingTitle" }, Text = "Theme" },
                        new TextBlock { Classes = { "caption", "settingDescription" }, Text = "Follow the system theme, or force light or dark." },
                    },
                },
                new ComboBox
                {
                    [Grid.ColumnProperty] = 1,
                    MinWidth = 140,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Themes"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTheme") { Mode = BindingMode.TwoWay },
                },
            },
        },
    };

    /// <summary>
    /// Three columns place the text, the Open log folder button and the switch in one row. The
    /// button's right margin of 16 keeps it apart from the switch.
    /// </summary>
    private static Border BuildDebugLoggingCard(Thickness cardGap) => new Border
    {
        Classes = { "card", "setting" },
        Margin = cardGap,
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children =
            {
                new StackPanel
                {
                    // The third line shows the bound LogDirectory in the mono class. It wraps, so
                    // a long path grows the card's height instead of pushing the button and switch
                    // out of view.
                    [Grid.ColumnProperty] = 0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Classes = { "body", "settingTitle" }, Text = "Debug logging" },
                        new TextBlock { Classes = { "caption", "settingDescription" }, Text = "Writes more detail to UndergroundTool 2's own log, not to the device's." },
                        new TextBlock
                        {
                            Classes = { "caption", "settingDescription", "mono" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("LogDirectory"),
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0),
                    Content = "Open log folder",
                    [!Button.CommandProperty] = new Binding("OpenAppLogFolderCommand"),
                },
                new ToggleSwitch
                {
                    [Grid.ColumnProperty] = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    OnContent = "",
                    OffContent = "",
                    [!ToggleButton.IsCheckedProperty] = new Binding("DebugLoggingEnabled") { Mode = BindingMode.TwoWay },
                },
            },
        },
    };

    /// <summary>
    /// Unlike the other cards, this one stacks three parts: a top row with the label and the
    /// switch, then the restart button, then a footnote with its own margin. Both the switch's
    /// IsChecked and the button's Command bind to the data context, the switch TwoWay to
    /// KillAdbOnExit.
    /// </summary>
    private static Border BuildAdbServerCard(Thickness cardGap) => new Border
    {
        Classes = { "card", "setting" },
        Margin = cardGap,
        Child = new StackPanel
        {
            Children =
            {
                new Grid
                {
                    // The ToggleSwitch below sets OnContent and OffContent to empty strings, which
                    // removes the On and Off text the control would otherwise show beside itself.
                    // The switches in the other cards do the same.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // The description wraps within the star column, so narrow windows give
                            // it more lines instead of overlapping the switch.
                            [Grid.ColumnProperty] = 0,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock { Classes = { "body", "settingTitle" }, Text = "Kill adb server on exit" },
                                new TextBlock
                                {
                                    Classes = { "caption", "settingDescription" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Stops the adb server when the application closes.",
                                },
                            },
                        },
                        new ToggleSwitch
                        {
                            [Grid.ColumnProperty] = 1,
                            VerticalAlignment = VerticalAlignment.Center,
                            OnContent = "",
                            OffContent = "",
                            [!ToggleButton.IsCheckedProperty] = new Binding("KillAdbOnExit") { Mode = BindingMode.TwoWay },
                        },
                    },
                },
                new Button
                {
                    Content = "Restart ADB server",
                    Margin = new Thickness(0, 12, 0, 0),
                    [!Button.CommandProperty] = new Binding("RestartAdbServerCommand"),
                },
                new TextBlock
                {
                    Classes = { "caption", "settingDescription" },
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Stops and restarts the adb server. Try it when a device stays missing or offline.",
                },
            },
        },
    };

    /// <summary>
    /// This is an instance method, not a static one, because the Unlock button is wired to the
    /// page's OnUnlockServiceOptions handler. Unlock goes through that Click handler, while Lock
    /// runs the bound LockServiceOptionsCommand.
    /// </summary>
    private Border BuildServiceOptionsCard(Thickness cardGap)
    {
        // The leading "!" in the binding path negates the boolean, so this button shows only while
        // AreServiceOptionsUnlocked is false. The Lock button uses the same column with the plain
        // path, so the two share one cell and exactly one of them is visible at any time.
        var unlockButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = "Unlock",
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!AreServiceOptionsUnlocked"),
        };
        // The handler is attached before the button is added to the tree. It is never removed, so
        // it lasts as long as the button does.
        unlockButton.Click += OnUnlockServiceOptions;

        // The whole card is hidden when IsServiceOptionsCardVisible is false, whatever the locked
        // state.
        return new Border
        {
            Classes = { "card", "setting" },
            Margin = cardGap,
            [!Visual.IsVisibleProperty] = new Binding("IsServiceOptionsCardVisible"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // The two status lines below use opposite bindings on
                        // AreServiceOptionsUnlocked, so only one is ever shown.
                        [Grid.ColumnProperty] = 0,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Classes = { "body", "settingTitle" }, Text = "Service options" },
                            new TextBlock
                            {
                                Classes = { "caption", "settingDescription" },
                                TextWrapping = TextWrapping.Wrap,
                                [!Visual.IsVisibleProperty] = new Binding("!AreServiceOptionsUnlocked"),
                                Text = "Locked. Device programming on the Fastboot page needs this.",
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "settingDescription" },
                                TextWrapping = TextWrapping.Wrap,
                                [!Visual.IsVisibleProperty] = new Binding("AreServiceOptionsUnlocked"),
                                Text = "Unlocked. Device programming on the Fastboot page is available.",
                            },
                        },
                    },
                    unlockButton,
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Content = "Lock",
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("AreServiceOptionsUnlocked"),
                        [!Button.CommandProperty] = new Binding("LockServiceOptionsCommand"),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the content for a Test button. A Panel stacks both children in the same space, and
    /// their visibility bindings on ProbeCloudGatewayCommand.IsRunning are opposites. While a probe
    /// runs, the 16 by 16 ring replaces the word Test. A new Panel is returned on every call,
    /// because a control can have only one parent and the content is used by two buttons.
    /// </summary>
    private static Panel BuildTestButtonContent() => new Panel
    {
        Children =
        {
            new TextBlock
            {
                // The path goes through the command object to its IsRunning property. The text
                // updates only if that property raises change notifications.
                Text = "Test",
                [!Visual.IsVisibleProperty] = new Binding("!ProbeCloudGatewayCommand.IsRunning"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            new FAProgressRing
            {
                Width = 16,
                Height = 16,
                IsIndeterminate = true,
                [!Visual.IsVisibleProperty] = new Binding("ProbeCloudGatewayCommand.IsRunning"),
            },
        },
    };

    /// <summary>
    /// This is an instance method because of the OnManageUsers handler. The whole card appears only
    /// while IsServiceModeActive is true. Inside it, the connect switch is always shown, then
    /// either the summary row or the edit panel, then up to three status parts that each hide when
    /// empty.
    /// </summary>
    private Border BuildCloudGatewayCard(Thickness cardGap)
    {
        // The button sits in column 1 of the role grid further down, next to the role text. Its
        // left margin of 8 separates it from that text.
        var manageUsersButton = new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = "Manage users",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("CanManageUsers"),
        };
        // Manage users is handled in the page, not through a bound command, and the button shows
        // only while CanManageUsers is true.
        manageUsersButton.Click += OnManageUsers;

        // All three status parts below are hidden through StringConverters.IsNotNullOrEmpty. A
        // null or empty value collapses the line, and its 8 top margin goes with it, so no blank
        // gap is left. Any non-empty text, even a single space, shows it.
        return new Border
        {
            Classes = { "card", "setting" },
            Margin = cardGap,
            [!Visual.IsVisibleProperty] = new Binding("IsServiceModeActive"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "body", "settingTitle" }, Text = "Cloud gateway" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 12, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                // The cloud card has two modes. The summary grid below shows when
                                // IsEditingCloudGateway is false, and the edit panel shows when
                                // it is true, so the two never appear together.
                                [Grid.ColumnProperty] = 0,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock { Classes = { "body" }, Text = "Connect to the cloud gateway" },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "secondary" },
                                        Margin = new Thickness(0, 2, 0, 0),
                                        TextWrapping = TextWrapping.Wrap,
                                        Text = "When off, no enrolled device is reachable and the Cloud page is empty.",
                                    },
                                },
                            },
                            new ToggleSwitch
                            {
                                [Grid.ColumnProperty] = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                OnContent = "",
                                OffContent = "",
                                [!ToggleButton.IsCheckedProperty] = new Binding("CloudGatewayEnabled") { Mode = BindingMode.TwoWay },
                            },
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                        Margin = new Thickness(0, 12, 0, 0),
                        [!Visual.IsVisibleProperty] = new Binding("!IsEditingCloudGateway"),
                        Children =
                        {
                            new StackPanel
                            {
                                // Of the summary row's four columns, only this one stretches. The
                                // other three are Auto, and an Auto column whose button is hidden
                                // measures to zero width, margin included. For example, with
                                // CanSignOut false, the Test and Sign out columns take no space
                                // and only the action button stays at the right.
                                [Grid.ColumnProperty] = 0,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Character-ellipsis trimming with no wrapping keeps
                                        // ConnectedAs on one line and cuts a long value with "…"
                                        // instead of pushing the buttons aside.
                                        Classes = { "body" },
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        [!TextBlock.TextProperty] = new Binding("ConnectedAs"),
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "secondary", "mono" },
                                        Margin = new Thickness(0, 2, 0, 0),
                                        [!TextBlock.TextProperty] = new Binding("CloudGatewayUrlDisplay"),
                                    },
                                },
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Margin = new Thickness(8, 0, 0, 0),
                                MinWidth = 48,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("CanSignOut"),
                                [!Button.CommandProperty] = new Binding("ProbeCloudGatewayCommand"),
                                Content = BuildTestButtonContent(),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                [!ContentControl.ContentProperty] = new Binding("CloudGatewayActionLabel"),
                                Margin = new Thickness(8, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Button.CommandProperty] = new Binding("EditCloudGatewayCommand"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 3,
                                Content = "Sign out",
                                Margin = new Thickness(8, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("CanSignOut"),
                                [!Button.CommandProperty] = new Binding("SignOutCommand"),
                            },
                        },
                    },
                    new StackPanel
                    {
                        Margin = new Thickness(0, 12, 0, 0),
                        [!Visual.IsVisibleProperty] = new Binding("IsEditingCloudGateway"),
                        Children =
                        {
                            new TextBlock { Classes = { "fieldLabel" }, Text = "Gateway address" },
                            new TextBox
                            {
                                PlaceholderText = "https://adb.example.com",
                                [!TextBox.TextProperty] = new Binding("CloudGatewayUrl")
                                {
                                    Mode = BindingMode.TwoWay,
                                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                                },
                            },
                            new TextBlock { Classes = { "fieldLabel" }, Margin = new Thickness(0, 10, 0, 0), Text = "User token" },
                            new TextBox
                            {
                                Classes = { "mono" },
                                PlaceholderText = "userId.secret",
                                [!TextBox.TextProperty] = new Binding("CloudUserToken")
                                {
                                    Mode = BindingMode.TwoWay,
                                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                                },
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Margin = new Thickness(0, 12, 0, 0),
                                Children =
                                {
                                    new Button
                                    {
                                        // The edit panel's draft text boxes use LostFocus, so
                                        // typed text reaches CloudGatewayUrl and CloudUserToken
                                        // only when the box loses focus, not on each key press.
                                        Content = "Regenerate token",
                                        [!Visual.IsVisibleProperty] = new Binding("CanRotateOwnToken"),
                                        [!Button.CommandProperty] = new Binding("RotateOwnTokenCommand"),
                                    },
                                    new Button
                                    {
                                        MinWidth = 48,
                                        Margin = new Thickness(8, 0, 0, 0),
                                        [!Button.CommandProperty] = new Binding("ProbeCloudGatewayCommand"),
                                        Content = BuildTestButtonContent(),
                                    },
                                    new Button
                                    {
                                        Classes = { "panel", "accent" },
                                        Content = "Save",
                                        Margin = new Thickness(8, 0, 0, 0),
                                        [!Button.CommandProperty] = new Binding("SaveCloudGatewayCommand"),
                                    },
                                    new Button
                                    {
                                        Content = "Cancel",
                                        Margin = new Thickness(8, 0, 0, 0),
                                        [!Button.CommandProperty] = new Binding("CancelCloudGatewayEditCommand"),
                                    },
                                },
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "caption", "settingDescription" },
                        Margin = new Thickness(0, 8, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("CloudConnectionStatus"),
                        [!Visual.IsVisibleProperty] = new Binding("CloudConnectionStatus") { Converter = StringConverters.IsNotNullOrEmpty },
                    },
                    new TextBlock
                    {
                        Classes = { "caption", "settingDescription" },
                        Margin = new Thickness(0, 8, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("CloudGatewayStatus"),
                        [!Visual.IsVisibleProperty] = new Binding("CloudGatewayStatus") { Converter = StringConverters.IsNotNullOrEmpty },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 8, 0, 0),
                        [!Visual.IsVisibleProperty] = new Binding("CloudRoleDescription") { Converter = StringConverters.IsNotNullOrEmpty },
                        Children =
                        {
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 0,
                                Classes = { "caption", "settingDescription" },
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("CloudRoleDescription"),
                            },
                            manageUsersButton,
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the card that reports and starts updates. It is an instance method because the notes
    /// link calls the page's OnShowUpdateNotes. BuildLayout registers the returned border under
    /// UpdatesCard, so this must be the only instance placed in the page.
    /// </summary>
    private Border BuildUpdatesCard(Thickness cardGap)
    {
        // The link shows only while HasUpdateNotes is true, and its text comes from the view
        // model.
        var updateNotesLink = new HyperlinkButton
        {
            Margin = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(0),
            [!Visual.IsVisibleProperty] = new Binding("HasUpdateNotes"),
            [!ContentControl.ContentProperty] = new Binding("UpdateNotesLabel"),
        };
        // The link is built outside the tree so its Click can be wired to the page handler.
        // Content and visibility come from the bound UpdateNotesLabel and HasUpdateNotes.
        updateNotesLink.Click += OnShowUpdateNotes;

        // Setting Name alone does not make the card findable. BuildLayout's name scope
        // registration is what lets a lookup by this name find it.
        return new Border
        {
            Name = "UpdatesCard",
            Classes = { "card", "setting" },
            Margin = cardGap,
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        // There are four columns: the status text, the progress ring, Check for
                        // updates and Update now. Each Auto column collapses to zero when its
                        // child is hidden. For example, with IsUpdateSupported and CanUpdateNow
                        // both false, only the text and possibly the ring remain.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // The stack holds the title, the bound UpdateStatus text, which
                                // wraps, and the notes link. The link's zero padding lines its
                                // text up with the caption text above it.
                                [Grid.ColumnProperty] = 0,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock { Classes = { "body", "settingTitle" }, Text = "Updates" },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "settingDescription" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("UpdateStatus"),
                                    },
                                    updateNotesLink,
                                },
                            },
                            new FAProgressRing
                            {
                                [Grid.ColumnProperty] = 1,
                                Width = 16,
                                Height = 16,
                                Margin = new Thickness(0, 0, 10, 0),
                                IsIndeterminate = true,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsUpdateWorking"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Content = "Check for updates",
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsUpdateSupported"),
                                [!Button.CommandProperty] = new Binding("CheckUpdatesCommand"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 3,
                                Classes = { "accent" },
                                Content = "Update now",
                                Margin = new Thickness(8, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("CanUpdateNow"),
                                [!Button.CommandProperty] = new Binding("UpdateNowCommand"),
                            },
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(0, 12, 0, 0),
                        [!Visual.IsVisibleProperty] = new Binding("IsUpdateSupported"),
                        Children =
                        {
                            new StackPanel
                            {
                                // This row has the same IsUpdateSupported visibility as the
                                // Check button, so both the manual and the startup check options
                                // disappear together.
                                [Grid.ColumnProperty] = 0,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock { Classes = { "body" }, Text = "Check for updates at startup" },
                                    new TextBlock
                                    {
                                        Classes = { "caption", "secondary" },
                                        Margin = new Thickness(0, 2, 0, 0),
                                        TextWrapping = TextWrapping.Wrap,
                                        Text = "Shows a notice when a newer version is available.",
                                    },
                                },
                            },
                            new ToggleSwitch
                            {
                                [Grid.ColumnProperty] = 1,
                                VerticalAlignment = VerticalAlignment.Center,
                                OnContent = "",
                                OffContent = "",
                                [!ToggleButton.IsCheckedProperty] = new Binding("CheckUpdatesAtStartup") { Mode = BindingMode.TwoWay },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// This card is an instance method because its icon and title colours come from
    /// this.GetResourceObservable. It uses a fixed 12 top and 12 bottom margin instead of cardGap.
    /// The version line formats AppVersion through "Version {0}", so a value v is shown as "Version
    /// v".
    /// </summary>
    private Border BuildAboutCard() => new Border
    {
        Classes = { "card", "setting" },
        Margin = new Thickness(0, 12, 0, 12),
        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "body", "settingTitle" }, Text = "About" },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        new PathIcon
                        {
                            // The icon's colour and the title's colour are live resource bindings
                            // to TextFillColorPrimaryBrush, not values copied once. They follow
                            // the resource when it changes, unlike the card gap, which is read
                            // once in BuildLayout. The icon's shape comes from the parsed path
                            // string and is drawn at 22 by 22.
                            Width = 22,
                            Height = 22,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TemplatedControl.ForegroundProperty] = this.GetResourceObservable("TextFillColorPrimaryBrush").ToBinding(),
                            Data = Geometry.Parse("M17.5 2 A6 6 0 0 0 12.2 10.9 L3.3 19.8 A2.4 2.4 0 0 0 6.7 23.2 L15.6 14.3 A6 6 0 0 0 22.4 6.4 L18.9 9.9 L15.2 8.9 L14.2 5.2 Z"),
                        },
                        new TextBlock
                        {
                            Text = "Android UndergroundTool 2",
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = this.GetResourceObservable("TextFillColorPrimaryBrush").ToBinding(),
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Margin = new Thickness(0, 10, 0, 0),
                    [!TextBlock.TextProperty] = new Binding("AppVersion") { StringFormat = "Version {0}" },
                },
                new TextBlock
                {
                    Classes = { "body" },
                    Margin = new Thickness(0, 12, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "A debugging and diagnostic tool for Android devices. It reads device information and logs over ADB and saves them to your computer.",
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Margin = new Thickness(0, 12, 0, 0),
                    Text = "© Example Devices",
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("LgplNotice"),
                },
                new WrapPanel
                {
                    Margin = new Thickness(0, 16, 0, -8),
                    Children =
                    {
                        new Button
                        {
                            // Both buttons sit in a WrapPanel, so in a narrow card the second
                            // button moves onto a new row. The panel's negative 8 bottom margin
                            // reduces the space left below the buttons inside the card's bottom
                            // padding.
                            Classes = { "toolbar" },
                            Content = "Release notes",
                            [!Button.CommandProperty] = new Binding("OpenReleaseNotesCommand"),
                        },
                        new Button
                        {
                            Classes = { "toolbar" },
                            Content = "View licences",
                            [!Button.CommandProperty] = new Binding("OpenLicencesCommand"),
                        },
                    },
                },
            },
        },
    };
}
