using System.Runtime.CompilerServices;

namespace Studio.Tests;

/// <summary>Points the user's profile at a fresh folder for the whole run, so no test reads or writes the real one.</summary>
static class TestHome
{
    /// <summary>The profile the run was started with, where .ci/run leaves what it unpacks.</summary>
    public static readonly string Real = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Created once per run and shared by every test.
    /// </summary>
    public static readonly string Folder = Directory.CreateTempSubdirectory("studio-home-").FullName;

    /// <summary>
    /// Runs before any test code, so everything that reads HOME or USERPROFILE sees the temporary
    /// folder. Real is captured first, because static initialisers run before this body.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("USERPROFILE", Folder);
    }
}
