namespace RemoteGameSample.Common
{
    public static class Settings
    {
        /// <summary>
        /// The port the server listens on when none is given, and the client's default.
        /// </summary>
        public const int DefaultPort = 8787;
    }
}
