/*
 * Drives the interactive setup window. On construction it checks whether installation may proceed;
 * install and uninstall then run through InstallerCore on a background task, which streams log
 * lines and progress back to the window. A block set during detection lasts for the window's
 * lifetime and keeps Install disabled. Install becomes enabled only when the license box is
 * ticked, a supported host was found or the check was skipped, and nothing blocked. Each log
 * message goes both to the setup log file and to the on-screen log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PvSolve.Legal;

namespace PvSolveSetup
{
    public partial class SetupWindow : Window
    {
        private readonly InstallOptions _options;
        private readonly SetupLog _setupLog;
        private readonly InstallerCore _core;
        /// <summary>
        /// Supported host years found, newest first; used only to build the detection message.
        /// </summary>
        private readonly List<string> _detectedYears = new List<string>();

        private bool _supportedHostFound;
        /// <summary>
        /// Set by Block and never cleared, so OnAgreeChanged and EnableButtons keep installation
        /// disabled afterwards.
        /// </summary>
        private bool _blocked;

        internal SetupWindow(InstallOptions options)
        {
            InitializeComponent();

            _options = options;
            _setupLog = SetupLog.Create(options);
            // The callbacks marshal to the UI thread with Dispatcher.Invoke, so the core may call
            // them from the background task that runs install or uninstall.
            _core = new InstallerCore(options.Scope, WriteLog, SetProgress);

            string scopeSuffix = options.Scope == InstallScope.AllUsers ? " (all users)" : "";
            Title = "PV Solve - " + _core.HostDisplayName + " Setup" + scopeSuffix;
            ProductTitleText.Text = "PV Solve for " + _core.HostDisplayName;
            VersionText.Text = "Version " + InstallerCore.DisplayVersion;
            EulaTextBlock.Text = PvSolveLegalTextProvider.EulaText;

            DetectSupportedHost();
        }

        private void DetectSupportedHost()
        {
            string host = _core.HostDisplayName;

            // A machine-wide install needs an elevated process. This is checked first, and the
            // return skips host detection when elevation is missing.
            if (_options.Scope == InstallScope.AllUsers && !InstallerCore.IsElevated())
            {
                Block("Installing for all users requires administrator rights.\nRight-click the setup and choose \"Run as administrator\".");
                return;
            }

            // A per-user install is refused when a machine-wide copy exists. A per-user copy
            // reported by IsInstalled can still be removed, because Uninstall is shown even though
            // Install stays blocked.
            if (_options.Scope == InstallScope.CurrentUser && _core.MachineCopyExists)
            {
                Block("PV Solve is already installed for all users on this computer, usually by your IT department.\n" +
                      "Start " + host + " and type PVSOLVE. No separate installation is needed.");
                if (_core.IsInstalled)
                {
                    DetectionText.Text += "\nAn additional personal copy was found; you can remove it with Uninstall.";
                    UninstallButton.Visibility = Visibility.Visible;
                }
                return;
            }

            if (_options.SkipHostCheck)
            {
                // Skipping the check counts as a found host, so from here only the license tick
                // enables Install.
                _supportedHostFound = true;
                DetectionText.Text = host + " check skipped.";
            }
            else
            {
                var installs = InstallerCore.FindHostInstalls(_core.Flavor);
                // Years are compared as strings in ordinal descending order, so "2025" comes
                // before "2024". Distinct merges several installs of the same year into one entry.
                var supported = installs
                    .Where(i => i.Release >= InstallerCore.MinSupportedRelease)
                    .Select(i => i.Year)
                    .Distinct()
                    .OrderByDescending(y => y, StringComparer.Ordinal)
                    .ToList();

                _detectedYears.AddRange(supported);
                _supportedHostFound = _detectedYears.Count > 0;

                if (!_supportedHostFound)
                {
                    // Built only when nothing supported was found, to name the older years that
                    // were seen, e.g. "Found ... 2020, 2019".
                    var oldInstalls = installs
                        .Where(i => i.Release < InstallerCore.MinSupportedRelease)
                        .Select(i => i.Year)
                        .Distinct()
                        .OrderByDescending(y => y, StringComparer.Ordinal)
                        .ToList();

                    string reason =
                        "No supported " + host + " installation found.\n" +
                        "PV Solve requires " + host + " " + InstallerCore.MinSupportedYear + " or later.";
                    if (oldInstalls.Count > 0)
                    {
                        reason += "\nFound " + host + " " + string.Join(", ", oldInstalls) + ", which this version of PV Solve does not support.";
                    }

                    Block(reason);
                    return;
                }

                DetectionText.Text = host + " " + string.Join(" and ", _detectedYears) + " detected.";
            }

            DetectionText.Foreground = (Brush)FindResource("OkBrush");

            if (_core.IsInstalled)
            {
                DetectionText.Text += "  PV Solve is already installed.";
                InstallButton.Content = "Reinstall";
                UninstallButton.Visibility = Visibility.Visible;
            }

            DetectionText.Text += "\nPlease read and accept the license agreement to continue.";
        }

        private void Block(string message)
        {
            _blocked = true;
            DetectionText.Text = message;
            DetectionText.Foreground = (Brush)FindResource("ErrorBrush");
            InstallButton.IsEnabled = false;
        }

        private void OnAgreeChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only a definite tick counts.
            InstallButton.IsEnabled = !_blocked && _supportedHostFound && AgreeCheckBox.IsChecked == true;
        }

        private async void OnInstall(object sender, RoutedEventArgs e)
        {
            ShowLogView();
            WriteLog("EULA accepted in the setup window.");

            // The install runs on the thread pool so the window stays responsive. The await
            // resumes on the UI thread, which is why the code below touches the controls directly.
            var result = await System.Threading.Tasks.Task.Run(() => _core.Install(_options.SkipHostCheck));

            if (result.Succeeded)
            {
                WriteLog("");
                WriteLog("Next steps:");
                WriteLog("  1. Start (or restart) " + _core.HostDisplayName);
                WriteLog("  2. Type PVSOLVE at the command line");
                WriteLog("");
                WriteLog("Contact: sales@vendor.example");
                DetectionText.Text = "PV Solve installed successfully!";
                DetectionText.Foreground = (Brush)FindResource("OkBrush");
                // After success, Install stays available as Reinstall through EnableButtons, with
                // no new license tick needed because the agreement panel stays hidden.
                InstallButton.Content = "Reinstall";
                UninstallButton.Visibility = Visibility.Visible;
            }
            else
            {
                DetectionText.Text = "Installation failed. " + result.Message;
                DetectionText.Foreground = (Brush)FindResource("ErrorBrush");
            }

            WriteLog("Log file: " + _setupLog.FilePath);
            EnableButtons();
        }

        private async void OnUninstall(object sender, RoutedEventArgs e)
        {
            var proceed = MessageBox.Show(
                "Remove PV Solve from this computer?",
                "PV Solve - Uninstall",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, leaves everything unchanged.
            if (proceed != MessageBoxResult.Yes)
            {
                return;
            }

            ShowLogView();

            var result = await System.Threading.Tasks.Task.Run(() => _core.Uninstall());

            if (result.Succeeded)
            {
                WriteLog("Restart " + _core.HostDisplayName + " to complete the removal.");
                DetectionText.Text = "PV Solve is not installed.";
                DetectionText.Foreground = (Brush)FindResource("TextBrush");
                InstallButton.Content = "Install";
                UninstallButton.Visibility = Visibility.Collapsed;
                // Resets the progress bar that the uninstall run moved.
                Progress.Value = 0;
            }
            else
            {
                DetectionText.Text = "Uninstall failed. " + result.Message;
                DetectionText.Foreground = (Brush)FindResource("ErrorBrush");
            }

            WriteLog("Log file: " + _setupLog.FilePath);
            EnableButtons();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hides the agreement and disables every button while one operation runs. The on-screen
        /// log is cleared each time, while the file keeps appending.
        /// </summary>
        private void ShowLogView()
        {
            EulaPanel.Visibility = Visibility.Collapsed;
            AgreeCheckBox.Visibility = Visibility.Collapsed;
            LogPanel.Visibility = Visibility.Visible;
            InstallButton.IsEnabled = false;
            UninstallButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            LogText.Text = "";
        }

        private void EnableButtons()
        {
            InstallButton.IsEnabled = !_blocked;
            // Uninstall is re-enabled even when collapsed, so its Visibility decides whether it
            // can be clicked.
            UninstallButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }

        private void WriteLog(string message)
        {
            _setupLog.Write(message);
            // The file write happens first, on the calling thread. Invoke is synchronous, so a
            // worker thread waits until the line is shown; on the UI thread the update runs
            // directly.
            Dispatcher.Invoke(() => LogText.Text += message + "\n");
        }

        private void SetProgress(int value)
        {
            Dispatcher.Invoke(() => Progress.Value = value);
        }
    }
}
