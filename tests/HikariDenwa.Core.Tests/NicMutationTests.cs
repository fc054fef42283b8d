using System.Diagnostics;
using System.Text;
using HikariDenwa.Core.Network;
using Rtk.NicState.Contracts;
using Rtk.NicState.Coordination;
using Rtk.NicState.Validation;

namespace HikariDenwa.Core.Tests;

public sealed class NicMutationCommandBuilderTests
{
    /// <summary>
    /// Both ids are lower-case 8-4-4-4-12 uuids, the only form Build accepts (see the IsUuid
    /// cases).
    /// </summary>
    internal const string OperationId = "0f8fad5b-d9cb-469f-a165-70867728950e", LeftoverNic = "6e1d2c4a-3b7f-4c21-9d0e-1a2b3c4d5e03";

    internal static readonly RouteSetting Route = new()
    {
        Destination = "2001:db8:200::", PrefixLength = 64, NextHop = "fe80::2", Metric = 10, Store = "active", Publish = "age",
        ValidLifetimeSeconds = Lifetime.FromSeconds(3600), PreferredLifetimeSeconds = Lifetime.FromSeconds(1800),
    };

    /// <summary>
    /// Every plan in these tests shares these ids. Only the steps, or fields changed with a with
    /// expression, differ.
    /// </summary>
    internal static MutationPlan Plan(params MutationStep[] steps) => new() { OperationId = OperationId, NicId = LeftoverNic, Steps = [.. steps] };

    [Fact]
    public void Build_writes_one_line_a_step_in_plan_order()
    {
        var script = NicMutationCommandBuilder.Build(Plan(
            new() { Kind = "setDhcp", Family = 4, Enabled = true },
            new() { Kind = "addRoute", Family = 6, Route = Route },
            new() { Kind = "setDnsStatic", Family = 4, Servers = ["192.0.2.53"] }));

        // The NIC id is written into the script inside single quotes.
        Assert.Contains($"'{LeftoverNic}'", script);
        var dhcp = script.IndexOf("Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 -Dhcp Enabled;", StringComparison.Ordinal);
        var route = script.IndexOf("-DestinationPrefix '2001:db8:200::/64' -NextHop 'fe80::2' -RouteMetric 10 -PolicyStore ActiveStore -Publish Age -ValidLifetime ([TimeSpan]::FromSeconds(3600)) -PreferredLifetime ([TimeSpan]::FromSeconds(1800))", StringComparison.Ordinal);
        var dns = script.IndexOf("-ServerAddresses @('192.0.2.53');", StringComparison.Ordinal);
        // Each step's text must appear in plan order. Because dhcp must be greater than 0, some
        // text must also come before the first step.
        Assert.True(dhcp > 0 && route > dhcp && dns > route, script);
        // The script ends with an explicit exit 0 after the last step.
        Assert.EndsWith("exit 0" + Environment.NewLine, script);
    }

    /// <summary>
    /// Each step breaks one rule: setDhcp without Enabled, family 5, a component id containing a
    /// quote, an IPv6 address under family 4, an IPv4 prefix of 33, an infinite preferred lifetime,
    /// a store spelled PersistentStore, an empty server list, AutomaticMetric false with no metric,
    /// RouterDiscovery ControlledByDHCP, and an unknown kind.
    /// </summary>
    public static TheoryData<MutationStep> BadSteps => new()
    {
        new MutationStep { Kind = "setDhcp", Family = 4 },
        new MutationStep { Kind = "setDhcp", Family = 5, Enabled = true },
        new MutationStep { Kind = "setBinding", ComponentId = "ms_tcpip'; Remove-Item", Enabled = false },
        new MutationStep { Kind = "addAddress", Family = 4, Address = new AddressSetting { Address = "2001:db8::1", PrefixLength = 64 } },
        new MutationStep { Kind = "addAddress", Family = 4, Address = new AddressSetting { Address = "192.168.1.1", PrefixLength = 33 } },
        new MutationStep { Kind = "addRoute", Family = 6, Route = Route with { PreferredLifetimeSeconds = Lifetime.Infinite } },
        new MutationStep { Kind = "addRoute", Family = 6, Route = Route with { Store = "PersistentStore" } },
        new MutationStep { Kind = "setDnsStatic", Family = 4, Servers = [] },
        new MutationStep { Kind = "setMetric", Family = 4, AutomaticMetric = false },
        new MutationStep { Kind = "setRouterDiscovery", RouterDiscovery = "ControlledByDHCP" },
        new MutationStep { Kind = "formatDisk" },
    };

    [Theory]
    [MemberData(nameof(BadSteps))]
    public void Build_rejects_a_plan_with_an_invalid_or_unknown_step(MutationStep step) =>
        Assert.Throws<ArgumentException>(() => NicMutationCommandBuilder.Build(Plan(new() { Kind = "setDhcp", Family = 4, Enabled = true }, step)));

    [Fact]
    public void Build_rejects_ids_that_are_not_lower_case_uuids()
    {
        // Both ids end up in the script, so an upper-case NIC id and an operation id containing a
        // quote are both refused.
        Assert.Throws<ArgumentException>(() => NicMutationCommandBuilder.Build(Plan() with { NicId = LeftoverNic.ToUpperInvariant() }));
        Assert.Throws<ArgumentException>(() => NicMutationCommandBuilder.Build(Plan() with { OperationId = "x' ; Remove-Item" }));
    }

    [Theory]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", true)]
    [InlineData("0F8FAD5B-D9CB-469F-A165-70867728950E", false)]
    [InlineData("{0f8fad5b-d9cb-469f-a165-70867728950e}", false)]
    [InlineData("0f8fad5bd9cb469fa16570867728950e", false)]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e\n", false)]
    [InlineData(null, false)]
    public void IsUuid_takes_only_lower_case_8_4_4_4_12(string? value, bool valid) => Assert.Equal(valid, RecordValidator.IsUuid(value));

    [Theory]
    [InlineData("192.168.1.10", 4, true)]
    [InlineData("0.0.0.0", 4, true)]
    [InlineData("192.168.1", 4, false)]
    [InlineData("192.168.1.256", 4, false)]
    [InlineData("010.1.1.1", 4, false)]
    [InlineData("2001:db8::1", 4, false)]
    [InlineData("2001:db8::1", 6, true)]
    [InlineData("::ffff:192.0.2.1", 6, true)]
    [InlineData("fe80::1%13", 6, false)]
    [InlineData("[::1]", 6, false)]
    [InlineData("192.168.1.10", 6, false)]
    [InlineData("192.168.1.10", 5, false)]
    public void IsIp_takes_a_literal_of_the_family(string value, int family, bool valid) => Assert.Equal(valid, RecordValidator.IsIp(value, family));
}

public sealed class NicMutationExecutorTests : StandInTest
{
    /// <summary>
    /// This records journal calls in order. BeforeStart hands out the execution id run-1, which the
    /// later calls must carry.
    /// </summary>
    private sealed class Journal : IOperationProcessJournal
    {
        public List<string> Calls { get; } = [];
        public string BeforeStart(string operationId, string nicId) { Calls.Add("BeforeStart"); return "run-1"; }
        /// <summary>
        /// Only whether the pid is positive and the time's Kind are recorded, so the assertion does
        /// not depend on the real pid or clock.
        /// </summary>
        public void Started(string operationId, string nicId, string executionId, int processId, DateTime startUtc) =>
            Calls.Add($"Started {executionId} {processId > 0} {startUtc.Kind}");
        public void Finished(string operationId, string nicId, string executionId, bool terminationConfirmed, WriterTerminationEvidence evidence) =>
            Calls.Add($"Finished {executionId} {terminationConfirmed} {evidence}");
    }

    private static ProcessStartInfo StandInStart(MutationPlan plan)
    {
        // Output is switched to UTF-8 without a BOM before the built script runs, to match the
        // UTF-8 decoding set for stdout and stderr below.
        var script = "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " + NicMutationCommandBuilder.Build(plan);
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no quoting on the command line.
        return new ProcessStartInfo(Path.Combine(Stubs, "powershell"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
    }

    [Fact]
    public async Task ExecuteAsync_applies_the_plan_in_a_child_PowerShell_and_journals_its_whole_life()
    {
        var journal = new Journal();
        var plan = NicMutationCommandBuilderTests.Plan(
            new() { Kind = "removeAddress", Family = 4, Address = new AddressSetting { Address = "192.168.1.10", PrefixLength = 24 } },
            new() { Kind = "setDhcp", Family = 4, Enabled = true },
            new() { Kind = "setDnsAuto", Family = 4 },
            new() { Kind = "setManagedFlags", ManagedAddress = false, OtherStateful = false },
            new() { Kind = "addRoute", Family = 6, Route = NicMutationCommandBuilderTests.Route });

        var outcome = await new NicMutationExecutor(journal, StandInStart, TimeSpan.FromSeconds(60)).ExecuteAsync(plan, CancellationToken.None, TimeSpan.FromSeconds(5));

        Assert.True(outcome is { Started: true, Completed: true, TerminationConfirmed: true, ExitCode: 0 }, outcome.Message);
        // The journal must see BeforeStart before the process starts, Started with a UTC time,
        // then Finished with confirmed termination and Exact evidence.
        Assert.Equal(["BeforeStart", "Started run-1 True Utc", "Finished run-1 True Exact"], journal.Calls);
        var nic = Adapter(13);
        // Adapter 13 must read back with DHCP on, no IPv4 name servers and both M/O flags off.
        Assert.Equal(("Enabled", 0, "Disabled", "Disabled"), ((string)nic["ipv4"]!["Dhcp"]!, nic["ipv4"]!["nameServer"]!.AsArray().Count,
            (string)nic["ipv6"]!["ManagedAddressConfiguration"]!, (string)nic["ipv6"]!["OtherStatefulConfiguration"]!));
        Assert.DoesNotContain(State["addresses"]!.AsArray(), a => (string)a!["IPAddress"]! == "192.168.1.10");
        var route = State["routes"]!.AsArray().Single(r => (string)r!["DestinationPrefix"]! == "2001:db8:200::/64")!;
        // Store active means the route is not persistent. Publish age becomes Age, and the
        // 3600-second valid lifetime is kept.
        Assert.Equal((false, "Age", 3600), ((bool)route["persistent"]!, (string)route["Publish"]!, (int)route["ValidLifetime"]!));
    }

    [Fact]
    public async Task ExecuteAsync_reports_exit_code_3_for_a_missing_adapter_and_starts_nothing_without_a_journal()
    {
        // This is a well-formed id that matches no adapter.
        var plan = NicMutationCommandBuilderTests.Plan(new MutationStep { Kind = "setDhcp", Family = 4, Enabled = true }) with { NicId = "00000000-0000-0000-0000-000000000001" };

        var missing = await new NicMutationExecutor(new Journal(), StandInStart, TimeSpan.FromSeconds(60)).ExecuteAsync(plan, CancellationToken.None, TimeSpan.FromSeconds(5));
        // The parameterless executor has no journal, so it must not start the process.
        var unjournaled = await new NicMutationExecutor().ExecuteAsync(plan, CancellationToken.None, TimeSpan.FromSeconds(5));

        // A missing adapter still counts as a completed run, reported through exit code 3 rather
        // than as a failure to start.
        Assert.True(missing is { Completed: true, ExitCode: 3 }, missing.Message);
        Assert.Contains("target adapter not found", missing.Message);
        Assert.False(unjournaled.Started);
    }
}
