/*
 * Runs the engine from EngineStandIn on a free port, serving a temp folder that holds copies of
 * the sample model and CSV plus one map tile, and opens an EngineClient to it. xUnit calls
 * InitializeAsync before the class's tests and DisposeAsync after them. The client is disposed
 * before the engine, and the folder is deleted last.
 */
using Xunit;
using TorbeRex.StandIn;
using TorbeRex.Studio.Core.Engine;

namespace Studio.Tests;

/// <summary>The stand-in engine on a free port, serving the sample model from a temp folder of its own, and a client to it.</summary>
public sealed class EngineFixture : IAsyncLifetime
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("engine-tests-").FullName;
    public EngineStandIn Engine { get; private set; } = null!;
    public EngineClient Client { get; private set; } = null!;

    public static string Sample(string name)
    {
        // Walks up from the test binaries to the folder holding the solution file. If no ancestor
        // holds it, dir becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "TorbeRexStudio.sln"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs/EngineStandIn/sample", name);
    }

    public async Task InitializeAsync()
    {
        foreach (var name in new[] { "model.json", "visits.csv" }) File.Copy(Sample(name), Path.Combine(Folder, name));
        Directory.CreateDirectory(Path.Combine(Folder, "tiles/1/0"));
        // Four bytes stored as the tile at z 1, x 0, y 0, which the map tile test reads back.
        File.WriteAllBytes(Path.Combine(Folder, "tiles/1/0/0.png"), [137, 80, 78, 71]);
        // Port 0 lets the engine choose its port. The client is then built from the address the
        // engine reports, using the same key.
        Engine = await EngineStandIn.StartAsync(0, "test-key", Path.Combine(Folder, "model.json"));
        Client = new EngineClient(Engine.Address, "test-key", "stand-in");
        // Waits until the engine answers health checks before any test runs.
        await Client.WaitHealthyAsync();
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Engine.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
