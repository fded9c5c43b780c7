using System;
using System.Threading;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;

namespace RemoteGameSample.Server
{
    public static class Program
    {
        /// <summary>
        /// Listens on the port given as the first argument, or on Settings.DefaultPort.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = (args.Length > 0) ? int.Parse(args[0]) : Settings.DefaultPort;
            using (Start(port))
            {
                Console.WriteLine("RaceRoom server listening on port " + port + ".");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Each player who connects starts in a start room of their own.
        /// </summary>
        internal static IDisposable Start(int port)
        {
            return new RemoteGameListener<ServerParticipant>(port, participant => new StartRoom().Start(participant), typeof(CommonPlayerCar).Assembly);
        }
    }
}
