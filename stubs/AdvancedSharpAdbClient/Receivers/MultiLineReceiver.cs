// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using AdvancedSharpAdbClient.Exceptions;

namespace AdvancedSharpAdbClient.Receivers;

/// <summary>A receiver handing each line to <see cref="ProcessNewLine"/>.</summary>
public abstract class MultiLineReceiver : IShellOutputReceiver
{
    /// <summary>On by default: a "Permission denied" or "…: not found" line throws <see cref="AdbException"/>.</summary>
    public bool ParsesErrors { get; set; } = true;

    public bool AddOutput(string line)
    {
        if (ParsesErrors && (line.Contains("Permission denied", StringComparison.Ordinal) || line.EndsWith(": not found", StringComparison.Ordinal)))
        {
            throw new AdbException(line);
        }
        ProcessNewLine(line);
        return true;
    }

    public Task<bool> AddOutputAsync(string line, CancellationToken cancellationToken) => Task.FromResult(AddOutput(line));

    public virtual void Flush()
    {
    }

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        Flush();
        return Task.CompletedTask;
    }

    protected abstract void ProcessNewLine(string line);
}
