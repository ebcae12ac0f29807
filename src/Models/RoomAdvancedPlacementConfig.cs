using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// Where the loudspeakers (slots 1..4) and the listener are in a room, in cm (X across the room,
/// Y from the front wall, Z above the floor), what each slot plays and how, and the room's
/// surfaces. Slot 1 uses the un-numbered properties; the *For/Set* methods take a 1-based slot and
/// clamp it to 1..4.
/// </summary>
public class RoomAdvancedPlacementConfig
{
    public int SpeakerCount { get; set; } = 1;

    // Loudspeaker positions. The defaults lie inside the default L-shaped footprint.
    public double SpeakerXCm { get; set; } = 150.0;
    public double SpeakerYCm { get; set; } = 60.0;
    public double SpeakerZCm { get; set; } = 90.0;
    public double SpeakerX2Cm { get; set; } = 350.0;
    public double SpeakerY2Cm { get; set; } = 60.0;
    public double SpeakerZ2Cm { get; set; } = 90.0;
    public double SpeakerX3Cm { get; set; } = 100.0;
    public double SpeakerY3Cm { get; set; } = 400.0;
    public double SpeakerZ3Cm { get; set; } = 90.0;
    public double SpeakerX4Cm { get; set; } = 450.0;
    public double SpeakerY4Cm { get; set; } = 280.0;
    public double SpeakerZ4Cm { get; set; } = 90.0;

    public double ListenerXCm { get; set; } = 250.0;
    public double ListenerYCm { get; set; } = 250.0;
    public double ListenerZCm { get; set; } = 110.0;

    // Manual listener distance per slot; null = use the geometric distance.
    public double? ListenerDistanceCm { get; set; }
    public double? ListenerDistance2Cm { get; set; }
    public double? ListenerDistance3Cm { get; set; }
    public double? ListenerDistance4Cm { get; set; }

    // Delay per slot, ms.
    public double SpeakerDelayMs { get; set; }
    public double SpeakerDelay2Ms { get; set; }
    public double SpeakerDelay3Ms { get; set; }
    public double SpeakerDelay4Ms { get; set; }

    // Index of the design each slot plays; null = not assigned yet.
    public int? SpeakerDesignIndex { get; set; }
    public int? SpeakerDesignIndex2 { get; set; }
    public int? SpeakerDesignIndex3 { get; set; }
    public int? SpeakerDesignIndex4 { get; set; }

    // Each slot's own room crossover.
    public SpeakerRoomCrossoverConfig? SpeakerCrossover { get; set; } = new();
    public SpeakerRoomCrossoverConfig? SpeakerCrossover2 { get; set; } = new();
    public SpeakerRoomCrossoverConfig? SpeakerCrossover3 { get; set; } = new();
    public SpeakerRoomCrossoverConfig? SpeakerCrossover4 { get; set; } = new();

    public SpeakerAiming Aiming { get; set; }

    /// <summary>How the midrange and tweeter heights are found; Exact uses MidrangeZCm/TweeterZCm.</summary>
    public DriverHeightMode DriverHeightMode { get; set; }
    public double MidrangeZCm { get; set; } = 100.0;
    public double TweeterZCm { get; set; } = 110.0;

    /// <summary>Without the room model, applies the travel time to the listener to the phase.</summary>
    public bool FreeFieldArrivalTime { get; set; }
    public bool UseFrequencyDependentAbsorption { get; set; }
    public SurfaceScattering Scattering { get; set; }

    /// <summary>
    /// Set on the effective copy made for a design when the room model is off: the ways then
    /// radiate from one point. Not stored.
    /// </summary>
    [JsonIgnore] public bool WaysFromOnePoint { get; set; }

    // Surfaces: reflectivity %, absorbent material and its thickness.
    public double FrontWallReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial FrontWallMaterial { get; set; }
    public double FrontWallThicknessCm { get; set; } = 5.0;
    public double BackWallReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial BackWallMaterial { get; set; }
    public double BackWallThicknessCm { get; set; } = 5.0;
    public double LeftWallReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial LeftWallMaterial { get; set; }
    public double LeftWallThicknessCm { get; set; } = 5.0;
    public double RightWallReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial RightWallMaterial { get; set; }
    public double RightWallThicknessCm { get; set; } = 5.0;
    public double FloorReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial FloorMaterial { get; set; }
    public double FloorThicknessCm { get; set; } = 5.0;
    public double CeilingReflectivityPercent { get; set; } = 88.0;
    public AbsorbentMaterial CeilingMaterial { get; set; }
    public double CeilingThicknessCm { get; set; } = 5.0;

    private static int Slot(int oneBasedIndex) => Math.Clamp(oneBasedIndex, 1, 4);

    public (double XCm, double YCm, double ZCm) SpeakerPositionCm(int oneBasedIndex) => Slot(oneBasedIndex) switch
    {
        1 => (SpeakerXCm, SpeakerYCm, SpeakerZCm),
        2 => (SpeakerX2Cm, SpeakerY2Cm, SpeakerZ2Cm),
        3 => (SpeakerX3Cm, SpeakerY3Cm, SpeakerZ3Cm),
        _ => (SpeakerX4Cm, SpeakerY4Cm, SpeakerZ4Cm)
    };

    /// <summary>Straight-line distance from the slot's loudspeaker to the listener, cm.</summary>
    public double GeometricListenerDistanceCm(int oneBasedIndex)
    {
        var (x, y, z) = SpeakerPositionCm(oneBasedIndex);
        double dx = x - ListenerXCm, dy = y - ListenerYCm, dz = z - ListenerZCm;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public double? ListenerDistanceCmFor(int oneBasedIndex) => Slot(oneBasedIndex) switch
    {
        1 => ListenerDistanceCm,
        2 => ListenerDistance2Cm,
        3 => ListenerDistance3Cm,
        _ => ListenerDistance4Cm
    };

    public void SetListenerDistanceCm(int oneBasedIndex, double cm)
    {
        switch (Slot(oneBasedIndex))
        {
            case 1: ListenerDistanceCm = cm; break;
            case 2: ListenerDistance2Cm = cm; break;
            case 3: ListenerDistance3Cm = cm; break;
            default: ListenerDistance4Cm = cm; break;
        }
    }

    public double SpeakerDelayMsFor(int oneBasedIndex) => Slot(oneBasedIndex) switch
    {
        1 => SpeakerDelayMs,
        2 => SpeakerDelay2Ms,
        3 => SpeakerDelay3Ms,
        _ => SpeakerDelay4Ms
    };

    public void SetSpeakerDelayMs(int oneBasedIndex, double ms)
    {
        switch (Slot(oneBasedIndex))
        {
            case 1: SpeakerDelayMs = ms; break;
            case 2: SpeakerDelay2Ms = ms; break;
            case 3: SpeakerDelay3Ms = ms; break;
            default: SpeakerDelay4Ms = ms; break;
        }
    }

    public int? SpeakerDesignIndexFor(int oneBasedIndex) => Slot(oneBasedIndex) switch
    {
        1 => SpeakerDesignIndex,
        2 => SpeakerDesignIndex2,
        3 => SpeakerDesignIndex3,
        _ => SpeakerDesignIndex4
    };

    public void SetSpeakerDesignIndex(int oneBasedIndex, int designIndex)
    {
        switch (Slot(oneBasedIndex))
        {
            case 1: SpeakerDesignIndex = designIndex; break;
            case 2: SpeakerDesignIndex2 = designIndex; break;
            case 3: SpeakerDesignIndex3 = designIndex; break;
            default: SpeakerDesignIndex4 = designIndex; break;
        }
    }

    /// <summary>
    /// The slot's stored crossover object (created when missing), so callers edit it in place and
    /// can compare it by reference.
    /// </summary>
    public SpeakerRoomCrossoverConfig SpeakerCrossoverFor(int oneBasedIndex) => Slot(oneBasedIndex) switch
    {
        1 => SpeakerCrossover ??= new(),
        2 => SpeakerCrossover2 ??= new(),
        3 => SpeakerCrossover3 ??= new(),
        _ => SpeakerCrossover4 ??= new()
    };

    /// <summary>
    /// Deep copy: the slot crossovers are copied too, so moving or editing the copy (as the engine
    /// and the page do with per-slot and per-way copies) never reaches this placement.
    /// </summary>
    public RoomAdvancedPlacementConfig Clone()
    {
        var copy = (RoomAdvancedPlacementConfig)MemberwiseClone();
        copy.SpeakerCrossover = SpeakerCrossover?.Clone();
        copy.SpeakerCrossover2 = SpeakerCrossover2?.Clone();
        copy.SpeakerCrossover3 = SpeakerCrossover3?.Clone();
        copy.SpeakerCrossover4 = SpeakerCrossover4?.Clone();
        return copy;
    }
}
