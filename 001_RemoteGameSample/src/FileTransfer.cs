/*
 * Receives a file in parts from the game connection and shows progress while it does. A static
 * constructor registers _ReceiveFilePart for FilePartRequest on the shared game, and each part is
 * appended to a CachedFile opened in OnInitialize. A part with a null buffer ends the transfer by
 * checking the size, closing the file and copying the source modification time. Draw shows the
 * current status text centered in red.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Jalmevia;
using Jalmevia.Extensions;
using RemoteGameSample.Common;
using RemoteGameSample.Common.Requests;

namespace RemoteGameSample
{
  public abstract class FileTransfer : CommonFileTransfer, IDrawable
  {
    static FileTransfer()
    {
      MainWindow._game.RegisterAction<FilePartRequest>(_ReceiveFilePart);
    }

    private CachedFile _file;
    private FormattedText _text;
    private long _count;

    protected override void OnInitialize()
    {
      base.OnInitialize();
      var destName = Information.Name;
      var localPath = _GetLocalPath(destName);
      var directoryName = Path.GetDirectoryName(localPath);
      // Creates any missing folders of the target path before the file is created.
      Directory.CreateDirectory(directoryName);
      _file = CachedFile.Create(localPath, Information.Length);
      _text = FormattedTextCreator.Create("Receiving " + destName, 20);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Jalmevia.Disposer.Dispose(ref _file);
      base.Dispose(disposing);
    }

    #region IDrawable Members

    public int DrawOrder
    {
      get { return (int)DrawOrders.Text; }
    }

    public void Draw()
    {
      GameControl.DrawCentered(_text, Brushes.Red);
    }

    #endregion

    public static object _ReceiveFilePart(FilePartRequest filePart)
    {
      FileTransfer t = (FileTransfer)filePart.FileTransfer;
      // A part with no transfer attached is ignored.
      if (t == null)
        return null;
      if (filePart.Buffer == null)
      {
        t._SetupFile();
        return null;
      }
      t._file.Write(filePart.Buffer);
      t._count += filePart.Buffer.Length;
      // For example, 250 of 1000 bytes received gives 25 percent.
      var percent = t._count * 100 / t.Information.Length;
      t._text = FormattedTextCreator.Create("Receiving " + t.Information.Name + " (" + percent + "%)", 20);
      return null;
    }

    private void _SetupFile()
    {
      if (_file.Length != Information.Length)
        throw new ApplicationException("Invalid file size.");
      Jalmevia.Disposer.Dispose(ref _file);
      File.SetLastWriteTime(_GetLocalPath(Information.Name), Information.ModificationDateTime);
    }

    private static string _GetLocalPath(string name)
    {
      string baseDirectory = Path.GetFullPath(Directory.GetCurrentDirectory());
      // The trailing separator keeps a base like C:\game from prefix-matching C:\gameX.
      if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
        baseDirectory += Path.DirectorySeparatorChar;

      string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, name));
      // Names such as ..\x that resolve outside the current directory are rejected.
      if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
        throw new ApplicationException("Invalid file name.");

      return fullPath;
    }
  }
}
