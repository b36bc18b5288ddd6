using Microsoft.Extensions.Logging;
using UndergroundTool2.Core.Adb;

namespace UndergroundTool2.Desktop.Services;

// An interactive adb shell on one device: output is raised as events, input is written through.
public sealed class AdbShellSession : IDisposable
{
    // The longest first line still taken as the tty path; past it the output is forwarded raw.
    const int TtyLineLimit = 128;

    readonly System.Diagnostics.Process _process;
    readonly IAdbService _adbService;
    readonly string _serial;
    readonly ILogger _logger;
    bool _disposed;

    // Null once the PTY path has arrived and every later byte goes straight through.
    List<byte>? _ttyLine = [];
    string? _ttyPath;
    int _resizeVersion;

    public event Action<byte[], int>? OutputReceived;
    public event Action? Exited;

    AdbShellSession(System.Diagnostics.Process process, IAdbService adbService, string serial, ILogger logger)
    {
        _process = process;
        _adbService = adbService;
        _serial = serial;
        _logger = logger;
    }

    static readonly TimeSpan ResizeQuietPeriod = TimeSpan.FromMilliseconds(150);

    public static AdbShellSession Start(IAdbService adbService, string adbPath, string serial, int columns, int rows, ILogger logger)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(adbPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-s");
        startInfo.ArgumentList.Add(serial);
        startInfo.ArgumentList.Add("shell");
        // Twice forces a PTY even though stdin is a redirected pipe, not a terminal.
        startInfo.ArgumentList.Add("-tt");
        // The shell first prints its tty path so later resizes can address the PTY, then sets the
        // starting size; stty errors are silenced so a device without it still gets a shell.
        startInfo.ArgumentList.Add($"tty; stty rows {rows} cols {columns} 2>/dev/null; TERM=xterm-256color exec sh");

        var process = new System.Diagnostics.Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var session = new AdbShellSession(process, adbService, serial, logger);
        // Subscribed before Start so an early exit is still reported; the event fires on a
        // thread-pool thread.
        process.Exited += (_, _) => session.Exited?.Invoke();
        process.Start();

        // stderr goes straight through. stdout passes through Publish, so the tty probe's
        // answer never appears in the terminal.
        session.Pump(process.StandardOutput.BaseStream, session.Publish);
        session.Pump(process.StandardError.BaseStream, (chunk, count) => session.OutputReceived?.Invoke(chunk, count));
        return session;
    }

    // Resizes arrive continuously while the pane is dragged; only the last one that stays
    // unchanged for the quiet period sets the remote terminal size.
    public void Resize(int columns, int rows)
    {
        if (_disposed || columns < 1 || rows < 1)
        {
            return;
        }

        // Each call takes a new version; a delayed task that finds a newer version has been
        // superseded and drops out.
        var version = Interlocked.Increment(ref _resizeVersion);
        _ = Task.Run(async () =>
        {
            await Task.Delay(ResizeQuietPeriod).ConfigureAwait(false);
            // With a 150 ms quiet period, resizes at 0, 100 and 200 ms leave only the third to
            // run, at about 350 ms.
            if (Volatile.Read(in _resizeVersion) != version || _disposed)
            {
                return;
            }

            var tty = _ttyPath;
            if (tty is null)
            {
                // No PTY path was confirmed, so there is nothing to address.
                return;
            }
            try
            {
                // Runs as a separate adb command, so the size is set on the session's tty by path
                // rather than through its input stream.
                await _adbService.ExecuteShellAsync(_serial, $"stty -F {tty} rows {rows} cols {columns}").ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Could not set the remote terminal size");
            }
        });
    }

    // Reads the stream until it ends and hands every chunk to the sink as its own array.
    void Pump(Stream stream, Action<byte[], int> sink)
    {
        _ = Task.Run(() =>
        {
            var buffer = new byte[4 * 1024];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Listeners may keep the array after the call, so each chunk gets its own
                    // copy.
                    var chunk = new byte[count]; // the read buffer is reused
                    Array.Copy(buffer, chunk, count);
                    sink(chunk, count);
                }
            }
            catch (Exception) when (_disposed)
            {
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Shell output pump ended");
            }
        });
    }

    // The first line of output answers the tty probe: it is recorded as the PTY path and
    // dropped, and everything after it is forwarded unchanged.
    void Publish(byte[] chunk, int count)
    {
        var line = _ttyLine;
        if (line is null)
        {
            OutputReceived?.Invoke(chunk, count);
            return;
        }

        // Only the first newline matters; the bytes before it finish the probe answer.
        var newline = Array.IndexOf(chunk, (byte)'\n', 0, count);
        if (newline < 0)
        {
            // A chunk without a newline is held back, since the probe answer may span reads.
            line.AddRange(chunk[..count]);

            // Past the cap something other than the tty utility is answering, and the pending
            // buffer must not grow for the life of the session. Give up on the PTY and forward raw.
            if (line.Count > TtyLineLimit)
            {
                var buffered = line.ToArray();
                _ttyLine = null;
                // The held bytes are forwarded so no output is lost when the probe gives up.
                OutputReceived?.Invoke(buffered, buffered.Length);
            }
            return;
        }

        line.AddRange(chunk[..newline]);
        _ttyLine = null;
        // Trim drops the carriage return a PTY adds before the newline.
        var path = System.Text.Encoding.ASCII.GetString([.. line]).Trim();
        // Anything not under /dev, such as "not a tty", leaves no path, so later resizes do
        // nothing.
        if (path.StartsWith("/dev/", StringComparison.Ordinal))
        {
            _ttyPath = path;
        }

        var rest = count - newline - 1;
        if (rest > 0)
        {
            // The rest of the chunk is the first real output and goes out in the same call.
            OutputReceived?.Invoke(chunk[(newline + 1)..], rest);
        }
    }

    /// <summary>
    /// Input failures are only logged, so typing into an exited shell has no effect.
    /// </summary>
    public void Write(byte[] data)
    {
        try
        {
            var stream = _process.StandardInput.BaseStream;
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Shell input write failed");
        }
    }

    public void Dispose()
    {
        // Set first so the pumps' read errors from the kill are swallowed rather than logged.
        _disposed = true;
        try
        {
            if (!_process.HasExited)
            {
                // The whole tree is killed so the adb child does not outlive the session.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Shell session kill failed");
        }
        _process.Dispose();
    }
}
