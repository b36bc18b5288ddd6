namespace UndergroundTool2.Core.Adb;

/// <summary>
/// Works on the value of the <c>enabled_accessibility_services</c> secure setting. It is one string holding a colon-separated list of components (<c>pkg/service.Class</c>), so changing it properly means reading it, adding our own component, and writing the whole thing back — overwriting would unregister the device's other accessibility services. Kept pure and apart from the shell round trip.
/// </summary>
public static class AccessibilityServices
{
	/// <summary>The same separator the setting itself uses, so the value goes back exactly as it was read rather than being reinterpreted.</summary>
	public const char Separator = ':';

	/// <summary>The literal the device reports when the setting is unset.</summary>
	public const string Unset = "null";

	/// <summary>Already registered is enough: adding it twice would write the same component to the setting more than once, and the point is to change the setting only when it needs changing.</summary>
	public static bool Lists(string current, string component) =>
		Parse(current).Contains(component, StringComparer.Ordinal);

	/// <remarks>The other services are left in place in their existing order, and the component is appended rather than prepended, so a service the user already relies on is never displaced from a position it had.</remarks>
	public static string With(string current, string component)
	{
		var services = Parse(current);
		// Ordinal comparison means a component that differs only in letter case counts as a
		// different entry and is added.
		if (!services.Contains(component, StringComparer.Ordinal))
		{
			services.Add(component);
		}
		// Joining an empty list gives "", but that cannot happen here because the component has
		// always just been added or was already present.
		return string.Join(Separator, services);
	}

	/// <summary>True when every entry reads as a component: a real entry is <c>pkg/service.Class</c>, so it always has a <c>/</c> and no whitespace.</summary>
	public static bool ReadsAsComponents(string current) =>
		Parse(current).All(entry => entry.Contains('/') && !entry.Any(char.IsWhiteSpace));

	/// <summary>Shared by every check rather than each splitting the string itself, so the <c>null</c> interpretation is the same everywhere.</summary>
	private static List<string> Parse(string current)
	{
		// A null or blank value, or the literal "null", all parse to an empty list, so With on an
		// unset setting returns just the component.
		var value = current?.Trim() ?? "";
		if (value.Length == 0 || value.Equals(Unset, StringComparison.Ordinal))
		{
			return [];
		}
		// Empty entries are dropped, so "a/b::c/d" becomes two services, and writing it back
		// closes the gap as "a/b:c/d".
		return value.Split(Separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
	}
}
