/*
 * Groups players into race rooms, one open room per map index, with at most four cars per room,
 * and runs each room's race as a chain of coroutine steps. The static _AddParticipant picks or
 * creates the room under a shared lock, gives the participant a PlayerCar and adds that car's
 * animation to _animations. Start puts _Animate into _topMostAnimations and hands it to
 * base.Start. _Animate runs the waiting screen, a countdown, the race and then the results. Each
 * race step advances every car, then checks collisions on a snapshot of the cars' speeds and
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using Jalmevia;
using Jalmevia.Caching;
using Jalmevia.RemoteGaming;
using Jalmevia.Threading;
using System.Windows;
using RemoteGameSample.Common;
using RemoteGameSample.Common.Requests;

namespace RemoteGameSample.Server
{
    public sealed class RaceRoom : RemoteGameRoom
    {
        #region static
        /// <summary>
        /// Shared by every map's room, so picking a slot and giving out car indexes never
        /// interleave.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Holds one current room per map index; a slot is replaced rather than reused once its
        /// room cannot take more players.
        /// </summary>
        static RaceRoom[] _rooms = new RaceRoom[Map.Count];

        internal static void _AddParticipant(RemoteGameParticipant participant, int roomIndex)
        {
            lock (_lock)
            {
                RaceRoom room = _rooms[roomIndex];
                // A fifth player on the same map sees _carIndex at 4 and gets a new room, as does
                // anyone arriving after the start or after disposal.
                bool createNew = (room == null) || room.WasDisposed || room._started || (room._carIndex >= 4);
                if (createNew)
                {
                    room = new RaceRoom();
                    room._map = Map.Get(roomIndex);
                    _rooms[roomIndex] = room;
                }

                using (participant.BeginUpdates())
                {
                    participant.Room = room;
                    var car = participant.CreateComponent<PlayerCar>(true);
                    // In a fresh room the first car gets index 0 and the fourth gets index 3.
                    car._Initialize(room.GetNextCarIndex());

                    // _AnimateWithCollisions advances this animation together with the other cars,
                    // one step per race tick.
                    room._animations.AddAsParallel(car.ControlledByPlayerAnimation);
                }

                // Only a newly created room is started, and only after its first car exists; a
                // reused room is already running.
                if (createNew)
                    room.Start();
            }
        }
        #endregion

        /// <summary>
        /// Not null while the race is paused; the race loop in _Animate waits as long as it is set.
        /// </summary>
        internal CommonPause _pause;
        internal Map _map;
        internal int _carIndex;
        /// <summary>
        /// Set by a StartRequest or once four cars are in; after that, _AddParticipant sends
        /// newcomers to a new room.
        /// </summary>
        bool _started;
        /// <summary>
        /// The last rank given out, so the first car to finish gets 1.
        /// </summary>
        int _ranking;

        /// <summary>
        /// The root animation given to base.Start; it holds _Animate and any quit confirmations.
        /// </summary>
        internal AnimationsAnimation _topMostAnimations = new AnimationsAnimation();
        /// <summary>
        /// Holds the car animations; when its Update returns false, the race and result loops end.
        /// </summary>
        internal AnimationsAnimation _animations = new AnimationsAnimation();

        public RaceRoom()
        {
        }

        public void Start()
        {
            var mapInformation = _map.Information;
            var background = CreateComponent<CommonBackground>();
            background.MapName = _map.Name;
            if (mapInformation.Foreground != null)
            {
                var foreground = CreateComponent<CommonForeground>();
                foreground.MapName = _map.Name;
            }

            _topMostAnimations.Add(_Animate());
            base.Start(25, _topMostAnimations);
        }

        private IEnumerator<bool> _Animate()
        {
            // The quit action stays registered through every phase, including the result screen.
            using (RegisterAction<GoToFirstScreenRequest>(_GoToFirstScreen))
            {
                using (RegisterAction<StartRequest>(() => _started = true))
                {
                    using (var waitingScreen = CreateComponent<CommonWaitingScreen>())
                    {
                        // Waits until four cars have joined or a player asks to start; leaving the
                        // using block removes the waiting screen.
                        while ((_carIndex < 4) && !_started)
                            yield return true;
                    }
                }

                // Covers a room that filled up without a StartRequest, so it is closed to new
                // players.
                _started = true;

                using (var timeToStart = CreateComponent<CommonTimeToStart>())
                {
                    // Counts 3, 2, 1, with 40 steps each; the size shrinks from 80 when i is 0
                    // down to 2 when i is 39.
                    for (int second = 3; second > 0; second--)
                    {
                        timeToStart.Second = second;

                        for (int i = 0; i < 40; i++)
                        {
                            timeToStart.Size = ((40 - i) * 2);
                            yield return true;
                        }
                    }
                }

                using (RegisterAction<PauseRequest>(_Pause))
                {
                    var raceAnimation = _AnimateWithCollisions(true);
                    while (raceAnimation.MoveNext())
                    {
                        // While paused, the race enumerator is not advanced, so the cars neither
                        // move nor collide.
                        yield return true;

                        while (_pause != null)
                            yield return true;
                    }
                }

                // After the race ends, the cars keep animating without the finish check, under the
                // result screen.
                var finalAnimation = _AnimateWithCollisions(false);
                using (var resultScreen = CreateComponent<CommonResultScreen>())
                {
                    InitializeResultScreen(resultScreen);

                    while (finalAnimation.MoveNext())
                        yield return true;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GCUtils.KeepAlive(_map);

                Disposer.Dispose(ref _animations);
                Disposer.Dispose(ref _topMostAnimations);
            }

            base.Dispose(disposing);
        }

        public int GetNextCarIndex()
        {
            // Returns the value before the increment, so the first call gives 0.
            return _carIndex++;
        }

        /// <summary>
        /// Toggles the pause: the first request creates the pause component, and the next one
        /// disposes it through Disposer.
        /// </summary>
        private object _Pause()
        {
            if (_pause == null)
            {
                _pause = CreateComponent<CommonPause>();
            }
            else
            {
                Disposer.Dispose(ref _pause);
            }

            return null;
        }

        private object _GoToFirstScreen(RemoteGameParticipant participant, GoToFirstScreenRequest request)
        {
            // A confirmed request leaves at once; otherwise the participant first gets a
            // confirmation message.
            if (request.Confirmed)
            {
                _GoToFirstScreenConfirmed(participant);
            }
            else
            {
                var serverParticipant = (ServerParticipant)participant;
                // Allows only one live confirmation per participant; a disposed one lets a new one
                // be shown.
                if ((serverParticipant._quitConfirm == null) || serverParticipant._quitConfirm.WasDisposed)
                {
                    // Runs beside _Animate rather than inside the race loop, so a pause does not
                    // hold it.
                    _topMostAnimations.Add(_ConfirmQuitAnimation(serverParticipant));
                }
            }
            return null;
        }

        private static void _GoToFirstScreenConfirmed(RemoteGameParticipant participant)
        {
            var startRoom = new StartRoom();
            startRoom.Start(participant);
        }

        private IEnumerator<bool> _ConfirmQuitAnimation(ServerParticipant participant)
        {
            using (var confirm = participant.CreateComponent<CommonConfirmMessage>())
            {
                confirm.Text = "Are you sure you want to quit this game?";
                participant._quitConfirm = confirm;

                // Waits for an answer, then clears the reference before acting, so a later request
                // can open a new one.
                while (confirm.Result == null)
                    yield return true;

                participant._quitConfirm = null;
                if (confirm.Result.Value)
                {
                    _GoToFirstScreenConfirmed(participant);
                }
            }
        }

        private IEnumerator<bool> _AnimateWithCollisions(bool checkIfRaceEnded)
        {
            while (_animations.Update())
            {
                // The cars are collected again on every step, since participants can leave during
                // the race.
                var cars = (from c in this.GetComponents()
                            where c is PlayerCar
                            select (PlayerCar)c).ToArray();

                if (checkIfRaceEnded)
                {
                    bool allFinished = true;
                    foreach (var car in cars)
                    {
                        // The race ends when every car has a rank or its owner has disconnected; a
                        // room with no cars counts as finished.
                        if (car._ranking == 0)
                            if (!car.IsOwnerDisconnected)
                            {
                                allFinished = false;
                                break;
                            }
                    }
                    if (allFinished)
                        break;
                }

                // Snapshots the values first, so each pair is checked against the state before any
                // collision in this step.
                int carsCount = cars.Length;
                var speeds = new int[carsCount];
                var positions = new Point[carsCount];

                for (int i = 0; i < carsCount; i++)
                {
                    var car = cars[i];
                    speeds[i] = car._speed;
                    positions[i] = car.Position;
                }

                _CheckAndApplyCollisions(cars, speeds, positions);
                yield return true;
            }
        }

        private void _CheckAndApplyCollisions(PlayerCar[] cars, int[] speeds, Point[] positions)
        {
            for (int carIndex = 0, count = cars.Length; carIndex < count; carIndex++)
            {
                var mainCar = cars[carIndex];
                var mainCarSpeed = speeds[carIndex];
                var mainCarPosition = positions[carIndex];

                // Checks each unordered pair once; four cars give 6 pairs and 12 calls.
                for (int i = carIndex + 1; i < count; i++)
                {
                    var car = cars[i];
                    var speed = speeds[i];
                    var position = positions[i];

                    PlayerCar._CheckAndApplyCollision(mainCar, mainCarSpeed, mainCarPosition, car, speed, position);
                    // Applies the collision a second time with the roles swapped, so each car
                    // reacts as the main car.
                    PlayerCar._CheckAndApplyCollision(car, speed, position, mainCar, mainCarSpeed, mainCarPosition);
                }
            }
        }

        private void InitializeResultScreen(CommonResultScreen resultScreen)
        {
        }

        /// <summary>
        /// Ranks are given 1, 2, 3 in the order cars finish; the car keeps its rank and the caller
        /// gets it back.
        /// </summary>
        internal int SetRanking(PlayerCar car)
        {
            _ranking++;
            car._ranking = _ranking;
            return _ranking;
        }
    }
}
