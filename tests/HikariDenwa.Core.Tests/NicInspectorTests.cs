using HikariDenwa.Core.Network;

namespace HikariDenwa.Core.Tests;

public sealed class NicInspectorTests : StandInTest
{
    [Fact]
    public void Enumerate_reads_the_machine_and_tells_leftovers_wires_and_lines_apart()
    {
        var adapters = NicInspector.Enumerate().ToDictionary(a => a.Name);

        // ToDictionary throws on a repeated name, so this also checks that the names are unique.
        Assert.Equal(["イーサネット", "イーサネット 2", "イーサネット 3", "Wi-Fi", "イーサネット 4"], adapters.Keys);
        var lan = adapters["イーサネット"];
        Assert.True(lan.IsProductionLan);
        Assert.Equal("192.168.10.1", lan.Ipv4Gateway);
        Assert.Equal(["192.168.10.1"], lan.DnsServers);
        Assert.False(lan.HasWorkArtifacts);
        var wan = adapters["イーサネット 2"];
        Assert.True(wan.LooksLikeHikariWan);
        Assert.False(wan.IsProductionLan);
        var leftover = adapters["イーサネット 3"];
        // Reasons come in a fixed order: address, route, RA advertising, then the M/O flags.
        Assert.Equal(
            ["固定IP 192.168.1.10/24", "追加経路 2001:db8:100::/56 → fe80::1", "IPv6のRA広報が有効",
             "RAのM/Oフラグが有効（DHCPv6は無効なのに立っている）"],
            leftover.WorkArtifactReasons);
        Assert.True(leftover.IsWorkWire);
        Assert.True(adapters["Wi-Fi"].IsWireless);
        Assert.False(adapters["Wi-Fi"].IsWorkWire);
        Assert.False(adapters["イーサネット 4"].IsPresent);
    }

    [Fact]
    public void Find_ignores_case_and_gives_null_for_an_unknown_name()
    {
        // The lower-case name finds the adapter named Wi-Fi.
        Assert.Equal(7, NicInspector.Find("wi-fi")!.InterfaceIndex);
        Assert.Null(NicInspector.Find("存在しないアダプタ"));
    }
}
