/*
 * Checks where SetupLog.Create puts the log and how it writes. Relative /LOG paths resolve against
 * the working folder and append across loggers. A file past one mebibyte moves to .old before the
 * next line. Without /LOG, the default file is named for the flavor under the data folder of the
 * chosen scope.
 */
namespace PvSolveSetup.Tests;

[Collection(MachineState.Name)]
public class SetupLogTests
{
    [Fact]
    public void RelativeLogPathIsMadeAbsoluteAndAppends()
    {
        using var machine = new Sandbox();

        var log = SetupLog.Create(InstallOptions.Parse(new[] { "/LOG=logs/setup.log" }));
        log.Write("first");
        // A second logger on the same path appends rather than truncating, so the file holds two
        // lines, each ending in a space and the message.
        SetupLog.Create(InstallOptions.Parse(new[] { "/LOG=logs/setup.log" })).Write("second");

        Assert.Equal(Path.Combine(machine.Root, "logs", "setup.log"), log.FilePath);
        var lines = File.ReadAllLines(log.FilePath);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" first", lines[0]);
        Assert.EndsWith(" second", lines[1]);
    }

    [Fact]
    public void LogPastOneMebibyteMovesToOldBeforeTheNextLine()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "setup.log");
        // 1048577 bytes, one past the limit; the whole file must arrive in .old unchanged.
        File.WriteAllText(path, new string('x', 1024 * 1024 + 1));

        SetupLog.Create(InstallOptions.Parse(new[] { "/LOG", path })).Write("fresh");

        Assert.Equal(1024 * 1024 + 1, new FileInfo(path + ".old").Length);
        Assert.EndsWith(" fresh", File.ReadAllText(path).TrimEnd());
    }

    [Fact]
    public void DefaultLogIsNamedForTheFlavorUnderTheScopesDataFolder()
    {
        using var temp = new TempFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The per-user default follows XDG_DATA_HOME, which is pointed at the temporary folder
        // here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
        try
        {
            Assert.Equal(Path.Combine(temp.Path, "PVSolve", "Logs", "Setup_Civil.log"),
                SetupLog.Create(InstallOptions.Parse(new string[0])).FilePath);
            Assert.Equal(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PVSolve", "Logs", "Setup_Civil.log"),
                SetupLog.Create(InstallOptions.Parse(new[] { "/ALLUSERS" })).FilePath);
        }
        finally
        {
            // Restored in finally because the environment is shared by every test in the process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
