/*
 * Tests the rules NicState derives from an adapter's settings, which addresses
 * NicIpAddress.IsLeftover flags, and NicConfigurator's prefix and mask arithmetic. Each case
 * starts from one clean wired adapter and changes a single field with a `with` copy, so any flag
 * that turns on is caused by that change alone.
 */
using HikariDenwa.Core.Network;

namespace HikariDenwa.Core.Tests;

/// <summary>The work-leftover rules of NicState and NicIpAddress, and the prefix arithmetic.</summary>
public sealed class NicRulesTests
{
    /// <summary>
    /// Baseline: a hardware wired adapter that is up, has both DHCP modes on and has every
    /// router-advertisement flag off; it must yield zero artifact reasons.
    /// </summary>
    private static readonly NicState Clean = new()
    {
        Name = "有線", MediaType = "802.3", IsHardware = true, Status = "Up",
        Dhcpv4 = "Enabled", Dhcpv6 = "Enabled", Ipv6Advertising = "Disabled", ManagedAddress = "Disabled", OtherStateful = "Disabled",
    };

    /// <summary>
    /// Defaults give a DHCP-assigned unicast /24, which IsLeftover never flags.
    /// </summary>
    private static NicIpAddress Ip(string address, int prefix = 24, string origin = "Dhcp", string type = "Unicast") => new(address, prefix, origin, type);

    /// <summary>
    /// Each row pairs a state with its expected reason count. Two manual IPv4 addresses give 2, so
    /// reasons are counted per leftover address and not per family.
    /// </summary>
    public static TheoryData<NicState, int> Leftovers => new()
    {
        { Clean, 0 },
        { Clean with { Ipv4Addresses = [Ip("192.168.1.10", origin: "Manual"), Ip("192.168.1.11", origin: "Manual")] }, 2 },
        { Clean with { Ipv6Addresses = [Ip("2001:db8::", 64, "Manual", "Anycast")] }, 1 },
        { Clean with { PersistentRoutes = [new NicPersistentRoute("2001:db8::/56", "fe80::1")] }, 1 },
        { Clean with { Ipv6Advertising = "Enabled" }, 1 },
        { Clean with { Dhcpv6 = "Disabled", OtherStateful = "Enabled" }, 1 },
        { Clean with { Dhcpv4 = "Disabled" }, 1 },
    };

    [Theory]
    [MemberData(nameof(Leftovers))]
    public void HasWorkArtifacts_and_WorkArtifactReasons_stay_in_step(NicState state, int reasons)
    {
        Assert.Equal(reasons, state.WorkArtifactReasons.Count);
        // HasWorkArtifacts must be true exactly when at least one reason is listed.
        Assert.Equal(reasons > 0, state.HasWorkArtifacts);
    }

    [Fact]
    public void Stray_MO_flags_need_DHCPv6_off_and_count_unknown_as_off()
    {
        Assert.True((Clean with { Dhcpv6 = "Disabled", ManagedAddress = "Enabled" }).HasStrayMoFlags);
        // "Unknown" for DHCPv6 is treated like "Disabled".
        Assert.True((Clean with { Dhcpv6 = "Unknown", ManagedAddress = "Enabled" }).HasStrayMoFlags);
        // With DHCPv6 enabled, M and O flags that are on do not count as stray.
        Assert.False((Clean with { ManagedAddress = "Enabled", OtherStateful = "Enabled" }).HasStrayMoFlags);
        // DHCPv6 off with both flags off is not stray either.
        Assert.False((Clean with { Dhcpv6 = "Disabled" }).HasStrayMoFlags);
    }

    [Fact]
    public void Only_a_linked_work_wire_without_DHCP_or_a_manual_address_is_stranded()
    {
        var noDhcp = Clean with { Dhcpv4 = "Disabled" };

        // Stranded needs all of these at once: hardware, wired media, status Up, DHCPv4 off and no
        // manual IPv4 address. Each following line breaks one condition.
        Assert.True(noDhcp.IsStrandedWithoutDhcp);
        Assert.False((noDhcp with { Ipv4Addresses = [Ip("192.168.1.10", origin: "Manual")] }).IsStrandedWithoutDhcp);
        Assert.False((noDhcp with { Status = "Disconnected" }).IsStrandedWithoutDhcp);
        Assert.False((noDhcp with { MediaType = "Native 802.11" }).IsStrandedWithoutDhcp);
        Assert.False((noDhcp with { IsHardware = false }).IsStrandedWithoutDhcp);
    }

    [Fact]
    public void A_gateway_with_a_30_address_is_the_Hikari_WAN_and_otherwise_the_production_LAN()
    {
        var lan = Clean with { Ipv4Gateway = "192.168.10.1", Ipv4Addresses = [Ip("192.168.10.23")] };
        // The WAN case has a /30 address behind its gateway; the LAN case has a /24.
        var wan = Clean with { Ipv4Gateway = "192.168.100.1", Ipv4Addresses = [Ip("192.168.100.2", 30)] };

        Assert.True(lan.IsProductionLan);
        Assert.False(lan.LooksLikeHikariWan);
        Assert.True(wan.LooksLikeHikariWan);
        Assert.False(wan.IsProductionLan);
        // A link-local 169.254 /30 address does not count as the WAN, so the adapter falls back to
        // being the production LAN.
        Assert.True((wan with { Ipv4Addresses = [Ip("169.254.3.2", 30)] }).IsProductionLan);
        // With an empty gateway, the adapter is neither the WAN nor the production LAN.
        Assert.False((wan with { Ipv4Gateway = "" }).LooksLikeHikariWan);
        Assert.False((lan with { Ipv4Gateway = "" }).IsProductionLan);
    }

    [Theory]
    [InlineData("192.168.1.10", "Manual", "Unicast", true)]
    [InlineData("2001:db8::", "Manual", "Anycast", true)]
    [InlineData("2001:db8::", "RouterAdvertisement", "Anycast", true)]
    [InlineData("169.254.1.1", "Manual", "Unicast", false)]
    [InlineData("FE80::1", "Manual", "Unicast", false)]
    [InlineData("192.168.1.10", "Dhcp", "Unicast", false)]
    public void IsLeftover_takes_manual_addresses_outside_link_local_and_anycasts(string address, string origin, string type, bool leftover) =>
        Assert.Equal(leftover, Ip(address, 64, origin, type).IsLeftover);

    [Theory]
    [InlineData("2001:db8:1234:5678::1", 52, "2001:db8:1234:5000::/52")]
    [InlineData("2001:db8:abcd:12ff::5", 56, "2001:db8:abcd:1200::/56")]
    [InlineData("192.168.1.130", 25, "192.168.1.128/25")]
    [InlineData("192.168.1.130", 32, "192.168.1.130/32")]
    [InlineData("192.168.1.130", 0, "0.0.0.0/0")]
    public void ComputeNetworkPrefix_zeroes_the_host_part(string address, int length, string expected) =>
        Assert.Equal(expected, NicConfigurator.ComputeNetworkPrefix(address, length));

    [Theory]
    [InlineData("255.255.255.252", 30)]
    [InlineData("255.255.240.0", 20)]
    [InlineData("0.0.0.0", 0)]
    public void SubnetMaskToPrefixLength_counts_the_mask_bits(string mask, int expected) =>
        Assert.Equal(expected, NicConfigurator.SubnetMaskToPrefixLength(mask));
}
