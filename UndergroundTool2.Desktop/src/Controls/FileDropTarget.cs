using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace UndergroundTool2.Desktop.Controls;

/// <summary>
/// Makes a control a target for files dropped from the desktop and hands the local paths of the dropped
/// items to a callback.
/// </summary>
public static class FileDropTarget
{
    public static void Attach(Control target, Action<IReadOnlyList<string>> onFiles)
    {
        // Both events are needed: without a DragOver handler that sets Copy, the platform shows a
        // no-drop cursor and Drop never fires.
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        });
        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Null when the payload carries no files; an empty or all-remote drop ends with no
            // callback, so onFiles always receives at least one path.
            var items = e.DataTransfer.TryGetFiles();
            if (items is null)
                return;
            var paths = new List<string>();
            foreach (var item in items)
            {
                var path = item.TryGetLocalPath();      // items without a local path are skipped
                if (path is not null)
                    paths.Add(path);
            }
            if (paths.Count > 0)
                onFiles(paths);
        });
    }
}
