namespace RemoteGameSample
{
  /// <summary>
  /// IDrawable.DrawOrder values: lower ones are drawn first.
  /// </summary>
  public enum DrawOrders
  {
    Background,
    PlayerCar,
    PlayerShot,
    Foreground,
    Screen,
    Text
  }
}
