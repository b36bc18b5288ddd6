using Avalonia.Controls;
using UndergroundTool2.Core.Guide;
using UndergroundTool2.Core.Update;
using UndergroundTool2.Desktop.Controls;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// The "Update now" prompt: the update's release notes in the guide's document style, with
/// the Update now / Close buttons carrying the consent.
/// </summary>
public partial class UpdateNotesDialog : FluentAvalonia.UI.Controls.FAContentDialog
{
    public UpdateNotesDialog(AvailableUpdate update)
    {
        InitializeComponent();
        Title = UpdateStatusText.WhatsIn(update.Version);
        Notes.Show(GuideMarkdown.Parse(update.NotesMarkdown));

        // The dialog's size follows the owning window's size through Scroll.
        DialogSizing.TrackWindowSize(this, Scroll, 0.5, 0.6);
    }

    /// <summary>
    /// This keeps the base FAContentDialog template, since no style is keyed on this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FluentAvalonia.UI.Controls.FAContentDialog);
}
