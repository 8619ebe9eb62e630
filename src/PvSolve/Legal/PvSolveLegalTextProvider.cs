using System.IO;
using System.Reflection;

namespace PvSolve.Legal;

/// <summary>
/// Loads the legal texts that are embedded into the setup executable as manifest resources,
/// so the installer always ships the same wording.
/// </summary>
internal static class PvSolveLegalTextProvider
{
    /// <summary>
    /// Lazy loading defers reading until first access, and the default Lazy mode caches a factory
    /// exception, so a missing resource throws the same error on every access.
    /// </summary>
    private static readonly Lazy<string> EulaTextLazy = new(() => LoadRequiredText("Eula.txt"));
    private static readonly Lazy<string> ThirdPartyNoticesTextLazy = new(() => LoadRequiredText("ThirdPartyNotices.txt"));

    internal static string EulaText => EulaTextLazy.Value;
    internal static string ThirdPartyNoticesText => ThirdPartyNoticesTextLazy.Value;

    private static string LoadRequiredText(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = FindResourceName(assembly, fileName)
            ?? throw new InvalidOperationException(
                $"Embedded legal text '{fileName}' was not found in assembly '{assembly.GetName().Name}'.");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded legal text '{resourceName}' could not be opened.");
        // StreamReader detects a byte order mark and otherwise decodes as UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Resource names are derived from the folder path, so the exact prefix depends on how the
    /// assembly is built. The resource is found by matching the file name suffix instead of a fixed prefix.
    /// </summary>
    private static string? FindResourceName(Assembly assembly, string fileName)
    {
        const string legalFolderToken = ".Legal.";
        var suffix = legalFolderToken + fileName;

        foreach (var candidate in assembly.GetManifestResourceNames())
        {
            // Either a ".Legal." suffix or a bare ".Eula.txt"-style suffix matches, ignoring case;
            // the first match in enumeration order wins.
            if (candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                || candidate.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }
}
