/*
 * Runs per-user installs and uninstalls through Sandbox and checks the disk and the setup log
 * afterwards. The cases are a fresh extraction under AppData, and a reinstall that replaces the
 * old copy and removes leftover .installing, .old and .removing folders. A reinstall that cannot
 * delete a file of the old copy leaves it in .old, and an uninstall repeated on an empty machine
 * still succeeds.
 */
namespace PvSolveSetup.Tests;

[Collection(MachineState.Name)]
public class InstallTests
{
    /// <summary>
    /// Built anew on each read, so the path follows whichever Sandbox is current.
    /// </summary>
    private static string UserBundleDir => new InstallerCore(InstallScope.CurrentUser, null).UserBundleDir;

    [Fact]
    public void SilentPerUserInstallExtractsTheBundle()
    {
        using var machine = new Sandbox();

        var result = machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

        Assert.Equal(0, result.ExitCode);
        Assert.StartsWith(machine.AppData, UserBundleDir);
        Assert.True(File.Exists(Path.Combine(UserBundleDir, "PackageContents.xml")));
        // The last progress report is 100.
        Assert.Equal(100, machine.Progress.Last());
        Assert.Contains("installed successfully.", machine.Log);
    }

    [Fact]
    public void ReinstallReplacesTheOldCopyAndCleansLeftovers()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");
        // A file present only in the old copy shows the reinstall replaces the folder rather than
        // overwriting it in place.
        File.WriteAllText(Path.Combine(UserBundleDir, "only-in-old-copy.txt"), "");
        // Each leftover folder must be both deleted and reported in the log.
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
    public void ReinstallDisablesWhatItCannotDeleteOfTheOldCopy()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");
        // A file in use cannot be deleted on Windows; here a read-only file made immutable, whose
        // attributes cannot be reset either, stands in for it.
        var inUse = Path.Combine(UserBundleDir, "in-use.dll");
        File.WriteAllText(inUse, "");
        File.SetAttributes(inUse, FileAttributes.ReadOnly);
        // chattr +i needs root on Linux, so this test must run privileged.
        Chattr("+i", inUse);
        try
        {
            var result = machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

            Assert.Equal(0, result.ExitCode);
            Assert.True(File.Exists(Path.Combine(UserBundleDir, "PackageContents.xml")));
            // The undeletable file ends up in .old, while everything deletable there, such as
            // PackageContents.xml, is removed.
            Assert.True(File.Exists(Path.Combine(UserBundleDir + ".old", "in-use.dll")));
            Assert.False(File.Exists(Path.Combine(UserBundleDir + ".old", "PackageContents.xml")));
        }
        finally
        {
            // Clears the immutable flag on the moved file so that disposing the Sandbox can delete
            // the temporary folder.
            Chattr("-i", Path.Combine(UserBundleDir + ".old", "in-use.dll"));
        }
    }

    /// <summary>
    /// Waits for chattr to exit so the attribute change is in place before the next step.
    /// </summary>
    private static void Chattr(string change, string path)
        => System.Diagnostics.Process.Start("chattr", [change, path]).WaitForExit();

    [Fact]
    public void UninstallRemovesTheCopyAndSucceedsWhenNothingIsLeft()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK");

        Assert.Equal(0, machine.Run("/S", "/UNINSTALL").ExitCode);
        Assert.False(Directory.Exists(UserBundleDir));

        // A second uninstall with nothing installed still exits 0 and says so.
        var again = machine.Run("/S", "/UNINSTALL");
        Assert.Equal(0, again.ExitCode);
        Assert.Contains("Nothing to remove", again.Message);
    }
}
