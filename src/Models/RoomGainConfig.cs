using System.Text.Json.Serialization;

namespace SpeakerBoxDesigner.Models;

/// <summary>
/// The room model of one room: the full image-source model switch (Enabled), the footprint and
/// height, the sealed-room boost, sweep resolution and the simple room-gain / boundary-gain
/// heuristics. RoomWidthCm and RoomLengthCm are the legacy rectangle, kept equal to the
/// footprint's extent; calculations read Polygon.
/// </summary>
public class RoomGainConfig
{
    /// <summary>Full room model on or off.</summary>
    public bool Enabled { get; set; }

    private PolygonRoomFootprint _polygon = new();
    /// <summary>
    /// The room footprint. A footprint set from outside (a loaded payload that carried one, or a
    /// copy) marks the room as a polygon room for the legacy migration.
    /// </summary>
    public PolygonRoomFootprint Polygon
    {
        get => _polygon;
        set
        {
            _polygon = value;
            if (value is not null) LegacyWasPolygon = true;
        }
    }

    /// <summary>
    /// True when this room's footprint came with the data rather than from the default, so a
    /// legacy payload keeps its outline instead of being rebuilt from RoomWidthCm/RoomLengthCm.
    /// </summary>
    [JsonIgnore] public bool LegacyWasPolygon { get; private set; }

    public double RoomHeightCm { get; set; } = 250.0;
    public double RoomWidthCm { get; set; } = 500.0;
    public double RoomLengthCm { get; set; } = 450.0;

    /// <summary>Adds the low-frequency boost of a room that does not leak air.</summary>
    public bool RoomIsSealed { get; set; }
    /// <summary>3000 sweep points instead of 300.</summary>
    public bool HighResolutionSweep { get; set; }

    // Simple room gain: dB per octave below the room transition, capped at a maximum.
    public bool SimpleRoomGain { get; set; }
    public double SimpleRoomGainDbPerOctave { get; set; } = 3.0;
    public double SimpleRoomGainMaxDb { get; set; } = 10.0;
    /// <summary>null = derived from the footprint and height.</summary>
    public double? SimpleRoomLongestCm { get; set; }

    // Simple boundary gain and the boundaries it mirrors in. The flags are kept while it is off.
    public bool SimpleBoundaryGain { get; set; }
    public bool SimpleBoundaryWallBehind { get; set; } = true;
    public bool SimpleBoundarySideWall { get; set; } = true;
    public bool SimpleBoundaryFloor { get; set; } = true;

    public RoomGainConfig Clone() => new()
    {
        Enabled = Enabled,
        Polygon = Polygon.Clone(),
        RoomHeightCm = RoomHeightCm,
        RoomWidthCm = RoomWidthCm,
        RoomLengthCm = RoomLengthCm,
        RoomIsSealed = RoomIsSealed,
        HighResolutionSweep = HighResolutionSweep,
        SimpleRoomGain = SimpleRoomGain,
        SimpleRoomGainDbPerOctave = SimpleRoomGainDbPerOctave,
        SimpleRoomGainMaxDb = SimpleRoomGainMaxDb,
        SimpleRoomLongestCm = SimpleRoomLongestCm,
        SimpleBoundaryGain = SimpleBoundaryGain,
        SimpleBoundaryWallBehind = SimpleBoundaryWallBehind,
        SimpleBoundarySideWall = SimpleBoundarySideWall,
        SimpleBoundaryFloor = SimpleBoundaryFloor
    };
}
