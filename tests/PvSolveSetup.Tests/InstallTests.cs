namespace PvSolveSetup.Tests;

[Collection(MachineState.Name)]
public class InstallTests
{
    private static string UserBundleDir => new InstallerCore(InstallScope.CurrentUser, null).UserBundleDir;

    [Fact]
    public void SilentPerUserInstallExtractsTheBundle()
    {
        using var machine = new Sandbox();

        var result = machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

        Assert.Equal(0, result.ExitCode);
        Assert.StartsWith(machine.AppData, UserBundleDir);
        Assert.True(File.Exists(Path.Combine(UserBundleDir, "PackageContents.xml")));
        Assert.Equal(100, machine.Progress.Last());
        Assert.Contains("installed successfully.", machine.Log);
    }

    [Fact]
    public void ReinstallReplacesTheOldCopyAndCleansLeftovers()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");
        File.WriteAllText(Path.Combine(UserBundleDir, "only-in-old-copy.txt"), "");
        var leftoverSuffixes = new[] { ".installing", ".old", ".removing" };
        foreach (var suffix in leftoverSuffixes)
            Directory.CreateDirectory(UserBundleDir + suffix);

        var result = machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

        Assert.Equal(0, result.ExitCode);
        Assert.False(File.Exists(Path.Combine(UserBundleDir, "only-in-old-copy.txt")));
        Assert.True(File.Exists(Path.Combine(UserBundleDir, "PackageContents.xml")));
        foreach (var suffix in leftoverSuffixes)
        {
            Assert.False(Directory.Exists(UserBundleDir + suffix));
            Assert.Contains("Removed leftover folder " + UserBundleDir + suffix, machine.Log);
        }
    }

    [Fact]
    public void UninstallRemovesTheCopyAndSucceedsWhenNothingIsLeft()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

        Assert.Equal(0, machine.Run("/S", "/UNINSTALL").ExitCode);
        Assert.False(Directory.Exists(UserBundleDir));

        var again = machine.Run("/S", "/UNINSTALL");
        Assert.Equal(0, again.ExitCode);
        Assert.Contains("Nothing to remove", again.Message);
    }
}
