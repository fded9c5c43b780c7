using RemoteGameSample.Common;

namespace RemoteGameSample
{
  /// <summary>
  /// The map list, shown through App.xaml's DataTemplate.
  /// </summary>
  public abstract class StartScreen : CommonStartScreen, IWpfControl
  {
    public bool CanShow
    {
      get { return true; }
    }
  }
}
