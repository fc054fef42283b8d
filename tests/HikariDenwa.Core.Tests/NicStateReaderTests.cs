/*
 * Tests NicStateReader.Capture by injecting a command runner that returns handwritten JSON rows
 * and a provider that returns a chosen bridge list. It checks whole-run failures, per-family
 * interface errors, DNS mode, and when bridge membership counts as proven. A second class uses the
 * real command path through StandInTest and checks a full read of two known adapters.
 */
using HikariDenwa.Core.Network;
using Rtk.NicState.Contracts;

namespace HikariDenwa.Core.Tests;

/// <summary>Capture's rules, over output written here as QueryScript emits it.</summary>
public sealed class NicStateReaderTests
{
    /// <summary>
    /// Lower-case bare GUIDs. Row upper-cases them and wraps them in braces, so the assertions also
    /// check that Capture normalizes IDs back to this form.
    /// </summary>
    private const string A = "11111111-1111-1111-1111-111111111111", B = "22222222-2222-2222-2222-222222222222",
        C = "33333333-3333-3333-3333-333333333333", Bridge = "44444444-4444-4444-4444-444444444444";

    /// <summary>
    /// One address family with every flag known and every list empty. Tests edit it with string
    /// Replace, so the replaced fragments must match this text exactly.
    /// </summary>
    private const string Family =
        """{"dhcp":true,"automaticMetric":true,"interfaceMetric":25,"forwarding":false,"routerDiscovery":"Enabled","advertising":false,"managedAddress":false,"otherStateful":false,"manualAddresses":[],"observedAddresses":[],"manualRoutes":[],"observedRoutes":[],"dnsServers":[],"dnsStatic":false,"dnsStaticServers":[]}""";

    /// <summary>
    /// In this $$ raw string, {{x}} interpolates and single braces stay literal. The triple braces
    /// around the GUID therefore give a literal brace, the value, and a closing brace.
    /// </summary>
    private static string Row(string id, string name, string bindings = "", string ipv4 = Family, string ipv6 = Family) =>
        $$"""{"name":"{{name}}","guid":"{{{id.ToUpperInvariant()}}}","ifIndex":1,"adminStatus":"Up","bindings":[{{bindings}}],"ipv4":{{ipv4}},"ipv6":{{ipv6}}}""";

    /// <summary>
    /// The runner lambda ignores both of its arguments. Capture is always asked for A and B, so any
    /// of them absent from the output is reported as missing.
    /// </summary>
    private static CaptureResult Capture(string output, IReadOnlyList<BridgeController.BridgeInfo>? bridges = null, bool success = true) =>
        new NicStateReader((_, _) => new CommandRunner.Result(success, output, success ? "" : "起動できません"), () => bridges ?? [], TimeSpan.FromSeconds(1))
            .Capture([A, B]);

    [Fact]
    public void A_failed_run_marks_every_nic_missing_and_unreadable_json_gives_a_note()
    {
        var failed = Capture("", success: false);
        // A failed run reports both requested IDs as missing and gives a single note that carries
        // the runner's error text.
        Assert.Equal([A, B], failed.MissingNicIds);
        Assert.Contains("起動できません", Assert.Single(failed.Notes));

        // Output that starts a JSON array but never finishes it.
        var unreadable = Capture("[{");
        Assert.Equal([A, B], unreadable.MissingNicIds);
        Assert.StartsWith("取得結果のJSONを読めませんでした", Assert.Single(unreadable.Notes));
    }

    [Fact]
    public void An_interface_error_makes_every_flag_of_that_family_unknown()
    {
        // Adds interfaceError to the IPv6 family and sets its flags to null.
        var broken = Family.Replace("\"dhcp\":true", "\"dhcp\":null,\"interfaceError\":\"unknown interface flag\"").Replace("\"advertising\":false", "\"advertising\":null");

        var snapshot = Capture($"[{Row(A, "a", ipv6: broken)}]").Snapshots.Single();

        Assert.Equal("unknown interface flag", snapshot.Ipv6.Ip.Dhcp.Reason);
        Assert.Equal("unknown interface flag", snapshot.Ipv6.Ip.Advertising.Reason);
        Assert.False(snapshot.Ipv6.Ip.Advertising.IsKnown);
        // The IPv4 family of the same adapter stays fully known.
        Assert.True(snapshot.Ipv4.Ip.Dhcp is { IsKnown: true, Value: true });
        // An adapter with one broken family is still read; only B, which has no row, is missing.
        Assert.Equal([B], Capture($"[{Row(A, "a", ipv6: broken)}]").MissingNicIds);
    }

    [Fact]
    public void Static_dns_lists_the_registry_servers_and_automatic_dns_none()
    {
        var staticDns = Family.Replace("\"dnsStatic\":false,\"dnsStaticServers\":[]", "\"dnsStatic\":true,\"dnsStaticServers\":[\"192.0.2.53\"]");
        // A null dnsStatic with dnsModeError should give an unknown assignment whose reason is
        // that message.
        var unreadable = Family.Replace("\"dnsStatic\":false", "\"dnsStatic\":null,\"dnsModeError\":\"DNS方式をレジストリから判定できません\"");

        var snapshots = Capture($"[{Row(A, "a", ipv4: staticDns)},{Row(B, "b", ipv4: unreadable)}]").Snapshots;

        Assert.Equal("static", snapshots[0].Ipv4.Dns.Assignment.Value);
        Assert.Equal(["192.0.2.53"], snapshots[0].Ipv4.Dns.Servers.Value!);
        Assert.Equal("auto", snapshots[0].Ipv6.Dns.Assignment.Value);
        // The untouched IPv6 family reads as automatic DNS, with a known, empty server list.
        Assert.True(snapshots[0].Ipv6.Dns.Servers is { IsKnown: true, Value.Count: 0 });
        Assert.Equal("DNS方式をレジストリから判定できません", snapshots[1].Ipv4.Dns.Assignment.Reason);
    }

    [Fact]
    public void Bridge_membership_is_given_only_when_the_bindings_prove_it()
    {
        // An enabled ms_implat binding marks a bridge member; the bridge adapter's own row carries
        // ms_bridge.
        const string member = """{"componentId":"ms_implat","enabled":true}""";
        var output = $$"""[{{Row(A, "a", member)}},{{Row(B, "b", member)}},{{Row(C, "c")}},{{Row(Bridge, "bridge", """{"componentId":"ms_bridge","enabled":true}""")}}]""";
        // The listed bridge names its members by display name and gives its GUID in upper case
        // with braces.
        BridgeController.BridgeInfo listed = new() { Name = "bridge", InterfaceGuid = "{" + Bridge.ToUpperInvariant() + "}", Members = ["a", "b"] };

        var proven = Capture(output, [listed]).Snapshots;

        Assert.Equal(Bridge, proven[0].Bridge.Value!.BridgeId);
        Assert.Equal([A, B], proven[0].Bridge.Value!.MemberNicIds);
        Assert.True(proven[1].Bridge.IsKnown);
        // A listing that names c, which lacks the member binding, leaves membership unknown.
        Assert.False(Capture(output, [listed with { Members = ["a", "c"] }]).Snapshots[0].Bridge.IsKnown);
        // The same bridge listed twice also leaves membership unknown.
        Assert.False(Capture(output, [listed, listed]).Snapshots[0].Bridge.IsKnown);
        // Only C's row has an empty bindings array. Making it null leaves even A's membership
        // unknown, because C's binding state can no longer be checked.
        Assert.False(Capture(output.Replace("\"bindings\":[]", "\"bindings\":null"), [listed]).Snapshots[0].Bridge.IsKnown);
    }
}

/// <summary>
/// The parameterless NicStateReader runs the real command path; StandInTest directs that path to
/// stubs/ and a fresh copy of netstate.json.
/// </summary>
public sealed class NicStateReaderStandInTests : StandInTest
{
    [Fact]
    public void Capture_reads_each_known_nic_and_lists_an_unknown_id_missing()
    {
        // Per the assertions, the first two IDs are adapters in the netstate.json copy and the
        // third is not.
        const string leftover = "6e1d2c4a-3b7f-4c21-9d0e-1a2b3c4d5e03", lan = "6e1d2c4a-3b7f-4c21-9d0e-1a2b3c4d5e01", unknown = "00000000-0000-0000-0000-000000000001";

        var result = new NicStateReader().Capture([leftover, lan, unknown]);

        Assert.Equal([unknown], result.MissingNicIds);
        // Snapshots come back in request order, with the unknown ID left out.
        var (test, office) = (result.Snapshots[0], result.Snapshots[1]);
        Assert.Equal("イーサネット 3", test.DisplayName);
        Assert.Equal("enabled", test.AdminStatus.Value);
        Assert.False(test.Ipv4.Ip.Dhcp.Value);
        Assert.Equal(new AddressSetting { Address = "192.168.1.10", PrefixLength = 24 }, Assert.Single(test.Ipv4.Ip.ManualAddresses.Value!));
        Assert.Equal(["static", "192.168.1.1"], [test.Ipv4.Dns.Assignment.Value!, .. test.Ipv4.Dns.Servers.Value!]);
        var route = Assert.Single(test.Ipv6.Ip.ManualRoutes.Value!);
        // The persistent IPv6 route is published and has an infinite valid lifetime.
        Assert.Equal(("2001:db8:100::", 56, "fe80::1", "persistent", "yes", true), (route.Destination, route.PrefixLength, route.NextHop, route.Store, route.Publish, route.ValidLifetimeSeconds.IsInfinite));
        Assert.Equal([true, true, true], new[] { test.Ipv6.Ip.Advertising.Value, test.Ipv6.Ip.ManagedAddress.Value, test.Ipv6.Ip.OtherStateful.Value });
        // Known with a null value means the adapter is proven not to be in a bridge, which differs
        // from unknown.
        Assert.True(test.Bridge is { IsKnown: true, Value: null });
        // A known empty list means no manual routes were read; it does not mean the routes are
        // unknown.
        Assert.True(office.Ipv4.Ip.ManualRoutes is { IsKnown: true, Value.Count: 0 });
        Assert.Equal("auto", office.Ipv4.Dns.Assignment.Value);
        Assert.Equal(["192.168.10.1"], office.Ipv4.Observed.Value!.DnsServers);
        Assert.Equal("192.168.10.23", Assert.Single(office.Ipv4.Observed.Value.Addresses).Address);
        Assert.Equal("0.0.0.0", Assert.Single(office.Ipv4.Observed.Value.Routes).Destination);
    }
}
