/*
 * Turns the page's crossover settings into schematic SVG markup, and shares, saves, snapshots and
 * restores the whole session. Passive LC crossovers are drawn from component values returned by
 * AcousticsEngine through PassiveSchematicWays, which also feeds the designator lookup; converted
 * electrical networks are drawn through NetworkWay, and both go through CrossoverSchematic.Svg
 * with SchematicWords. CaptureSharedSessionState is the one snapshot that share links, session
 * files and delayed session snapshots all serialize to JSON. ScheduleSessionSnapshot and
 * SnapshotSessionAsync share the pending and disposed flags, so a burst of changes leads to one
 * delayed snapshot. Incoming JSON passes through MigrateLegacySharedState, which upgrades older
 * state versions in place before use.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;
using static SpeakerBoxDesigner.Pages.Index;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// Checks the two-way crossover before the three-way one, so if both are enabled in PassiveLc
    /// mode the two-way ways are returned. Gives null when neither applies or the engine yields no
    /// component values. With withPolarity false every way is drawn non-inverted.
    /// </summary>
    private List<CrossoverSchematic.Way>? PassiveSchematicWays(bool withPolarity = true)
    {
        if (TwoWayCrossover.Enabled
            && TwoWayCrossover.Mode == CrossoverMode.PassiveLc)
        {
            // A null result from the engine fails this positional pattern, so the schematic is
            // skipped rather than drawn with missing values.
            if (AcousticsEngine.EffectivePassiveComponents(TwoWayCrossover, Tweeter.ImpedanceOhms) is not (var wLH, var wCF, var tCuF, var tLH, var wPad, var tPad))
            {
                return null;
            }
            // The woofer gets L then C and the tweeter C then L, each followed by an optional
            // L-pad.
            var woofer = new List<CrossoverSchematic.Part>();
            AddPart(woofer, "woofer_l", false, "L", wLH, "0.00", "mH");
            AddPart(woofer, "woofer_c", true, "C", wCF, "0.0", "µF");
            // Only the first two items of the pad tuple are passed on; a missing pad stays null.
            AddLPad(woofer, "woofer", wPad == null ? null : (wPad.Value.Item1, wPad.Value.Item2));
            var tweeter = new List<CrossoverSchematic.Part>();
            AddPart(tweeter, "tweeter_c", false, "C", tCuF, "0.0", "µF");
            AddPart(tweeter, "tweeter_l", true, "L", tLH, "0.00", "mH");
            AddLPad(tweeter, "tweeter", tPad == null ? null : (tPad.Value.Item1, tPad.Value.Item2));
            // The woofer is never inverted; an explicit TweeterInverted overrides the automatic
            // choice, and withPolarity false ignores both.
            return
            [
                SchematicWay("woofer", "schematic_woofer", false, woofer,
                             Notches(TwoWayCrossover.WooferEqBands, TwoWayCrossover.WooferImpedanceOhms)),
                SchematicWay("tweeter", "schematic_tweeter",
                             withPolarity ? TwoWayCrossover.TweeterInverted ?? AutoTwoWayTweeterInverted() : false, tweeter,
                             Notches(TwoWayCrossover.TweeterEqBands, Tweeter.ImpedanceOhms)),
            ];
        }
        if (ThreeWayCrossover.Enabled
            && ThreeWayCrossover.Mode == CrossoverMode.PassiveLc)
        {
            // The three-way result is an eleven-value tuple, unpacked the same way as in the
            // two-way branch.
            if (AcousticsEngine.EffectivePassiveThreeWayComponents(ThreeWayCrossover, Midrange.ImpedanceOhms, Tweeter.ImpedanceOhms)
                is not (var wL, var wC, var mCF, var mLH, var mLL, var mCL, var tC, var tLH, var wPad, var mPad, var tPad))
            {
                return null;
            }
            var woofer = new List<CrossoverSchematic.Part>();
            AddPart(woofer, "woofer_l", false, "L", wL, "0.00", "mH");
            AddPart(woofer, "woofer_c", true, "C", wC, "0.0", "µF");
            AddLPad(woofer, "woofer", wPad == null ? null : (wPad.Value.Item1, wPad.Value.Item2));
            var mid = new List<CrossoverSchematic.Part>();
            AddPart(mid, "mid_hp_c", false, "C", mCF, "0.0", "µF");
            AddPart(mid, "mid_hp_l", true, "L", mLH, "0.00", "mH");
            // The midrange carries a high-pass pair (C then L) followed by a low-pass pair (L then
            // C).
            AddPart(mid, "mid_lp_l", false, "L", mLL, "0.00", "mH");
            AddPart(mid, "mid_lp_c", true, "C", mCL, "0.0", "µF");
            AddLPad(mid, "mid", mPad == null ? null : (mPad.Value.Item1, mPad.Value.Item2));
            var tweeter = new List<CrossoverSchematic.Part>();
            AddPart(tweeter, "tweeter_c", false, "C", tC, "0.0", "µF");
            AddPart(tweeter, "tweeter_l", true, "L", tLH, "0.00", "mH");
            AddLPad(tweeter, "tweeter", tPad == null ? null : (tPad.Value.Item1, tPad.Value.Item2));
            (bool MidInverted, bool TweeterInverted) polarity = withPolarity ? AutoThreeWayPolarity() : (false, false);
            return
            [
                SchematicWay("woofer", "schematic_woofer", false, woofer,
                             Notches(ThreeWayCrossover.WooferEqBands, ThreeWayCrossover.WooferImpedanceOhms)),
                SchematicWay("mid", "schematic_midrange",
                             withPolarity ? ThreeWayCrossover.MidInverted ?? polarity.MidInverted : false, mid,
                             Notches(ThreeWayCrossover.MidEqBands, Midrange.ImpedanceOhms)),
                SchematicWay("tweeter", "schematic_tweeter",
                             withPolarity ? ThreeWayCrossover.TweeterInverted ?? polarity.TweeterInverted : false, tweeter,
                             Notches(ThreeWayCrossover.TweeterEqBands, Tweeter.ImpedanceOhms)),
            ];
        }
        return null;
    }

    private MarkupString? BuildTwoWayCrossoverSchematicMarkup()
    {
        // Enabled only gates the result; which crossover's ways are drawn is decided inside
        // PassiveSchematicWays.
        if (!TwoWayCrossover.Enabled || PassiveSchematicWays(withPolarity: true) is not { } ways)
            return null;
        return new MarkupString(CrossoverSchematic.Svg(ways, SchematicWords()));
    }

    private MarkupString? BuildThreeWayCrossoverSchematicMarkup()
    {
        if (!ThreeWayCrossover.Enabled || PassiveSchematicWays(withPolarity: true) is not { } ways) return null;
        return new MarkupString(CrossoverSchematic.Svg(ways, SchematicWords()));
    }

    private string SchematicDesignator(string role)
    {
        // Polarity is left out because only the part labels are needed here; no passive ways, or
        // an unknown role, gives an empty string.
        var ways = PassiveSchematicWays(withPolarity: false);
        return ways is not null && CrossoverSchematic.Designators(ways).TryGetValue(role, out var value) ? value : "";
    }

    // Builds one Way for a converted electrical network: one schematic
    // element per network element in series order.
    private CrossoverSchematic.Way NetworkWay(string key, string driverKey, bool reversed, PassiveNetwork network)
    {
        var parts = new List<CrossoverSchematic.Part>();
        for (var i = 0; i < network.Elements.Count; i++)
        {
            var element = network.Elements[i];
            var (prefix, value) = NetworkSchematicEntry(element);
            // Keys follow element order, so the third element of the mid network becomes
            // "mid_net2"; the flag is true only for shunt elements.
            parts.Add(new($"{key}_net{i}", element.Position == ElementPosition.Shunt, prefix, value));
        }
        // Network ways are drawn with an empty notch list.
        return SchematicWay(key, driverKey, reversed, parts, []);
    }

    private static (string Prefix, string Value) NetworkSchematicEntry(CircuitElement element)
    {
        // Invariant formatting keeps a decimal point in every locale: 10 µF shows as "10.0 µF",
        // 2.25 µF as "2.25 µF", 0.5 mH as "0.50 mH".
        static string Value(CircuitPart p) => p.Kind switch
        {
            PartKind.Capacitor => FormattableString.Invariant($"{p.Value:0.0#} µF"),
            PartKind.Inductor => FormattableString.Invariant($"{p.Value:0.00} mH"),
            PartKind.Fuse => FormattableString.Invariant($"PTC {p.Value:0.0} Ω"),
            _ => FormattableString.Invariant($"{p.Value:0.0#} Ω"),
        };

        if (element.Parts.Count == 1)
        {
            var part = element.Parts[0];
            // A fuse alone gets the prefix "R" but its value reads "PTC … Ω".
            var prefix = part.Kind switch { PartKind.Capacitor => "C", PartKind.Inductor => "L", _ => "R" };
            return (prefix, Value(part));
        }

        // Several parts in one element are labelled together, joined as a
        // series or a parallel combination.
        return ("M", string.Join(element.PartsInParallel ? " || " : " + ", element.Parts.Select(Value)));
    }

    /// <summary>
    /// Unlike PassiveSchematicWays, the three-way crossover is checked first here, so it wins when
    /// both are in Network mode.
    /// </summary>
    private MarkupString? BuildNetworkSchematicMarkup()
    {
        List<CrossoverSchematic.Way>? ways;
        if (ThreeWayCrossover.Enabled && ThreeWayCrossover.Mode == CrossoverMode.Network)
        {
            (bool MidInverted, bool TweeterInverted) polarity = AutoThreeWayPolarity();
            ways =
            [
                NetworkWay("woofer", "schematic_woofer", false, ThreeWayCrossover.WooferNetwork),
                NetworkWay("mid", "schematic_midrange", ThreeWayCrossover.MidInverted ?? polarity.MidInverted, ThreeWayCrossover.MidNetwork),
                NetworkWay("tweeter", "schematic_tweeter", ThreeWayCrossover.TweeterInverted ?? polarity.TweeterInverted, ThreeWayCrossover.TweeterNetwork),
            ];
        }
        else if (TwoWayCrossover.Enabled && TwoWayCrossover.Mode == CrossoverMode.Network)
        {
            ways =
            [
                NetworkWay("woofer", "schematic_woofer", false, TwoWayCrossover.WooferNetwork),
                NetworkWay("tweeter", "schematic_tweeter", TwoWayCrossover.TweeterInverted ?? AutoTwoWayTweeterInverted(), TwoWayCrossover.TweeterNetwork),
            ];
        }
        else
        {
            return null;
        }
        return new MarkupString(CrossoverSchematic.Svg(ways, SchematicWords()));
    }

    private MarkupString BuildBaffleStepSchematicMarkup(double resistorOhms, double inductorMh)
    {
        // T is wrapped in a Translator so the SVG builder can look up localized labels.
        return BaffleStepSvg.Schematic(new Translator(T), resistorOhms, inductorMh);
    }

    private MarkupString BuildBaffleStepChartMarkup(
        double frequencyHz,
        double resistorOhms,
        double inductorMh,
        double impedanceOhms,
        double attenuationDb,
        double rawFrequencyHz,
        Func<double, double>? shapeCurve = null,
        string shapeCurveLegendKey = "tools_bsc_chart_legend_advanced")
    {
        // shapeCurve is optional; its legend key defaults to the advanced legend entry.
        return BaffleStepSvg.Chart(new Translator(T), frequencyHz, resistorOhms, inductorMh, impedanceOhms, attenuationDb, rawFrequencyHz,
            shapeCurve, shapeCurveLegendKey);
    }

    // --- Share link ---

    private async Task CopyShareLink()
    {
        var state = CaptureSharedSessionState();
        // GetLeftPart drops the current query and fragment, so an earlier ?s= or ?d= parameter is
        // not carried into the new link.
        var baseLink = Nav.ToAbsoluteUri(Nav.Uri).GetLeftPart(UriPartial.Path);
        string link;
        try
        {
            // The state is stored by the server; the link only carries a token.
            var token = SharedLinks.Save(SerializeSharedSessionState(state));
            link = baseLink + "?s=" + token;
        }
        catch
        {
            // Storing failed — link the whole state directly instead.
            link = baseLink + "?d=" + EncodeSharedSessionState(state);
        }

        Touch();
        try
        {
            // When the copy reports false, the status shows the link itself so it can be copied by
            // hand.
            ShareStatus = await JS.InvokeAsync<bool>("shareInterop.copyToClipboard", link)
                ? T("share_link_copied_status")
                : link;
        }
        catch
        {
            ShareStatus = link; // Clipboard access can be denied in some browsers.
        }
    }

    private SharedSessionState CaptureSharedSessionState()
    {
        // Projects are cloned, with CompareInResults set onto each clone; every other property is
        // assigned as it is, and AdvancedPlacement takes EffectivePlacement.
        return new SharedSessionState
        {
            StateVersion = CurrentSharedStateVersion,
            Projects = Projects.Select(p =>
            {
                var clone = p.Clone();
                clone.CompareInResults = p.CompareInResults;
                return clone;
            }).ToList(),
            CurrentProjectIndex = CurrentProjectIndex,
            Driver = Driver,
            Enclosure = Enclosure,
            RoomGain = RoomGain,
            Crossover = Crossover,
            SimplifiedMode = SimplifiedMode,
            SweepFMinHz = SweepFMinHz,
            SweepFMaxHz = SweepFMaxHz,
            AdvancedPlacement = EffectivePlacement,
            Rooms = Rooms,
            CurrentRoomIndex = CurrentRoomIndex,
            SplSmoothingFractionOfOctave = SplSmoothingFractionOfOctave,
            Tweeter = Tweeter,
            TwoWayCrossover = TwoWayCrossover,
            Midrange = Midrange,
            ThreeWayCrossover = ThreeWayCrossover,
            DriverToneShaping = DriverToneShaping,
            OperatingPowerMode = OperatingPowerMode,
            OperatingPowerVoltageRms = OperatingPowerVoltageRms,
            OperatingPowerWatts = OperatingPowerWatts,
            OperatingPowerPercent = OperatingPowerPercent
        };
    }

    private static string SerializeSharedSessionState(SharedSessionState state) =>
        System.Text.Json.JsonSerializer.Serialize(state);

    // Save the whole session (every speaker design included) as a file
    // through the browser's download interop.
    private async Task SaveSessionToFile()
    {
        var json = SerializeSharedSessionState(CaptureSharedSessionState());
        // The file name carries the local date as yyyy-MM-dd.
        var name = ResultExport.FileName("Speaker Box Designer session", DateTime.Now.ToString("yyyy-MM-dd"), SessionFileExtension);
        try
        {
            await JS.InvokeVoidAsync("downloadInterop.saveText", name, json, "application/json");
            // Touch runs only after the download call returns without a JSException.
            Touch();
        }
        catch (JSException)
        {
            ShareStatus = T("session_file_failed_status");
        }
    }

    // --- Session snapshots ---

    private void ScheduleSessionSnapshot()
    {
        // While a snapshot is pending, further calls do nothing, so rapid edits share one delayed
        // snapshot.
        if (_sessionSnapshotPending || _disposed)
        {
            return;
        }
        _sessionSnapshotPending = true;
        // The disposed flag is checked again after the delay; InvokeAsync runs the snapshot on the
        // component's dispatcher. The returned task is discarded.
        _ = Task.Delay(SessionSnapshotDelay).ContinueWith(_ =>
            _disposed ? Task.CompletedTask : InvokeAsync(SnapshotSessionAsync));
    }

    private async Task SnapshotSessionAsync()
    {
        // The flag is cleared before any work, so changes made during the awaits below schedule a
        // fresh snapshot.
        _sessionSnapshotPending = false;
        if (_disposed)
        {
            return;
        }
        string json;
        try
        {
            json = SerializeSharedSessionState(CaptureSharedSessionState());
        }
        catch
        {
            // If capture or serialization throws, this snapshot is skipped without error.
            return;
        }
        // History is recorded even when the JSON matches the last stored snapshot; that comparison
        // only guards the storage write.
        if (RecordHistory(json))
        {
            StateHasChanged(); // The Undo/Redo buttons' enabled state tracks the history.
        }
        if (json == _lastSessionSnapshot)
        {
            return;
        }
        try
        {
            await JS.InvokeVoidAsync("sessionStorage.setItem", SessionSnapshotKey, json);
            // The last snapshot is updated only after a successful write, so a failed write is
            // retried on the next snapshot.
            _lastSessionSnapshot = json;
        }
        catch
        {
            // sessionStorage can be unavailable (private browsing).
        }
    }

    /// <summary>
    /// True when the top-level enclosure or any project's enclosure still has a legacy driver
    /// count.
    /// </summary>
    private static bool NeedsSpeakerCountMigration(SharedSessionState state)
    {
        if (state.Enclosure?.LegacyDriverCount is not null)
        {
            return true;
        }
        return state.Projects?.Any(p => p?.Enclosure?.LegacyDriverCount is not null) == true;
    }

    private static void MigrateDriverCount(EnclosureConfig? enclosure, RoomAdvancedPlacementConfig? placement)
    {
        if (enclosure?.LegacyDriverCount is not { } legacyCount) return;
        // The count is clamped to 1..4, so a legacy 6 becomes 4 and 0 becomes 1.
        var count = Math.Clamp(legacyCount, 1, 4);

        // For example, Separate with a count of 3 becomes one driver per box, Parallel wiring and
        // a placement speaker count of 3; Series with 2 becomes two drivers per box.
        if (enclosure.Wiring == DriverWiring.Separate)
        {
            // Old "Separate" meant each box has its own driver.
            enclosure.DriversPerBox = 1;
            enclosure.Wiring = DriverWiring.Parallel;
            // A separate count above one becomes the placement's speaker count.
            if (placement is not null && count > 1)
            {
                placement.SpeakerCount = count;
            }
        }
        else
        {
            enclosure.DriversPerBox = count;
        }
        // Clearing the legacy count keeps a second migration pass from changing the enclosure
        // again.
        enclosure.LegacyDriverCount = null;
    }

    /// <summary>
    /// The steps run in code order, version 13, then 12, then 11, then unversioned, each applying
    /// to any older state; a state with no version gets all four. ArrivedAsVersion keeps the
    /// version the state came in with.
    /// </summary>
    private static SharedSessionState? MigrateLegacySharedState(SharedSessionState? state)
    {
        if (state is null)
        {
            return null;
        }

        state.ArrivedAsVersion = state.StateVersion;
        if (state.StateVersion >= CurrentSharedStateVersion)
        {
            return state;
        }

        // Older states have no per-speaker design index; unset ones point at
        // the current project.
        if (state.StateVersion is null || state.StateVersion < 13)
        {
            // A negative or missing project index falls back to 0.
            var fallbackDesignIndex = Math.Max(state.CurrentProjectIndex ?? 0, 0);
            foreach (var room in state.Rooms ?? [])
            {
                if (room?.Placement is not { } roomPlacement)
                {
                    continue;
                }
                // Speaker slots 1 to 4 are filled only where no design index is set.
                for (var speaker = 1; speaker <= 4; speaker++)
                {
                    if (roomPlacement.SpeakerDesignIndexFor(speaker) is null)
                    {
                        roomPlacement.SetSpeakerDesignIndex(speaker, fallbackDesignIndex);
                    }
                }
            }
        }

        if (state.StateVersion is null || state.StateVersion < 12)
        {
            if (state.Rooms is null)
            {
                state.RoomGain ??= new RoomGainConfig();
                state.AdvancedPlacement ??= new RoomAdvancedPlacementConfig();
                // The new room shares the top-level RoomGain and AdvancedPlacement objects rather
                // than copies.
                state.Rooms = [new RoomSetup { RoomGain = state.RoomGain, Placement = state.AdvancedPlacement }];
                state.CurrentRoomIndex = 0;
            }
        }

        if (state.StateVersion is null || state.StateVersion < 11)
        {
            // A placement is created only if some enclosure has a legacy count that may need a
            // speaker count.
            if (state.AdvancedPlacement is null && NeedsSpeakerCountMigration(state))
            {
                state.AdvancedPlacement = new RoomAdvancedPlacementConfig();
            }

            MigrateDriverCount(state.Enclosure, state.AdvancedPlacement);
            foreach (var project in state.Projects ?? [])
            {
                MigrateDriverCount(project?.Enclosure, state.AdvancedPlacement);
            }
        }

        // For unversioned states the front and back wall reflectivity, material and thickness are
        // swapped. When step 12 has just built Rooms, the first room shares this placement object
        // and sees the swap too.
        if (state.StateVersion is null && state.AdvancedPlacement is { } placement)
        {
            (placement.FrontWallReflectivityPercent, placement.BackWallReflectivityPercent) = (placement.BackWallReflectivityPercent, placement.FrontWallReflectivityPercent);
            (placement.FrontWallMaterial, placement.BackWallMaterial) = (placement.BackWallMaterial, placement.FrontWallMaterial);
            (placement.FrontWallThicknessCm, placement.BackWallThicknessCm) = (placement.BackWallThicknessCm, placement.FrontWallThicknessCm);
        }

        // Stamping the current version makes a later migration of this state return at the version
        // check.
        state.StateVersion = CurrentSharedStateVersion;
        return state;
    }

    private static SharedSessionState? DeserializeSharedSessionState(string json)
    {
        try
        {
            // Malformed JSON or a failing migration gives null, and so does a JSON null.
            return MigrateLegacySharedState(System.Text.Json.JsonSerializer.Deserialize<SharedSessionState>(json));
        }
        catch
        {
            return null;
        }
    }
}
