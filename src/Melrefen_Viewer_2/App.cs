/*
 * At startup, creates the main window, opens a lone command-line argument as media, then shows the
 * window.
 */
using System.Windows;

namespace Melrefen_Viewer_2;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    void Application_Startup (object sender, StartupEventArgs e)
    {
        MainWindow frame = new MainWindow();
        
        if (e.Args.Length == 1)
        {
            frame.open_media (e.Args [0]);
        }
        
        frame.Show ();
    }
}
