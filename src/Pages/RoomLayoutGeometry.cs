namespace SpeakerBoxDesigner.Pages;

/// <summary>Limits of the room layout the page edits.</summary>
internal static class RoomLayoutGeometry
{
    /// <summary>Speaker slots per room (RoomAdvancedPlacementConfig keeps four).</summary>
    public const int MaxSpeakerCount = 4;
}
