namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a search box's text means, decided in one place rather than read separately by every
/// list it filters.
/// </summary>
public static class CloudSearchTerm
{
    /// <summary>
    /// Whether there is anything to find. Whitespace counts as nothing.
    /// </summary>
    public static bool IsActive(string term) => !string.IsNullOrWhiteSpace(term);

    /// <summary>
    /// What to match against. Trimmed only, never lowered: case folding is the comparison's
    /// business.
    /// </summary>
    public static string Of(string term) => term?.Trim() ?? "";

    /// <summary>
    /// Whether a value a row would show carries the term, case-insensitively. Null carries
    /// nothing, so a column that is empty is absent from the match rather than throwing in it.
    /// </summary>
    public static bool Carries(string? value, string term) =>
        value is not null && value.Contains(term, StringComparison.OrdinalIgnoreCase);
}
