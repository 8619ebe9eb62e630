/*
 * Runs the installer through Sandbox with /ALLUSERS and checks the machine-wide side. The bundle
 * lands under the sandbox root, and the product's registry key records the version, location and
 * scope. Per-user copies reached through ProfileList profiles are deleted, and a later per-user
 * install is refused. Uninstall removes the flavor key, and it removes the product key only once
 * no other flavor remains under it.
 */
namespace PvSolveSetup.Tests;

[Collection(MachineState.Name)]
public class AllUsersTests
{
    /// <summary>
    /// Used only to read the expected folder names; every install and uninstall itself goes through
    /// Sandbox.Run.
    /// </summary>
    private readonly InstallerCore _core = new(InstallScope.AllUsers, null);

    [Fact]
    public void AllUsersInstallRegistersAndRemovesPerUserCopies()
    {
        using var machine = new Sandbox();
        var profile = Path.Combine(machine.Root, "Users", "alice");
        var userCopy = Path.Combine(profile, "AppData", "Roaming", "Autodesk", "ApplicationPlugins", _core.BundleFolderName);
        Directory.CreateDirectory(userCopy);
        // Registers a fake profile whose ProfileImagePath leads to the per-user copy that the
        // all-users install is expected to delete.
        using (var key = Sandbox.Registry.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-1-2-3-1001"))
            key.SetValue("ProfileImagePath", profile);

        Assert.Equal(0, machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK", "/ALLUSERS").ExitCode);

        // Program Files resolves under the working folder, which Sandbox points at Root.
        Assert.StartsWith(machine.Root, Path.GetFullPath(_core.MachineBundleDir));
        Assert.True(File.Exists(Path.Combine(_core.MachineBundleDir, "PackageContents.xml")));
        using (var registration = Sandbox.Registry.OpenSubKey(@"SOFTWARE\PV Solve\Civil")!)
        {
            Assert.Equal(InstallerCore.DisplayVersion, registration.GetValue("Version"));
            Assert.Equal(_core.MachineBundleDir, registration.GetValue("InstallLocation"));
            Assert.Equal("AllUsers", registration.GetValue("InstallScope"));
        }
        Assert.False(Directory.Exists(userCopy));
        // A per-user install after an all-users one fails with 1638, the Windows Installer code
        // for another version already being installed.
        Assert.Equal(1638, machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK").ExitCode);
    }

    [Fact]
    public void AllUsersUninstallRemovesTheCopyAndTheEmptyProductKey()
    {
        using var machine = new Sandbox();
        machine.Run("/S", "/ACCEPTEULA", "/SKIPHOSTCHECK", "/ALLUSERS");
        // A sibling flavor key keeps SOFTWARE\PV Solve from being empty after Civil is removed.
        Sandbox.Registry.CreateSubKey(@"SOFTWARE\PV Solve\AutoCAD").Dispose();

        Assert.Equal(0, machine.Run("/S", "/UNINSTALL", "/ALLUSERS").ExitCode);

        Assert.False(Directory.Exists(_core.MachineBundleDir));
        Assert.Null(Sandbox.Registry.OpenSubKey(@"SOFTWARE\PV Solve\Civil"));
        Assert.NotNull(Sandbox.Registry.OpenSubKey(@"SOFTWARE\PV Solve"));

        // Once the other flavor is gone, the next run drops the product key as well.
        Sandbox.Registry.DeleteSubKeyTree(@"SOFTWARE\PV Solve\AutoCAD", throwOnMissingSubKey: true);
        // Still exits 0 even though the Civil key and the bundle are already gone.
        Assert.Equal(0, machine.Run("/S", "/UNINSTALL", "/ALLUSERS").ExitCode);
        Assert.Null(Sandbox.Registry.OpenSubKey(@"SOFTWARE\PV Solve"));
    }
}
