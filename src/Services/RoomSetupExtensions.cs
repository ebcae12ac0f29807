using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

public static class RoomSetupExtensions
{
    /// <summary>How many loudspeakers are actually modelled: the stored placement.SpeakerCount clamped
    /// to 1..4, so a wire-edited project outside that range still calculates.</summary>
    public static int ModelledSpeakerCount(this RoomSetup room) => Math.Clamp(room.Placement.SpeakerCount, 1, 4);

    public static readonly int[] CrossoverSlopeOptions = { 6, 12, 18, 24 };

    /// <summary>
    /// The room's outer dimensions in cm (width, length, height), from the polygon's
    /// axis-aligned bounding box. Calculations read THIS - the one source of
    /// dimensions. A rectangular room produces the same numbers it always did; an
    /// L or U shape is described by its footprint.
    /// </summary>
    public static double WidthCmSafe(this RoomSetup room)
        => Math.Max(room.RoomGain.Polygon.BoundingBoxCm() is var b ? b.MaxX - b.MinX : 0, 1.0);

    /// <summary>
    /// Same 1 cm floor as the width: a degenerate footprint gives 1, never 0.
    /// </summary>
    public static double LengthCmSafe(this RoomSetup room)
        => Math.Max(room.RoomGain.Polygon.BoundingBoxCm() is var b ? b.MaxY - b.MinY : 0, 1.0);

    /// <summary>
    /// An unset height (0) also floors to 1 cm. DimensionsValid is what tells whether the height
    /// was actually set.
    /// </summary>
    public static double HeightCmSafe(this RoomSetup room)
        => Math.Max(room.RoomGain.RoomHeightCm, 1.0);

    /// <summary>True once the footprint has enough vertices to bound a room and the height is set -
    /// the gate the boundary calculations need to run.</summary>
    public static bool DimensionsValid(this RoomSetup room)
        => room.RoomGain.RoomHeightCm > 0 && room.RoomGain.Polygon.Vertices.Count >= 3;

    /// <summary>True when the footprint is an axis-aligned rectangle.</summary>
    public static bool FootprintIsRectangle(this RoomSetup room)
        => AcousticsEngine.FootprintIsAxisAlignedRectangle(room.RoomGain.Polygon);

    /// <summary>Which wall an edge sits against, where the rule is unambiguous: a rectangular footprint.
    /// An edge running along the width is the front wall when it lies on the footprint's minimum Y, else
    /// the back; an edge running along the length is the left wall when it lies on the minimum X, else the
    /// right. Returns "" for a non-rectangular footprint or an index out of range.</summary>
    public static string EdgeRole(this RoomSetup room, int index)
    {
        var vertices = room.RoomGain.Polygon.Vertices;
        if (!room.FootprintIsRectangle() || index < 0 || index >= vertices.Count)
        {
            return "";
        }

        var (minX, _, minY, _) = room.RoomGain.Polygon.BoundingBoxCm();
        var current = vertices[index];
        // The modulo wraps the last vertex back to vertex 0, so the closing edge gets a role too.
        var next = vertices[(index + 1) % vertices.Count];

        // A 1e-6 cm tolerance absorbs floating-point noise in the vertex coordinates.
        if (Math.Abs(current.YCm - next.YCm) < 1e-6)
        {
            // A Depth-wall: it runs along the width.
            return Math.Abs(current.YCm - minY) < 1e-6 ? "front" : "back";
        }

        if (Math.Abs(current.XCm - next.XCm) < 1e-6)
        {
            return Math.Abs(current.XCm - minX) < 1e-6 ? "left" : "right";
        }

        return "";
    }

    /// <summary>The Advanced card's sweep-cost warning: a high-resolution sweep is on, something forces
    /// the dense sweep (off-axis aiming, frequency-dependent absorption or scattering), and the sweep
    /// reaches above HighResolutionSlowSweepFMaxHz.</summary>
    public static bool HighResolutionSweepIsSlow(this RoomSetup room, double sweepFMaxHz)
        => room.RoomGain.Enabled && room.RoomGain.HighResolutionSweep
           && (room.Placement.Aiming != SpeakerAiming.Omnidirectional
               || room.Placement.UseFrequencyDependentAbsorption
               || AcousticsEngine.ScatteringApplies(room.Placement))
           && sweepFMaxHz > HighResolutionSlowSweepFMaxHz;

    /// <summary>
    /// The check is strictly greater, so a sweep ending exactly at 4000 Hz does not warn.
    /// </summary>
    public const double HighResolutionSlowSweepFMaxHz = 4000;

    /// <summary>The room calculation mode: Full when the room gain is enabled; otherwise Simple when
    /// either simple gain is on, else None.</summary>
    public static RoomCalculationMode CalculationMode(this RoomSetup room)
    {
        // Enabled takes priority. Simple flags left on behind a full-room calculation still report
        // Full.
        if (!room.RoomGain.Enabled)
        {
            return room.RoomGain.SimpleRoomGain || room.RoomGain.SimpleBoundaryGain
                ? RoomCalculationMode.Simple
                : RoomCalculationMode.None;
        }

        return RoomCalculationMode.Full;
    }

    /// <summary>
    /// One switch for the calculation mode, so the two simple gains are never left lit behind a
    /// full-room calculation. Entering None or Simple fills the unset listener distances; entering
    /// Simple also fills the simple gain inputs. Full only enables the room gain.
    /// </summary>
    public static void SetCalculationMode(this RoomSetup room, RoomCalculationMode mode)
    {
        RoomGainConfig gain = room.RoomGain;
        switch (mode)
        {
            // Clearing both simple flags here means a later switch to Simple turns both back on.
            case RoomCalculationMode.None:
                gain.Enabled = false;
                room.FillListenerDistances();
                gain.SimpleRoomGain = false;
                gain.SimpleBoundaryGain = false;
                break;
            case RoomCalculationMode.Simple:
                gain.Enabled = false;
                room.FillListenerDistances();
                // Entering Simple with both simple gains off switches both on.
                if (!gain.SimpleRoomGain && !gain.SimpleBoundaryGain)
                {
                    gain.SimpleRoomGain = true;
                    gain.SimpleBoundaryGain = true;
                }

                // This runs after the flags are set, because FillSimpleGainInputs only fills when
                // SimpleRoomGain is on.
                room.FillSimpleGainInputs();
                break;
            // Full leaves the simple flags and distances untouched. CalculationMode ignores them
            // while Enabled is true.
            case RoomCalculationMode.Full:
                gain.Enabled = true;
                break;
        }
    }

    /// <summary>Fill every loudspeaker's unset listener distance with its geometric distance (rounded to
    /// whole cm), so the tables start out carrying what the calculator uses. A number already typed is
    /// kept.</summary>
    public static void FillListenerDistances(this RoomSetup room)
    {
        // All four slots are filled, not just the modelled count, so raising the speaker count
        // later finds distances already set.
        for (int s = 1; s <= 4; s++)
        {
            if (!room.Placement.ListenerDistanceCmFor(s).HasValue)
            {
                // Math.Round uses banker's rounding: 312.6 gives 313, but 312.5 gives 312.
                room.Placement.SetListenerDistanceCm(s,
                    Math.Round(room.Placement.GeometricListenerDistanceCm(s)));
            }
        }
    }

    /// <summary>Fill an empty simple room-gain input from its projected-area default. Fills and nothing
    /// else - these are inputs for a SIMPLE HEURISTIC, never measurements.</summary>
    public static void FillSimpleGainInputs(this RoomSetup room)
    {
        RoomGainConfig gain = room.RoomGain;
        // Only SimpleRoomLongestCm is filled, and only when simple room gain is on and no value is
        // present. A typed value is kept.
        if (gain.SimpleRoomGain && !gain.SimpleRoomLongestCm.HasValue)
        {
            gain.SimpleRoomLongestCm = Math.Round(AcousticsEngine.SimpleRoomLongestCm(gain));
        }
    }
}
