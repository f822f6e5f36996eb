using System;
using System.Windows;
using TorvoMex.Utils;

namespace TorvoMex
{
    /// <summary>
    /// The application class: reads the agent's folders before the window opens.
    /// </summary>
    class App : Application
    {
        [STAThread]
        static void Main()
        {
            Global.Init();
            new App().Run(new MainWindow());
        }
    }
}
