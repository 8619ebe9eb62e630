using Microsoft.Win32;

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

/// <summary>
/// A temporary machine: ApplicationData (XDG_CONFIG_HOME) and the working folder, under which
/// ProgramFiles ("" off Windows) resolves, point into a temporary folder; the registry stand-in
/// starts empty.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    public Sandbox()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.CurrentDirectory = _temp.Path;
        Registry.DeleteSubKeyTree("SOFTWARE", throwOnMissingSubKey: false);
    }

    public static RegistryKey Registry => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public string Root => _temp.Path;
    public string AppData => Path.Combine(Root, "AppData");
    public string LogPath => Path.Combine(Root, "setup.log");
    public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
    public List<int> Progress { get; } = new();

    /// <summary>Joins the parts as App.RunSilent does, once the command line is accepted.</summary>
    public InstallResult Run(params string[] args)
    {
        var options = InstallOptions.Parse([.. args, "/LOG=" + LogPath]);
        var log = SetupLog.Create(options);
        var installer = new InstallerCore(options.Scope, log.Write, Progress.Add);
        return options.Uninstall ? installer.Uninstall() : installer.Install(options.SkipHostCheck);
    }

    /// <summary>Registers a host as its installer would, with a folder holding the given files.</summary>
    public string AddHost(string release, string hostKey, string productName, params string[] files)
    {
        var location = Path.Combine(Root, "Hosts", release, hostKey);
        foreach (var file in files)
        {
            var path = Path.Combine(location, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }

        using var key = Registry.CreateSubKey($@"SOFTWARE\Autodesk\AutoCAD\{release}\{hostKey}");
        key.SetValue("ProductName", productName);
        key.SetValue("AcadLocation", location);
        return location;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        _temp.Dispose();
    }
}
