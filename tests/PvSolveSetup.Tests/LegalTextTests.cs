/*
 * Checks that PvSolveLegalTextProvider.EulaText equals the Eula.txt source file, found five
 * folders above the test output.
 */
using PvSolve.Legal;

namespace PvSolveSetup.Tests;

public class LegalTextTests
{
    [Fact]
    public void EulaTextIsTheEmbeddedLicenseFile()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "../../../../../src/PvSolve/Legal/Eula.txt");

        Assert.Equal(File.ReadAllText(file), PvSolveLegalTextProvider.EulaText);
    }
}
