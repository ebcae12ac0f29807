/*
 * Restores a shared session from the page's query string into the Index component and runs the
 * first calculation. It also coordinates the JavaScript side after each render: theme, document
 * language, Mini Stats preferences, chart redraws, and the room footprint and side-view canvases.
 * The rest edits the room footprint polygon: resizing a rectangle while keeping each wall's
 * surface by role, reseeding or presetting shapes, and turning legacy rooms into polygon
 * footprints. Pending-work flags set during initialisation or calculation are acted on in
 * OnAfterRenderAsync. Dispose cancels the calculation token sources and releases the shared
 * DotNetObjectReference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Pages;

public partial class Index
{
    /// <summary>
    /// Copies a decoded shared state onto the page. A null field leaves the current value in place,
    /// but SimplifiedMode is always overwritten. Nested objects are then normalised so later code
    /// can dereference them without null checks.
    /// </summary>
    private void ApplySharedSessionState(SharedSessionState state)
    {
        if (state.Driver != null) Driver = state.Driver;
        if (state.Enclosure != null) Enclosure = state.Enclosure;
        // Link data is not trusted for the driver count: it is clamped to 1–4, so 0 becomes 1 and
        // 6 becomes 4.
        if (state.Enclosure != null)
            Enclosure.DriversPerBox = Math.Clamp(Enclosure.DriversPerBox, 1, 4);
        if (state.Crossover != null) Crossover = state.Crossover;
        SimplifiedMode = state.SimplifiedMode;
        if (state.SweepFMinHz != null) SweepFMinHz = state.SweepFMinHz.Value;
        if (state.SweepFMaxHz != null) SweepFMaxHz = state.SweepFMaxHz.Value;
        if (state.Rooms is { Count: > 0 } sharedRooms)
        {
            // Null rooms are dropped and at most 8 are kept. If every entry is null, the existing
            // Rooms list stays, and the loop below still normalises it.
            var restoredRooms = sharedRooms.Where((RoomSetup r) => r is not null).Take(8).ToList();
            if (restoredRooms.Count > 0)
            {
                Rooms = restoredRooms;
                // A missing index gives 0, and an out-of-range index is clamped. For example,
                // index 5 with 3 restored rooms selects room 2.
                CurrentRoomIndex = Math.Clamp(state.CurrentRoomIndex ?? 0, 0, Rooms.Count - 1);
            }
            // Every room gets non-null gain, placement, variation, polygon and four
            // speaker-crossover configs, and its speaker count is clamped to 1–4.
            foreach (RoomSetup room in Rooms)
            {
                room.RoomGain ??= new RoomGainConfig();
                room.Placement ??= new RoomAdvancedPlacementConfig();
                room.Variation ??= new ListeningPositionVariationConfig();
                room.RoomGain.Polygon ??= new PolygonRoomFootprint();
                room.Placement.SpeakerCrossover ??= new SpeakerRoomCrossoverConfig();
                room.Placement.SpeakerCrossover2 ??= new SpeakerRoomCrossoverConfig();
                room.Placement.SpeakerCrossover3 ??= new SpeakerRoomCrossoverConfig();
                room.Placement.SpeakerCrossover4 ??= new SpeakerRoomCrossoverConfig();
                room.Placement.SpeakerCount = Math.Clamp(room.Placement.SpeakerCount, 1, 4);
            }
        }
        if (state.SplSmoothingFractionOfOctave != null)
            SplSmoothingFractionOfOctave = state.SplSmoothingFractionOfOctave.Value;
        if (state.Tweeter != null) Tweeter = state.Tweeter;
        if (state.TwoWayCrossover != null) TwoWayCrossover = state.TwoWayCrossover;
        if (state.Midrange != null) Midrange = state.Midrange;
        if (state.ThreeWayCrossover != null) ThreeWayCrossover = state.ThreeWayCrossover;
        if (state.DriverToneShaping != null) DriverToneShaping = state.DriverToneShaping;
        if (state.OperatingPowerMode != null) OperatingPowerMode = state.OperatingPowerMode;
        if (state.OperatingPowerVoltageRms != null) OperatingPowerVoltageRms = state.OperatingPowerVoltageRms.Value;
        if (state.OperatingPowerWatts != null) OperatingPowerWatts = state.OperatingPowerWatts.Value;
        if (state.OperatingPowerPercent != null) OperatingPowerPercent = state.OperatingPowerPercent.Value;

        if (state.Projects is { Count: > 0 } sharedProjects)
        {
            // A project missing any of these required sub-objects is discarded rather than
            // patched, because the calculation reads them directly.
            var safeSharedProjects = sharedProjects.Where(candidate =>
                candidate is not null &&
                candidate.Driver is not null &&
                candidate.Enclosure is not null &&
                candidate.Crossover is not null &&
                candidate.DriverToneShaping is not null &&
                candidate.Tweeter is not null &&
                candidate.TwoWayCrossover is not null &&
                candidate.Midrange is not null &&
                candidate.ThreeWayCrossover is not null).ToList();
            if (safeSharedProjects.Count > 0)
            {
                // Projects are cleared only once at least one valid project exists, so a link with
                // no valid projects keeps the current ones.
                Projects.Clear();
                foreach (SpeakerProject project in safeSharedProjects.Take(8))
                {
                    // Optional strings default to empty, and a missing box geometry gets a front
                    // port wall and a default baffle-step config.
                    project.Name ??= "";
                    project.SelectedPresetName ??= "";
                    project.SelectedTweeterPresetName ??= "";
                    project.SelectedMidrangePresetName ??= "";
                    project.BoxGeometry ??= new BoxGeometryConfig();
                    project.BoxGeometry.PortWall ??= "front";
                    project.BaffleStep ??= new BaffleStepConfig();
                    project.Enclosure.DriversPerBox =
                        Math.Clamp(project.Enclosure.DriversPerBox, 1, 4);
                    Projects.Add(project);
                }

                // Same clamping as the room index. A missing CurrentProjectIndex selects the first
                // project.
                CurrentProjectIndex = Math.Clamp(
                    state.CurrentProjectIndex ?? 0,
                    0,
                    Projects.Count - 1);

                // Warns when projects were lost, either through the 8-project cap or because
                // invalid entries were dropped. For example, 10 shared with 9 valid keeps 8 and
                // reports 8.
                if (safeSharedProjects.Count > 8 || safeSharedProjects.Count < sharedProjects.Count)
                    StatusMessage = T("design_link_truncated", Projects.Count);
            }
        }
        EnsureSpeakerDesignsAssigned();
        // A payload with no version, or a version below 15, counts as legacy, so its rectangular
        // rooms are rebuilt as polygons from their width, length and per-wall placement settings.
        MigrateRoomsToFootprint(fromLegacyPayload: (state.ArrivedAsVersion ?? 0) < 15);
    }

    /// <summary>
    /// Loads presets, reads an optional share from the query string, applies it, and makes sure a
    /// result exists before first render. Chart drawing waits for OnAfterRenderAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        PresetSummaries = Presets.ListPresetSummaries();
        HttpContext? ctx = HttpContextAccessor.HttpContext;
        // Stays null when there is no HttpContext or no remote address.
        ClientIp = ctx?.Connection?.RemoteIpAddress?.ToString();
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(Nav.ToAbsoluteUri(Nav.Uri).Query);
        bool hasShare = false;
        SharedSessionState? sharedState = null;

        // A stored link id in "s" takes priority over an inline encoded "d" value; only one of
        // them is read.
        if (query.TryGetValue("s", out StringValues sIds) &&
            sIds.Count > 0 && !string.IsNullOrEmpty(sIds[0]))
        {
            // hasShare separates "no link given" from "link given but unusable", so only the
            // second shows an invalid-link message.
            hasShare = true;
            // An unknown id makes Load return null, and that is reported below as an invalid link.
            string? json = SharedLinks.Load(sIds[0]!);
            sharedState = json is null ? null : DeserializeSharedSessionState(json);
        }
        else if (query.TryGetValue("d", out StringValues s) &&
                 s.Count > 0 && !string.IsNullOrEmpty(s[0]))
        {
            hasShare = true;
            sharedState = DecodeSharedSessionState(s[0]!);
        }

        if (hasShare)
        {
            if (sharedState is not null)
            {
                ApplySharedSessionState(sharedState);
                // A nullable comparison, so a missing ArrivedAsVersion never triggers the
                // newer-version notice.
                if (sharedState.ArrivedAsVersion > CurrentSharedStateVersion)
                    SessionNotice = T("session_newer_version_status");
                // The status text is chosen in priority order: "resumed" first, then "file", then
                // the plain share-link message.
                StatusMessage = query.ContainsKey("resumed") ? T("session_resumed_status") :
                    query.ContainsKey("file") ? T("session_file_loaded_status") :
                    T("share_link_loaded_status");
                await RunCalculateAsync(roomOnly: false);
                // Projects still lacking results get a full calculation after first render.
                if (Projects.Any(p => p.Result is null))
                    _pendingMissingResultsCalculation = true;
            }
            else
            {
                // The "file" query key picks the session-file wording over the share-link wording
                // for the failure message.
                StatusMessage = T(query.ContainsKey("file") ? "session_file_invalid_status" : "share_link_invalid_status");
            }
        }

        // Runs on every path, including when no share was given or the share failed to decode.
        EnsureSpeakerDesignsAssigned();
        // Without an applied share, the rooms are migrated as legacy. Rooms flagged
        // LegacyWasPolygon only have their edge lists synced.
        if (sharedState is null) MigrateRoomsToFootprint(fromLegacyPayload: true);
        // Seed the slot-port calculator from the current design before any calculation has run.
        Workspace.Tools.SlotPortCalcVolumeLiters = Enclosure.BoxVolumeLiters;
        Workspace.Tools.SlotPortCalcFbHz = Enclosure.TuningFrequencyHz;
        // Skips a second calculation when the shared-state path already produced a result.
        if (Result is null)
            await RunCalculateAsync(roomOnly: false);
        Workspace.Tools.MirrorBaffleStepTargetFrequency();
    }

    /// <summary>
    /// Runs after every render. Some steps are guarded to run once, others push fresh state to
    /// JavaScript each time, and finally deferred calculations are started.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Called on every render, so each UI change can lead to a session snapshot.
        ScheduleSessionSnapshot();
        if (firstRender) Touch();
        // Sync the theme once after first render, when JS interop is callable.
        if (firstRender && !ThemeSynced)
        {
            // The flag is set before the await, so the theme is fetched only once even if another
            // render happens while the call is pending.
            ThemeSynced = true;
            string? saved = await JS.InvokeAsync<string?>("themeInterop.getTheme");
            // Adopts the theme stored by the browser and re-renders so the markup matches it.
            if (saved != Theme)
            {
                Theme = saved;
                StateHasChanged();
            }
        }
        // The language is pushed only when it changed. _documentLang is updated first, so a failed
        // call is not retried on the next render.
        if (_documentLang != Lang)
        {
            _documentLang = Lang;
            try
            {
                await JS.InvokeVoidAsync("a11yInterop.setLanguage", Lang);
            }
            catch (JSException)
            {
                // The document may already be gone.
            }
        }
        // Restore the Mini Stats strip's saved metric selection and graph choice once after first render.
        if (firstRender && !MiniStatsPrefsSynced)
        {
            // MiniStatsPrefsSynced becomes true even when the preferences are empty or corrupt,
            // because the chart redraw below waits on this flag.
            string? savedPrefs = await JS.InvokeAsync<string?>("miniStatsInterop.getPrefs");
            MiniStatsPrefsSynced = true;
            if (!string.IsNullOrWhiteSpace(savedPrefs))
            {
                try
                {
                    MiniStatsPrefs? p = System.Text.Json.JsonSerializer.Deserialize<MiniStatsPrefs>(savedPrefs);
                    if (p is not null)
                    {
                        MiniStatsVisible.Clear();
                        foreach (string id in p.Visible) MiniStatsVisible.Add(id);
                        // A blank graph value means no mini graph, stored as "none".
                        MiniGraphSelection = string.IsNullOrWhiteSpace(p.Graph) ? "none" : p.Graph;
                        // A result computed before the preferences arrived needs a full chart
                        // redraw after this re-render.
                        if (Result is not null) _pendingChartsRender = true;
                        StateHasChanged();
                    }
                }
                catch { /* ignore corrupt prefs */ }
            }
        }
        // Draw the charts once the canvas elements exist and the saved mini graph choice is read
        // (a render in between would clear the mini chart): either a full redraw or an SPL-only redraw.
        if (_pendingChartsRender && MiniStatsPrefsSynced)
        {
            // A full redraw also covers the SPL-only and room-sensitivity redraws, so all three
            // flags are cleared.
            _pendingChartsRender = false;
            _pendingChartsRenderSplOnly = false;
            _pendingRoomSensChartRender = false;
            await RenderCharts();
        }
        else if (_pendingChartsRenderSplOnly)
        {
            // This branch can run while a full redraw is still waiting for the preferences. It
            // also redraws the room response chart.
            _pendingChartsRenderSplOnly = false;
            await RenderSplOnlyCharts();
            await RenderRoomResponseChart();
        }
        // The Room sensitivity chart can be redrawn on its own.
        if (_pendingRoomSensChartRender)
        {
            _pendingRoomSensChartRender = false;
            await RenderRoomSensitivityChart();
        }
        // Wire the drag-handle on every render.
        await JS.InvokeVoidAsync("resizeInterop.initResizer", "sbd-col-resizer", "sbd-dock", 280, 1400, "sbd-dock-width");
        // One reference is created and shared by the footprint and side-view canvases, and it is
        // disposed in Dispose.
        if (_roomFootprintDotNetRef is null)
            _roomFootprintDotNetRef = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("roomFootprintInterop.init", "room-footprint-canvas", _roomFootprintDotNetRef);
        await JS.InvokeVoidAsync("roomFootprintInterop.setSnap", "room-footprint-canvas", RoomFootprintSnapToRightAngles);
        // Pushed on every render so the markers never stay at a stale position.
        var polygon = RoomGain.Polygon.Vertices
            .Select(v => new RoomFootprintPointDto(v.XCm, v.YCm))
            .ToList();
        // Read once so the footprint and side-view markers agree on how many extra speakers are
        // shown.
        int modelledSpeakers = ModelledSpeakerCount;
        var markers = new
        {
            speaker = new RoomFootprintPointDto(Placement.SpeakerXCm, Placement.SpeakerYCm),
            speaker2 = SpeakerFootprintPoint(2, modelledSpeakers),
            speaker3 = SpeakerFootprintPoint(3, modelledSpeakers),
            speaker4 = SpeakerFootprintPoint(4, modelledSpeakers),
            listener = new RoomFootprintPointDto(AdvancedPlacement.ListenerXCm, AdvancedPlacement.ListenerYCm)
        };
        await JS.InvokeVoidAsync("roomFootprintInterop.render", "room-footprint-canvas", polygon, markers);
        // Side view (elevation) of the room with the speakers and the listener.
        var (_, _, roomMinYCm, roomMaxYCm) = RoomGain.Polygon.BoundingBoxCm();
        var sideViewMarkers = new Dictionary<string, RoomSideViewMarkerDto?>
        {
            ["speaker"] = new RoomSideViewMarkerDto(Placement.SpeakerYCm, Placement.SpeakerZCm),
            ["listener"] = new RoomSideViewMarkerDto(AdvancedPlacement.ListenerYCm, AdvancedPlacement.ListenerZCm)
        };
        // Speakers 2–4 appear in the side view only when the helper returns a marker, so absent
        // speakers have no key at all.
        for (int k = 2; k <= 4; k++)
        {
            RoomSideViewMarkerDto? extra = SpeakerSideViewMarker(k, modelledSpeakers);
            if (extra is not null) sideViewMarkers[$"speaker{k}"] = extra;
        }
        await JS.InvokeVoidAsync("roomSideViewInterop.init", "room-sideview-canvas", _roomFootprintDotNetRef);
        await JS.InvokeVoidAsync("roomSideViewInterop.render", "room-sideview-canvas",
            new RoomSideViewModelDto(roomMinYCm, roomMaxYCm, RoomHeightCmSafe, sideViewMarkers));

        // Set in OnInitializedAsync when some project had no result after the first calculation.
        if (_pendingMissingResultsCalculation)
            await CalculateMissingResultsAsync();

        // A pending Room response starts only once no foreground calculation is running.
        if (_pendingRoomResponse && !SimplifiedMode && IsChartVisible("roomresponse")
            && _foregroundCalculationsInFlight == 0 && !_pendingMissingResultsCalculation)
        {
            // Cleared before awaiting, so a render during the run cannot start a second room
            // response.
            _pendingRoomResponse = false;
            await RunRoomResponseAsync();
        }
        else if (_roomResponseProgressRun != 0
            && !_calculatingRoomResponse
            && _foregroundCalculationsInFlight == 0)
        {
            // Nothing left to run: finish the progress bar instead of leaving it empty.
            if (!_pendingRoomResponse
                || SimplifiedMode
                || !IsChartVisible("roomresponse"))
            {
                // Reached when a progress run is tracked, nothing is calculating, and the room
                // response will not run (no request, simplified mode, or hidden chart). Finishing
                // the run and zeroing the id stops the bar from staying open.
                _progress.Finish(_roomResponseProgressRun);
                _roomResponseProgressRun = 0;
            }
        }
    }

    /// <summary>
    /// _disposed is set first so code still running sees the component as gone. Pending work flags
    /// are cleared and in-flight calculations cancelled. Token sources set to null are skipped by
    /// the null-conditional calls.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _pendingMissingResultsCalculation = false;
        _calculationCts?.Cancel();
        _calculationCts?.Dispose();
        _calculationCts = null;
        _roomSensitivityCts?.Cancel();
        _pendingRoomResponse = false;
        _roomResponseCts?.Cancel();
        _roomResponseCts?.Dispose();
        _roomResponseCts = null;
        _roomFootprintDotNetRef?.Dispose();
    }

    /// <summary>
    /// These room dimension checks delegate to the current room's own helpers.
    /// </summary>
    private double RoomWidthCmSafe => CurrentRoom.WidthCmSafe();

    private double RoomLengthCmSafe => CurrentRoom.LengthCmSafe();

    private double RoomHeightCmSafe => CurrentRoom.HeightCmSafe();

    private bool RoomDimensionsValid => CurrentRoom.DimensionsValid();

    // --- Footprint shape: rectangle shortcut controls --------------------------------------
    //
    // These resize a rectangular footprint without touching the Canvas. They only apply when
    // FootprintIsRectangle is true.
    private bool FootprintIsRectangle => CurrentRoom.FootprintIsRectangle();

    /// <summary>
    /// Width is the footprint's bounding-box X extent, rounded to 2 decimals. Setting it resizes
    /// the rectangle and keeps the current length.
    /// </summary>
    private double RoomRectangleWidthCm
    {
        get => Math.Round(RoomGain.Polygon.BoundingBoxCm().MaxX - RoomGain.Polygon.BoundingBoxCm().MinX, 2);
        set => ResizeRectangularFootprint(value, RoomRectangleLengthCm);
    }

    /// <summary>
    /// Length is the bounding-box Y extent, rounded to 2 decimals. Setting it keeps the current
    /// width.
    /// </summary>
    private double RoomRectangleLengthCm
    {
        get => Math.Round(RoomGain.Polygon.BoundingBoxCm().MaxY - RoomGain.Polygon.BoundingBoxCm().MinY, 2);
        set => ResizeRectangularFootprint(RoomRectangleWidthCm, value);
    }

    /// <summary>Resizes the footprint to an axis-aligned rectangle of the given dimensions, keeping
    /// every edge's own absorption surface by role (front/right/back/left).</summary>
    private void ResizeRectangularFootprint(double widthCm, double lengthCm)
    {
        // Does nothing for non-rectangular footprints, so the rectangle shortcut inputs have no
        // effect on other shapes.
        if (!FootprintIsRectangle) return;
        // Each side is at least 1 cm, so an input of 0 or less gives a 1 cm side.
        double w = Math.Max(widthCm, 1.0);
        double l = Math.Max(lengthCm, 1.0);
        // Surfaces are keyed by wall role rather than edge index, so they follow their wall when
        // the vertices are rebuilt. If two edges share a role, the later one wins.
        var savedSurfaces = new Dictionary<string, (double Refl, AbsorbentMaterial Mat, double ThicknessCm)>();
        for (int i = 0; i < RoomGain.Polygon.Vertices.Count; i++)
            savedSurfaces[RoomEdgeRole(i)] = RoomGain.Polygon.EdgeSurface(i);
        // The new rectangle grows from the old bounding box's minimum corner. For example, origin
        // (100, 50) with w 400 and l 300 gives corners (100, 50), (500, 50), (500, 350), (100,
        // 350).
        var (originX, _, originY, _) = RoomGain.Polygon.BoundingBoxCm();
        RoomGain.Polygon.Vertices = new List<PolygonVertexCm>
        {
            new(originX,     originY),
            new(originX + w, originY),
            new(originX + w, originY + l),
            new(originX,     originY + l)
        };
        // Runs before the per-edge lists are written at indexes 0–3.
        RoomGain.Polygon.SyncEdgeCount();
        // The roles follow the vertex order above: edge 0 runs along +X at the origin, then right,
        // back and left.
        string[] roles = { "front", "right", "back", "left" };
        for (int i = 0; i < 4; i++)
        {
            if (savedSurfaces.TryGetValue(roles[i], out var s))
            {
                RoomGain.Polygon.WallReflectivityPercent[i] = s.Refl;
                RoomGain.Polygon.WallMaterial[i] = s.Mat;
                RoomGain.Polygon.WallThicknessCm[i] = s.ThicknessCm;
            }
        }
        // The width and length fields are kept equal to the polygon's extent.
        RoomGain.RoomWidthCm = w;
        RoomGain.RoomLengthCm = l;
        // Re-clamps placements after the outline changes.
        ClampEveryoneIntoFootprint();
    }

    /// <summary>The role ("front"/"right"/"back"/"left") of footprint edge <paramref name="index"/>.</summary>
    private string RoomEdgeRole(int index) => CurrentRoom.EdgeRole(index);

    /// <summary>Recalculates after a room-placement parameter changed, debounced by
    /// RoomCalculationDebounceMs.</summary>
    private void OnRoomPlacementParameterChanged()
        => RunCalculateAsync(true, RoomCalculationDebounceMs);

    /// <summary>
    /// Builds the profile for the currently selected project.
    /// </summary>
    private DirectivityProfile BuildDirectivityProfile() => BuildDirectivityProfile(CurrentProject);

    /// <summary>Builds the directivity profile of a design: woofer Sd and baffle width, a usable
    /// measured directivity if present, and the cone areas and crossover points of the active
    /// two- or three-way crossover.</summary>
    private static DirectivityProfile BuildDirectivityProfile(SpeakerProject design)
    {
        var profile = new DirectivityProfile { WooferSdCm2 = design.Driver.Sd, BaffleWidthCm = design.Enclosure.BaffleWidthCm };
        var measured = design.MeasuredDirectivity;
        // Measured directivity is kept only when it reports itself usable; otherwise the profile
        // carries none.
        profile.Measured = measured is { IsUsable: true } ? measured : null;
        // When both crossovers are enabled, the three-way one wins and sets both crossover points.
        if (design.ThreeWayCrossover.Enabled)
        {
            profile.MidrangeSdCm2 = DirectivityProfile.ResolveConeSdCm2(
                design.Midrange.Sd,
                design.Midrange.SizeIn,
                52.0);
            profile.TweeterSdCm2 = DirectivityProfile.ResolveTweeterSdCm2(design.Tweeter.Sd, design.Tweeter.SizeIn);
            profile.LowerCrossoverHz = design.ThreeWayCrossover.LowMidFrequencyHz;
            profile.UpperCrossoverHz = design.ThreeWayCrossover.MidHighFrequencyHz;
            profile.CrossoverOrder = design.ThreeWayCrossover.Order;
        }
        else if (design.TwoWayCrossover.Enabled)
        {
            profile.TweeterSdCm2 = DirectivityProfile.ResolveTweeterSdCm2(design.Tweeter.Sd, design.Tweeter.SizeIn);
            profile.LowerCrossoverHz = design.TwoWayCrossover.FrequencyHz;
            profile.CrossoverOrder = design.TwoWayCrossover.Order;
        }

        // With neither crossover enabled, the profile holds only woofer Sd, baffle width and any
        // usable measurement.
        return profile;
    }

    // --- Footprint (polygon) editing ---------------------------------------------------------

    /// <summary>Turns the footprint into a rectangle of its current bounding-box dimensions. A
    /// rectangular footprint keeps each edge's surface by role; any other shape takes the first
    /// edge's surface for all four walls.</summary>
    private void SeedRoomFootprintRectangleFromCurrentDims()
    {
        // Sides are at least MinPolygonEdgeLengthCm, so a collapsed outline still yields a valid
        // rectangle.
        var (minX, maxX, minY, maxY) = RoomGain.Polygon.BoundingBoxCm();
        double w = Math.Max(maxX - minX, MinPolygonEdgeLengthCm), l = Math.Max(maxY - minY, MinPolygonEdgeLengthCm);
        // An existing rectangle keeps its origin and its per-role surfaces through the resize.
        if (FootprintIsRectangle)
        {
            ResizeRectangularFootprint(w, l);
            return;
        }
        // Non-rectangle footprint: keep the first edge's own surface, replace
        // the outline with a straight rectangle.
        var (refl, mat, thk) = RoomGain.Polygon.EdgeSurface(0);
        // Unlike the rectangle path, the new outline starts at (0, 0) instead of the old
        // bounding-box corner.
        RoomGain.Polygon.Vertices = new List<PolygonVertexCm>
        {
            new(0, 0),
            new(w, 0),
            new(w, l),
            new(0, l)
        };
        // The per-edge lists are replaced with four entries each, all holding edge 0's surface.
        RoomGain.Polygon.WallReflectivityPercent = new List<double> { refl, refl, refl, refl };
        RoomGain.Polygon.WallMaterial = new List<AbsorbentMaterial> { mat, mat, mat, mat };
        RoomGain.Polygon.WallThicknessCm = new List<double> { thk, thk, thk, thk };
        RoomGain.RoomWidthCm = w;
        RoomGain.RoomLengthCm = l;
        ClampEveryoneIntoFootprint();
    }

    /// <summary>Converts rooms from a legacy payload into a rectangular polygon footprint that
    /// carries the per-wall surfaces; otherwise keeps the edge lists in step with the vertices.</summary>
    private void MigrateRoomsToFootprint(bool fromLegacyPayload)
    {
        // Rooms with no gain config are skipped. The others get a polygon if they have none.
        foreach (RoomSetup? room in Rooms)
        {
            RoomGainConfig? gain = room?.RoomGain;
            if (gain is null) continue;

            gain.Polygon ??= new PolygonRoomFootprint();

            // A legacy room that was not already a polygon gets a width-by-length rectangle, and
            // its front/right/back/left wall settings become edges 0–3 in that order.
            if (fromLegacyPayload && !gain.LegacyWasPolygon)
            {
                PolygonRoomFootprint polygon = gain.Polygon;
                // With no placement config, default wall values are used but the new config is not
                // stored on the room.
                RoomAdvancedPlacementConfig placement = room!.Placement ?? new RoomAdvancedPlacementConfig();
                double width = Math.Max(gain.RoomWidthCm, MinPolygonEdgeLengthCm);
                double length = Math.Max(gain.RoomLengthCm, MinPolygonEdgeLengthCm);
                polygon.Vertices = new List<PolygonVertexCm>
                {
                    new(0, 0), new(width, 0), new(width, length), new(0, length)
                };
                polygon.WallReflectivityPercent = new List<double>
                {
                    placement.FrontWallReflectivityPercent, placement.RightWallReflectivityPercent,
                    placement.BackWallReflectivityPercent, placement.LeftWallReflectivityPercent
                };
                polygon.WallMaterial = new List<AbsorbentMaterial>
                {
                    placement.FrontWallMaterial, placement.RightWallMaterial,
                    placement.BackWallMaterial, placement.LeftWallMaterial
                };
                polygon.WallThicknessCm = new List<double>
                {
                    placement.FrontWallThicknessCm, placement.RightWallThicknessCm,
                    placement.BackWallThicknessCm, placement.LeftWallThicknessCm
                };
            }
            else
            {
                // Non-legacy rooms, and legacy rooms that were already polygons, keep their
                // vertices and only have their edge lists synced.
                gain.Polygon.SyncEdgeCount();
            }
        }
    }

    /// <summary>
    /// Pushes the right-angle snap setting to the footprint canvas without waiting for the call.
    /// </summary>
    private void OnRoomFootprintSnapChanged()
        => JS.InvokeVoidAsync("roomFootprintInterop.setSnap", "room-footprint-canvas", RoomFootprintSnapToRightAngles);

    /// <summary>Replaces the footprint with a preset L-shaped room.</summary>
    private void ResetRoomFootprintToLShape()
    {
        // A 500 × 450 cm outline with a 200 × 150 cm notch cut from the corner at (500, 450),
        // giving six edges.
        RoomGain.Polygon.Vertices = new List<PolygonVertexCm>
        {
            new(0, 0), new(500, 0), new(500, 300), new(300, 300), new(300, 450), new(0, 450)
        };
        // Six vertices replace the old ones, so the edge lists are synced to six entries before
        // the recalculation.
        RoomGain.Polygon.SyncEdgeCount();
        // Touch runs before the debounced room recalculation is requested.
        Touch();
        OnRoomPlacementParameterChanged();
    }

    /// <summary>Re-centres the footprint Canvas view without changing the footprint.</summary>
    private void ResetRoomFootprintView()
        => JS.InvokeVoidAsync("roomFootprintInterop.resetView", "room-footprint-canvas");

    /// <summary>Reset to a rectangle of the current bounding-box dimensions.</summary>
    private void ResetRoomFootprintToRectangle()
    {
        // Syncs the edge count again after seeding, then triggers the same debounced room
        // recalculation as the L-shape preset.
        SeedRoomFootprintRectangleFromCurrentDims();
        RoomGain.Polygon.SyncEdgeCount();
        Touch();
        OnRoomPlacementParameterChanged();
    }
}
