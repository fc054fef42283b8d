/*
 * Runs one PowerShell query that reports every network adapter as a JSON array, then deserializes
 * it into NicState records whose property names match the JSON keys. NicState derives flags from
 * those raw strings and lists, chiefly HasWorkArtifacts and WorkArtifactReasons, which describe
 * addresses, persistent routes and IPv6 settings left on an adapter. Each call to Enumerate or
 * Find starts a fresh PowerShell run, and nothing is cached between calls.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HikariDenwa.Core.Network;

/// <summary>Persistent static route (NetRoute).</summary>
public sealed record NicPersistentRoute(string Destination, string NextHop)
{
    public string Destination { get; init; } = Destination;
    public string NextHop { get; init; } = NextHop;

    public override string ToString()
    {
        if (string.IsNullOrWhiteSpace(NextHop) || NextHop is "::" or "0.0.0.0")
        {
            return Destination;
        }
        return $"{Destination} → {NextHop}";
    }
}

/// <summary>The status of one network interface snapshotted from Get-NetAdapter + Get-NetIPInterface + Get-NetIPAddress + Get-DnsClientServerAddress + Get-NetRoute.</summary>
public sealed record NicState
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public int InterfaceIndex { get; init; }
    public string Guid { get; init; } = "";
    public string Status { get; init; } = "";
    public string MediaType { get; init; } = "";
    public bool IsHardware { get; init; }
    public string MacAddress { get; init; } = "";
    public string LinkSpeed { get; init; } = "";
    public IReadOnlyList<NicIpAddress> Ipv4Addresses { get; init; } = Array.Empty<NicIpAddress>();
    public IReadOnlyList<NicIpAddress> Ipv6Addresses { get; init; } = Array.Empty<NicIpAddress>();
    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<NicPersistentRoute> PersistentRoutes { get; init; } = Array.Empty<NicPersistentRoute>();
    public string Ipv4Gateway { get; init; } = "";
    /// <summary>
    /// The script leaves these strings "Unknown" when it finds no IPv4 or IPv6 interface. Only
    /// "Enabled" counts as on in the checks below, so "Unknown" behaves like disabled.
    /// </summary>
    public string Dhcpv4 { get; init; } = "Unknown";   // Dhcp.Enabled / Disabled / Unknown
    public string Dhcpv6 { get; init; } = "Unknown";
    public string Ipv6Advertising { get; init; } = "Unknown";
    public string ManagedAddress { get; init; } = "Unknown";
    public string OtherStateful { get; init; } = "Unknown";

    public bool IsWireless => NetworkAdapterTraits.IsWireless(MediaType, Description);
    public bool IsWorkWire => IsHardware && string.Equals(MediaType, "802.3", StringComparison.OrdinalIgnoreCase); // excluding Wi-Fi and VPNs
    public bool IsLinkUp => string.Equals(Status, "Up", StringComparison.OrdinalIgnoreCase);
    public bool IsPresent => !string.Equals(Status, "Not Present", StringComparison.OrdinalIgnoreCase);
    public bool HasIpv4DefaultGateway => !string.IsNullOrWhiteSpace(Ipv4Gateway);
    public bool IsProductionLan => HasIpv4DefaultGateway && !LooksLikeHikariWan;
    public bool LooksLikeHikariWan => HasIpv4DefaultGateway && Ipv4Addresses.Any(a => a.PrefixLength == 30 && !a.IsLinkLocal);

    /// <summary>IP addresses left behind by the previous work connection (IPv4 + IPv6).</summary>
    public IEnumerable<NicIpAddress> LeftoverAddresses => Ipv4Addresses.Concat(Ipv6Addresses).Where(a => a.IsLeftover);

    private static bool On(string value) => string.Equals(value, "Enabled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when any of these five conditions holds. WorkArtifactReasons checks the same
    /// conditions, each adding at least one reason, so its list is empty exactly when this is
    /// false, and the two must change together.
    /// </summary>
    public bool HasWorkArtifacts => LeftoverAddresses.Any() || PersistentRoutes.Count > 0 || On(Ipv6Advertising) || HasStrayMoFlags || IsStrandedWithoutDhcp;

    /// <summary>This wired line is up, has no fixed IPv4 address, and is not set to request one automatically, so it cannot communicate.</summary>
    public bool IsStrandedWithoutDhcp => IsWorkWire && IsLinkUp && !On(Dhcpv4) && !Ipv4Addresses.Any(a => a.IsManual);

    /// <summary>DHCPv6 is disabled while the RA M or O flag is on.</summary>
    public bool HasStrayMoFlags => !On(Dhcpv6) && (On(ManagedAddress) || On(OtherStateful));

    /// <summary>The specific leftovers, as readable reasons.</summary>
    public IReadOnlyList<string> WorkArtifactReasons
    {
        get
        {
            var reasons = new List<string>();
            foreach (var address in LeftoverAddresses)
            {
                // Anycast leftovers are named by their bare address, and other leftovers through
                // NicIpAddress's own ToString.
                reasons.Add(address.IsAnycast ? $"エニーキャスト {address.Address}（経路の広報が残したもの）" : $"固定IP {address}");
            }
            foreach (var route in PersistentRoutes)
            {
                reasons.Add($"追加経路 {route}");
            }
            if (On(Ipv6Advertising)) { reasons.Add("IPv6のRA広報が有効"); }
            if (HasStrayMoFlags) { reasons.Add("RAのM/Oフラグが有効（DHCPv6は無効なのに立っている）"); }
            if (IsStrandedWithoutDhcp) { reasons.Add("IP自動取得が無効のまま（固定IPも無いので、この線は通信できません）"); }
            return reasons;
        }
    }
}

/// <summary>Reads the status of the network interfaces in one go with Get-NetAdapter + Get-NetIPInterface + Get-NetIPAddress + Get-DnsClientServerAddress + Get-NetRoute.</summary>
public static class NicInspector
{
    /// <summary>A PowerShell script that gathers everything about each adapter into one object and emits them as a compressed JSON array. Collection-valued properties are wrapped in @() so a single item still comes out as an array. Errors are silenced.</summary>
    private static readonly string FlatQueryScript =
        """
        $ErrorActionPreference = 'SilentlyContinue';
        $gw = @{};
        foreach ($r in Get-NetRoute -DestinationPrefix '0.0.0.0/0') { $gw[[int]$r.ifIndex] = $r.NextHop };
        $rows = foreach ($a in Get-NetAdapter) {
          $i = [int]$a.ifIndex;
          $if4 = Get-NetIPInterface -InterfaceIndex $i -AddressFamily IPv4 | Select-Object -First 1;
          $if6 = Get-NetIPInterface -InterfaceIndex $i -AddressFamily IPv6 | Select-Object -First 1;
          $d4 = 'Unknown'; if ($if4) { $d4 = $if4.Dhcp.ToString() };
          $d6 = 'Unknown'; $adv = 'Unknown'; $mgd = 'Unknown'; $oth = 'Unknown';
          if ($if6) { $d6 = $if6.Dhcp.ToString(); $adv = $if6.Advertising.ToString(); $mgd = $if6.ManagedAddressConfiguration.ToString(); $oth = $if6.OtherStatefulConfiguration.ToString() };
          $v4 = @(Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv4 | ForEach-Object { [PSCustomObject]@{ Address = $_.IPAddress; PrefixLength = [int]$_.PrefixLength; Origin = $_.PrefixOrigin.ToString(); Type = $_.Type.ToString() } });
          $v6 = @(Get-NetIPAddress -InterfaceIndex $i -AddressFamily IPv6 | ForEach-Object { [PSCustomObject]@{ Address = $_.IPAddress; PrefixLength = [int]$_.PrefixLength; Origin = $_.PrefixOrigin.ToString(); Type = $_.Type.ToString() } });
          $dns = @(Get-DnsClientServerAddress -InterfaceIndex $i | ForEach-Object { $_.ServerAddresses } | Where-Object { $_ });
          $rt = @(Get-NetRoute -InterfaceIndex $i -PolicyStore PersistentStore | ForEach-Object { [PSCustomObject]@{ Destination = $_.DestinationPrefix; NextHop = [string]$_.NextHop } });
          $g = ''; if ($gw.ContainsKey($i)) { $g = [string]$gw[$i] };
          [PSCustomObject]@{
            Name = $a.Name;
            Description = $a.InterfaceDescription;
            InterfaceIndex = $i;
            Guid = [string]$a.InterfaceGuid;
            Status = $a.Status.ToString();
            MediaType = [string]$a.MediaType;
            IsHardware = [bool]$a.HardwareInterface;
            MacAddress = [string]$a.MacAddress;
            LinkSpeed = [string]$a.LinkSpeed;
            Ipv4Addresses = $v4;
            Ipv6Addresses = $v6;
            DnsServers = $dns;
            PersistentRoutes = $rt;
            Ipv4Gateway = $g;
            Dhcpv4 = $d4;
            Dhcpv6 = $d6;
            Ipv6Advertising = $adv;
            ManagedAddress = $mgd;
            OtherStateful = $oth
          }
        };
        ConvertTo-Json -InputObject @($rows) -Depth 5 -Compress
        """.Replace("\r\n", " ").Replace("\n", " ");

    /// <summary>
    /// Case-insensitive matching lets the PowerShell keys bind to the records' properties even
    /// where the casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Runs the blocking Enumerate on a thread-pool thread so the caller can await it.
    /// </summary>
    public static Task<IReadOnlyList<NicState>> EnumerateAsync() => Task.Run(Enumerate);

    public static IReadOnlyList<NicState> Enumerate()
    {
        // The Replace calls join the script into one line, and every statement ends in a semicolon
        // or a brace so that the joined line still parses. The script first maps each interface
        // index to its default-route next hop, where the last route wins if an interface has
        // several, and then builds one object per adapter.
        var result = CommandRunner.RunPowerShell(FlatQueryScript, TimeSpan.FromSeconds(60));
        // Empty output and unparsable JSON both give an empty list, the same as a PC with no
        // adapters. Callers cannot tell these apart.
        if (string.IsNullOrWhiteSpace(result.Output))
        {
            return Array.Empty<NicState>();
        }
        try
        {
            // The script passes @($rows) through -InputObject, so even a single adapter arrives as
            // a JSON array that fits List<NicState>. A literal null result becomes an empty list.
            return JsonSerializer.Deserialize<List<NicState>>(result.Output, JsonOptions) ?? new List<NicState>();
        }
        catch (JsonException)
        {
            // Malformed output is absorbed here instead of reaching the caller.
            return Array.Empty<NicState>();
        }
    }

    /// <summary>
    /// Runs a full enumeration on every call and returns the first adapter whose Name matches
    /// ignoring case. Returns null when nothing matches or the query produced no adapters.
    /// </summary>
    public static NicState? Find(string adapterName)
        => Enumerate().FirstOrDefault(a => string.Equals(a.Name, adapterName, StringComparison.OrdinalIgnoreCase));
}
