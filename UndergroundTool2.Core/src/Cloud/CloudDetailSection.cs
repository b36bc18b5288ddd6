namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// One label/value row in the device picker's detail disclosure. <see cref="Grant"/>,
/// when non-<see langword="null"/>, marks the row as carrying a trailing in-app "Grant"
/// affordance — the host view layers its own button state on top.
/// </summary>
public sealed record CloudDetailRow(string Label, string Value, CloudGrantButton? Grant = null);

/// <summary>
/// The in-app "Grant" affordance for the row it trails:
/// <see cref="Text"/> is "Grant" at rest, "Granting…" while the host's grant dispatch is still in
/// flight, and <see cref="IsEnabled"/> inverts <see cref="IsGranting"/> so a second
/// press cannot stack a second dispatch onto the first.
/// </summary>
public sealed record CloudGrantButton(bool IsGranting = false)
{
  /// <summary>
  /// The label follows IsGranting alone; the record keeps no success or failure state, so the host
  /// resets it after the dispatch ends.
  /// </summary>
  public string Text => IsGranting ? CloudDeviceDetails.Granting : CloudDeviceDetails.Grant;

  /// <summary>
  /// Disabled exactly while Text reads "Granting…", so label and enabled state cannot disagree.
  /// </summary>
  public bool IsEnabled => IsGranting is false;
}

/// <summary>A named block of <see cref="CloudDetailRow"/>s — one heading above its rows.</summary>
public sealed record CloudDetailSection(string Header, IReadOnlyList<CloudDetailRow> Rows);
