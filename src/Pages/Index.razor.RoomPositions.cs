/*
 * Keeps speaker, listener and room-footprint geometry on the Index page consistent when values
 * arrive from form fields or from JavaScript callbacks on the top and side views. Most entry
 * points first validate or range-limit their input and write it to Placement, AdvancedPlacement or
 * RoomGain. They then pull x/y back into the footprint polygon and z under the room height while
 * RoomGain.Enabled is set, and finish with Touch, OnRoomPlacementParameterChanged and
 * StateHasChanged. Clamping runs after the write, so the stored value is always the clamped one.
 * Footprint edits re-clamp every positioned item, because a changed polygon can leave speakers or
 * the listener outside it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    /// <summary>
    /// With room modelling off this does nothing, so x/y may lie outside the polygon. Otherwise it
    /// stores the point ClampPointInsideCm returns, rounded with Math.Round's default to-even rule
    /// (12.5 becomes 12, 13.5 becomes 14).
    /// </summary>
    private void ClampSpeakerIntoFootprint()
    {
        if (!RoomGain.Enabled)
        {
            return;
        }

        var (ux, uy) = RoomGain.Polygon.ClampPointInsideCm(Placement.SpeakerXCm, Placement.SpeakerYCm);
        Placement.SpeakerXCm = Math.Round(ux);
        Placement.SpeakerYCm = Math.Round(uy);
    }

    /// <summary>
    /// Same as the speaker 1 clamp, but for the speaker 2 coordinates.
    /// </summary>
    private void ClampSpeaker2IntoFootprint()
    {
        if (!RoomGain.Enabled)
        {
            return;
        }

        var (ux, uy) = RoomGain.Polygon.ClampPointInsideCm(Placement.SpeakerX2Cm, Placement.SpeakerY2Cm);
        Placement.SpeakerX2Cm = Math.Round(ux);
        Placement.SpeakerY2Cm = Math.Round(uy);
    }

    /// <summary>
    /// Same clamp applied to the listener, whose coordinates live in AdvancedPlacement rather than
    /// Placement.
    /// </summary>
    private void ClampListenerIntoFootprint()
    {
        if (!RoomGain.Enabled)
        {
            return;
        }

        var (ux, uy) = RoomGain.Polygon.ClampPointInsideCm(AdvancedPlacement.ListenerXCm, AdvancedPlacement.ListenerYCm);
        AdvancedPlacement.ListenerXCm = Math.Round(ux);
        AdvancedPlacement.ListenerYCm = Math.Round(uy);
    }

    /// <summary>
    /// Handles table edits for speakers 2 to 4, with axis 'x', 'y' or 'z'. Text that does not parse
    /// as an invariant-culture number, or parses to NaN or infinity, only triggers a re-render and
    /// stores nothing.
    /// </summary>
    private void OnExtraSpeakerCoordChanged(int oneBasedIndex, char axis, ChangeEventArgs e)
    {
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
        {
            StateHasChanged();
            return;
        }

        // With the room enabled and a height of 250, an entered z of 300 becomes 250; with the
        // room off it stays 300. Any axis below zero becomes 0, and x/y get their footprint clamp
        // further down.
        parsed = axis == 'z'
            ? (RoomGain.Enabled ? Math.Clamp(parsed, 0.0, Math.Max(RoomGain.RoomHeightCm, 1.0)) : Math.Max(0.0, parsed))
            : Math.Max(0.0, parsed);

        // Speaker 1, indexes above 4 and unknown axes return here, before Touch, so nothing is
        // marked as changed.
        switch (oneBasedIndex)
        {
            case 2:
                if (axis == 'x') Placement.SpeakerX2Cm = parsed;
                else if (axis == 'y') Placement.SpeakerY2Cm = parsed;
                else if (axis == 'z') Placement.SpeakerZ2Cm = parsed;
                else return;
                break;
            case 3:
                if (axis == 'x') Placement.SpeakerX3Cm = parsed;
                else if (axis == 'y') Placement.SpeakerY3Cm = parsed;
                else if (axis == 'z') Placement.SpeakerZ3Cm = parsed;
                else return;
                break;
            case 4:
                if (axis == 'x') Placement.SpeakerX4Cm = parsed;
                else if (axis == 'y') Placement.SpeakerY4Cm = parsed;
                else if (axis == 'z') Placement.SpeakerZ4Cm = parsed;
                else return;
                break;
            default:
                return;
        }

        if (axis != 'z')
        {
            // Keep the table (x/y) consistent with the top-view markers, same as nudging speaker 1/2/listener on the marker.
            ClampExtraSpeakerIntoFootprint(oneBasedIndex);
        }

        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Speakers 2 to 4 are all clamped whatever ModelledSpeakerCount says, so unused slots also
    /// stay inside the footprint.
    /// </summary>
    private void ClampEveryoneIntoFootprint()
    {
        ClampSpeakerIntoFootprint();
        for (var i = 2; i <= 4; i++)
        {
            ClampExtraSpeakerIntoFootprint(i);
        }

        ClampListenerIntoFootprint();
    }

    /// <summary>
    /// Reads the speaker's current x/y through SpeakerPositionCm; an index outside 2 to 4 is
    /// clamped but never written back.
    /// </summary>
    private void ClampExtraSpeakerIntoFootprint(int oneBasedIndex)
    {
        if (!RoomGain.Enabled)
        {
            return;
        }

        var (xCm, yCm, _) = Placement.SpeakerPositionCm(oneBasedIndex);
        var (ux, uy) = RoomGain.Polygon.ClampPointInsideCm(xCm, yCm);
        switch (oneBasedIndex)
        {
            case 2:
                Placement.SpeakerX2Cm = Math.Round(ux);
                Placement.SpeakerY2Cm = Math.Round(uy);
                break;
            case 3:
                Placement.SpeakerX3Cm = Math.Round(ux);
                Placement.SpeakerY3Cm = Math.Round(uy);
                break;
            case 4:
                Placement.SpeakerX4Cm = Math.Round(ux);
                Placement.SpeakerY4Cm = Math.Round(uy);
                break;
        }
    }

    private int ModelledSpeakerCount => CurrentRoom.ModelledSpeakerCount();

    /// <summary>
    /// Unlike the JS callbacks, these field handlers call neither Touch nor StateHasChanged.
    /// </summary>
    private void OnSpeakerPositionChanged()
    {
        ClampSpeakerIntoFootprint();
        OnRoomPlacementParameterChanged();
    }

    private void OnSpeaker2PositionChanged()
    {
        ClampSpeaker2IntoFootprint();
        OnRoomPlacementParameterChanged();
    }

    private void OnListenerPositionChanged()
    {
        ClampListenerIntoFootprint();
        OnRoomPlacementParameterChanged();
    }

    /// <summary>
    /// The field is in metres and the polygon in centimetres, so "2.5" is tried as 250 cm. On a
    /// parse or geometry failure PolygonEdgeLengthFixups is incremented and the page re-renders,
    /// leaving the vertices unchanged.
    /// </summary>
    private void OnPolygonEdgeLengthChanged(int edgeIndex, ChangeEventArgs e)
    {
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var newLengthM)
            || !TrySetPolygonEdgeLength(edgeIndex, newLengthM * 100.0))
        {
            PolygonEdgeLengthFixups++;
            StateHasChanged();
            return;
        }

        RoomGain.Polygon.SyncEdgeCount();

        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    // Moves the edge's end vertex along the edge direction, together with the following vertices that are
    // joined by edges perpendicular to it; every other vertex stays put.
    private bool TrySetPolygonEdgeLength(int edgeIndex, double newLengthCm)
    {
        // Needs a real polygon, an existing edge index and a finite length of at least
        // MinPolygonEdgeLengthCm.
        var vertices = RoomGain.Polygon.Vertices;
        var n = vertices.Count;
        if (n < 3 || edgeIndex < 0 || edgeIndex >= n || !double.IsFinite(newLengthCm) || newLengthCm < MinPolygonEdgeLengthCm)
        {
            return false;
        }

        var aVertex = vertices[edgeIndex];
        var bVertex = vertices[(edgeIndex + 1) % n];
        var dx = bVertex.XCm - aVertex.XCm;
        var dy = bVertex.YCm - aVertex.YCm;
        var currentLength = Math.Sqrt((dx * dx) + (dy * dy));
        // A zero-length edge has no direction to stretch along.
        if (currentLength < 1e-6)
        {
            return false;
        }

        // The edge becomes a unit vector, and every moved vertex shifts by it times the length
        // change. An edge from (0,0) to (400,0) set to 500 gives the delta (100,0).
        dx /= currentLength;
        dy /= currentLength;
        var deltaX = dx * (newLengthCm - currentLength);
        var deltaY = dy * (newLengthCm - currentLength);

        // Starting at the edge's end vertex, the walk keeps adding the next vertex while the
        // following edge is perpendicular, with |cos| at most 0.01. It stops before the edge's own
        // start vertex, on a revisit, or after n-1 steps. For the rectangle
        // (0,0),(400,0),(400,300),(0,300) with edge 0 set to 500: vertex 1 is added, edge 1→2 is
        // vertical so vertex 2 is added, and edge 2→3 is parallel, so the walk stops.
        var moving = new HashSet<int>();
        var collinearEnd = (edgeIndex + 1) % n;
        for (var guard = 0; guard < n - 1; guard++)
        {
            if (collinearEnd == edgeIndex || !moving.Add(collinearEnd))
            {
                break;
            }

            var nextEnd = (collinearEnd + 1) % n;
            if (nextEnd == edgeIndex)
            {
                break;
            }

            var ndx = vertices[nextEnd].XCm - vertices[collinearEnd].XCm;
            var ndy = vertices[nextEnd].YCm - vertices[collinearEnd].YCm;
            var nextLength = Math.Sqrt((ndx * ndx) + (ndy * ndy));
            if (nextLength < 1e-6 || Math.Abs(((ndx / nextLength * dx) + (ndy / nextLength * dy))) > 0.01)
            {
                break;
            }

            collinearEnd = nextEnd;
        }

        // Continuing the example, vertices 1 and 2 become (500,0) and (500,300), and the rectangle
        // is now 500 by 300.
        var updated = new List<PolygonVertexCm>(n);
        for (var i = 0; i < n; i++)
        {
            if (!moving.Contains(i))
            {
                updated.Add(vertices[i]);
                continue;
            }

            var x = Math.Round(vertices[i].XCm + deltaX);
            var y = Math.Round(vertices[i].YCm + deltaY);
            // If any moved vertex rounds to a point outside 0..MaxRoomFootprintCoordinateCm, the
            // whole edit is rejected. The polygon is untouched because the new list is only
            // assigned at the end.
            if (x < 0 || y < 0 || x > MaxRoomFootprintCoordinateCm || y > MaxRoomFootprintCoordinateCm)
            {
                return false;
            }

            updated.Add(new PolygonVertexCm(x, y));
        }

        RoomGain.Polygon.Vertices = updated;
        return true;
    }

    /// <summary>
    /// Called from JavaScript when the side view's ceiling is dragged. The height is rounded and
    /// limited to 50..MaxRoomFootprintCoordinateCm and is stored even with the room disabled; only
    /// the follow-up height clamp depends on Enabled.
    /// </summary>
    [JSInvokable]
    public void OnSideViewHeightChanged(double heightCm)
    {
        if (!double.IsFinite(heightCm))
        {
            return;
        }

        RoomGain.RoomHeightCm = Math.Clamp(Math.Round(heightCm), 50.0, MaxRoomFootprintCoordinateCm);
        ClampHeightsIntoRoom();
        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Covers every z value, including the midrange and tweeter heights. The ceiling used is at
    /// least 1 cm, so a zero height still gives a valid Math.Clamp range.
    /// </summary>
    private void ClampHeightsIntoRoom()
    {
        if (!RoomGain.Enabled)
        {
            return;
        }

        var height = Math.Max(RoomGain.RoomHeightCm, 1);
        Placement.SpeakerZCm = Math.Clamp(Placement.SpeakerZCm, 0, height);
        Placement.SpeakerZ2Cm = Math.Clamp(Placement.SpeakerZ2Cm, 0, height);
        Placement.SpeakerZ3Cm = Math.Clamp(Placement.SpeakerZ3Cm, 0, height);
        Placement.SpeakerZ4Cm = Math.Clamp(Placement.SpeakerZ4Cm, 0, height);
        AdvancedPlacement.ListenerZCm = Math.Clamp(AdvancedPlacement.ListenerZCm, 0, height);
        Placement.MidrangeZCm = Math.Clamp(Placement.MidrangeZCm, 0, height);
        Placement.TweeterZCm = Math.Clamp(Placement.TweeterZCm, 0, height);
    }

    private void OnHeightFieldChanged()
    {
        ClampHeightsIntoRoom();
        OnRoomPlacementParameterChanged();
    }

    private void OnRoomHeightChanged()
    {
        ClampHeightsIntoRoom();
        OnRoomPlacementParameterChanged();
    }

    /// <summary>
    /// Unlike ClampHeightsIntoRoom, this clamps z to the room height even when the room is
    /// disabled. An unrecognised marker name returns without marking anything as changed.
    /// </summary>
    [JSInvokable]
    public void OnSideViewMarkerHeightChanged(string which, double zCm)
    {
        if (!double.IsFinite(zCm))
        {
            return;
        }

        var height = Math.Max(RoomGain.RoomHeightCm, 1);
        zCm = Math.Clamp(Math.Round(zCm), 0.0, height);
        switch (which)
        {
            case "speaker":
                Placement.SpeakerZCm = zCm;
                break;
            case "speaker2":
                Placement.SpeakerZ2Cm = zCm;
                break;
            case "speaker3":
                Placement.SpeakerZ3Cm = zCm;
                break;
            case "speaker4":
                Placement.SpeakerZ4Cm = zCm;
                break;
            case "listener":
                AdvancedPlacement.ListenerZCm = zCm;
                break;
            default:
                return;
        }

        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Coordinates are first limited to the canvas range and then clamped into the footprint. With
    /// the room disabled they are stored unrounded; with it enabled the footprint clamp rounds them
    /// to whole centimetres.
    /// </summary>
    [JSInvokable]
    public void OnPolygonMarkerMoved(string which, double xCm, double yCm)
    {
        if (!double.IsFinite(xCm) || !double.IsFinite(yCm))
        {
            return;
        }

        var ux = Math.Clamp(xCm, 0.0, MaxRoomFootprintCoordinateCm);
        var uy = Math.Clamp(yCm, 0.0, MaxRoomFootprintCoordinateCm);
        switch (which)
        {
            case "speaker":
                Placement.SpeakerXCm = ux;
                Placement.SpeakerYCm = uy;
                ClampSpeakerIntoFootprint();
                break;
            case "speaker2":
                Placement.SpeakerX2Cm = ux;
                Placement.SpeakerY2Cm = uy;
                ClampSpeaker2IntoFootprint();
                break;
            case "speaker3":
                Placement.SpeakerX3Cm = ux;
                Placement.SpeakerY3Cm = uy;
                ClampExtraSpeakerIntoFootprint(3);
                break;
            case "speaker4":
                Placement.SpeakerX4Cm = ux;
                Placement.SpeakerY4Cm = uy;
                ClampExtraSpeakerIntoFootprint(4);
                break;
            case "listener":
                AdvancedPlacement.ListenerXCm = ux;
                AdvancedPlacement.ListenerYCm = uy;
                ClampListenerIntoFootprint();
                break;
            default:
                return;
        }

        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Runs after a footprint edit made on the page, so stored positions follow the new shape.
    /// </summary>
    private void OnRoomFootprintEdited()
    {
        RoomGain.Polygon.SyncEdgeCount();
        ClampEveryoneIntoFootprint();
        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// Receives the dragged polygon as a JSON array of objects with x and y fields. Malformed JSON,
    /// a null result or fewer than three points leave the room unchanged. Each point is limited to
    /// 0..MaxRoomFootprintCoordinateCm before the polygon is replaced.
    /// </summary>
    [JSInvokable]
    public void OnPolygonVerticesChanged(string verticesJson)
    {
        List<RoomFootprintPointDto>? vertices;
        try
        {
            vertices = JsonSerializer.Deserialize<List<RoomFootprintPointDto>>(verticesJson);
        }
        catch (JsonException)
        {
            return;
        }

        if (vertices is null || vertices.Count < 3)
        {
            return;
        }

        RoomGain.Polygon.ReplaceVertices(
            vertices.Select(p => new PolygonVertexCm(
                Math.Clamp(p.x, 0.0, MaxRoomFootprintCoordinateCm),
                Math.Clamp(p.y, 0.0, MaxRoomFootprintCoordinateCm)))
            .ToList());
        ClampEveryoneIntoFootprint();
        Touch();
        OnRoomPlacementParameterChanged();
        StateHasChanged();
    }

    /// <summary>
    /// These forward straight to Variation's per-surface flags and distances, with no range check
    /// and no change notification.
    /// </summary>
    private bool RoomSensitivityBackEnabled { get => Variation.BackEnabled; set => Variation.BackEnabled = value; }
    private double RoomSensitivityBackDistanceCm { get => Variation.BackDistanceCm; set => Variation.BackDistanceCm = value; }
    private bool RoomSensitivityFrontEnabled { get => Variation.FrontEnabled; set => Variation.FrontEnabled = value; }
    private double RoomSensitivityFrontDistanceCm { get => Variation.FrontDistanceCm; set => Variation.FrontDistanceCm = value; }
    private bool RoomSensitivityLeftEnabled { get => Variation.LeftEnabled; set => Variation.LeftEnabled = value; }
    private double RoomSensitivityLeftDistanceCm { get => Variation.LeftDistanceCm; set => Variation.LeftDistanceCm = value; }
    private bool RoomSensitivityRightEnabled { get => Variation.RightEnabled; set => Variation.RightEnabled = value; }
    private double RoomSensitivityRightDistanceCm { get => Variation.RightDistanceCm; set => Variation.RightDistanceCm = value; }
    private bool RoomSensitivityAboveEnabled { get => Variation.AboveEnabled; set => Variation.AboveEnabled = value; }
    private double RoomSensitivityAboveDistanceCm { get => Variation.AboveDistanceCm; set => Variation.AboveDistanceCm = value; }
    private bool RoomSensitivityBelowEnabled { get => Variation.BelowEnabled; set => Variation.BelowEnabled = value; }
    private double RoomSensitivityBelowDistanceCm { get => Variation.BelowDistanceCm; set => Variation.BelowDistanceCm = value; }

    /// <summary>
    /// The current room comes first, followed by the compared candidates with their own indexes.
    /// The source index is clamped, so a CurrentRoomIndex of 5 with three rooms reports 2. Rooms
    /// must not be empty: the upper bound would be -1 and Math.Clamp throws.
    /// </summary>
    private List<(int SourceIndex, RoomSetup Room)> RoomsForResponse()
    {
        var rows = new List<(int SourceIndex, RoomSetup Room)>
        {
            (Math.Clamp(CurrentRoomIndex, 0, Rooms.Count - 1), CurrentRoom),
        };
        rows.AddRange(ComparedRoomCandidates().Select(c => (c.RoomIndex, c.Room)));
        return rows;
    }
}
