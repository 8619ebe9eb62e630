/*
 * Registers fake hosts with Sandbox.AddHost under SOFTWARE\Autodesk\AutoCAD\<release>\<key> and
 * checks which ones FindHostInstalls accepts for each flavor. It also checks that an install
 * without /SKIPHOSTCHECK is refused, and leaves nothing on disk, until a release 26 host is
 * present.
 */
namespace PvSolveSetup.Tests;

[Collection(MachineState.Name)]
public class HostDetectionTests
{
    /// <summary>
    /// Only the first host should match Civil: ACAD-2 has no acad.exe, ACAD-3's release key "R26"
    /// lacks the minor number, and ACAD-4 and ACAD-5 lack the Civil DLL and name.
    /// </summary>
    private static string AddHosts(Sandbox machine)
    {
        var civil = machine.AddHost("R26.0", "ACAD-1", "Autodesk Civil 3D 2027", "acad.exe", "C3D/AeccDbMgd.dll");
        machine.AddHost("R26.0", "ACAD-2", "Autodesk Civil 3D 2027", "C3D/AeccDbMgd.dll");
        machine.AddHost("R26", "ACAD-3", "Autodesk Civil 3D 2027", "acad.exe", "C3D/AeccDbMgd.dll");
        machine.AddHost("R26.0", "ACAD-4", "AutoCAD 2027", "acad.exe", "accoremgd.dll");
        machine.AddHost("R26.0", "ACAD-5", "AutoCAD LT 2027", "acad.exe", "accoremgd.dll");
        return civil;
    }

    [Fact]
    public void CivilFlavorFindsCivil3DWithAcadExeUnderAReleaseKey()
    {
        using var machine = new Sandbox();
        var civil = AddHosts(machine);

        var host = Assert.Single(InstallerCore.FindHostInstalls("Civil"));

        Assert.Equal("2027", host.Year);
        // The release key "R26.0" yields Version 26.0.
        Assert.Equal(new Version(26, 0), host.Release);
        Assert.Equal(civil, host.Location);
    }

    [Fact]
    public void AutoCadFlavorFindsPlainAutoCadButNotLt()
    {
        using var machine = new Sandbox();
        AddHosts(machine);

        var host = Assert.Single(InstallerCore.FindHostInstalls("AutoCAD"));

        Assert.Equal("AutoCAD 2027", host.ProductName);
    }

    [Fact]
    public void InstallWithTheHostCheckNeedsRelease26OrLater()
    {
        using var machine = new Sandbox();
        machine.AddHost("R25.0", "ACAD-1", "Autodesk Civil 3D 2026", "acad.exe", "C3D/AeccDbMgd.dll");

        var refused = machine.Run("/S", "/ACCEPTEULA");

        // 1603 is the Windows Installer code for a fatal error during installation.
        Assert.Equal(1603, refused.ExitCode);
        Assert.StartsWith("No supported", refused.Message);
        Assert.False(Directory.Exists(new InstallerCore(InstallScope.CurrentUser, null).UserBundleDir));

        // Same host key under a different release key, so the R25.0 host stays registered beside
        // it.
        machine.AddHost("R26.0", "ACAD-1", "Autodesk Civil 3D 2027", "acad.exe", "C3D/AeccDbMgd.dll");
        Assert.Equal(0, machine.Run("/S", "/ACCEPTEULA").ExitCode);
    }
}
