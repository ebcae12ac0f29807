/*
 * Part of the Index page component: it declares a JSON-shaped record of shared session state, a
 * small preferences type for mini stats, and the handler for a room's compare-in-results checkbox.
 * Unchecking a room prunes its series locally, while checking one reruns the room response
 * calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{

    /// <summary>
    /// Nearly every member is nullable, so fields missing from a payload deserialize as null and
    /// can be told apart from real values.
    /// </summary>
    private class SharedSessionState
    {
        public int? StateVersion { get; set; }
        /// <summary>
        /// JsonIgnore keeps this out of serialized JSON in both directions, so only code can set
        /// it.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public int? ArrivedAsVersion { get; set; }
        public List<SpeakerProject>? Projects { get; set; }
        public int? CurrentProjectIndex { get; set; }
        public Driver? Driver { get; set; }
        public EnclosureConfig? Enclosure { get; set; }
        public RoomGainConfig? RoomGain { get; set; }
        public CrossoverConfig? Crossover { get; set; }
        public bool SimplifiedMode { get; set; }
        public double? SweepFMinHz { get; set; }
        public double? SweepFMaxHz { get; set; }
        public RoomAdvancedPlacementConfig? AdvancedPlacement { get; set; }
        public List<RoomSetup>? Rooms { get; set; }
        public int? CurrentRoomIndex { get; set; }
        public double? SplSmoothingFractionOfOctave { get; set; }
        public TweeterConfig? Tweeter { get; set; }
        public TwoWayCrossoverConfig? TwoWayCrossover { get; set; }
        public MidrangeConfig? Midrange { get; set; }
        public ThreeWayCrossoverConfig? ThreeWayCrossover { get; set; }
        public DriverToneShapingConfig? DriverToneShaping { get; set; }
        public string? OperatingPowerMode { get; set; }
        public double? OperatingPowerVoltageRms { get; set; }
        public double? OperatingPowerWatts { get; set; }
        public double? OperatingPowerPercent { get; set; }
    }

    /// <summary>
    /// The defaults, an empty Visible list and the literal "none", let a fresh instance be used
    /// without null checks.
    /// </summary>
    private sealed class MiniStatsPrefs
    {
        public List<string> Visible { get; set; } = new List<string>();
        public string Graph { get; set; } = "none";
    }

    private async Task OnRoomCompareInResultsChanged(RoomSetup room, ChangeEventArgs e)
    {
        // Any non-bool value, including null, counts as unchecked.
        room.CompareInResults = e.Value is bool b && b;
        Touch();
        if (!room.CompareInResults)
        {
            // Removing a room only drops its own series; the others stay valid.
            RoomResponseResults = RoomResponseResults.Where(r => !ReferenceEquals(r.Room, room)).ToList();
            // The snapshot is rebuilt from the pruned list, so a removal needs no recalculation.
            RoomResponseCalculatedSnapshot = ComputeRoomResponseSnapshot();
            _pendingChartsRender = true;
            return;
        }

        // A newly enabled room has no series yet, so the full room response run is awaited.
        await RunRoomResponseAsync();
    }
}
