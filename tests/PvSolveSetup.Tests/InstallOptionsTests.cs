/*
 * Tests InstallOptions.Parse on argument arrays alone, so no Sandbox or shared collection is
 * needed. It covers the switch spellings, the three /LOG forms, help and scope, and checks that
 * errors land in ParseError without stopping the parse.
 */
namespace PvSolveSetup.Tests;

public class InstallOptionsTests
{
    [Theory]
    [InlineData("/S")]
    [InlineData("-s")]
    [InlineData("--quiet")]
    public void SilentSwitchFormsAllSetSilent(string form)
    {
        Assert.True(InstallOptions.Parse(new[] { form }).Silent);
    }

    [Theory]
    [InlineData("/LOG=setup.log")]
    [InlineData("/LOG:setup.log")]
    [InlineData("/LOG", "setup.log")]
    public void LogSwitchFormsAllTakeThePath(params string[] args)
    {
        var options = InstallOptions.Parse(args);

        Assert.Equal("setup.log", options.LogPath);
        Assert.Null(options.ParseError);
    }

    [Fact]
    public void LogTakesTheNextArgumentEvenWhenItLooksLikeASwitch()
    {
        // The separate-argument /LOG form consumes the next argument unconditionally, so "/S"
        // becomes the path and never acts as a switch.
        var options = InstallOptions.Parse(new[] { "/LOG", "/S" });

        Assert.Equal("/S", options.LogPath);
        Assert.False(options.Silent);
    }

    [Fact]
    public void HelpAndAllUsersAreRecognised()
    {
        var options = InstallOptions.Parse(new[] { "/?", "/ALLUSERS" });

        Assert.True(options.ShowHelp);
        Assert.Equal(InstallScope.AllUsers, options.Scope);
        // With no arguments, the scope defaults to CurrentUser.
        Assert.Equal(InstallScope.CurrentUser, InstallOptions.Parse(new string[0]).Scope);
    }

    [Fact]
    public void FirstErrorIsKeptAndLaterSwitchesStillApply()
    {
        // Two problems here, an unknown switch and a trailing /LOG with no path; only the first
        // message is kept.
        var options = InstallOptions.Parse(new[] { "/bogus", "/S", "/LOG" });

        Assert.Equal("Unknown switch: /bogus", options.ParseError);
        Assert.True(options.Silent);
    }

    [Fact]
    public void LogWithoutAPathIsAnError()
    {
        var options = InstallOptions.Parse(new[] { "/S", "/LOG" });

        // StartsWith, because the message continues after this prefix.
        Assert.StartsWith("/LOG requires a file path", options.ParseError);
        Assert.True(options.Silent);
    }
}
