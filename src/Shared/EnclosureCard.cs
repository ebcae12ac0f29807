#pragma warning disable CS1591
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Enclosure step: type and volumes, Box Builder, baffle step compensation and Box Calculator.
/// </summary>
public partial class EnclosureCard : CardBase<IEnclosureCardHost>
{
    private EnclosureCardState State => Workspace.EnclosureCard;

    /// <summary>Which volume entry ("front" or "rear") was last refused; empty when none.</summary>
    private string _volumeRefused = "";

    /// <summary>Counts volume fixups to re-seed the inputs behind their refusals.</summary>
    private int _volumeFixups;

    private static int MaxDriversPerBoxHere => 4;

    /// <summary>Pipe resonance top bound (Hz): the lowest active crossover point.</summary>
    private double? PipeResonanceTopHz =>
        Design.ThreeWayCrossover.Enabled ? Design.ThreeWayCrossover.LowMidFrequencyHz
        : Design.TwoWayCrossover.Enabled ? Design.TwoWayCrossover.FrequencyHz
        : Design.Crossover.Enabled ? Design.Crossover.FrequencyHz
        : null;

    private double BoxVolumeField
    {
        get => Design.Enclosure.BoxVolumeLiters;
        // The "front" and "rear" tags must match the strings the markup compares against
        // _volumeRefused.
        set => SetVolume(value, v => Design.Enclosure.BoxVolumeLiters = v, "front");
    }

    private double RearBoxVolumeField
    {
        get => Design.Enclosure.RearBoxVolumeLiters;
        set => SetVolume(value, v => Design.Enclosure.RearBoxVolumeLiters = v, "rear");
    }

    /// <summary>Applies a finite positive volume; any other value is refused.</summary>
    private void SetVolume(double value, Action<double> write, string which)
    {
        // NaN, infinities, zero and negatives are refused, and the previous volume stays in the
        // model.
        if (double.IsFinite(value) && value > 0)
        {
            write(value);
            // A single slot is tracked, so a valid entry on either field also clears a refusal
            // shown on the other.
            _volumeRefused = "";
        }
        else
        {
            _volumeRefused = which;
            // Bumping this changes the @key of both volume inputs, so they are rebuilt and show
            // the stored volume again instead of the refused text.
            _volumeFixups++;
        }
    }

    private MarkupString BuildBaffleStepSchematicMarkup(double resistorOhms, double inductorMh) =>
        BaffleStepSvg.Schematic(T, resistorOhms, inductorMh);

    private MarkupString BuildBaffleStepChartMarkup(
        double frequencyHz,
        double resistorOhms,
        double inductorMh,
        double impedanceOhms,
        double attenuationDb,
        double rawFrequencyHz,
        Func<double, double>? shapeCurve = null,
        string shapeCurveLegendKey = "tools_bsc_chart_legend_advanced") =>
        BaffleStepSvg.Chart(T, frequencyHz, resistorOhms, inductorMh, impedanceOhms, attenuationDb,
            rawFrequencyHz, shapeCurve, shapeCurveLegendKey);
}
