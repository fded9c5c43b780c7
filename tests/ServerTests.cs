/*
 * These tests drive the server that Program.Start builds, each test on its own port, with
 * RemoteGameClients loaded from this assembly as players. Connect registers a file-part action,
 * starts the client and waits for the start screen. Join asks for a map and waits for this
 * client's own car, and StartRace adds the start request and the Up key and waits for movement.
 * xUnit creates a new instance for each test, so each test gets a fresh server and client list,
 * and Dispose starts any waiting races before closing everything. Some tests skip the network and
 * build a RaceRoom and PlayerCars directly, setting internal fields and stepping the animations by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Jalmevia.Extensions;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;
using RemoteGameSample.Common.Requests;
using RemoteGameSample.Server;
using Xunit;
using static RemoteGameSample.Tests.TestServer;

namespace RemoteGameSample.Tests
{
    /// <summary>
    /// The server as Program starts it, with players on RemoteGameClients.
    /// </summary>
    public sealed class ServerTests : IDisposable
    {
        private readonly int _port = FreePort();
        private readonly IDisposable _server;
        /// <summary>
        /// Clients are kept here so that Dispose can close each one, including those a test never
        /// disposes.
        /// </summary>
        private readonly List<RemoteGameClient> _clients = new List<RemoteGameClient>();

        public ServerTests()
        {
            _server = Program.Start(_port);
        }

        private RemoteGameClient Connect(Func<FilePartRequest, object> onFilePart = null)
        {
            var client = new RemoteGameClient(typeof(ServerTests).Assembly);
            _clients.Add(client);
            // The action is registered before Start, so file parts sent on joining always find
            // one. LibraryTests shows that a participant request with no action ends the client.
            // The default handler discards each part and returns null.
            client.RegisterAction(onFilePart ?? (part => null));
            client.Start("localhost", _port);
            // The start screen is the sign that the client is connected and on its first screen.
            WaitUntil(() => Get<CommonStartScreen>(client) != null);
            return client;
        }

        private static T Get<T>(RemoteGameClient client) where T : RemoteGameComponent
        {
            return client.GetComponents().OfType<T>().FirstOrDefault();
        }

        private static CommonPlayerCar[] Cars(RemoteGameClient client)
        {
            return client.GetComponents().OfType<CommonPlayerCar>().ToArray();
        }

        private static CommonPlayerCar Join(RemoteGameClient client, int index)
        {
            client.Request(new JoinMapRequest(index, Map.Get(index).Name));
            // A car owned by this client's id shows that the join finished, since other players'
            // cars may share the room.
            WaitUntil(() => Cars(client).Any(c => c.OwnerId == client.ClientId));
            return Cars(client).Single(c => c.OwnerId == client.ClientId);
        }

        private static CommonPlayerCar StartRace(RemoteGameClient client)
        {
            var car = Join(client, 0);
            client.Request(new StartRequest());
            car.Keys = PlayerKeys.Up;
            // X passing 50 under the Up key shows that the countdown is over and the car is
            // moving.
            WaitUntil(() => car.Position.X > 50);
            return car;
        }

        [Fact]
        public void StartScreenListsEveryMap()
        {
            Assert.Equal(new[] { "Circuit", "Meadow" }, Get<CommonStartScreen>(Connect()).MapNames);
        }

        [Fact]
        public void JoiningSendsTheMapFilesThenGivesACar()
        {
            var received = new Dictionary<string, long>();
            var ended = new List<FileInformation>();
            // A part with a null Buffer marks the end of a file. The other parts' lengths are
            // summed per file name so they can be compared with the file on disk.
            var client = Connect(part =>
            {
                var information = part.FileTransfer.Information;
                if (part.Buffer == null)
                    ended.Add(information);
                else
                    received[information.Name] = received.GetValueOrDefault(information.Name) + part.Buffer.Length;
                return null;
            });
            // Index 1 is Meadow, the second name in the start screen's list.
            Join(client, 1);

            Assert.Equal(new[] { "Background.png", "Foreground.png", "Map.txt" }, ended.Select(i => Path.GetFileName(i.Name)));
            foreach (var information in ended)
            {
                // The file name sent is relative to the application's base directory, so the same
                // file on disk gives the expected length and write time.
                var file = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, information.Name));
                Assert.Equal(Path.Combine("Maps", "Meadow", file.Name), information.Name);
                Assert.Equal(file.Length, information.Length);
                Assert.Equal(file.Length, received[information.Name]);
                Assert.Equal(file.LastWriteTime, information.ModificationDateTime);
            }
            Assert.Equal("Meadow", Get<CommonBackground>(client).MapName);
            Assert.Equal("Meadow", Get<CommonForeground>(client).MapName);
            // Once the car is given, no file-transfer component is expected to remain.
            Assert.Null(Get<CommonFileTransfer>(client));
        }

        [Fact]
        public void AFullOrStartedRaceSendsNewPlayersToANewRoom()
        {
            // All five players ask for map 0. The first four share one room (clients[0] sees 4
            // cars), and the fifth is alone with its own car.
            var clients = Enumerable.Range(0, 5).Select(i => Connect()).ToArray();
            foreach (var client in clients)
                Join(client, 0);
            WaitUntil(() => Cars(clients[0]).Length == 4);
            Assert.Single(Cars(clients[4]));

            clients[4].Request(new StartRequest());
            WaitUntil(() => Get<CommonTimeToStart>(clients[4]) != null);
            // The fifth player's race has started its countdown, so the late player is expected to
            // get a room of its own as well.
            var late = Connect();
            Join(late, 0);
            Assert.Single(Cars(late));
        }

        [Fact]
        public void StartRequestEndsTheWaitingScreenAndCountsDown()
        {
            var client = Connect();
            var seen = new List<Tuple<int, int>>();
            // A (Second, Size) pair is recorded on every Changed event while a countdown component
            // exists. Changes to other components record the same pair again, and Distinct removes
            // those repeats.
            client.Changed += (sender, e) =>
            {
                var timeToStart = Get<CommonTimeToStart>(client);
                if (timeToStart != null)
                    lock (seen)
                        seen.Add(Tuple.Create(timeToStart.Second, timeToStart.Size));
            };
            Join(client, 0);
            // Without a start request, the waiting screen stays and no countdown appears.
            Thread.Sleep(200);
            Assert.NotNull(Get<CommonWaitingScreen>(client));
            Assert.Empty(seen);

            client.Request(new StartRequest());
            WaitUntil(() => Get<CommonWaitingScreen>(client) == null);
            WaitUntil(() => Get<CommonTimeToStart>(client) == null);
            // For each of 3, 2 and 1, Size runs from 80 down to 2 in steps of 2, which is 40 pairs
            // per second and 120 in all. For example, (3, 80), (3, 78) … (3, 2) is followed by (2,
            // 80).
            var expected = new[] { 3, 2, 1 }.SelectMany(second => Enumerable.Range(1, 40).Reverse().Select(i => Tuple.Create(second, i * 2)));
            lock (seen)
                Assert.Equal(expected, seen.Distinct());
        }

        [Fact]
        public void TheOwnersKeysDriveTheCarOverTheFinishLineToTheResults()
        {
            // A car whose owner has left does not hold the results back.
            var leaving = Connect();
            Join(leaving, 0);
            var client = Connect();
            var car = StartRace(client);
            Assert.Equal(2, Cars(client).Length);
            // The leaving player's car never moves, and the test expects the race to end once this
            // car finishes.
            leaving.Dispose();
            WaitUntil(() => Get<CommonResultScreen>(client) != null);
            Assert.Equal(1, car.Ranking);
            Assert.True(car.Position.X >= 740);
        }

        [Fact]
        public void CarsThatMeetBounceAndShotsStopTheCarTheyHit()
        {
            // The room and cars are built directly, with no server or client, so fields can be set
            // and animations stepped one update at a time.
            var room = new RaceRoom { _map = Map.Get(0) };
            var car = room.CreateComponent<PlayerCar>();
            var otherCar = room.CreateComponent<PlayerCar>();

            car._speed = 8;
            // With the cars 30 apart there is no collision and the speed stays 8. At 10 apart, the
            // test expects 8 to become -4 and the car to move back from 100 to 90.
            PlayerCar._CheckAndApplyCollision(car, 8, new Point(100, 100), otherCar, 0, new Point(130, 100));
            Assert.Equal(8, car._speed);
            PlayerCar._CheckAndApplyCollision(car, 8, new Point(100, 100), otherCar, 0, new Point(110, 100));
            Assert.Equal(-4, car._speed);
            Assert.Equal(new Point(90, 100), car.Position);

            // The first shot leaves the map on the left; the second hits the other car.
            car.Position = new Point(100, 100);
            otherCar.Position = new Point(300, 100);
            otherCar._speed = 5;
            car.Keys = PlayerKeys.Shoot;
            // At 180 the shot heads left off the map, so otherCar keeps speed 5. At 0 it heads
            // towards otherCar at X 300, which should drop it to 0.
            foreach (var angle in new[] { 180.0, 0.0 })
            {
                car.Angle = angle;
                car._speed = 0;
                // Speed is reset to 0 and one step is taken with Shoot held. One animation update
                // should then produce exactly one shot.
                car.ControlledByPlayerAnimation.MoveNext();
                room._animations.Update();
                Assert.Single(room.GetComponents().OfType<CommonShot>());
                for (int i = 0; i < 30; i++)
                    room._animations.Update();
                Assert.Empty(room.GetComponents().OfType<CommonShot>());
                Assert.Equal((angle == 0) ? 0 : 5, otherCar._speed);
            }
        }

        [Fact]
        public void PauseFreezesTheRaceUntilTheSecondPause()
        {
            var client = Connect();
            var car = StartRace(client);
            // The first pause must freeze the car for 200 ms, and the second must let it move
            // again.
            client.Request(new PauseRequest());
            WaitUntil(() => Get<CommonPause>(client) != null);
            var position = car.Position;
            Thread.Sleep(200);
            Assert.Equal(position, car.Position);

            client.Request(new PauseRequest());
            WaitUntil(() => Get<CommonPause>(client) == null);
            WaitUntil(() => car.Position.X > position.X);
        }

        [Fact]
        public void QuittingAsksOnceAndLeavesOnlyWhenConfirmed()
        {
            var client = Connect();
            Join(client, 0);
            client.Request(new GoToFirstScreenRequest());
            // Two quit requests in a row must give only one confirmation message.
            client.Request(new GoToFirstScreenRequest());
            WaitUntil(() => Get<CommonConfirmMessage>(client) != null);
            Thread.Sleep(200);
            Assert.Single(client.GetComponents().OfType<CommonConfirmMessage>());

            // Answering false removes the message and keeps the player's car.
            Get<CommonConfirmMessage>(client).Result = false;
            WaitUntil(() => Get<CommonConfirmMessage>(client) == null);
            Assert.Single(Cars(client));

            client.Request(new GoToFirstScreenRequest());
            WaitUntil(() => Get<CommonConfirmMessage>(client) != null);
            Get<CommonConfirmMessage>(client).Result = true;
            WaitUntil(() => Get<CommonStartScreen>(client) != null);

            Join(client, 0);
            // Confirmed set to true skips the question and returns straight to the start screen.
            client.Request(new GoToFirstScreenRequest { Confirmed = true });
            WaitUntil(() => Get<CommonStartScreen>(client) != null);
        }

        /// <summary>
        /// Starts the races still waiting, so that the next test's players get rooms of their own.
        /// </summary>
        public void Dispose()
        {
            foreach (var client in _clients)
            {
                // Disposed clients are skipped. SyncRequest waits for an answer, so the start is
                // handled before this client closes.
                if (!client.WasDisposed)
                    client.SyncRequest(new StartRequest());
                client.Dispose();
            }
            // The server is disposed only after every client has been closed.
            _server.Dispose();
        }
    }
}
