using System;
using System.Linq;
using System.Windows.Input;
using Jalmevia.RemoteGaming;
using RemoteGameSample.Common;
using RemoteGameSample.Common.Requests;

namespace RemoteGameSample
{
  /// <summary>
  /// Connects to the server given as arguments (host, then port) and shows the game.
  /// </summary>
  public partial class MainWindow
  {
    /// <summary>
    /// Created with the window, before any component arrives: FileTransfer registers on it.
    /// </summary>
    internal static RemoteGameClient _game;

    // The keys held for the own car, in the order of PlayerKeys.
    private static readonly Key[] _carKeys = { Key.Up, Key.Down, Key.Left, Key.Right, Key.Space };

    public MainWindow()
    {
      InitializeComponent();
      _game = new RemoteGameClient(typeof(MainWindow).Assembly);
      _game.Changed += (sender, e) => Dispatcher.BeginInvoke(new Action(_Refresh));
      _game.ExceptionThrown += (sender, e) =>
      {
        // Thrown again on the UI thread, where App shows it and ends the program.
        var exception = e.Exception;
        e.WasHandled = true;
        Dispatcher.BeginInvoke(new Action(() => { throw new ApplicationException("The connection to the server failed.", exception); }));
      };

      var args = Environment.GetCommandLineArgs();
      _game.Start((args.Length > 1) ? args[1] : "localhost", (args.Length > 2) ? int.Parse(args[2]) : Settings.DefaultPort);
    }

    private void _Refresh()
    {
      var components = _game.GetComponents();
      if (components == null)
        return;

      _content.Content = components.OfType<IWpfControl>().FirstOrDefault(c => c.CanShow);
      _gameControl.InvalidateVisual();
    }

    /// <summary>
    /// Arrows drive and Space shoots; Enter starts the race, P pauses, Escape quits and Y or N
    /// answers the confirm message. A request the current room does not take is ignored there.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
        _game.Request(new StartRequest());
      else if (e.Key == Key.P)
        _game.Request(new PauseRequest());
      else if (e.Key == Key.Escape)
        _game.Request(new GoToFirstScreenRequest());
      else if ((e.Key == Key.Y) || (e.Key == Key.N))
      {
        var confirm = _game.GetComponents().OfType<ConfirmMessage>().FirstOrDefault();
        if (confirm != null)
          confirm.Result = (e.Key == Key.Y);
      }
      else
        _SetCarKeys();
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
      _SetCarKeys();
    }

    private void _SetCarKeys()
    {
      var car = PlayerCar._GetOwnCar(_game.GetComponents());
      if (car == null)
        return;

      var keys = PlayerKeys.None;
      for (int i = 0; i < _carKeys.Length; i++)
        if (Keyboard.IsKeyDown(_carKeys[i]))
          keys |= (PlayerKeys)(1 << i);
      car.Keys = keys;
    }
  }
}
