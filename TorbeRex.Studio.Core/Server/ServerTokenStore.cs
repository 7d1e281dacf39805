using System.Text.Json;
using TorbeRex.Studio.Core.Security;

namespace TorbeRex.Studio.Core.Server;

/// <summary>
/// The sign-ins a user has made to servers, and the sealed file that
/// keeps them between runs — one entry per server.
/// </summary>
public sealed class ServerTokenStore
{
    /// <summary>The file the sign-ins live in.</summary>
    public string File => StudioPaths.TokensFile;

    public ServerSignIn? Get(string server) =>
        All().FirstOrDefault(s => string.Equals(
            s.Server.TrimEnd('/'), server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ServerSignIn> All()
    {
        if (!System.IO.File.Exists(File)) return [];
        var stored = JsonSerializer.Deserialize<ServerSignIn[]>(UserSeal.Unseal(System.IO.File.ReadAllBytes(File)));

        // Entries whose server is missing from the file are dropped.
        return stored is null
            ? []
            : [.. stored.Where(s => s.Server is not null)];
    }

    /// <summary>
    /// Stores the token for its server, replacing any earlier one — sign
    /// out of a server and back in and there is one entry, not two.
    /// </summary>
    public void Put(ServerSignIn signIn)
    {
        // The replacement is appended, so the newest sign-in always comes last.
        var all = All().Where(s => !string.Equals(
            s.Server.TrimEnd('/'), signIn.Server.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase)).Append(signIn).ToArray();
        // The folder may not exist before the first sign-in.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllBytes(File, UserSeal.Seal(JsonSerializer.SerializeToUtf8Bytes(all)));
    }

    /// <summary>Forgets a server — the next browse to it signs in again.</summary>
    public void Forget(string server)
    {
        var rest = All().Where(s => !string.Equals(
            s.Server.TrimEnd('/'), server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)).ToArray();

        // Empty means forget: the file goes rather than holding an empty list.
        if (rest.Length == 0)
        {
            if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
            return;
        }

        // Entries remained, so the file and its folder already exist.
        System.IO.File.WriteAllBytes(File, UserSeal.Seal(JsonSerializer.SerializeToUtf8Bytes(rest)));
    }
}
