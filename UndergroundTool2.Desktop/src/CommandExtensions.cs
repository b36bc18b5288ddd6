/*
 * Runs an ICommand only if its CanExecute check allows the same parameter; otherwise nothing
 * happens.
 */
using System.Windows.Input;

namespace UndergroundTool2.Desktop;

internal static class CommandExtensions
{
	/// <summary>
	/// Uses null as the command parameter.
	/// </summary>
	public static void TryExecute(this ICommand command) => command.TryExecute(null);

	public static void TryExecute(this ICommand command, object? parameter)
	{
		if (command.CanExecute(parameter))
		{
			command.Execute(parameter);
		}
	}
}
