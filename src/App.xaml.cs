/*
 * Starts logging when the app starts, records machine and runtime details, turns unhandled
 * exceptions from the UI dispatcher and the app domain into fatal log entries, and shuts the
 * logger down on exit.
 */
using System;
using System.Windows;

namespace galrador
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Init runs before the first Info call and before the exception handlers are attached.
            IxrevikLogger.Init();
            IxrevikLogger.Info("App started", new { MACHINE = Environment.MachineName, OS = Environment.OSVersion.ToString(), CLR = Environment.Version.ToString(), BUILD = IxrevikLogger.SessionId });
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }
        /// <summary>
        /// The exit message is logged before Shutdown.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) { IxrevikLogger.Info("App exiting", null); IxrevikLogger.Shutdown(); base.OnExit(e); }
        /// <summary>
        /// e.Handled is never set, so Flush runs before default dispatcher handling continues.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) { IxrevikLogger.Fatal("Unhandled UI exception", new { TYPE = e.Exception.GetType().Name, MSG = e.Exception.Message, STACK = e.Exception.StackTrace }); IxrevikLogger.Flush(); }
        /// <summary>
        /// ExceptionObject need not be an Exception, so each field falls back to ToString,
        /// "unknown" or an empty stack.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) { var ex = e.ExceptionObject as Exception; IxrevikLogger.Fatal("Unhandled domain exception", new { TYPE = ex != null ? ex.GetType().Name : "unknown", MSG = ex != null ? ex.Message : e.ExceptionObject.ToString(), STACK = ex != null ? ex.StackTrace : "", IS_TERMINATING = e.IsTerminating }); IxrevikLogger.Flush(); }
    }
}
