using System.IO;
using System.Text;

namespace UndergroundTool2.Core.Logging;

/// <summary>
/// Handles file naming, rotation and retention for the file logger. Thread-safe — a single
/// instance is shared across all loggers produced by the same provider.
/// </summary>
/// <remarks>
/// File naming convention (mirrors the old C++/Qt implementation so an in-place upgrade keeps
/// a familiar log history):
///   app_2026-05-13.log            — today's base file (one per local date)
///   app_2026-05-13_153021.log     — size-triggered rotation of today's file
/// Both kinds count toward <see cref="FileLoggerOptions.MaxRetainedFiles"/>.
/// </remarks>
internal sealed class FileLogWriter
{
    private readonly FileLoggerOptions options;
    private readonly Lock gate = new();

    private string currentFile = string.Empty;
    private DateTime currentDay;
    private long currentLength;

    public FileLogWriter(FileLoggerOptions options)
    {
        this.options = options;
        try
        {
            Directory.CreateDirectory(options.LogDirectory);
        }
        catch (Exception)
        {
            // If we cannot create the log dir, fall through; WriteLine will silently no-op.
        }

        // The starting length is taken from the existing file, so a restart on the same day keeps
        // appending and the size cap stays in force.
        OpenFileForDay(DateTime.Today);
        CleanupOldLogs();
    }

    public void WriteLine(string line)
    {
        lock (gate)
        {
            try
            {
                // The date is checked on every write, so the first line after midnight opens the
                // new day's file and runs the retention clean-up.
                if (DateTime.Today != currentDay)
                {
                    OpenFileForDay(DateTime.Today);
                    CleanupOldLogs();
                }

                // The size is checked before the write, so a file can grow past the cap by one
                // line.
                if (currentLength >= options.MaxFileSizeBytes)
                {
                    RotateBySize();
                    // Keep writing to a fresh file at currentFile path after rotation.
                }

                File.AppendAllText(currentFile, line + Environment.NewLine);
                // The count assumes that AppendAllText writes UTF-8 without a BOM and that the
                // newline is ASCII; it only estimates size for rotation.
                currentLength += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
            }
            catch (Exception)
            {
                // A logging failure must never crash the host. Drop the line.
            }
        }
    }

    private void OpenFileForDay(DateTime day)
    {
        currentDay = day;
        currentFile = Path.Combine(options.LogDirectory, $"app_{day:yyyy-MM-dd}.log");
        var info = new FileInfo(currentFile);
        currentLength = info.Exists ? info.Length : 0;
    }

    private void RotateBySize()
    {
        var stamped = Path.Combine(
            options.LogDirectory,
            $"app_{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
        // Move throws if a stamped file from the same second already exists; the outer catch then
        // drops the line and currentLength stays over the cap.
        File.Move(currentFile, stamped);
        currentLength = 0;
    }

    private void CleanupOldLogs()
    {
        try
        {
            var files = Directory.GetFiles(options.LogDirectory, "app_*.log");
            // Retention only counts files matching the app_ name pattern, so other files in the
            // directory are never touched.
            if (files.Length <= options.MaxRetainedFiles) return;

            // Sort oldest-first using the lexicographic ordering that our filename pattern
            // gives us for free: app_YYYY-MM-DD.log < app_YYYY-MM-DD_HHMMSS.log if on the
            // same day, and rank strictly by date across days.
            Array.Sort(files, StringComparer.Ordinal);

            var toDelete = files.Length - options.MaxRetainedFiles;
            foreach (var path in files)
            {
                // Files that fail to delete do not count toward the deletion target, so later
                // files may be removed in their place.
                if (toDelete == 0) break;
                // Never delete the file currently being written, even if it conflicts with
                // the retention rule — open handle would throw on subsequent writes anyway.
                if (string.Equals(path, currentFile, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    File.Delete(path);
                    toDelete--;
                }
                catch
                {
                    // File in use on some platforms — skip it, we'll get it next run.
                }
            }
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
