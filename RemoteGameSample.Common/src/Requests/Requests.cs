using System;
using Jalmevia.RemoteGaming;

namespace RemoteGameSample.Common.Requests
{
    [Serializable]
    public sealed class JoinMapRequest : RemoteGameRequest
    {
        public JoinMapRequest(int index, string name)
        {
            Index = index;
            Name = name;
        }

        public int Index { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A part of a file, from the server; a null Buffer ends the file.
    /// </summary>
    [Serializable]
    public sealed class FilePartRequest : RemoteGameRequest
    {
        public CommonFileTransfer FileTransfer { get; set; }

        public byte[] Buffer { get; set; }
    }

    /// <summary>
    /// Leaves the race; unconfirmed, the server asks first.
    /// </summary>
    [Serializable]
    public sealed class GoToFirstScreenRequest : RemoteGameRequest
    {
        public bool Confirmed { get; set; }
    }

    [Serializable]
    public sealed class StartRequest : RemoteGameRequest
    {
    }

    [Serializable]
    public sealed class PauseRequest : RemoteGameRequest
    {
    }
}
