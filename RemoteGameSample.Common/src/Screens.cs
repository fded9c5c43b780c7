using Jalmevia.RemoteGaming;

namespace RemoteGameSample.Common
{
    /// <summary>
    /// The map list a player chooses from.
    /// </summary>
    public abstract class CommonStartScreen : RemoteGameComponent
    {
        public abstract string[] MapNames { get; set; }
    }

    /// <summary>
    /// Maps/MapName/Background.png, drawn below the cars.
    /// </summary>
    public abstract class CommonBackground : RemoteGameComponent
    {
        public abstract string MapName { get; set; }
    }

    /// <summary>
    /// Maps/MapName/Foreground.png, drawn above the cars.
    /// </summary>
    public abstract class CommonForeground : RemoteGameComponent
    {
        public abstract string MapName { get; set; }
    }

    public abstract class CommonWaitingScreen : RemoteGameComponent
    {
    }

    /// <summary>
    /// The countdown: the second shown, and its text size.
    /// </summary>
    public abstract class CommonTimeToStart : RemoteGameComponent
    {
        public abstract int Second { get; set; }

        public abstract int Size { get; set; }
    }

    public abstract class CommonPause : RemoteGameComponent
    {
    }

    public abstract class CommonResultScreen : RemoteGameComponent
    {
    }

    /// <summary>
    /// A question to one player; its client sets Result.
    /// </summary>
    public abstract class CommonConfirmMessage : RemoteGameComponent
    {
        public abstract string Text { get; set; }

        public abstract bool? Result { get; set; }
    }
}
