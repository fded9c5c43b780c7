namespace RemoteGameSample
{
  /// <summary>
  /// Implemented by objects the client renders each frame.
  /// </summary>
  public interface IDrawable
  {
    /// <summary>
    /// Draw order.
    /// </summary>
    /// <remarks>
    /// Often used for selection of Z-order.
    /// </remarks>
    int DrawOrder { get; }

    /// <summary>
    /// Perform draw.
    /// </summary>
    void Draw();
  }
}
