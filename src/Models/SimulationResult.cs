namespace SpeakerBoxDesigner.Models;

/// <summary>
/// One run of AcousticsEngine.Simulate. Every per-frequency list is parallel to FrequencyHz; an
/// optional series that does not apply stays empty. Held in memory only (SpeakerProject.Result is
/// not serialized), and compared by reference.
/// </summary>
public class SimulationResult
{
    public List<double> FrequencyHz { get; set; } = new();

    // SPL at the listener, dB. The Raw lists are unsmoothed copies the page re-smooths from.
    public List<double> SplDbRelative { get; set; } = new();
    public List<double> SplDbRelativeRaw { get; set; } = new();
    public List<double> SplDbRelativeFreeField { get; set; } = new();
    public List<double> SplDbRelativeWithCrossover { get; set; } = new();
    public List<double> SplDbRelativeWithCrossoverRaw { get; set; } = new();
    public List<double> SplDbAbsolute { get; set; } = new();
    public List<double> SplDbAbsoluteRaw { get; set; } = new();
    public List<double> SplDbAbsoluteFreeField { get; set; } = new();
    public List<double> SplDbAbsoluteWithCrossover { get; set; } = new();
    public List<double> SplDbAbsoluteWithCrossoverRaw { get; set; } = new();
    public List<double> SplDbAbsoluteDriverOnly { get; set; } = new();
    public List<double> SplDbAbsolutePortOnly { get; set; } = new();
    public List<double> ListenerDistanceAttenuationDb { get; set; } = new();

    // Phase (degrees) and group delay (ms).
    public List<double> SplPhaseDeg { get; set; } = new();
    public List<double> SplShapingPhaseDeg { get; set; } = new();
    public List<double> DriverPhaseDeg { get; set; } = new();
    public List<double> PortPhaseDeg { get; set; } = new();
    public List<double> GroupDelayMs { get; set; } = new();

    // Complex listener pressure and the diffuse share of the room power (0..1).
    public List<double> ListenerPressureRe { get; set; } = new();
    public List<double> ListenerPressureIm { get; set; } = new();
    public List<double> ListenerDiffuseShare { get; set; } = new();

    // Electrical impedance of the woofer branch.
    public List<double> ImpedanceOhms { get; set; } = new();
    public List<double> ImpedancePhaseDeg { get; set; } = new();

    // Excursion, mm: at the drive voltage, at the operating power, and with the crossover.
    public List<double> ConeExcursionMm { get; set; } = new();
    public List<double> ConeExcursionMmWithCrossover { get; set; } = new();
    public List<double> ConeExcursionMmAtRatedPower { get; set; } = new();
    public List<double> ConeExcursionMmAtRatedPowerWithCrossover { get; set; } = new();
    public List<double> PassiveRadiatorExcursionMm { get; set; } = new();
    public List<double> PassiveRadiatorExcursionMmWithCrossover { get; set; } = new();
    public List<double> PassiveRadiatorExcursionMmAtRatedPower { get; set; } = new();
    public List<double> PassiveRadiatorExcursionMmAtRatedPowerWithCrossover { get; set; } = new();

    // Vent air speed, m/s. Front/Rear lists exist only for a box with a rear port (Bandpass6).
    public List<double> PortVelocityMs { get; set; } = new();
    public List<double> PortVelocityMsWithCrossover { get; set; } = new();
    public List<double> PortVelocityMsAtRatedPower { get; set; } = new();
    public List<double> PortVelocityMsAtRatedPowerWithCrossover { get; set; } = new();
    public List<double> FrontPortVelocityMs { get; set; } = new();
    public List<double> FrontPortVelocityMsAtRatedPower { get; set; } = new();
    public List<double> FrontPortVelocityMsAtRatedPowerWithCrossover { get; set; } = new();
    public List<double> RearPortVelocityMs { get; set; } = new();
    public List<double> RearPortVelocityMsAtRatedPower { get; set; } = new();
    public List<double> RearPortVelocityMsAtRatedPowerWithCrossover { get; set; } = new();

    // Maximum output level, dB: limited by excursion, by power, and the lower of the two.
    public List<double> MolDisplacementLimitedDb { get; set; } = new();
    public List<double> MolPowerLimitedDb { get; set; } = new();
    public List<double> MolMaxSplDb { get; set; } = new();
    public double MolTransitionHz { get; set; }

    // Room-gain change at the tweeter and midrange heights, written by the page.
    public List<double> RoomHeightDeltaDbTweeter { get; set; } = new();
    public List<double> RoomHeightDeltaDbTweeterRaw { get; set; } = new();
    public List<double> RoomHeightDeltaDbMidrange { get; set; } = new();
    public List<double> RoomHeightDeltaDbMidrangeRaw { get; set; } = new();

    // Axial room modes and their "L"/"W"/"H" labels.
    public List<double> RoomModeFrequenciesHz { get; set; } = new();
    public List<string> RoomModeAxes { get; set; } = new();

    // Box figures.
    public double F3 { get; set; }
    public double F3FreeField { get; set; }
    public double Fc { get; set; }
    public double Qtc { get; set; }
    public double PortLengthCm { get; set; }
    public double PortPipeResonanceHz { get; set; }
    public double RearPortLengthCm { get; set; }
    public double RearPortPipeResonanceHz { get; set; }
    public double PassiveRadiatorTuningHz { get; set; }
    public double TlNetVolumeLiters { get; set; }
    public double TlThroatAreaCm2 { get; set; }
    public double TlMouthAreaCm2 { get; set; }
    public double DirectivityTransitionHz { get; set; }
    public double RoomGainTransitionHz { get; set; }

    // Placed speakers summed in the room.
    public int SpeakerCount { get; set; }
    public bool UseTwoSpeakerAdvanced { get; set; }

    public List<Msg> Warnings { get; set; } = new();

    // Diagnostics: image count and timings.
    public int RoomImageCount { get; set; }
    public int IrPlanLength { get; set; }
    public int DirectSumFreqCount { get; set; }
    public double RoomGeometryMs { get; set; }
    public double RoomListenerEvalMs { get; set; }
    public double RoomSweepMs { get; set; }
    public double SmoothingMs { get; set; }

    /// <summary>
    /// A new instance with copies of every list, so replacing or editing a list on the copy leaves
    /// this result alone.
    /// </summary>
    public SimulationResult Clone()
    {
        var copy = (SimulationResult)MemberwiseClone();
        foreach (var p in typeof(SimulationResult).GetProperties())
        {
            if (p.GetValue(this) is List<double> list) p.SetValue(copy, new List<double>(list));
        }
        copy.RoomModeAxes = new(RoomModeAxes);
        copy.Warnings = new(Warnings);
        return copy;
    }
}
