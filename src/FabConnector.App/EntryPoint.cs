/*
 * Sets process-wide HTTP defaults, then picks one of three runs from the arguments: a reader
 * process, a windowless export or publish, or the WPF window. The window run loads settings,
 * starts logging and installs crash handlers before it shows MainWindow.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace FabConnector.App
{
    internal static class EntryPoint
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // These ServicePointManager values apply to every later web request in the process, so
            // they are set before any branch is taken; the |= adds TLS 1.2 and keeps any protocols
            // already enabled.
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The reader check comes first, so arguments that satisfy both it and the headless
            // flags run as a reader.
            if (ReaderProcess.Requested(args))
                return ReaderProcess.Run(args);

            // No window: the sign-in, the release, the next job.
            if (Headless.Requested(args))
                return Headless.Run(args);

            return RunWindow();
        }

        // Its own method, NoInlining as each reader's call is (ReaderProcess): Mono compiles a method
        // whole, so WPF's types named in Main would stop the reader and headless verbs where WPF is absent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow()
        {
            AppSettings settings = AppSettings.Load();
            Logger.Init(settings.Export.LogDirectory, "connector");

            // This handler sees exceptions from any thread but cannot keep the process alive; it
            // only logs, writes the crash file and tells the user.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception, so its text is wrapped in one to keep
                // the log entry non-null.
                Logger.Error("Unhandled exception.", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
                Logger.WriteCrash(e.ExceptionObject as Exception);
                ShowError("FabConnector stopped unexpectedly.", (e.ExceptionObject as Exception)?.Message ?? "Unknown error.");
            };

            // OnMainWindowClose makes Run return once MainWindow closes, and Run's exit code
            // becomes the process exit code.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (_, e) =>
            {
                Logger.Error("UI exception.", e.Exception);
                Logger.WriteCrash(e.Exception);
                ShowError("Something went wrong; the last action was stopped.", e.Exception.Message);
                // Marking the exception handled keeps the UI thread and the app running after the
                // dialog.
                e.Handled = true;
            };

            return app.Run(new MainWindow(settings));
        }

        /// <summary>
        /// All failures inside are swallowed, so calling this from a crash handler can never raise
        /// a second exception.
        /// </summary>
        private static void ShowError(string headline, string detail)
        {
            try
            {
                MessageBox.Show(
                    headline + "\n\n" + detail + "\n\nThe log is in:\n" + System.IO.Path.GetDirectoryName(Logger.LogPath ?? ""),
                    "FabConnector", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                // Nothing more we can do.
            }
        }
    }
}
