using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// What the 2-way and 3-way crossover cards need back from <c>DesignProjectEditor</c>, while the
/// cards' markup and UI state live on <c>CrossoverCard.razor</c> / <c>ThreeWayCrossoverCard.razor</c>
/// themselves.
/// </summary>
public interface ICrossoverCardHost : ICardHost
{
    /// <summary>
    /// These polarity choices come from the host rather than from user input.
    /// </summary>
    bool AutoTwoWayTweeterInverted();
    (bool Mid, bool Tweeter) AutoThreeWayPolarity();
    void OnCrossoverEnabledChanged();
    void OnTwoWayModeChanged();
    void OnThreeWayModeChanged();
    void OnUseCustomComponentsToggled();
    void OnThreeWayUseCustomComponentsToggled();
    void OnTwoWayDesignChanged();
    void OnThreeWayDesignChanged();

    bool PassiveMultiwayCrossoverActive { get; }
    bool SelectedDesignHasRoomCrossover { get; }
    /// <summary>
    /// Each derived offset may be null, and FormatOffsetCm and OffsetDerivationNote accept nulls
    /// directly.
    /// </summary>
    double? DerivedTwoWayOffsetCm { get; }
    double? DerivedThreeWayMidOffsetCm { get; }
    double? DerivedThreeWayTweeterOffsetCm { get; }

    string FormatOffsetCm(double? valueCm);
    string OffsetDerivationNote(params double?[] derivedCm);
    /// <summary>
    /// EQ edits take the list to change, so one pair of methods serves every band list a card
    /// shows.
    /// </summary>
    void AddEqBand(List<EqBand> bands);
    void RemoveEqBand(List<EqBand> bands, EqBand band);
    void ToggleShelfFilters();
    void ToggleLinkwitzTransform();

    /// <summary>
    /// Schematic builders return null when no schematic applies.
    /// </summary>
    MarkupString? BuildTwoWayCrossoverSchematicMarkup();
    MarkupString? BuildThreeWayCrossoverSchematicMarkup();
    string SchematicDesignator(string role);
    MarkupString? BuildNetworkSchematicMarkup();

    /// <summary>The design's current baffle-step frequency.</summary>
    double DesignBaffleStepHz { get; }
}
