/*
 * Declares the Room card's callbacks into its host: change notices for room gain, placement,
 * heights, speaker and listener positions, footprint editing and reset commands, and an
 * asynchronous room-sensitivity run.
 */
using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// What the Room card needs back from <c>DesignProjectEditor</c>, while the Room card's markup
/// and framing state live on <c>RoomCard.razor</c> itself.
/// </summary>
public interface IRoomCardHost : ICardHost
{
    void OnRoomGainEnabledChanged();
    void OnRoomPlacementParameterChanged();
    void OnSlotCrossoverChanged();
    void OnRoomHeightChanged();
    void OnHeightFieldChanged();
    void OnSpeakerCountChanged();
    void OnSpeakerPositionChanged();
    void OnListenerPositionChanged();
    /// <summary>
    /// The speaker index is one-based and the axis is a single char, with the raw event left for
    /// the host to parse.
    /// </summary>
    void OnExtraSpeakerCoordChanged(int oneBasedIndex, char axis, ChangeEventArgs e);
    void OnRoomFootprintSnapChanged();
    void ResetRoomFootprintToLShape();
    void ResetRoomFootprintToRectangle();
    void ResetRoomFootprintView();
    void OnPolygonEdgeLengthChanged(int edgeIndex, ChangeEventArgs e);
    Task RunRoomSensitivityCalculator();

    bool RoomFootprintSnapToRightAngles { get; set; }
    double RoomRectangleWidthCm { get; set; }
    double RoomRectangleLengthCm { get; set; }
    int PolygonEdgeLengthFixups { get; }

    (double? MidZCm, double? TweeterZCm) DerivedWayHeightsCm(SpeakerProject design, RoomSetup? room = null);

    void OnRoomFootprintEdited();
}
