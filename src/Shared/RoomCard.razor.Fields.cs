/*
 * Declares per-instance state fields of the room card component, usable from its other partial
 * declarations.
 */
using Microsoft.AspNetCore.Components;

namespace SpeakerBoxDesigner.Shared
{
    public partial class RoomCard : CardBase<IRoomCardHost>
    {
        private string _directivityStatus = "";

        // -1 = no refusal.
        private int _cornerRemoveRefused = -1;
    }
}
