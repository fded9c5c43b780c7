/*
 * Declares a single read-only CanShow flag for implementing controls.
 */
namespace RemoteGameSample
{
  public interface IWpfControl
  {
    bool CanShow { get; }
  }
}
