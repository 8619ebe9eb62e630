/*
 * Appends timestamped lines to a setup log file. The file's location comes from the /LOG option
 * or, without it, from the install scope, and the file is rotated once it grows past one megabyte.
 */
using System;
using System.IO;

namespace PvSolveSetup
{
    /// <summary>
    /// Minimal append-only setup log.
    /// </summary>
    internal sealed class SetupLog
    {
        /// <summary>
        /// 1 MiB. The size is checked before each append, so the file can grow slightly past this
        /// before it is rotated.
        /// </summary>
        private const long MaxBytes = 1024 * 1024;
        private readonly object _gate = new object();

        private SetupLog(string path)
        {
            FilePath = path;
        }

        public string FilePath { get; }

        public static SetupLog Create(InstallOptions options)
        {
            // Makes an explicit path absolute against the current directory.
            if (!string.IsNullOrWhiteSpace(options.LogPath))
            {
                return new SetupLog(Path.GetFullPath(options.LogPath));
            }

            // The file name carries a flavor read from assembly metadata, with "Civil" passed as
            // the fallback; for example, Setup_Civil.log under the per-user local application data
            // folder.
            string suffix = InstallerCore.ReadAssemblyMetadata("SetupFlavor", "Civil");
            string root = options.Scope == InstallScope.AllUsers
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return new SetupLog(Path.Combine(root, "PVSolve", "Logs", "Setup_" + suffix + ".log"));
        }

        public void Write(string message)
        {
            // Serialises writes, because the window logs both from the UI thread and from the
            // background install task.
            lock (_gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        // Keeps only one older generation, since any previous .old file is
                        // overwritten.
                        File.Move(FilePath, FilePath + ".old", overwrite: true);
                    }

                    File.AppendAllText(
                        FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The log is best-effort and must never break the installation itself.
                }
            }
        }
    }
}
