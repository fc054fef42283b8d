using HikariDenwa.Core.Network;

namespace HikariDenwa.Core.Tests;

public sealed class NicConfiguratorTests : StandInTest
{
    [Fact]
    public void ResetToDhcp_clears_every_leftover_and_fails_for_an_unknown_adapter()
    {
        var configurator = new NicConfigurator();

        // A successful reset is expected to read back DHCPv4 on, an empty DNS list and no
        // leftovers.
        var reset = configurator.ResetToDhcp("イーサネット 3");

        Assert.True(reset.Success, reset.Message);
        Assert.False(reset.State!.HasWorkArtifacts);
        Assert.Equal("Enabled", reset.State.Dhcpv4);
        Assert.Empty(reset.State.DnsServers);
        // An unknown name is a failed result with a null State, not an exception.
        var missing = configurator.ResetToDhcp("存在しないアダプタ");
        Assert.False(missing.Success);
        Assert.Null(missing.State);
    }

    [Fact]
    public void Apply_then_Revert_a_profile_is_verified_by_reading_back()
    {
        // The profile touches an address, a published route, RA advertising and the M/O flags, so
        // Revert has each kind of change to undo.
        var profile = new NicProfile
        {
            Name = "試験",
            Ipv4Addresses = [new NicAddressSetting { Address = "192.168.1.100", PrefixLength = 24 }],
            Routes = [new NicRouteSetting { DestinationPrefix = "2001:db8:10::/64", Publish = true }],
            AdvertiseIpv6 = true,
            RaManagedFlags = true,
        };
        var configurator = new NicConfigurator();

        var applied = configurator.Apply("イーサネット 2", profile);

        Assert.True(applied.Success, applied.Message);
        Assert.Contains(applied.State!.Ipv4Addresses, a => a is { Address: "192.168.1.100", IsManual: true });
        // RaManagedFlags alone is expected to turn on both ManagedAddress and OtherStateful.
        Assert.Equal(["Enabled", "Enabled", "Enabled"], new[] { applied.State.Ipv6Advertising, applied.State.ManagedAddress, applied.State.OtherStateful });
        Assert.Contains(State["routes"]!.AsArray(), r => (string)r!["DestinationPrefix"]! == "2001:db8:10::/64" && (string)r["Publish"]! == "Yes");

        // Revert takes the same profile. Its read-back must show no leftovers and advertising
        // Disabled.
        var reverted = configurator.Revert("イーサネット 2", profile);

        Assert.True(reverted.Success, reverted.Message);
        Assert.False(reverted.State!.HasWorkArtifacts);
        Assert.Equal("Disabled", reverted.State.Ipv6Advertising);
    }

    [Fact]
    public void ApplyDelegatedRoute_adds_the_network_route_and_refuses_a_next_hop_that_is_not_link_local()
    {
        var configurator = new NicConfigurator();

        // Example: 2001:db8:abcd:1234::5 with length 56 becomes the network
        // 2001:db8:abcd:1200::/56, routed through the link-local next hop.
        var added = configurator.ApplyDelegatedRoute("イーサネット 3", "2001:db8:abcd:1234::5", 56, "fe80::1%13");

        Assert.True(added.Success, added.Message);
        Assert.True(NicConfigurator.HasRoute("イーサネット 3", "2001:db8:abcd:1200::/56"));
        Assert.False(NicConfigurator.HasRoute("イーサネット 3", "2001:db8:ffff::/48"));
        // A global next hop is refused before any change, so State is null.
        var refused = configurator.ApplyDelegatedRoute("イーサネット 3", "2001:db8:abcd:1234::5", 56, "2001:db8::1");
        Assert.False(refused.Success);
        Assert.Null(refused.State);
    }
}
