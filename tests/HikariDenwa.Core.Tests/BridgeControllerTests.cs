using System.Text.Json.Nodes;
using HikariDenwa.Core.Cleanup;
using HikariDenwa.Core.Network;

namespace HikariDenwa.Core.Tests;

public sealed class BridgeControllerTests : StandInTest
{
    private static readonly NicState Wire = new() { Name = "イーサネット 2", Guid = "{6E1D2C4A-3B7F-4C21-9D0E-1A2B3C4D5E02}", InterfaceIndex = 12, MediaType = "802.3", IsHardware = true, Status = "Up" };
    /// <summary>
    /// Each test instance gets its own journal file in the temp folder, so records from one test
    /// never reach another.
    /// </summary>
    private readonly string _journalPath = Path.Combine(Path.GetTempPath(), $"journal-{Guid.NewGuid():N}.json");

    [Fact]
    public async Task CreateAsync_bridges_two_wires_records_it_and_Destroy_removes_it()
    {
        var states = NicInspector.Enumerate();
        var first = new WiredAdapter(states.Single(s => s.Name == "イーサネット 2"));
        var second = new WiredAdapter(states.Single(s => s.Name == "イーサネット 3"));

        var created = await new BridgeController(new RestoreJournal(_journalPath)).CreateAsync(first, second);

        Assert.True(created.Success, created.Message);
        // Exactly one record is expected: a create writes a single BridgeCreated entry keyed by
        // the new bridge's id.
        var recorded = Assert.Single(JsonNode.Parse(File.ReadAllText(_journalPath))!.AsArray())!;
        Assert.Equal("BridgeCreated", (string?)recorded["Kind"]);
        Assert.Equal(created.BridgeId, (string?)recorded["BridgeId"]);
        var bridge = Assert.Single(BridgeController.List());
        Assert.Equal(created.BridgeName, bridge.Name);
        Assert.Equal(["イーサネット 2", "イーサネット 3"], bridge.Members);
        // The bridge adapter is found by the id that create returned. Both IP bindings must be off
        // on it.
        var bindings = State["adapters"]!.AsArray().Single(a => (string?)a!["InterfaceGuid"] == created.BridgeId)!["bindings"]!;
        Assert.False((bool)bindings["ms_tcpip"]!);
        Assert.False((bool)bindings["ms_tcpip6"]!);

        var destroyed = BridgeController.Destroy(created.BridgeId);

        Assert.True(destroyed.Success, destroyed.Message);
        Assert.Empty(BridgeController.List());
    }

    [Fact]
    public async Task CreateAsync_refuses_a_wire_it_cannot_use_or_one_wire_twice_before_recording()
    {
        var controller = new BridgeController(new RestoreJournal(_journalPath));

        // Each call pairs a usable wire with one that must be refused: a wireless card, an adapter
        // that is not present, or the same adapter twice.
        var wireless = await controller.CreateAsync(new WiredAdapter(Wire), new WiredAdapter(Wire with { InterfaceIndex = 7, MediaType = "Native 802.11" }));
        var removed = await controller.CreateAsync(new WiredAdapter(Wire), new WiredAdapter(Wire with { InterfaceIndex = 15, Status = "Not Present" }));
        var twice = await controller.CreateAsync(new WiredAdapter(Wire), new WiredAdapter(Wire));

        Assert.All([wireless, removed, twice], r => Assert.False(r.Success));
        // Refusal happens before anything is recorded, so the journal file is never created.
        Assert.False(File.Exists(_journalPath));
    }

    [Fact]
    public async Task CreateAsync_changes_nothing_when_the_journal_cannot_be_written()
    {
        // A directory is passed as the journal path, so writing the journal fails.
        var unwritable = Directory.CreateTempSubdirectory().FullName;

        var result = await new BridgeController(new RestoreJournal(unwritable)).CreateAsync(new WiredAdapter(Wire), new WiredAdapter(Wire with { Name = "イーサネット 3", InterfaceIndex = 13 }));

        Assert.False(result.Success);
        Assert.StartsWith("作業の記録を保存できなかったため", result.Message);
        // No adapter may have ms_bridge bound, which shows the journal is written before any
        // change to the machine.
        Assert.DoesNotContain(State["adapters"]!.AsArray(), a => (bool)a!["bindings"]!["ms_bridge"]!);
    }
}
