namespace PvSolveSetup;

/// <summary>
/// One detected AutoCAD or Civil 3D installation.
/// </summary>
internal sealed record HostInstall(string ProductName, string Year, Version? Release, string Location);

/// <summary>
/// Structured outcome of an installation or removal run (drives the UI as well as the exit code).
/// </summary>
internal sealed record InstallResult(int ExitCode, string Message)
{
    /// <summary>
    /// Only exit code 0 counts as success, whatever the message says.
    /// </summary>
    public bool Succeeded => ExitCode == ExitCodes.Success;
}
