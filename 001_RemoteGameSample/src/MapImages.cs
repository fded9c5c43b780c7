/*
 * Draws the map's background and foreground images. Each is loaded once from Maps/<map>/ under the
 * current directory and cached in its component. Both are shifted by the car-centring offsets so
 * they move with the view, and by DrawOrder the background lies below the cars and the foreground
 * above them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteGameSample.Common;

namespace RemoteGameSample
{
  public abstract class Background : CommonBackground, IDrawable
  {
    private ImageSource _image;

    public int DrawOrder
    {
      get { return (int)DrawOrders.Background; }
    }

    public void Draw()
    {
      _image = DrawMapImage(_image, MapName, "Background.png");
    }

    /// <summary>
    /// Draws an image of the map's received files where the map lies; loads it on first use.
    /// </summary>
    internal static ImageSource DrawMapImage(ImageSource image, string mapName, string fileName)
    {
      if (image == null)
      {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(Path.GetFullPath(Path.Combine("Maps", mapName, fileName)));
        bitmap.EndInit();
        image = bitmap;
      }

      // Map point (0,0) lands at the offsets, so the image shifts by the same amount as every car.
      GameControl._drawingContext.DrawImage(image, new Rect(PlayerCar._leftModifier, PlayerCar._topModifier, image.Width, image.Height));
      return image;
    }
  }

  public abstract class Foreground : CommonForeground, IDrawable
  {
    private ImageSource _image;

    public int DrawOrder
    {
      get { return (int)DrawOrders.Foreground; }
    }

    public void Draw()
    {
      _image = Background.DrawMapImage(_image, MapName, "Foreground.png");
    }
  }
}
