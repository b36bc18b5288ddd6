/*
 * Acts out the Apps, Logs and Files pages' jobs against emulator-5554, setting up the device's
 * state through adb or its folder and checking the result there after each command. The page
 * helpers wait for an online device, show the page and hand back its view model from the program's
 * services. The Apps helper also refreshes the package list, and the Files helper navigates to a
 * path and waits for that path's listing. Run drives a command to its end and handles the content
 * dialogs it opens: a confirmation is answered when asked for, a prompt's text box is filled, and
 * any other message fails the test with its text. Answered dialogs are remembered, because a
 * hidden dialog stays in the visual tree for a moment and would otherwise be seen again.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using UndergroundTool2.Core.Adb;
using UndergroundTool2.Core.Settings;
using UndergroundTool2.Desktop.ViewModels;
using UndergroundTool2.Desktop.Views;
using UndergroundTool2.Desktop.Views.Pages;

namespace UndergroundTool2.Tests.Desktop;

/// <summary>The Apps, Logs and Files pages' jobs (jobs.md E, F, G), each acted out on the device stand-in.</summary>
public class AppsFilesLogsJobsTests
{
    /// <summary>
    /// Demo is installed on demand by InstalledAsync; SystemApp is a system package the list shows
    /// only with the system switch on.
    /// </summary>
    private const string Demo = "org.ut2.demo";
    private const string SystemApp = "com.android.settings";

    // ---- E. Apps page ----

    [AvaloniaFact]
    public async Task ListsInstalledAppsWithTheSystemSwitchAndFilter()
    {
        // Installed before the page loads so the refreshed list already holds it.
        await InstalledAsync(Demo);
        var apps = await AppsAsync();

        Assert.Contains(apps.Packages, p => p.Name == Demo && p.ApkPath.StartsWith("/data/app/"));
        // System apps stay hidden until ShowSystemApps is set.
        Assert.DoesNotContain(apps.Packages, p => p.Name == SystemApp);
        apps.ShowSystemApps = true;
        Assert.Contains(apps.Packages, p => p.Name == SystemApp && p.IsSystem);
        // The filter matches part of a package name, here leaving only com.android.settings.
        apps.Filter = "android.sett";
        Assert.Equal([SystemApp], apps.Packages.Select(p => p.Name));
        // Filter and switch are reset because the same view model serves later tests.
        apps.Filter = "";
        apps.ShowSystemApps = false;
    }

    [AvaloniaFact]
    public async Task InstallsAnApkAndASplitBundle()
    {
        var apps = await AppsAsync();
        var folder = Directory.CreateTempSubdirectory("ut2-install-").FullName;
        var apk = TestApk.Build(folder, "org.ut2.single");
        var bundle = Path.Combine(folder, "split.apks");
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
        {
            // A split bundle is a zip of a base APK and a config split for the same package.
            zip.CreateEntryFromFile(TestApk.Build(folder, "org.ut2.split", "config.en"), "split_config.en.apk");
            zip.CreateEntryFromFile(TestApk.Build(folder, "org.ut2.split"), "base.apk");
        }

        // notes.txt is never created; dropping it along with the APK and the bundle must not end
        // in an error dialog, which Run would fail on.
        await Run(apps.InstallDroppedFilesAsync([apk, bundle, Path.Combine(folder, "notes.txt")]));

        Assert.Contains(apps.Packages, p => p.Name == "org.ut2.single");
        Assert.Contains(apps.Packages, p => p.Name == "org.ut2.split");
        // pm path lists every APK of a package, so the split must appear beside the base.
        Assert.Contains("split_config.en.apk", Shell("pm path org.ut2.split"));
    }

    [AvaloniaFact]
    public async Task UninstallsAUserAppButNotASystemApp()
    {
        await InstalledAsync("org.ut2.gone");
        var apps = await AppsAsync();
        // The system switch is needed so the system app can be selected.
        apps.ShowSystemApps = true;

        Select(apps, SystemApp);
        // A system app can't be uninstalled, and the page sets a tip in place of the command.
        Assert.False(apps.UninstallSelectedCommand.CanExecute(null));
        Assert.NotNull(apps.UninstallTip);

        Select(apps, "org.ut2.gone");
        Assert.True(apps.UninstallSelectedCommand.CanExecute(null));
        // Confirmed answers the uninstall confirmation with the primary button.
        await Confirmed(apps.UninstallSelectedCommand.ExecuteAsync(null));

        Assert.DoesNotContain(apps.Packages, p => p.Name == "org.ut2.gone");
        // pm path prints nothing for a package no longer installed.
        Assert.Equal("", Shell("pm path org.ut2.gone"));
        apps.ShowSystemApps = false;
    }

    [AvaloniaFact]
    public async Task DisablesAndEnablesAnApp()
    {
        await InstalledAsync(Demo);
        var apps = await AppsAsync();

        Select(apps, Demo);
        // Disabling asks for confirmation first.
        await Confirmed(apps.DisableCommand.ExecuteAsync(null));
        Assert.True(apps.Packages.Single(p => p.Name == Demo).IsDisabled);

        // Selected again before the next command, picking the entry as the list now holds it.
        Select(apps, Demo);
        Assert.True(apps.EnableCommand.CanExecute(null));
        await Run(apps.EnableCommand.ExecuteAsync(null));
        Assert.False(apps.Packages.Single(p => p.Name == Demo).IsDisabled);
    }

    [AvaloniaFact]
    public async Task ForceStopsAnAppAndClearsItsData()
    {
        await InstalledAsync(Demo);
        // A file written into the app's data folder on the device shows whether clearing data
        // removed it.
        var data = Path.Combine(TestProgram.DeviceFolder, "fs", "data", "data", Demo, "notes.txt");
        File.WriteAllText(data, "kept?");
        var apps = await AppsAsync();

        Select(apps, Demo);
        await Run(apps.ForceStopCommand.ExecuteAsync(null));
        // The device's logcat records the force stop.
        Assert.Contains("Force stopping " + Demo, Shell("logcat -d"));

        Select(apps, Demo);
        await Confirmed(apps.ClearDataCommand.ExecuteAsync(null));
        Assert.False(File.Exists(data));
    }

    [AvaloniaFact]
    public async Task DownloadsAnAppsApkCheckedBySizeAndHash()
    {
        await InstalledAsync(Demo);
        var apps = await AppsAsync();
        var output = OutputFolder();

        Select(apps, Demo);
        await Run(apps.DownloadCommand.ExecuteAsync(null));

        // Exactly one APK for the package must be saved in the Apps folder under the output
        // directory.
        var saved = Assert.Single(Directory.GetFiles(Path.Combine(output, "Apps"), Demo + "*.apk"));
        // pm path prints package: and then the path; slicing off that prefix leaves the APK's path
        // on the device.
        var onDevice = Shell($"pm path {Demo}").Trim()["package:".Length..];
        // sha256sum prints the hash first; it must equal the lowercase hex SHA-256 of the saved
        // file.
        Assert.Equal(Shell($"sha256sum {onDevice}").Split(' ')[0], Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(saved))));
        Assert.Equal([Path.Combine(output, "Apps")], await TestProgram.OpenedByDesktop(() => apps.OpenDownloadedAppsCommand.Execute(null)));
    }

    [AvaloniaFact]
    public async Task ShowsAppDetailsAndSwitchesARuntimePermission()
    {
        await InstalledAsync(Demo);
        var apps = await AppsAsync();
        Select(apps, Demo);
        await Run(apps.ViewDetailsCommand.ExecuteAsync(null));
        // The details dialog is waited for after the command ends.
        await TestProgram.WaitFor(() => OpenDialogs().OfType<AppDetailsDialog>().Any());
        var dialog = OpenDialogs().OfType<AppDetailsDialog>().Single();
        // UpdateLayout builds the dialog's controls, so its toggle switches exist in the visual
        // tree.
        dialog.UpdateLayout();

        // A runtime permission's switch grants it on the device and the row shows what the device then holds.
        var toggle = dialog.GetVisualDescendants().OfType<ToggleSwitch>()
            .First(t => t.DataContext is PermissionRow { IsChangeable: true, IsGranted: false });
        var row = (PermissionRow)toggle.DataContext!;
        // Setting IsChecked alone does nothing on the device; raising Click runs the switch's
        // handler as a user's click would.
        toggle.IsChecked = true;
        toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestProgram.WaitFor(() => row.IsGranted);
        // dumpsys on the device must show the permission granted.
        Assert.Contains($"{row.Name}: granted=true", Shell($"dumpsys package {Demo}"));
        toggle.IsChecked = false;
        toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestProgram.WaitFor(() => !row.IsGranted);
        // Once revoked, the row reads denied.
        Assert.Equal("denied", row.State);
        // Answer hides the dialog and marks it answered so later dialog lookups skip it.
        Answer(dialog, FAContentDialogResult.None);
    }

    // ---- F. Logs page ----

    [AvaloniaFact]
    public async Task StreamsLogcatFilteredAndCopiesTheLines()
    {
        var logs = await PageAsync<LogsPage, LogsPageViewModel>();
        // The view is cleared and a filter and the default buffer chosen, so only this test's
        // lines count.
        logs.ClearViewCommand.Execute(null);
        logs.Filter = "ut2-live";
        logs.SelectedBuffer = logs.Buffers.Single(b => b == "-b default");

        logs.StartStreamCommand.Execute(null);
        Assert.True(logs.IsStreaming);
        // Three lines under one tag, one of which lacks the filter text.
        Shell("log -t UT2 ut2-live one; log -t UT2 ut2-other; log -t UT2 ut2-live two");
        // Exactly the two filtered lines must arrive.
        await TestProgram.WaitFor(() => logs.Lines.Count(l => l.Contains("ut2-live")) == 2);
        Assert.DoesNotContain(logs.Lines, l => l.Contains("ut2-other"));

        // The first line alone: with nothing selected the whole view is copied.
        logs.SelectedLines.Add(logs.Lines[0]);
        await Run(logs.CopySelectedLinesCommand.ExecuteAsync(null));
        Assert.Equal(logs.Lines[0], await TestProgram.Window.Clipboard!.TryGetTextAsync());
        logs.SelectedLines.Clear();

        // Stop ends the adb logcat the stream reads.
        Assert.Contains(TestProgram.OwnProcesses(), p => p.Command.Contains("logcat"));
        logs.StopStreamCommand.Execute(null);
        Assert.False(logs.IsStreaming);
        // The adb logcat process ends a moment after the command, so its absence is waited for.
        await TestProgram.WaitFor(() => !TestProgram.OwnProcesses().Any(p => p.Command.Contains("logcat")));
        logs.ClearViewCommand.Execute(null);
        Assert.Empty(logs.Lines);
        // Filter and buffer are reset for later tests.
        logs.Filter = "";
        logs.SelectedBuffer = "";
    }

    [AvaloniaFact]
    public async Task AStreamRunningWhenThePageIsDisposedEndsWithoutAFault()
    {
        var logs = await PageAsync<LogsPage, LogsPageViewModel>();
        var faults = new List<Exception>();
        // Faults raised on the UI thread are collected by the handler, so the test can assert that
        // none came.
        Avalonia.Threading.DispatcherUnhandledExceptionEventHandler onFault = (_, e) => faults.Add(e.Exception);
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += onFault;
        try
        {
            logs.StartStreamCommand.Execute(null);
            await TestProgram.WaitFor(() => TestProgram.OwnProcesses().Any(p => p.Command.Contains("logcat")));

            // As the program's end disposes it: the stream's adb logcat ends, and its end is posted afterwards.
            logs.Dispose();
            await TestProgram.WaitFor(() => !TestProgram.OwnProcesses().Any(p => p.Command.Contains("logcat")));
            // A second's wait gives the stream's end, posted to the UI thread, time to run before
            // the faults are checked.
            await Task.Delay(1000);

            Assert.Empty(faults);
        }
        finally
        {
            // The handler is removed even when an assertion fails, so it doesn't outlive the test.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException -= onFault;
        }
    }

    [AvaloniaFact]
    public async Task ClearsTheDevicesLog()
    {
        var logs = await PageAsync<LogsPage, LogsPageViewModel>();
        // A line written before clearing, which must be gone afterwards.
        Shell("log -t UT2 ut2-before-clear");

        await Confirmed(logs.ClearDeviceLogCommand.ExecuteAsync(null));

        // logcat -d dumps what is left in the log.
        Assert.DoesNotContain("ut2-before-clear", Shell("logcat -d"));
    }

    [AvaloniaFact]
    public async Task SavesLogcatToAFileAndOpensItsFolder()
    {
        var output = OutputFolder();
        var logs = await PageAsync<LogsPage, LogsPageViewModel>();
        Shell("log -t UT2 ut2-saved; log -t UT2 ut2-left-out");
        // The filter keeps ut2-saved and leaves out ut2-left-out in the saved file.
        logs.Filter = "ut2-saved";

        // Each buffer the page offers is one the device reads; the first, no -b, holds the app log.
        foreach (var buffer in logs.Buffers)
        {
            logs.SelectedBuffer = buffer;
            // One file is saved for each buffer.
            await Run(logs.SaveLogcatCommand.ExecuteAsync(null));
        }
        logs.SelectedBuffer = "";
        logs.Filter = "";

        var saved = Directory.GetFiles(Path.Combine(output, "Logs"), "logcat_*.txt").Order().ToArray();
        // One saved file per buffer offered.
        Assert.Equal(logs.Buffers.Count, saved.Length);
        // saved[0] is the first file by name, and it must hold the filtered line and not the
        // other.
        Assert.Contains("ut2-saved", File.ReadAllText(saved[0]));
        Assert.DoesNotContain("ut2-left-out", File.ReadAllText(saved[0]));
        // The files are deleted so later runs start with an empty Logs folder.
        Array.ForEach(saved, File.Delete);
        Assert.Equal([Path.Combine(output, "Logs")], await TestProgram.OpenedByDesktop(() => logs.OpenLogFolderCommand.Execute(null)));
    }

    [AvaloniaFact]
    public async Task CapturesABugReportAndOpensItsFolder()
    {
        var output = OutputFolder();
        var logs = await PageAsync<LogsPage, LogsPageViewModel>();
        // Outside agent mode a bug report can be captured.
        Assert.True(logs.CaptureBugreportCommand.CanExecute(null));

        await Run(logs.CaptureBugreportCommand.ExecuteAsync(null));

        var saved = Assert.Single(Directory.GetFiles(Path.Combine(output, "Bugreports"), "bugreport_*.zip"));
        using (var zip = ZipFile.OpenRead(saved))
        {
            // The bug report zip must hold main_entry.txt.
            Assert.NotNull(zip.GetEntry("main_entry.txt"));
        }
        // Deleted so a later run's Assert.Single finds only its own report.
        File.Delete(saved);
        Assert.Equal([Path.Combine(output, "Bugreports")], await TestProgram.OpenedByDesktop(() => logs.OpenBugreportFolderCommand.Execute(null)));
    }

    // ---- G. Files page ----

    [AvaloniaFact]
    public async Task BrowsesFoldersAndGoesToAPath()
    {
        // A folder with one file and one subfolder, made on the device beforehand.
        Shell("mkdir -p /data/local/tmp/ut2-browse/inner; echo x > /data/local/tmp/ut2-browse/a.txt");
        var files = await PageAsync<FilesPage, FilesPageViewModel>();
        // The tree's first root must have loaded its children, data among them, before navigating.
        await TestProgram.WaitFor(() => files.Roots.FirstOrDefault()?.Children.Any(c => c.Name == "data") == true);

        await FolderAsync("/data/local/tmp/ut2-browse");

        Assert.Equal("/data/local/tmp/ut2-browse/", files.CurrentPath);
        // Files lists only the folder's files; the inner folder shows as a child of the selected
        // tree node.
        Assert.Equal(["a.txt"], files.Files);
        Assert.Equal("/data/local/tmp/ut2-browse/", files.SelectedDirectory?.Path);
        Assert.Contains(files.SelectedDirectory!.Children, c => c.Name == "inner");
    }

    [AvaloniaFact]
    public async Task SearchesFileNamesAndFollowsAHit()
    {
        // A folder and a file that match the search term in different letter case.
        Shell("mkdir -p /data/local/tmp/ut2-search/deep/UT2-Hit.d; echo x > /data/local/tmp/ut2-search/deep/ut2-hit.txt");
        var files = await FolderAsync("/data/local/tmp/ut2-search/");

        // The search ignores case: ut2-HIT matches both UT2-Hit.d and ut2-hit.txt.
        files.SearchTerm = "ut2-HIT";
        await Run(files.SearchCommand.ExecuteAsync(null));

        Assert.True(files.IsShowingResults);
        // Results come as the folder first, flagged as a directory, then the file.
        Assert.Equal(
            [("/data/local/tmp/ut2-search/deep/UT2-Hit.d", true), ("/data/local/tmp/ut2-search/deep/ut2-hit.txt", false)],
            files.Results.Select(h => (h.Path, h.IsDirectory)));
        // Following a file hit opens its folder and selects the file.
        files.FollowResult(files.Results[1]);
        await TestProgram.WaitFor(() => files.SelectedFile == "ut2-hit.txt");
        Assert.Equal("/data/local/tmp/ut2-search/deep/", files.CurrentPath);
        // Clearing the search returns to the folder view.
        files.ClearSearchCommand.Execute(null);
        Assert.False(files.IsShowingResults);
    }

    [AvaloniaFact]
    public async Task PushesDroppedFilesIntoTheFolderOnScreen()
    {
        // The folder is removed and made again so it starts empty.
        Shell("rm -rf /data/local/tmp/ut2-push; mkdir -p /data/local/tmp/ut2-push");
        var files = await FolderAsync("/data/local/tmp/ut2-push/");
        var local = Path.Combine(Directory.CreateTempSubdirectory("ut2-push-").FullName, "pushed.bin");
        // 70,000 random bytes, so the pushed copy can be checked by hash.
        File.WriteAllBytes(local, RandomNumberGenerator.GetBytes(70_000));

        await Run(files.PushDroppedFilesAsync([local]));

        Assert.Equal(["pushed.bin"], files.Files);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(local))),
            Shell("sha256sum /data/local/tmp/ut2-push/pushed.bin").Split(' ')[0]);
    }

    [AvaloniaFact]
    public async Task PullsFilesForADragOut()
    {
        Shell("mkdir -p /data/local/tmp/ut2-pull; echo pulled > /data/local/tmp/ut2-pull/p.txt");
        var files = await FolderAsync("/data/local/tmp/ut2-pull/");

        // PullForDragAsync returns the local paths of the pulled files.
        var local = await files.PullForDragAsync(["/data/local/tmp/ut2-pull/p.txt"]);

        // echo adds a line feed, so the file reads pulled and then a newline.
        Assert.Equal("pulled\n", File.ReadAllText(Assert.Single(local)));
    }

    [AvaloniaFact]
    public async Task DeletesFilesAndAFolder()
    {
        Shell("mkdir -p /data/local/tmp/ut2-delete/sub; echo 1 > /data/local/tmp/ut2-delete/sub/one; echo 2 > /data/local/tmp/ut2-delete/sub/two");
        var files = await FolderAsync("/data/local/tmp/ut2-delete/sub/");

        // Setting SelectedFile must make it the one selected file.
        files.SelectedFile = "one";
        Assert.Equal(["one"], files.SelectedFiles);
        await Confirmed(files.DeleteSelectedFilesCommand.ExecuteAsync(null));
        // Only the other file is left after the delete.
        Assert.Equal(["two"], files.Files);

        // Deleting the folder on screen moves the selection to its parent.
        await Confirmed(files.DeleteDirectoryCommand.ExecuteAsync(null));
        Assert.Equal("/data/local/tmp/ut2-delete/", files.SelectedDirectory?.Path);
        Assert.Contains("No such file", Shell("ls /data/local/tmp/ut2-delete/sub"));
    }

    [AvaloniaFact]
    public async Task CreatesAFolderAndANewFile()
    {
        Shell("rm -rf /data/local/tmp/ut2-create; mkdir -p /data/local/tmp/ut2-create");
        var files = await FolderAsync("/data/local/tmp/ut2-create/");
        // Captures the file the page asks to open, as an editor would receive it.
        DeviceTextFile? opened = null;
        EventHandler<DeviceTextFile> onOpened = (_, file) => opened = file;
        files.FileOpened += onOpened;

        // An answer fills the prompt's text box and confirms it.
        await Run(files.CreateDirectoryCommand.ExecuteAsync(null), answer: "made");
        await Run(files.CreateFileCommand.ExecuteAsync(null), answer: "new.txt");
        files.FileOpened -= onOpened;
        // Closes whatever the file opening left on screen, without counting it as an error.
        CloseDialogs();

        // The test prints missing only when the folder is absent.
        Assert.Equal("", Shell("[ -d /data/local/tmp/ut2-create/made ] || echo missing"));
        Assert.True(opened is { IsNew: true, Path: "/data/local/tmp/ut2-create/new.txt" });
        // overwrite false: saving a new file must succeed since nothing is at its path yet.
        Assert.Equal(SaveOutcome.Saved, await files.SaveFileAsync(opened, "fresh", overwrite: false));
        Assert.Equal(["new.txt"], files.Files);
    }

    [AvaloniaFact]
    public async Task EditsATextFileGuardsAChangeOnTheDeviceAndPreviewsALargeOne()
    {
        // The small file has CRLF line ends; the big one is 60,000 numbered lines, too large to
        // edit.
        Shell("mkdir -p /data/local/tmp/ut2-edit; printf 'one\\r\\ntwo\\r\\n' > /data/local/tmp/ut2-edit/t.txt; " +
              "seq 60000 > /data/local/tmp/ut2-edit/big.txt");
        var files = await FolderAsync("/data/local/tmp/ut2-edit/");

        var editor = await OpenedAsync(files, "t.txt");
        // The editor shows line feeds only and no trailing line end.
        Assert.Equal("one\ntwo", editor.FindControl<TextBox>("ContentBox")!.Text);
        editor.FindControl<TextBox>("ContentBox")!.Text = "one\nthree";
        // Backdating the file's time on the device makes it look changed since it was opened.
        Shell("touch -d '2001-01-01' /data/local/tmp/ut2-edit/t.txt");
        // The first save reports the change on the device instead of writing; the second Ctrl+S
        // saves.
        await SavedByCtrlS(editor, DeviceFileText.ChangedOnDevice);
        await SavedByCtrlS(editor, DeviceFileText.Saved("t.txt"));
        Answer(editor, FAContentDialogResult.None);
        // The saved text takes back the file's CRLF line ends, trailing one included.
        Assert.Equal("one\r\nthree\r\n", File.ReadAllText(Path.Combine(TestProgram.DeviceFolder, "fs/data/local/tmp/ut2-edit/t.txt")));

        // The viewer lays a 256 KB preview out slowly, so the preview is read through the program's editor itself.
        var preview = await TestProgram.Get<DeviceTextFileEditor>().OpenAsync(Serial, "/data/local/tmp/ut2-edit/big.txt", CancellationToken.None);
        // A file this large opens as a preview only, not for editing.
        Assert.Equal(NotEditableReason.TooLarge, preview.NotEditable);
        Assert.StartsWith("1\n2\n3\n", preview.Text);
    }

    // ---- Helpers ----

    private static string Serial => "emulator-5554";

    /// <summary>
    /// The command is wrapped in double quotes so the device's shell gets it as one line,
    /// semicolons included.
    /// </summary>
    private static string Shell(string command) => TestProgram.RunAdb($"-s {Serial} shell \"{command}\"");

    /// <summary>
    /// Waits for an online active device, shows the page and hands back its view model from the
    /// program's services.
    /// </summary>
    private static async Task<T> PageAsync<TPage, T>() where TPage : Control where T : notnull
    {
        var monitor = TestProgram.Get<IDeviceMonitorService>();
        await TestProgram.WaitFor(() => monitor.ActiveDevice?.State == DeviceConnectionState.Online);
        await TestProgram.ShowPage<TPage>();
        return TestProgram.Get<T>();
    }

    private static async Task<FilesPageViewModel> FolderAsync(string path)
    {
        var files = await PageAsync<FilesPage, FilesPageViewModel>();
        // Waits out the page's own first load before a path is typed.
        await TestProgram.WaitFor(() => !files.IsBusy);
        files.PathInput = path;
        // Run fails the test on any error dialog the navigation raises.
        await Run(files.NavigateCommand.ExecuteAsync(null));
        // A listing the tree started on the way may supersede the one the navigation asked for.
        await TestProgram.WaitFor(() => files.Status.EndsWith(" in " + path.TrimEnd('/') + "/"));
        // The tree's rows are made as a layout pass reaches them, as the screen would have.
        TestProgram.Window.UpdateLayout();
        return files;
    }

    /// <summary>Opens a file of the folder on screen as a double-click does, in the editor window.</summary>
    private static async Task<FileViewerDialog> OpenedAsync(FilesPageViewModel files, string name)
    {
        files.SelectedFile = name;
        Assert.Equal([name], files.SelectedFiles);
        await Run(files.OpenFileCommand.ExecuteAsync(null));
        await TestProgram.WaitFor(() => OpenDialogs().Any());
        // The dialog must be the file viewer and not a message.
        return Assert.IsType<FileViewerDialog>(OpenDialogs().Single());
    }

    private static async Task SavedByCtrlS(FileViewerDialog editor, string notice)
    {
        var text = editor.FindControl<TextBlock>("NoticeText")!;
        // The notice is cleared first, so any text afterwards is this save's outcome.
        text.Text = "";
        // Ctrl+S is raised as a key event on the editor, as a key press would arrive.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.S, KeyModifiers = KeyModifiers.Control });
        // Ends on a notice or a visible error; an error leaves the notice empty, so the equality
        // below fails.
        await TestProgram.WaitFor(() => text.Text is { Length: > 0 } || editor.FindControl<TextBlock>("ErrorText")!.IsVisible);
        Assert.Equal(notice, text.Text);
    }

    private static async Task<AppsPageViewModel> AppsAsync()
    {
        var apps = await PageAsync<AppsPage, AppsPageViewModel>();
        await TestProgram.WaitFor(() => !apps.IsBusy);
        // Refreshed so the list reflects packages installed directly through adb.
        await Run(apps.RefreshCommand.ExecuteAsync(null));
        return apps;
    }

    private static void Select(AppsPageViewModel apps, string package)
    {
        apps.SelectedPackages.Clear();
        apps.SelectedPackages.Add(apps.Packages.Single(p => p.Name == package));
        // Called by hand because the selection is changed without the view, and the commands'
        // availability follows it.
        apps.OnSelectionChanged();
    }

    /// <summary>Installs the package straight through adb unless it is there already.</summary>
    private static async Task InstalledAsync(string package)
    {
        // The device must be online before pm path can answer.
        await TestProgram.WaitFor(() => TestProgram.Get<IDeviceMonitorService>().ActiveDevice?.State == DeviceConnectionState.Online);
        // pm path prints nothing for a package not installed, and only then is an APK built and
        // installed.
        if (Shell($"pm path {package}").Trim().Length == 0)
        {
            var apk = TestApk.Build(Directory.CreateTempSubdirectory("ut2-apk-").FullName, package);
            Assert.Contains("Success", TestProgram.RunAdb($"-s {Serial} install \"{apk}\""));
        }
    }

    private static string OutputFolder()
    {
        var settings = TestProgram.Get<ISettingsService>();
        // ??= sets a temporary directory only when none is configured, so later calls return the
        // same folder.
        settings.Settings.OutputDirectory ??= Directory.CreateTempSubdirectory("ut2-output-").FullName;
        return settings.Settings.OutputDirectory;
    }

    /// <summary>Dialogs already answered; one leaves the window's tree a moment after it is hidden.</summary>
    private static readonly HashSet<FAContentDialog> Answered = [];

    /// <summary>
    /// Hidden dialogs answered already are left out, even while they linger in the tree.
    /// </summary>
    private static IEnumerable<FAContentDialog> OpenDialogs() =>
        TestProgram.Window.GetVisualDescendants().OfType<FAContentDialog>().Where(d => !Answered.Contains(d));

    /// <summary>The plain message, confirmation and prompt dialogs; a window of its own (an editor, app details) is a job's outcome.</summary>
    private static IEnumerable<FAContentDialog> Messages() => OpenDialogs().Where(d => d.GetType() == typeof(FAContentDialog));

    /// <summary>
    /// Marked as answered before hiding, so the dialog is never taken again while it leaves the
    /// tree.
    /// </summary>
    private static void Answer(FAContentDialog dialog, FAContentDialogResult result)
    {
        Answered.Add(dialog);
        dialog.Hide(result);
    }

    /// <summary>
    /// Lets a command run to its end, answering its confirmation (when <paramref name="confirm"/>) with the primary
    /// button; any other dialog is an error the command reported, and fails the test with its text.
    /// </summary>
    private static async Task Run(Task action, bool confirm = false, string? answer = null)
    {
        // An answer implies a prompt that must be confirmed.
        confirm |= answer is not null;
        while (true)
        {
            await TestProgram.WaitFor(() => Messages().Any() || action.IsCompleted);
            // The command counts as done only when no message is left open.
            if (action.IsCompleted && !Messages().Any())
            {
                await action;
                return;
            }
            var dialog = Messages().First();
            var text = dialog.Title + ": " + (dialog.Content as TextBlock)?.Text;
            // A prompt's content is a StackPanel holding one TextBox, which gets the answer.
            if (answer is not null && dialog.Content is StackPanel prompt)
            {
                prompt.Children.OfType<TextBox>().Single().Text = answer;
            }
            // Only the first dialog may be confirmed: confirm turns false after it, so any later
            // dialog, or any dialog when confirm was false, is hidden and fails the test with its
            // text.
            Answer(dialog, confirm ? FAContentDialogResult.Primary : FAContentDialogResult.None);
            Assert.True(confirm, text);
            confirm = false;
        }
    }

    /// <summary>
    /// Run with the first dialog confirmed by the primary button.
    /// </summary>
    private static Task Confirmed(Task action) => Run(action, confirm: true);

    private static void CloseDialogs()
    {
        // Copied with ToList because Answer changes the set OpenDialogs filters by while it is
        // enumerated.
        foreach (var dialog in OpenDialogs().ToList())
        {
            Answer(dialog, FAContentDialogResult.None);
        }
    }
}
