/*
 * Builds NamedFilterInputs for the woofer, tweeter and midrange from the current Design. Each
 * pairs the caller's frequency and level with one driver's Re, Le, Fs, Qes and Qms and with a Q
 * that ResolveCrossoverQ resolves from the alignment or custom value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

public partial class CrossoverCard : CardBase<ICrossoverCardHost>
{
    // Named filter inputs projected from the current Design.
    private NamedFilterInputs WooferInputs(double hz, double db, double impedanceOhms,
        CrossoverAlignment alignment, double customQ) =>
        new(hz, impedanceOhms, AcousticsEngine.ResolveCrossoverQ(alignment, customQ), db,
            Design.Driver.Re, Design.Driver.Le, Design.Driver.Fs, Design.Driver.Qes, Design.Driver.Qms);

    /// <summary>
    /// WooferInputs takes its impedance from the caller, but this reads it from Design.Tweeter.
    /// Both pass arguments in the same order: hz, impedance, Q, db, then driver fields.
    /// </summary>
    private NamedFilterInputs TweeterInputs(double hz, double db, CrossoverAlignment alignment, double customQ) =>
        new(hz, Design.Tweeter.ImpedanceOhms,
            AcousticsEngine.ResolveCrossoverQ(alignment, customQ), db,
            Design.Tweeter.Re, Design.Tweeter.Le, Design.Tweeter.Fs,
            Design.Tweeter.Qes, Design.Tweeter.Qms);

    /// <summary>
    /// Mirrors TweeterInputs using Design.Midrange, so any change to the constructor's argument
    /// order must be made in all three builders.
    /// </summary>
    private NamedFilterInputs MidInputs(double hz, double db, CrossoverAlignment alignment, double customQ) =>
        new(hz, Design.Midrange.ImpedanceOhms,
            AcousticsEngine.ResolveCrossoverQ(alignment, customQ), db,
            Design.Midrange.Re, Design.Midrange.Le, Design.Midrange.Fs,
            Design.Midrange.Qes, Design.Midrange.Qms);
}
