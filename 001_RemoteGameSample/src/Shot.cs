/*
 * Draws a shot as a black circle of radius 3 on the shared drawing context, at its position
 * shifted by the same offsets PlayerCar uses.
 */
using System.Windows;
using System.Windows.Media;
using RemoteGameSample.Common;

namespace RemoteGameSample
{
  public abstract class Shot : CommonShot, IDrawable
  {
    #region IDrawable Members

    public int DrawOrder
    {
      get { return (int)DrawOrders.PlayerShot; }
    }

    public void Draw()
    {
      DrawingContext g = GameControl._drawingContext;
      var pos = Position;
      g.DrawEllipse(Brushes.Black, null, new Point(pos.X + PlayerCar._leftModifier, pos.Y + PlayerCar._topModifier), 3, 3);
    }

    #endregion
  }
}
