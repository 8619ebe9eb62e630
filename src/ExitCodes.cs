namespace PvSolveSetup
{
    /// <summary>
    /// Process exit codes of the setup.
    /// </summary>
    internal static class ExitCodes
    {
        /// <summary>
        /// These values match the exit codes listed in InstallOptions.Usage, so keep both in step.
        /// </summary>
        public const int Success = 0;
        public const int ElevationRequired = 740;
        public const int Failure = 1603;
        public const int Busy = 1618;
        public const int ManagedCopyExists = 1638;
        public const int InvalidCommandLine = 1639;
    }
}
