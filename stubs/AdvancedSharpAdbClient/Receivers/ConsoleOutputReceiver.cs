// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
using System.Text;

namespace AdvancedSharpAdbClient.Receivers;

/// <summary>Collects every line; <see cref="ToString"/> gives them back, each followed by '\n'.</summary>
public class ConsoleOutputReceiver : MultiLineReceiver
{
    private readonly StringBuilder output = new();

    protected override void ProcessNewLine(string line) => output.Append(line).Append('\n');

    public override string ToString() => output.ToString();
}
