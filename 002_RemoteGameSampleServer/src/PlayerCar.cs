/*
 * Runs each car on the server as a per-frame animation. Each step reads the keys sent by the
 * owner, changes speed and angle, moves the car and clamps it to the map, checks the finish line
 * and may start a shot in the room's animation set. Shots then move on their own and stop the
 * first other car they come near, while _CheckAndApplyCollision pushes one car out of another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RemoteGameSample.Common;

namespace RemoteGameSample.Server
{
    public abstract class PlayerCar : CommonPlayerCar
    {
        // Cars closer than this collide.
        internal const double _Size = 20;
        private const int _MaxSpeed = 8;
        private const double _ShotSpeed = 12;
        private const int _ReloadFrames = 10;

        internal int _speed;
        internal int _ranking;

        internal void _Initialize(int carIndex)
        {
            var room = (RaceRoom)Room;
            CarIndex = carIndex;
            OwnerId = Owner.Id;
            Position = room._map.Information.StartPositions[carIndex];
        }

        /// <summary>
        /// Up speeds up, Down brakes and then backs, Left and Right turn, Shoot fires; the car stays
        /// on the map. Ends when the owner has left.
        /// </summary>
        public IEnumerator<bool> ControlledByPlayerAnimation
        {
            get
            {
                var room = (RaceRoom)Room;
                var information = room._map.Information;
                int reload = 0;
                while (!IsOwnerDisconnected)
                {
                    var keys = Keys;
                    // Speed changes by one a frame: Up raises it to at most 8, Down lowers it to
                    // at least -4 (8/2 in integers), and with neither key it moves one step toward
                    // 0, e.g. 3 to 2 or -2 to -1.
                    if ((keys & PlayerKeys.Up) != 0)
                        _speed = Math.Min(_speed + 1, _MaxSpeed);
                    else if ((keys & PlayerKeys.Down) != 0)
                        _speed = Math.Max(_speed - 1, -_MaxSpeed / 2);
                    else
                        _speed -= Math.Sign(_speed);

                    if ((keys & PlayerKeys.Left) != 0)
                        Angle -= 5;
                    if ((keys & PlayerKeys.Right) != 0)
                        Angle += 5;

                    // Angle is in degrees: 0 points along +x and 90 along +y.
                    var direction = _Direction(Angle);
                    var position = Position + (direction * _speed);
                    position = new Point(Math.Max(0, Math.Min(information.Size.Width, position.X)), Math.Max(0, Math.Min(information.Size.Height, position.Y)));
                    Position = position;

                    if ((_ranking == 0) && information.FinishLine.Contains(position))
                        Ranking = room.SetRanking(this);

                    // After a shot, reload counts down over the next 10 frames, so the earliest
                    // next shot comes 11 frames later.
                    if (reload > 0)
                        reload--;
                    else if ((keys & PlayerKeys.Shoot) != 0)
                    {
                        // The shot starts _Size ahead of the car. Added as parallel, it takes its
                        // first step in this same Update.
                        room._animations.AddAsParallel(_ShotAnimation(room, position + (direction * _Size), direction));
                        reload = _ReloadFrames;
                    }

                    yield return true;
                }
            }
        }

        private IEnumerator<bool> _ShotAnimation(RaceRoom room, Point position, Vector direction)
        {
            var bounds = new Rect(room._map.Information.Size);
            // The using disposes the shot component both when the shot leaves the map and when it
            // hits, since yield break also runs it.
            using (var shot = room.CreateComponent<CommonShot>())
            {
                while (bounds.Contains(position))
                {
                    shot.Position = position;
                    foreach (var car in room.GetComponents().OfType<PlayerCar>())
                    {
                        // A car that is hit stops.
                        if ((car != this) && ((car.Position - position).Length < (_Size / 2) + 3))
                        {
                            car._speed = 0;
                            yield break;
                        }
                    }

                    yield return true;
                    // The position advances after the yield, so the first frame shows the shot at
                    // its start point.
                    position += direction * _ShotSpeed;
                }
            }
        }

        private static Vector _Direction(double angle)
        {
            var radians = angle * Math.PI / 180;
            return new Vector(Math.Cos(radians), Math.Sin(radians));
        }

        /// <summary>
        /// When the cars overlap, car is put just out of the other car and takes half their difference
        /// in speed, so that a car that hits a slower one bounces back.
        /// </summary>
        internal static void _CheckAndApplyCollision(PlayerCar car, int speed, Point position, PlayerCar otherCar, int otherSpeed, Point otherPosition)
        {
            var distance = position - otherPosition;
            if (distance.Length >= _Size)
                return;

            // This is the unit vector from the other car to this one, or the reverse of this car's
            // heading when both are at the same point. E.g. positions (5,0) and (0,0) with speeds
            // 8 and 2: the car moves to (20,0) and gets speed (2-8)/2 = -3.
            distance = (distance.Length > 0) ? distance / distance.Length : -_Direction(car.Angle);
            car.Position = otherPosition + (distance * _Size);
            car._speed = (otherSpeed - speed) / 2;
        }
    }
}
