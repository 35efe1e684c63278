namespace Dalnerix.OptimaSaaS.Installer;

using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Any exception escaping a click handler or thrown on a worker thread
/// reaches install.log, and one from the UI thread also shows the operator
/// a dialog they can read.
/// </summary>
public static class UnhandledErrors
{
    /// <summary>
    /// This re-entrancy guard stops an exception raised while the error dialog is open from
    /// stacking a second dialog. That exception is still logged.
    /// </summary>
    private static bool _showing;

    /// <summary>The string written to install.log.</summary>
    public static string Message(string source, Exception exception)
        => $"Nieobsluzony wyjatek ({source}): {exception}";

    /// <summary>
    /// Logs an exception the application caught rather than let escape, for failures that
    /// are expected and recoverable yet must not vanish silently.
    /// </summary>
    public static void Log(string source, Exception exception)
        => InstallLog.Write(Message(source, exception));

    /// <summary>Routes the application's unhandled exceptions into <see cref="InstallLog"/>.</summary>
    public static void Attach(Application application)
    {
        application.DispatcherUnhandledException += OnDispatcherException;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("proces", e.ExceptionObject as Exception
                ?? new InvalidOperationException(e.ExceptionObject?.ToString()));

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("zadanie", e.Exception);
            // Marking the exception observed keeps it from being escalated after it has been
            // logged.
            e.SetObserved();
        };
    }

    private static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log("okno", e.Exception);
        // Handling the exception keeps the application running after a click-handler failure.
        // Logging comes first, so the record exists even if the dialog itself fails.
        e.Handled = true;
        if (_showing)
            return;

        // This is reset in finally so that a dialog that throws does not suppress every later
        // dialog.
        _showing = true;
        try
        {
            Dialogs.Error(
                Strings.UnexpectedError,
                e.Exception.ToString(),
                Application.Current?.MainWindow);
        }
        finally
        {
            _showing = false;
        }
    }
}
