using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Desktop.ViewModels;

/// <summary>
/// The choice of audience: everyone, only me, or the people ticked.
/// </summary>
public sealed partial class CloudAudiencePicker : ObservableObject
{
    [ObservableProperty]
    private CloudAudienceChoice _choice = CloudAudienceChoice.Everyone;

    public ObservableCollection<CloudAudienceMemberItem> Candidates { get; } = new();

    /// <summary>Whether everyone is the audience.</summary>
    public bool PicksEveryone
    {
        get => Choice == CloudAudienceChoice.Everyone;
        set => Pick(value, CloudAudienceChoice.Everyone);
    }

    public bool PicksOnlyMe
    {
        get => Choice == CloudAudienceChoice.OnlyMe;
        set => Pick(value, CloudAudienceChoice.OnlyMe);
    }

    public bool PicksChosen
    {
        get => Choice == CloudAudienceChoice.Chosen;
        set => Pick(value, CloudAudienceChoice.Chosen);
    }

    /// <summary>The ids of the ticked candidates.</summary>
    public IReadOnlyList<string> ChosenMembers
    {
        get
        {
            var chosen = new List<string>();
            // Builds a new list on every read, so callers get a snapshot in Candidates order that
            // later ticks don't change.
            chosen.AddRange(Candidates.Where(candidate => candidate.IsChosen).Select(candidate => candidate.UserId));
            return chosen.AsReadOnly();
        }
    }

    public void Seed(IReadOnlyList<CloudAudienceCandidate> candidates, CloudAudienceChoice choice)
    {
        // Clearing first means reseeding replaces the candidates rather than adding to them; an
        // empty list leaves no candidates.
        Candidates.Clear();
        foreach (var candidate in candidates) Candidates.Add(new CloudAudienceMemberItem(candidate));
        // Set after the candidates are loaded, so the three switches update once the list is
        // already filled.
        Choice = choice;
    }

    /// <summary>
    /// A false value is ignored, so clearing one switch never clears the choice; only the switch
    /// that becomes set changes Choice.
    /// </summary>
    private void Pick(bool picked, CloudAudienceChoice choice)
    {
        if (picked) Choice = choice;
    }

    /// <summary>
    /// A new choice redraws all three switches at once, not only the one pressed.
    /// </summary>
    partial void OnChoiceChanged(CloudAudienceChoice value)
    {
        OnPropertyChanged(nameof(PicksEveryone));
        OnPropertyChanged(nameof(PicksOnlyMe));
        OnPropertyChanged(nameof(PicksChosen));
    }
}

/// <summary>A candidate for the audience, with its "chosen" switch.</summary>
public sealed partial class CloudAudienceMemberItem : ObservableObject
{
    [ObservableProperty]
    private bool _isChosen;

    public CloudAudienceMemberItem(CloudAudienceCandidate candidate)
    {
        // Writes the field directly, so construction raises no change notification.
        _isChosen = candidate.Chosen;
        UserId = candidate.UserId;
        // The user's own entry gets a separate label; everyone else shows their plain name.
        Label = candidate.IsSelf ? CloudGroupAudienceText.Yourself(candidate.Name) : candidate.Name;
    }

    public string UserId { get; }
    public string Label { get; }
}
