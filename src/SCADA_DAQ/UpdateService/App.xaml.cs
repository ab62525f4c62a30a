/*
 * Keeps the application single-instance with a named auto-reset EventWaitHandle shared between
 * processes. The first process creates it and starts a watcher thread; a later launch only signals
 * it and shuts down. Each signal wakes the watcher, which on the UI thread maximizes the main
 * window and toggles Topmost to bring it forward.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SCADA_DAQ.UpdateService
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        bool isRunning = true;
        EventWaitHandle evh;
        public App()
        {
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Clearing isRunning and then setting the event wakes the watcher so it returns. It is
            // a foreground thread, so a blocked watcher would keep the process alive.
            Exit += (x, y) =>
            {
                isRunning = false;
                evh?.Set();
                evh?.Dispose();
            };

            bool createNew;
            evh = new EventWaitHandle(false, EventResetMode.AutoReset, "SCADA_DAQ_UpdateService", out createNew);

            if (!createNew)
            {
                evh?.Set();
                App.Current.Shutdown();
                return;
            }

            new Thread(() =>
            {
                while (isRunning)
                {
                    if (evh.WaitOne())
                    {
                        if (!isRunning) return;
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            App.Current.MainWindow.Topmost = true;
                            App.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
                            App.Current.MainWindow.Topmost = false;
                        });

                    }
                }
            }).Start();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.ToString());
            System.Diagnostics.Trace.WriteLine(e.Exception);

            // Marking the exception handled keeps the application running after the error is shown
            // and traced.
            e.Handled = true;
        }
    }
}
