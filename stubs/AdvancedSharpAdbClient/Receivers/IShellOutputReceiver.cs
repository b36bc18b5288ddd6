// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Receivers;

/// <summary>Takes a shell command's output line by line.</summary>
public interface IShellOutputReceiver
{
    /// <summary>Whether a line reading as a shell error throws instead of counting as output.</summary>
    bool ParsesErrors { get; set; }

    /// <returns><see langword="false"/> to stop reading.</returns>
    bool AddOutput(string line);

    /// <returns><see langword="false"/> to stop reading.</returns>
    Task<bool> AddOutputAsync(string line, CancellationToken cancellationToken);

    void Flush();

    Task FlushAsync(CancellationToken cancellationToken);
}
