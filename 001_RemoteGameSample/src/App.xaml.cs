/*
 * Shows every unhandled dispatcher exception chain in a message box and exits, and turns a
 * double-click or Enter on the start screen's map list into a join request sent through the shared
 * game object.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RemoteGameSample.Common.Requests;

namespace RemoteGameSample
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App
  {
    public App()
    {
      DispatcherUnhandledException += _DispatcherUnhandledException;
    }

    private void _DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      StringBuilder st = new StringBuilder();
      for (Exception ex = e.Exception; ex != null; ex = ex.InnerException)
      {
        st.Append("Exception of Type ");
        st.Append(ex.GetType().FullName);
        st.Append(":\r\n");
        st.Append(ex.Message);
        st.Append("\r\n\r\n");
      }
      // Drops the final four-character blank-line separator left after the innermost exception.
      st.Length -= 4;
      MessageBox.Show(st.ToString());
      e.Handled = true;
      // Exit code 1 marks the abnormal end after the exception has been marked handled.
      this.Shutdown(1);
    }

    private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      _Start(sender);
    }

    private void ListBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        _Start(sender);
        e.Handled = true;
      }
    }

    private void _Start(object sender)
    {
      ListBox lb = (ListBox)sender;
      var startScreen = (StartScreen)lb.DataContext;
      int index = lb.SelectedIndex;
      // SelectedIndex is -1 when nothing is selected, so no request is sent.
      if (index >= 0)
        RemoteGameSample.MainWindow._game.Request(new JoinMapRequest(index, startScreen.MapNames[index]), null);
    }

    private void ListBox_Initialized(Object sender, EventArgs e)
    {
      var child = (Control)sender;
      // Focusing the list on initialization lets Enter work without a click first.
      child.Focus();
    }
  }
}
