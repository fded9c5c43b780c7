using System;
using System.Windows;
using Jalmevia.RemoteGaming;

namespace RemoteGameSample.Common
{
    [Flags]
    public enum PlayerKeys
    {
        None = 0,
        Up = 1,
        Down = 2,
        Left = 4,
        Right = 8,
        Shoot = 16
    }

    public abstract class CommonPlayerCar : RemoteGameComponent
    {
        public abstract Point Position { get; set; }

        /// <summary>
        /// The heading in degrees, clockwise from the right.
        /// </summary>
        public abstract double Angle { get; set; }

        /// <summary>
        /// The keys the player holds; set by the owner's client.
        /// </summary>
        public abstract PlayerKeys Keys { get; set; }

        /// <summary>
        /// 0 until the car crosses the finish line.
        /// </summary>
        public abstract int Ranking { get; set; }

        public abstract int CarIndex { get; set; }

        /// <summary>
        /// The ClientId of the owner's client.
        /// </summary>
        public abstract long OwnerId { get; set; }
    }

    public abstract class CommonShot : RemoteGameComponent
    {
        public abstract Point Position { get; set; }
    }
}
