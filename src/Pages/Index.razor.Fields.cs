/*
 * Holds the Index page component's state: a baffle-step result cache, undo and redo lists, UI
 * selections such as collapsed sections, hidden charts, language and theme, and fixed tables of
 * smoothing options, colours and chart canvas ids. Small static helpers map angles and contour
 * levels to drawing coordinates. The marker helpers turn a speaker's placement position in
 * centimetres into plan or side-view DTOs, or null past the modelled speaker count.
 */
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// Value tuples compare field by field, so a lookup hits only when all ten key parts are
    /// exactly equal, with doubles compared exactly.
    /// </summary>
    private readonly Dictionary<(double, double, double, double, double, double, double, (double, double, double, string)), double> _baffleStepCache = new();

    private readonly CalculationProgress _progress = new(null);

    /// <summary>
    /// Positive values are octave-fraction denominators, ordered finest (1/48) to coarsest (1/1).
    /// The negative values select the psychoacoustic and ERB modes named by their label keys.
    /// </summary>
    private static readonly (double Value, string LabelKey)[] SmoothingFractionOptions =
    {
        (48, "results_smoothing_1_48"),
        (42, "results_smoothing_1_42"),
        (36, "results_smoothing_1_36"),
        (30, "results_smoothing_1_30"),
        (24, "results_smoothing_1_24"),
        (12, "results_smoothing_1_12"),
        (6, "results_smoothing_1_6"),
        (3, "results_smoothing_1_3"),
        (1, "results_smoothing_1_1"),
        (-1, "results_smoothing_psychoacoustic"),
        (-2, "results_smoothing_erb")
    };

    private static readonly string[] ComparedDesignPalette =
    {
        "#00e5ff", "#ff80ab", "#651fff", "#d500f9", "#b388ff", "#64dd17"
    };

    // Per-speaker curve colour so each system's traces are visually distinct.
    private static readonly string[] SystemSpeakerColors =
        { "#4f8cff", "#2ecc71", "#e67e22", "#9b59b6" };

    /// <summary>
    /// Canvas element ids for the result charts, one per chart.
    /// </summary>
    private static readonly string[] ResultChartCanvasIds =
        { "splChart", "impChart", "gdChart", "exChart", "portChart", "molChart", "roomResponseChart", "roomSensChart" };

    /// <summary>
    /// One-second delay used for session snapshots.
    /// </summary>
    private static readonly TimeSpan SessionSnapshotDelay = TimeSpan.FromSeconds(1);

    // Graphs hidden by default.
    private static readonly string[] DefaultHiddenCharts =
        { "gd", "ex", "port", "driverport", "mol", "twowaymol", "threewaymol", "polar", "isobaric", "roomsens" };

    private string _lastFrameSignature = "";

    private readonly List<string> _undoSteps = new();
    private readonly List<string> _redoSteps = new();

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, and the first 10 are kept, so each component
    /// instance gets its own short id.
    /// </summary>
    private readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 10);

    private string _documentLang = "en";

    private bool RoomFootprintSnapToRightAngles = true;

    private List<(int RoomIndex, RoomSetup Room, List<double> FrequencyHz, List<double> Levels, List<(string, List<double>)> SystemSpeakerLevels, bool RawAddLevels)> RoomResponseResults = new();

    private List<string> _roomResponseProgressLabels = new();

    private string SessionNotice = "";

    private static readonly string[] DesignStepKeys = { "driver", "enclosure", "crossover" };

    private readonly HashSet<string> CollapsedSections = new()
    {
        "tools_lobing",
        "tools_slotport",
        "tools_bsc",
        "tools_tsimp",
        "tools_boxbuild",
        "results_settings",
        "results_numbers",
        "room_layout",
        "room_positions",
        "room_listener",
        "room_surfaces",
        "room_calc",
        "room_sens",
        "enclosure_bafflestep",
        "enclosure_box",
        "crossover_positions"
    };

    private string ActiveSection = "driver";

    /// <summary>
    /// Built as a copy of DefaultHiddenCharts, so toggling charts never changes the shared static
    /// array.
    /// </summary>
    private readonly HashSet<string> HiddenCharts = new(DefaultHiddenCharts);

    private readonly HashSet<string> MiniStatsVisible = new() { "f3", "maxout", "imp", "spl", "fc", "qtc" };
    private string MiniGraphSelection = "none";

    private string Lang = "en";

    private string Theme = "dark";
    private string ShareStatus = "";

    // Point on a circle of radius r around (160, 178), angle measured
    // clockwise from straight up.
    internal static (double X, double Y) PolarPoint(double angleDeg, double r)
    {
        // Converts degrees to radians. For example, 90° with r = 50 gives sin 1 and cos 0, so the
        // point is (210, 178), directly right of the centre.
        double a = angleDeg * Math.PI / 180;
        return (160 + r * Math.Sin(a), 178 - r * Math.Cos(a));
    }

    // Position along the edge a–b where the value crosses `level`, clamped
    // to the edge; the midpoint when both ends hold the same value.
    internal static (double X, double Y) InterpolateContourEdge((int X, int Y) a, double va, (int X, int Y) b, double vb, double level)
    {
        // Equal end values would divide by zero, so the midpoint is used instead. For example, va
        // 2, vb 6 and level 3 give t = 0.25, which on a = (0,0), b = (4,0) yields (1, 0).
        double t = vb == va ? 0.5 : (level - va) / (vb - va);
        // Clamping puts a level outside the edge's range at the nearer endpoint instead of beyond
        // the edge.
        t = Math.Max(0, Math.Min(1, t));
        return (a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
    }

    private RoomFootprintPointDto SpeakerFootprintPoint(int idx, int modelledSpeakers)
    {
        // An index equal to modelledSpeakers still gets a point; only larger indices yield null.
        if (idx > modelledSpeakers)
        {
            return null;
        }
        var position = Placement.SpeakerPositionCm(idx);
        // Item1 and Item2 of the placement position become the plan-view x and y.
        return new RoomFootprintPointDto(position.Item1, position.Item2);
    }

    private RoomSideViewMarkerDto SpeakerSideViewMarker(int idx, int modelledSpeakers)
    {
        if (idx > modelledSpeakers)
        {
            return null;
        }
        var position = Placement.SpeakerPositionCm(idx);
        // The side view uses Item2 as depth and Item3 as height, so Item2 is shared with the plan
        // view's y.
        return new RoomSideViewMarkerDto(position.Item2, position.Item3);
    }

    /// <summary>
    /// True only when the wiring is Separate and LegacyDriverCount is above 1. A null config fails
    /// the property pattern and gives false.
    /// </summary>
    internal static bool HasSeparatelyWiredDrivers(EnclosureConfig e) =>
        e is { Wiring: DriverWiring.Separate, LegacyDriverCount: > 1 };

    /// <summary>
    /// WooferMeasured defaults to null and WooferSpliceHz to 0 when a caller gives only the
    /// crossover and the two dB functions.
    /// </summary>
    private readonly record struct TwoWayInputs(
        TwoWayCrossoverConfig Crossover,
        Func<double, double> TweeterBaffleStepDb,
        Func<double, double> RoomCrossoverDb,
        MeasuredCurve WooferMeasured = null,
        double WooferSpliceHz = 0);

    private readonly record struct ThreeWayInputs(
        ThreeWayCrossoverConfig Crossover,
        Func<double, double> MidrangeBaffleStepDb,
        Func<double, double> TweeterBaffleStepDb,
        Func<double, double> RoomCrossoverDb,
        MeasuredCurve WooferMeasured = null,
        double WooferSpliceHz = 0);

    private sealed record RoomFootprintPointDto(double x, double y);

    private sealed record RoomSideViewMarkerDto(double depthCm, double zCm);

    private sealed partial record RoomSideViewModelDto(
        double depthMinCm,
        double depthMaxCm,
        double heightCm,
        Dictionary<string, RoomSideViewMarkerDto> markers);
}
