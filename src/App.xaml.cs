/*
 * Starts the app by opening a main window built from the command-line arguments.
 */
using System.Windows;

namespace VideoSplit
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The startup arguments are passed to the window unchanged.
            MainWindow main = new MainWindow(e.Args);
            
            main.Show();
        }
    }
}
