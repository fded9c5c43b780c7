/*
 * Draws the race's screens as centred text over the map and cars: waiting, countdown, pause,
 * results and the confirm question. The confirm message has a higher DrawOrder than the other
 * screens, so it is drawn on top of them.
 */
using System;
using System.Linq;
using System.Windows.Media;
using RemoteGameSample.Common;

namespace RemoteGameSample
{
  public abstract class WaitingScreen : CommonWaitingScreen, IDrawable
  {
    public int DrawOrder
    {
      get { return (int)DrawOrders.Screen; }
    }

    public void Draw()
    {
      GameControl.DrawCentered(FormattedTextCreator.Create("Waiting for players: Enter starts the race", 24), Brushes.Black);
    }
  }

  public abstract class TimeToStart : CommonTimeToStart, IDrawable
  {
    public int DrawOrder
    {
      get { return (int)DrawOrders.Screen; }
    }

    public void Draw()
    {
      // The countdown number's text size follows Size but is kept at 1 or more.
      GameControl.DrawCentered(FormattedTextCreator.Create(Second.ToString(), Math.Max(Size, 1)), Brushes.Red);
    }
  }

  public abstract class Pause : CommonPause, IDrawable
  {
    public int DrawOrder
    {
      get { return (int)DrawOrders.Screen; }
    }

    public void Draw()
    {
      GameControl.DrawCentered(FormattedTextCreator.Create("Paused: P resumes", 32), Brushes.Black);
    }
  }

  /// <summary>
  /// The cars that finished, by ranking.
  /// </summary>
  public abstract class ResultScreen : CommonResultScreen, IDrawable
  {
    public int DrawOrder
    {
      get { return (int)DrawOrders.Screen; }
    }

    public void Draw()
    {
      // Only cars with a ranking above 0 are listed, best first. CarIndex is shown counting from
      // 1, so car index 0 ranked 2 reads "2. Car 1".
      var rankings = MainWindow._game.GetComponents().OfType<PlayerCar>().Where(c => c.Ranking > 0).OrderBy(c => c.Ranking).Select(c => c.Ranking + ". Car " + (c.CarIndex + 1));
      GameControl.DrawCentered(FormattedTextCreator.Create("Results\n" + string.Join("\n", rankings) + "\nEscape quits", 28), Brushes.Black);
    }
  }

  /// <summary>
  /// Answered with Y or N (see MainWindow).
  /// </summary>
  public abstract class ConfirmMessage : CommonConfirmMessage, IDrawable
  {
    public int DrawOrder
    {
      get { return (int)DrawOrders.Text; }
    }

    public void Draw()
    {
      GameControl.DrawCentered(FormattedTextCreator.Create(Text + " (Y/N)", 24), Brushes.Black);
    }
  }
}
