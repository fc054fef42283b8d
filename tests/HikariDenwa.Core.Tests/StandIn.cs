using System.Text.Json.Nodes;

namespace HikariDenwa.Core.Tests;

/// <summary>Tests that run the core against the stand-in for Windows' network stack (stubs/), one at a time.</summary>
[CollectionDefinition("StandIn", DisableParallelization = true)]
public sealed class StandInCollection;

/// <summary>
/// Puts stubs/ first on PATH, so CommandRunner's powershell is the stand-in, and points
/// NETSTATE_FILE at a fresh copy of stubs/netstate.json for each test.
/// </summary>
[Collection("StandIn")]
public abstract class StandInTest : IDisposable
{
    protected static readonly string Stubs = FindStubs();
    protected readonly string StatePath = Path.Combine(Path.GetTempPath(), $"netstate-{Guid.NewGuid():N}.json");

    static StandInTest() =>
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    protected StandInTest()
    {
        File.Copy(Path.Combine(Stubs, "netstate.json"), StatePath);
        Environment.SetEnvironmentVariable("NETSTATE_FILE", StatePath);
    }

    /// <summary>The stand-in machine as it is now.</summary>
    protected JsonNode State => JsonNode.Parse(File.ReadAllText(StatePath))!;

    protected JsonNode Adapter(int ifIndex) => State["adapters"]!.AsArray().Single(a => (int)a!["ifIndex"]! == ifIndex)!;

    public void Dispose() => File.Delete(StatePath);

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(stubs, "netstate.json"))) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
