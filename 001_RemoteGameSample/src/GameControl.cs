/*
 * Renders the game on a gray field. OnRender takes the client's components and centres the view on
 * the own car. It then shares its DrawingContext and size with each IDrawable's Draw through
 * static fields, and DrawCentered lets those Draw methods place text in the middle.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RemoteGameSample
{
  /// <summary>
  /// Draws every IDrawable component in DrawOrder, with the own car in the middle.
  /// </summary>
  public sealed class GameControl : FrameworkElement
  {
    /// <summary>
    /// Set only while OnRender draws.
    /// </summary>
    internal static DrawingContext _drawingContext;
    internal static Size _size;

    protected override void OnRender(DrawingContext drawingContext)
    {
      drawingContext.DrawRectangle(Brushes.Gray, null, new Rect(RenderSize));
      var components = (MainWindow._game == null) ? null : MainWindow._game.GetComponents();
      if (components == null)
        return;

      // Set before _CenterOwnCar, which reads it.
      _size = RenderSize;
      PlayerCar._CenterOwnCar(components);
      _drawingContext = drawingContext;
      try
      {
        // OrderBy is stable, so drawables with the same DrawOrder keep the order of the
        // components.
        foreach (var drawable in components.OfType<IDrawable>().OrderBy(d => d.DrawOrder))
          drawable.Draw();
      }
      finally
      {
        _drawingContext = null;
      }
    }

    public static void DrawCentered(FormattedText text, Brush brush)
    {
      text.SetForegroundBrush(brush);
      // E.g. a 200 wide text on an 800 wide control starts at x 300.
      _drawingContext.DrawText(text, new Point((_size.Width - text.Width) / 2, (_size.Height - text.Height) / 2));
    }
  }
}
