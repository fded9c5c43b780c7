/*
 * Test fixtures for a remote gaming library: abstract component types, a serializable request and
 * a TestServer helper. TestServer takes a free loopback port when constructed and starts a
 * listener that queues each accepted participant in Participants. Connect then starts a client on
 * that port and takes the next queued participant. The static helpers start a room that runs
 * without end, find a free port and poll a condition with a ten-second limit, and the assembly
 * attribute runs tests one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteGameSample.Tests
{
    public abstract class TestComponent : RemoteGameComponent
    {
        public abstract int Value { get; set; }
    }

    // The client assembly's implementation of TestComponent.
    public abstract class ClientTestComponent : TestComponent
    {
    }

    public abstract class Ambiguous : RemoteGameComponent
    {
    }

    public abstract class AmbiguousA : Ambiguous
    {
    }

    public abstract class AmbiguousB : Ambiguous
    {
    }

    [Serializable]
    public sealed class TestRequest : RemoteGameRequest
    {
        public int Value;
    }

    /// <summary>
    /// A listener of the library on a free loopback port, whose participants wait in Participants.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Port is set by the time the
        /// listener is created with it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly BlockingCollection<RemoteGameParticipant> Participants = new BlockingCollection<RemoteGameParticipant>();
        private readonly RemoteGameListener<RemoteGameParticipant> _listener;

        public TestServer()
        {
            // Passing Participants.Add as the callback means every participant the listener
            // accepts lands in the queue that Connect reads from.
            _listener = new RemoteGameListener<RemoteGameParticipant>(Port, Participants.Add, typeof(TestComponent).Assembly, typeof(CommonPlayerCar).Assembly);
        }

        public RemoteGameClient Connect(out RemoteGameParticipant participant)
        {
            var client = new RemoteGameClient(typeof(TestComponent).Assembly);
            client.Start("localhost", Port);
            // Waits up to 10000 ms and fails the test if no participant arrives; the queue hands
            // back the oldest participant not yet taken.
            Assert.True(Participants.TryTake(out participant, 10000));
            return client;
        }

        public static RemoteGameRoom StartRoom()
        {
            var room = new RemoteGameRoom();
            var animation = new AnimationsAnimation();
            animation.Add(Forever());
            // Forever yields true on every step and never finishes.
            room.Start(10, animation);
            return room;
        }

        private static IEnumerator<bool> Forever()
        {
            while (true)
                yield return true;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 asks the OS for any free port, read here before Stop releases it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // The assert throws once ten seconds pass, ending the loop with a failure.
                Assert.True(stopwatch.ElapsedMilliseconds < 10000, "Timed out.");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Clients returned by Connect are not disposed here; callers own them.
            _listener.Dispose();
        }
    }
}
