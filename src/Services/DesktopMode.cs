namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Whether the app runs inside the desktop window. The token guards the desktop endpoints; the
/// host page hands it to the page's script only when Enabled.
/// </summary>
public class DesktopMode
{
    public bool Enabled { get; set; }
    public string Token { get; init; } = "";
}
