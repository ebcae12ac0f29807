using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// The center results panel: chart toggles, the frequency-range control, the smoothing select,
/// measurement import, operating power, export, the stats strip and the charts. The chart
/// JavaScript finds its work by element id, so those attributes (<c>id="roomResponseChart"</c>,
/// <c>data-save-chart</c>, <c>data-axis-chart</c>, …) must keep their names.
/// </summary>
public partial class ResultsCard : CardBase<IResultsCardHost>
{
    /// <summary>The current room, for the room-gain dependent labels and notes.</summary>
    [Parameter, EditorRequired] public RoomSetup Room { get; set; } = null!;
}
