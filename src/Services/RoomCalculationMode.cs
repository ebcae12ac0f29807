namespace SpeakerBoxDesigner.Services;

/// <summary>
/// How much of the room calculation is performed.
/// </summary>
public enum RoomCalculationMode
{
    /// <summary>
    /// None is value 0, so an unset mode performs no room calculation.
    /// </summary>
    None,
    Simple,
    Full
}
