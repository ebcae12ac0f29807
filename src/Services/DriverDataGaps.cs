using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// What a driver's data leaves out, for the warnings on the Driver and Results cards. A value of
/// zero or less counts as not stated.
/// </summary>
public static class DriverDataGaps
{
    public static bool PeStated(Driver d) => d.Pe > 0;

    public static bool LeStated(Driver d) => d.Le > 0;

    /// <summary>The maximum output is power-limited, so it needs Pe.</summary>
    public static bool MaxOutputKnown(Driver d) => PeStated(d);

    /// <summary>The maximum output rests on an Xmax that was assumed, not read from the data.</summary>
    public static bool MaxOutputAssumed(Driver d) => d.XmaxAssumed;

    /// <summary>
    /// The rated and percent modes drive the speaker at (a share of) Pe, so without Pe the
    /// operating power is zero; the voltage and watts modes don't need it.
    /// </summary>
    public static bool DrivenAtNothing(Driver d, string operatingPowerMode) =>
        !PeStated(d) && operatingPowerMode is not ("voltage" or "watts");
}
