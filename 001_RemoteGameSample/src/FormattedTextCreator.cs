/*
 * Builds WPF FormattedText in a shared Arial typeface with invariant culture and left-to-right
 * flow, and the two-argument overload defaults the brush to black.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RemoteGameSample
{
  internal sealed class FormattedTextCreator
  {
    private static readonly Typeface _typeface = new Typeface("Arial");

    public static FormattedText Create(string text, int size)
    {
      return Create(text, size, Brushes.Black);
    }

    public static FormattedText Create(string text, int size, Brush brush)
    {
      return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _typeface, size, brush);
    }
  }
}
