using System;
using Jalmevia.RemoteGaming;

namespace RemoteGameSample.Common
{
    /// <summary>
    /// A file the server sends in FilePartRequests.
    /// </summary>
    public abstract class CommonFileTransfer : RemoteGameComponent
    {
        public abstract FileInformation Information { get; set; }
    }

    [Serializable]
    public sealed class FileInformation
    {
        public FileInformation(string name, long length, DateTime modificationDateTime)
        {
            Name = name;
            Length = length;
            ModificationDateTime = modificationDateTime;
        }

        /// <summary>
        /// The path relative to the client's current directory.
        /// </summary>
        public string Name { get; private set; }

        public long Length { get; private set; }

        public DateTime ModificationDateTime { get; private set; }
    }
}
