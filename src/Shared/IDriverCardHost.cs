using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using static SpeakerBoxDesigner.Services.TsSolver;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// What the Driver card (and a crossover card's design selectors) needs back from
/// <c>DesignProjectEditor</c>, while the Driver card's markup and UI state (active role,
/// selected design, the T/S-calculator form) live on <c>DriverCard.razor</c> itself.
/// </summary>
public interface IDriverCardHost : ICardHost
{
    /// <summary>
    /// Both flags go in one call, so the host sees the two-way and three-way modes together.
    /// </summary>
    void SetCrossoverMode(bool enableTwoWay, bool enableThreeWay);

    /// <summary>Replaces the active role's parameters with a named factory/custom preset.</summary>
    Task LoadPresetIntoSelectedRole(string name);
    /// <summary>
    /// These take no name, so they act on whatever preset the host currently has selected.
    /// </summary>
    void SavePreset();
    void DeletePreset();

    void ToggleCalculator();
    void PrefillCalculatorFromSelectedRole();
    void RunCalculator();
    void ApplyCalculatorToSelectedRole();
    string DescribeCalcVar(Var v);
}
