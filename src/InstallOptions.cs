/*
 * Turns the setup's command-line arguments into flags, an optional log path and at most one error
 * message, and derives the install scope from the all-users flag. Parse reads the arguments once
 * and reduces each to a case-insensitive key with an optional value. It never throws on bad input
 * and records the first problem in ParseError instead. Usage holds the help text for these
 * switches and the exit codes.
 */
using System;
using System.Collections.Generic;

namespace PvSolveSetup
{
    /// <summary>
    /// Selects which installation the setup reads and changes: the per-user one or the machine-wide
    /// one.
    /// </summary>
    internal enum InstallScope
    {
        CurrentUser,
        AllUsers
    }

    /// <summary>
    /// Command-line switches of the setup.
    /// </summary>
    internal sealed class InstallOptions
    {
        public const string Usage =
@"PV Solve setup

  (no switches)     Interactive installation for the current user.
  /S                Silent: no window. Requires /ACCEPTEULA to install.
  /ACCEPTEULA       Accept the end-user license agreement.
  /ALLUSERS         Install for all users in
                    %ProgramFiles%\Autodesk\ApplicationPlugins (requires administrator).
  /UNINSTALL        Remove PV Solve (combine with /ALLUSERS for the machine-wide copy).
  /SKIPHOSTCHECK    Install even if no supported Civil 3D / AutoCAD is found yet.
  /LOG=<path>       Write the setup log to <path>.
  /?                Show this help.

Exit codes: 0 success, 740 administrator rights required, 1603 failure,
1618 Civil 3D / AutoCAD is using the files or another setup is running (retry later),
1638 an IT-managed (all-users) installation already exists, 1639 invalid command line.";

        public bool Silent { get; private set; }
        public bool AcceptEula { get; private set; }
        public bool AllUsers { get; private set; }
        public bool Uninstall { get; private set; }
        public bool SkipHostCheck { get; private set; }
        public bool ShowHelp { get; private set; }
        public string? LogPath { get; private set; }
        public string? ParseError { get; private set; }

        /// <summary>The install state this command line operates on.</summary>
        public InstallScope Scope => AllUsers ? InstallScope.AllUsers : InstallScope.CurrentUser;

        /// <summary>
        /// Arguments are read in order. The LOG case may also consume the next argument, so the
        /// loop index can advance inside the switch. Null, empty and whitespace-only arguments are
        /// skipped.
        /// </summary>
        public static InstallOptions Parse(IReadOnlyList<string?> args)
        {
            var options = new InstallOptions();

            for (int i = 0; i < args.Count; i++)
            {
                string? raw = args[i]?.Trim();
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                // Strips any number of leading slashes or dashes, so "/S", "-s" and "--s" all
                // reach the same case.
                string key = raw.TrimStart('/', '-');
                string? value = null;

                int split = key.IndexOfAny(new[] { '=', ':' });
                // A separator at position 0 does not split the key. For example,
                // /LOG="C:\Temp\a.log" gives key LOG and value C:\Temp\a.log. Values on other
                // switches are ignored, so "/S=1" just sets Silent.
                if (split > 0)
                {
                    value = key.Substring(split + 1).Trim('"');
                    key = key.Substring(0, split);
                }

                switch (key.ToUpperInvariant())
                {
                    case "SILENT":
                    case "QUIET":
                    case "Q":
                    case "S":
                        options.Silent = true;
                        break;

                    case "ACCEPTEULA":
                        options.AcceptEula = true;
                        break;

                    case "ALLUSERS":
                        options.AllUsers = true;
                        break;

                    case "UNINSTALL":
                    case "U":
                        options.Uninstall = true;
                        break;

                    case "SKIPHOSTCHECK":
                        options.SkipHostCheck = true;
                        break;

                    case "LOG":
                        // Lets the path come as the next argument, as in "/LOG C:\Temp\a.log". The
                        // outer loop then skips that argument.
                        if (string.IsNullOrWhiteSpace(value) && i + 1 < args.Count)
                        {
                            value = args[++i]?.Trim('"');
                        }

                        if (string.IsNullOrWhiteSpace(value))
                        {
                            // ??= keeps only the first error. Parsing continues, so switches after
                            // a bad one still take effect.
                            options.ParseError ??= "/LOG requires a file path, for example /LOG=C:\\Temp\\pvsolve-setup.log";
                        }
                        else
                        {
                            // Expands environment variables, so "%TEMP%\setup.log" becomes a path
                            // in the user's temp folder.
                            options.LogPath = Environment.ExpandEnvironmentVariables(value);
                        }

                        break;

                    case "HELP":
                    case "?":
                    case "H":
                        options.ShowHelp = true;
                        break;

                    default:
                        // The message quotes the argument as typed, including its slash.
                        options.ParseError ??= "Unknown switch: " + raw;
                        break;
                }
            }

            return options;
        }
    }
}
