namespace PvSolveSetup.Tests;

/// <summary>
/// Tests that change the working folder, the environment or the registry stand-in run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class MachineState
{
    public const string Name = "Machine state";
}

/// <summary>A fresh temporary folder, deleted afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pvsolve-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
