using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;

namespace RemoteGameSample.Server
{
    public sealed class ServerParticipant : RemoteGameParticipant
    {
        // The open "quit?" message of this player, so that a second request does not open another.
        internal CommonConfirmMessage _quitConfirm;
    }
}
