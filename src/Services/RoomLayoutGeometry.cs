namespace SpeakerBoxDesigner.Services;

/// <summary>Limits of the room layout.</summary>
public static class RoomLayoutGeometry
{
    /// <summary>A room holds loudspeaker slots 1 to 4.</summary>
    public const int MaxSpeakerCount = 4;
}
