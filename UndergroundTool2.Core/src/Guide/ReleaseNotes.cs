using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
namespace UndergroundTool2.Core.Guide;
/// <summary>
/// One version taken from the release notes.
/// </summary>
/// <param name="Version">The parsed number, so sections sort correctly.</param>
/// <param name="Heading">The heading text as written.</param>
/// <param name="Anchor">The id the guide gives the heading, used to jump.</param>
public sealed record ReleaseNotesSection(Version Version, string Heading, string Anchor);
/// <summary>
/// The version history, read from a chapter of the guide.
/// </summary>
/// <remarks>
/// The file is the single source, so there is no second list in the code to
/// forget to add to. Each release is a level 2 heading that starts with its
/// version number.
///
/// This is parsed here in <b>UndergroundTool2.Core</b>, which keeps this logic
/// testable without a UI framework.
/// </remarks>
public sealed partial class ReleaseNotes
{
    private ReleaseNotes(IReadOnlyList<ReleaseNotesSection> sections)
    {
        Sections = sections;
    }

    /// <summary>The sections in the order the guide gives them.</summary>
    public IReadOnlyList<ReleaseNotesSection> Sections { get; }

    /// <summary>The sections newer than <paramref name="version"/>, in the guide's order.</summary>
    public IReadOnlyList<ReleaseNotesSection> NewerThan(Version version)
    {
        // Keeps the guide's order rather than sorting by version, so a caller that wants the
        // newest must pick it, as Decide does with MaxBy.
        return [.. Sections.Where(section => section.Version > version)];
    }

    /// <summary>Extracts a version number from text such as "2.0.59" or "v2.0.59".</summary>
    /// <remarks>
    /// Extracted with a regular expression rather than <see cref="Version.TryParse(string?, out Version?)"/>,
    /// because the text may carry a leading "v" or more text after the number,
    /// and parsing the whole text fails on it.
    /// </remarks>
    public static bool TryParseVersion(string text, [NotNullWhen(true)] out Version? version)
    {
        var match = VersionPattern().Match(text);
        version = match.Success
            ? new Version(Number(match.Groups[1]), Number(match.Groups[2]), Number(match.Groups[3]))
            : null;
        return version != null;
    }

    /// <summary>Collects the version sections from a chapter, in document order.</summary>
    internal static ReleaseNotes Of(GuideChapter chapter)
    {
        var sections = new List<ReleaseNotesSection>();
        foreach (var heading in chapter.Headings)
        {
            // Only level 2 headings count, so a level 3 heading such as "2.0.59 fixes" inside a
            // release is never taken as its own version.
            if (heading.Level == 2 && TryParseVersion(heading.Text, out var version))
            {
                // Duplicate versions are both kept; nothing here merges or rejects them.
                sections.Add(new ReleaseNotesSection(version, heading.Text, heading.Anchor));
            }
        }
        return new ReleaseNotes(sections);
    }

    /// <summary>The integer value of a captured digit group.</summary>
    private static int Number(Group group)
    {
        // Cannot overflow: the pattern caps each group at nine digits, and 999999999 fits in an
        // int.
        return int.Parse(group.Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An optional "v", then three dot-separated numbers of up to nine digits each, at
    /// the start of the text. The boundary at the end stops ten dot-separated digits being
    /// truncated into a nine-digit match, which would then read as a real version.
    /// </summary>
    [GeneratedRegex(@"^\s*v?([0-9]{1,9})\.([0-9]{1,9})\.([0-9]{1,9})\b")]
    private static partial Regex VersionPattern();
}
