using System;
using System.Threading;
using AutoUpdate;
using AutoUpdate.Msi;

namespace Examples
{
    /// <summary>
    /// AutoUpdate URL FILE [PRODUCTCODE]: downloads the MSI at URL to FILE, then installs it with msiexec.exe
    /// (updating the product PRODUCTCODE when given), printing the controller's events in order.
    /// </summary>
    static class AutoUpdateExample
    {
        public static void Run(string[] args)
        {
            var view = new ConsoleView(new MsiAutoUpdateConfig(args[0], "2.0", args[1], args.Length > 2 ? args[2] : ""));
            view.DownloadNew();
            if (view.Downloaded.WaitOne(60000) && view.Succeeded)
                view.UninstallAndInstall();
        }

        private class ConsoleView : IAutoUpdateView
        {
            private readonly UpdateApplicationController controller;
            public readonly ManualResetEvent Downloaded = new ManualResetEvent(false);
            public bool Succeeded;

            public ConsoleView(AutoUpdateConfig config)
            {
                Config = config;
                controller = UpdateApplicationController.CreateController(this);
                controller.DownloadProgress += (s, e) => Print("DownloadProgress", e);
                controller.DownloadSuccess += (s, e) => { Print("DownloadSuccess", e); Succeeded = true; Downloaded.Set(); };
                controller.DownloadFailed += (s, e) => { Print("DownloadFailed", e); Downloaded.Set(); };
                controller.UpdateSuccess += (s, e) => Print("UpdateSuccess", e);
                controller.UpdateFailed += (s, e) => Print("UpdateFailed", e);
                controller.RollbackSuccess += (s, e) => Print("RollbackSuccess", e);
                controller.RollbackFailed += (s, e) => Print("RollbackFailed", e);
            }

            public AutoUpdateConfig Config { get; private set; }

            public event EventHandler UpdateCompleted;
            public event EventHandler<LogEventArgs> LogEvent { add { } remove { } }

            public void DownloadNew()
            {
                controller.DownloadNewVersion();
            }

            public void UninstallAndInstall()
            {
                controller.UninstallAndInstall();
                UpdateCompleted?.Invoke(this, EventArgs.Empty);
            }

            private void Print(string name, InfoEventArgs e)
            {
                Console.WriteLine(name + ": " + e.EventMessage);
            }
        }
    }
}
