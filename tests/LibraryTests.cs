/*
 * These tests run a TestServer and, in most of them, one connected client. The server side creates
 * rooms and components, moves the participant between rooms and registers actions. The client side
 * reads GetComponents, sends requests and listens to Changed. The two sides run on different
 * threads, so every check waits with WaitUntil before it asserts. Lists filled by event handlers
 * are locked both when they are filled and when they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;
using Xunit;
using static RemoteGameSample.Tests.TestServer;

namespace RemoteGameSample.Tests
{
    public sealed class LibraryTests
    {
        /// <summary>
        /// The test follows one component from being added, through a change and its removal, and
        /// then through a switch of room.
        /// </summary>
        [Fact]
        public void ClientSeesTheComponentsOfItsRoom()
        {
            using (var server = new TestServer())
            using (var client = server.Connect(out var participant))
            {
                var events = new List<RemoteGameChangedEventArgs>();
                // The handler adds to events while the test reads the list in WaitUntil, so both
                // take the same lock.
                client.Changed += (sender, e) => { lock (events) events.Add(e); };
                var room = StartRoom();
                var component = room.CreateComponent<TestComponent>();
                component.Value = 1;
                // The component already holds 1 when the participant enters the room. The client
                // should therefore first see it with that value, reported in an AddedComponents
                // event, as checked below.
                participant.Room = room;

                WaitUntil(() => client.GetComponents().OfType<TestComponent>().Any(c => c.Value == 1));
                var received = client.GetComponents().OfType<TestComponent>().Single();
                // The client holds an instance of its own subclass, not the shared TestComponent
                // type.
                Assert.IsAssignableFrom<ClientTestComponent>(received);

                component.Value = 2;
                // The condition needs an event with no additions that names the client's instance.
                // The earlier add event cannot satisfy it.
                WaitUntil(() => { lock (events) return events.Any(e => e.AddedComponents == null && e.ComponentChanges != null && e.ComponentChanges.ContainsKey(received)); });
                Assert.Equal(2, received.Value);
                lock (events)
                    Assert.Contains(events, e => e.AddedComponents != null && e.AddedComponents.Contains(received));

                component.Dispose();
                WaitUntil(() => { lock (events) return events.Any(e => e.RemovedComponents != null && e.RemovedComponents.Contains(received)); });
                Assert.Empty(client.GetComponents());

                // Value 3 goes into the room the participant is about to leave. After the switch,
                // Single proves that only otherRoom's component, with value 4, is left.
                room.CreateComponent<TestComponent>().Value = 3;
                var otherRoom = StartRoom();
                otherRoom.CreateComponent<TestComponent>().Value = 4;
                participant.Room = otherRoom;
                WaitUntil(() => client.GetComponents().OfType<TestComponent>().Any(c => c.Value == 4));
                Assert.Single(client.GetComponents());
                Assert.Equal(participant.Id, client.ClientId);
            }
        }

        [Fact]
        public void RoomActionsAnswerRequests()
        {
            using (var server = new TestServer())
            using (var client = server.Connect(out var participant))
            {
                var room = StartRoom();
                participant.Room = room;
                RemoteGameParticipant caller = null;
                // This overload receives the calling participant and the request and returns the
                // answer, so 41 comes back as 42.
                using (room.RegisterAction<TestRequest>((p, request) => { caller = p; return request.Value + 1; }))
                    Assert.Equal(42, client.SyncRequest(new TestRequest { Value = 41 }));
                Assert.Same(participant, caller);

                var calls = 0;
                // The parameterless overload's result is the value Interlocked.Increment returns.
                // The first call gives 1 and the second gives 2, which is why result is 2 below.
                using (room.RegisterAction<TestRequest>(() => Interlocked.Increment(ref calls)))
                {
                    // Without a callback no result comes back: an unexpected one would end the client.
                    client.Request(new TestRequest());
                    WaitUntil(() => calls == 1);
                    var answered = new ManualResetEventSlim();
                    object result = null;
                    client.Request(new TestRequest(), r => { result = r; answered.Set(); });
                    Assert.True(answered.Wait(10000));
                    Assert.Equal(2, result);
                    Assert.False(client.WasDisposed);

                    // Requests from several threads while the writer takes them: none is lost.
                    for (var round = 1; round <= 10; round++)
                    {
                        // Each round adds 4000 calls to the 2 made above. The wait for round 1 is
                        // for 4002, and round 10 ends at 40002.
                        Parallel.For(0, 4000, i => client.Request(new TestRequest()));
                        WaitUntil(() => calls == 2 + round * 4000);
                    }
                }
            }
        }

        [Fact]
        public void ParticipantRequestsRunTheClientsActions()
        {
            using (var server = new TestServer())
            using (var client = server.Connect(out var participant))
            {
                participant.Room = StartRoom();
                var answered = new ManualResetEventSlim();
                object result = null;
                // The client's action doubles the request's value, so 21 comes back as 42.
                using (client.RegisterAction<TestRequest>(request => request.Value * 2))
                {
                    participant.Request(new TestRequest { Value = 21 }, r => { result = r; answered.Set(); });
                    Assert.True(answered.Wait(10000));
                }
                Assert.Equal(42, result);

                Exception thrown = null;
                client.ExceptionThrown += (sender, e) => { thrown = e.Exception; e.WasHandled = true; };
                // The action was removed when its using block ended. The test expects the client
                // to report a RemoteGameException and then be disposed, even though the handler
                // sets WasHandled.
                participant.Request(new TestRequest());
                WaitUntil(() => client.WasDisposed);
                Assert.IsType<RemoteGameException>(thrown);
            }
        }

        [Fact]
        public void ClientChangesReachTheServerOnlyForItsOwnComponents()
        {
            using (var server = new TestServer())
            using (var client = server.Connect(out var participant))
            {
                var room = StartRoom();
                participant.Room = room;
                // own is created through the participant, while other is created through the room.
                var own = participant.CreateComponent<TestComponent>(true);
                own.Value = 1;
                var other = room.CreateComponent<TestComponent>();
                other.Value = 2;
                // The sum reaches 3 only once both components (1 and 2) have arrived.
                WaitUntil(() => client.GetComponents().OfType<TestComponent>().Sum(c => c.Value) == 3);
                var clientOwn = client.GetComponents().OfType<TestComponent>().Single(c => c.Value == 1);
                var clientOther = client.GetComponents().OfType<TestComponent>().Single(c => c.Value == 2);

                clientOther.Value = 20;
                clientOwn.Value = 10;
                WaitUntil(() => own.Value == 10);
                // The change to clientOther was made before the one to clientOwn. It is still
                // checked only after own shows 10, and the server must still hold 2.
                Assert.Equal(2, other.Value);

                // While the BeginUpdates block is open, the client's change must not arrive: own
                // stays at 10 after 200 ms, and it reaches 11 only after the block is disposed.
                using (client.BeginUpdates())
                {
                    clientOwn.Value = 11;
                    Thread.Sleep(200);
                    Assert.Equal(10, own.Value);
                }
                WaitUntil(() => own.Value == 11);

                var events = new List<RemoteGameChangedEventArgs>();
                client.Changed += (sender, e) => { lock (events) events.Add(e); };
                // The same holds on the server side. Both changes must arrive together as one
                // Changed event with two entries in ComponentChanges.
                using (participant.BeginUpdates())
                {
                    own.Value = 12;
                    other.Value = 13;
                    Thread.Sleep(200);
                    Assert.Equal(11, clientOwn.Value);
                }
                WaitUntil(() => { lock (events) return events.Any(e => e.ComponentChanges != null && e.ComponentChanges.Count == 2); });
                Assert.Equal(13, clientOther.Value);
            }
        }

        [Fact]
        public void GetImplementedTypeFindsTheClientsSubclass()
        {
            // The client is built on the test assembly and never started, since GetImplementedType
            // only needs the types.
            using (new TestServer())
            using (var client = new RemoteGameClient(typeof(TestComponent).Assembly))
            {
                Assert.True(typeof(ClientTestComponent).IsAssignableFrom(client.GetImplementedType(typeof(TestComponent))));
                // For CommonPause the test expects a type whose direct base is CommonPause.
                Assert.Equal(typeof(CommonPause), client.GetImplementedType(typeof(CommonPause)).BaseType);
                Assert.Throws<RemoteGameException>(() => client.GetImplementedType(typeof(Ambiguous)));
                // string and Stream are framework types outside the component hierarchy, and they
                // give ArgumentException rather than RemoteGameException.
                Assert.Throws<ArgumentException>(() => client.GetImplementedType(typeof(string)));
                Assert.Throws<ArgumentException>(() => client.GetImplementedType(typeof(Stream)));
            }
        }

        [Fact]
        public void DisposingTheClientWakesSyncRequest()
        {
            using (var server = new TestServer())
            using (var client = server.Connect(out var participant))
            {
                // A participant in no room never answers.
                object result = "none";
                var request = Task.Run(() => result = client.SyncRequest(new TestRequest()));
                Thread.Sleep(200);
                Assert.False(request.IsCompleted);

                client.Dispose();
                Assert.True(request.Wait(10000));
                Assert.Null(result);
                // After Dispose, GetComponents gives null, not an empty list.
                Assert.Null(client.GetComponents());
            }
        }
    }
}
