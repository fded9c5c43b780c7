/*
 * Runs the map list for one player. Start puts the player in the room, publishes the map names and
 * waits for a JoinMapRequest. _JoinMap streams every file of the chosen map to the player and then
 * hands them to a race room, after which _WaitWhileIn ends and the room's only animation finishes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;
using RemoteGameSample.Common.Requests;

namespace RemoteGameSample.Server
{
    /// <summary>
    /// One player's map list. Joining a map sends its files, then moves the player to a race room;
    /// the room ends once its player has left.
    /// </summary>
    public sealed class StartRoom : RemoteGameRoom
    {
        private const int _PartSize = 8192;

        public void Start(RemoteGameParticipant participant)
        {
            participant.Room = this;
            var startScreen = CreateComponent<CommonStartScreen>();
            // Names are listed in Map's order, so an index in this list is also a Map.Get index.
            startScreen.MapNames = Enumerable.Range(0, Map.Count).Select(i => Map.Get(i).Name).ToArray();
            RegisterAction<JoinMapRequest>(_JoinMap);

            var animation = new AnimationsAnimation();
            animation.Add(_WaitWhileIn(participant));
            Start(25, animation);
        }

        private IEnumerator<bool> _WaitWhileIn(RemoteGameParticipant participant)
        {
            while (participant.Room == this)
                yield return true;
        }

        private object _JoinMap(RemoteGameParticipant participant, JoinMapRequest request)
        {
            // The list the player chose from must still be the server's.
            if ((request.Index < 0) || (request.Index >= Map.Count) || (Map.Get(request.Index).Name != request.Name))
                return null;

            var map = Map.Get(request.Index);
            foreach (var path in map.Files)
            {
                var file = new FileInfo(path);
                using (var transfer = participant.CreateComponent<CommonFileTransfer>(false))
                {
                    transfer.Information = new FileInformation(Path.Combine("Maps", map.Name, file.Name), file.Length, file.LastWriteTime);
                    using (var stream = file.OpenRead())
                    {
                        var buffer = new byte[_PartSize];
                        int count;
                        // Each part is at most 8192 bytes and is copied because the buffer is
                        // reused; e.g. 20000 bytes go as 8192, 8192 and 3616.
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            participant.Request(new FilePartRequest { FileTransfer = transfer, Buffer = buffer.Take(count).ToArray() });
                    }
                    // A part without a Buffer follows each file's data.
                    participant.Request(new FilePartRequest { FileTransfer = transfer });
                }
            }

            // The player joins the race only after every file's parts were requested.
            RaceRoom._AddParticipant(participant, request.Index);
            return null;
        }
    }
}
