/*
 * Draws the cars so that the own car, the one whose OwnerId equals the client's id, sits in the
 * middle of the control. _CenterOwnCar computes offsets from that car once per render, and each
 * car's Draw adds them to its game position.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;

namespace RemoteGameSample
{
  public abstract class PlayerCar : CommonPlayerCar, IDrawable
  {
    private static readonly Brush[] _brushes = { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Orange };

    /// <summary>
    /// Added to the game's coordinates so that the own car is drawn in the middle.
    /// </summary>
    internal static double _leftModifier;
    internal static double _topModifier;

    internal static PlayerCar _GetOwnCar(RemoteGameComponent[] components)
    {
      return (components == null) ? null : components.OfType<PlayerCar>().FirstOrDefault(c => c.OwnerId == MainWindow._game.ClientId);
    }

    internal static void _CenterOwnCar(RemoteGameComponent[] components)
    {
      var car = _GetOwnCar(components);
      if (car == null)
        return;

      // E.g. an 800x600 control with the own car at (1000,300) gives offsets -600 and 0, so that
      // car is drawn at (400,300). Without an own car the previous offsets stay.
      _leftModifier = (GameControl._size.Width / 2) - car.Position.X;
      _topModifier = (GameControl._size.Height / 2) - car.Position.Y;
    }

    #region IDrawable Members

    public int DrawOrder
    {
      get { return (int)DrawOrders.PlayerCar; }
    }

    public void Draw()
    {
      DrawingContext g = GameControl._drawingContext;
      var center = new Point(Position.X + _leftModifier, Position.Y + _topModifier);
      g.PushTransform(new RotateTransform(Angle, center.X, center.Y));
      // A 24x14 rectangle centred on the car and rotated by Angle degrees; the colour comes from
      // CarIndex modulo four, so index 5 is blue.
      g.DrawRectangle(_brushes[CarIndex % _brushes.Length], new Pen(Brushes.Black, 1), new Rect(center.X - 12, center.Y - 7, 24, 14));
      g.Pop();
      // Drawn after Pop, so the ranking text stays upright above the car.
      if (Ranking > 0)
        g.DrawText(FormattedTextCreator.Create(Ranking.ToString(), 14), new Point(center.X - 4, center.Y - 28));
    }

    #endregion
  }
}
