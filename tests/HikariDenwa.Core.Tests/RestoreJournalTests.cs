/*
 * Checks that RestoreJournal keeps its JSON array file in step with pending actions. Recording the
 * same action object again updates its entry instead of appending one. Complete removes only that
 * action's entry, and entries already in the file stay.
 */
using System.Text.Json.Nodes;
using HikariDenwa.Core.Cleanup;

namespace HikariDenwa.Core.Tests;

public sealed class RestoreJournalTests
{
    [Fact]
    public void Record_updates_the_same_action_Complete_removes_it_and_earlier_entries_stay()
    {
        var path = Path.Combine(Path.GetTempPath(), $"journal-{Guid.NewGuid():N}.json");
        // Seeds an entry from an earlier run, which must survive everything below.
        File.WriteAllText(path, """[{"Kind":"BridgeCreated","Description":"前回","BridgeMembers":["A","B"],"BridgeId":"{X}"}]""");
        var journal = new RestoreJournal(path);
        var action = new RestoreAction { Kind = "BridgeCreated", Description = "今回", BridgeMembers = ["C", "D"] };

        journal.Record(action);
        action.BridgeId = "{Y}";
        journal.Record(action);
        // Two entries after two Record calls: the second call replaced the first entry with the
        // new BridgeId.
        Assert.Equal(["{X}", "{Y}"], JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(a => (string?)a!["BridgeId"]));

        journal.Complete(action);
        // Only the seeded entry remains after Complete.
        Assert.Equal(["前回"], JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(a => (string?)a!["Description"]));
        File.Delete(path);
    }
}
