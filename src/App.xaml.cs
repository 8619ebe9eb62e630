/*
 * Parses the command-line switches and chooses between an error, help, a silent run or the setup
 * window. An invalid command line or a running setup ends the process early with an exit code.
 * Silent runs report these in the setup log; interactive runs show a message box. A named mutex
 * lets only one setup run at a time, and OnExit releases it only when this process acquired it.
 */
using System.Threading;
using System.Windows;

namespace PvSolveSetup;

/// <summary>
/// Entry point of PV Solve setup. With no command-line switches the installer shows the interface,
/// /S runs it without any UI, and /? shows a short help dialog. Silent runs write their outcome
/// to the setup log.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The Global prefix makes the lock visible across all user sessions on the machine, so setups
    /// started by different users also block each other.
    /// </summary>
    private const string MutexName = @"Global\PVSolveSetup";
    private const string SetupTitle = "PV Solve setup";

    private Mutex? _singleInstance;
    private bool _ownsMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = InstallOptions.Parse(e.Args);

        // The parse error is checked before help, so an invalid command line fails even when /? is
        // also given.
        if (options.ParseError is not null)
        {
            if (options.Silent)
            {
                SetupLog.Create(options).Write($"ERROR ({ExitCodes.InvalidCommandLine}): {options.ParseError}");
            }
            else
            {
                MessageBox.Show(
                    options.ParseError + "\n\n" + InstallOptions.Usage,
                    SetupTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            Shutdown(ExitCodes.InvalidCommandLine);
            return;
        }

        if (options.ShowHelp)
        {
            // When /S and /? are combined, help exits with Success and shows or logs nothing.
            if (!options.Silent)
            {
                MessageBox.Show(
                    InstallOptions.Usage,
                    SetupTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            Shutdown(ExitCodes.Success);
            return;
        }

        _singleInstance = new Mutex(false, MutexName);
        try
        {
            // A zero timeout tests the lock without blocking, so a second instance fails at once
            // instead of waiting.
            _ownsMutex = _singleInstance.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A previous installer process was killed without releasing the lock.
            _ownsMutex = true;
        }

        if (!_ownsMutex)
        {
            const string message = "Another PV Solve setup is already running. " +
                                   "Try again when it has finished.";

            if (options.Silent)
            {
                SetupLog.Create(options).Write($"ERROR ({ExitCodes.Busy}): {message}");
            }
            else
            {
                MessageBox.Show(
                    message,
                    SetupTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            Shutdown(ExitCodes.Busy);
            return;
        }

        if (options.Silent)
        {
            Shutdown(RunSilent(options));
            return;
        }

        // The application ends when SetupWindow closes, and OnExit then releases the mutex.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new SetupWindow(options);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsMutex)
        {
            // The flag matters because releasing a mutex this thread does not own throws.
            _singleInstance!.ReleaseMutex();
        }

        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Runs a silent installation or removal and writes the outcome; returns the process exit code.</summary>
    private static int RunSilent(InstallOptions options)
    {
        var log = SetupLog.Create(options);

        try
        {
            var installer = new InstallerCore(options.Scope, log.Write);

            // Removal skips the EULA check; /ACCEPTEULA is required only for installation.
            if (options.Uninstall)
            {
                return installer.Uninstall().ExitCode;
            }

            if (!options.AcceptEula)
            {
                log.Write(
                    $"ERROR ({ExitCodes.InvalidCommandLine}): Silent installation requires /ACCEPTEULA " +
                    "(acceptance of the PV Solve end-user license agreement).");
                return ExitCodes.InvalidCommandLine;
            }

            log.Write("EULA accepted via /ACCEPTEULA.");
            return installer.Install(options.SkipHostCheck).ExitCode;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions become the Failure exit code, and the full exception text goes
            // to the log.
            log.Write($"ERROR ({ExitCodes.Failure}): Unexpected error: {ex}");
            return ExitCodes.Failure;
        }
    }
}
