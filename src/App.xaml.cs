using System;
using System.Windows;
using System.Windows.Threading;
using NLog;
using SeldeRo.Objects;
using SeldeRo.Windows;

namespace SeldeRo
{
    /// <summary>
    /// The start: logs unhandled errors and creates the hidden tray window, whose Loaded handler
    /// starts the managers. The program ends when the tray window, its main window, closes for
    /// real (its ExitGracefully, or the settings window closing with no account left).
    /// </summary>
    public partial class App : Application
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private TrayWindow trayWindow;

        /// <summary>
        /// Program-wide settings that views can watch for changes.
        /// </summary>
        public static BaseModel Settings { get; } = new BaseModel();

        public bool CaughtUnhandledException { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Showing and hiding in the same dispatcher turn gives the window its handle, so its
            // Loaded handler runs, without it ever being drawn.
            trayWindow = new TrayWindow();
            trayWindow.Show();
            trayWindow.Hide();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            CurrentDomain_UnhandledException(sender, new UnhandledExceptionEventArgs(e.Exception, false));
            e.Handled = true;
        }

        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            CaughtUnhandledException = true;
            log.Fatal("Unhandled exception" + (e.IsTerminating ? " (terminating)" : "") + ":\n" + ExceptionTextFormatter.Format(e.ExceptionObject as Exception));
        }
    }
}
