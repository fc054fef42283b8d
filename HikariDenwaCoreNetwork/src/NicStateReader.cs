/*
 * Captures the state of chosen network adapters by running one PowerShell script that writes every
 * adapter's settings as JSON, reading that JSON into the Raw classes, and turning each requested
 * NIC id into a NicSnapshot. Each value is wrapped in Item<T> as Known or Unknown with a reason,
 * so a failed section of the script or one malformed entry makes only the fields built from it
 * unknown. Bridge membership is worked out once from all adapter rows by ReadBridge, which
 * compares bindings with the injected bridge list, and each snapshot then looks itself up in the
 * resulting BridgeView. The script runner, bridge lister and timeout are injected so the mapping
 * can run without a live machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HikariDenwa.Core.Contracts;

using Rtk.NicState.Coordination;
using Rtk.NicState.Contracts;
using Rtk.NicState.Json;
using Rtk.NicState.Validation;

namespace HikariDenwa.Core.Network;

/// <summary>解決済みNICのNetworkState/NetAdapter/レジストリ値だけを読み取る。</summary>
public sealed class NicStateReader : INicStateReader
{
    /// <summary>
    /// Receives FlatScript and the timeout. The returned Success and Output decide whether Capture
    /// parses anything at all.
    /// </summary>
    private readonly Func<string, TimeSpan, CommandRunner.Result> _runPowerShell;
    /// <summary>
    /// Called only from ReadBridge, and only after some adapter has ms_bridge or ms_implat bound
    /// and enabled.
    /// </summary>
    private readonly Func<IReadOnlyList<BridgeController.BridgeInfo>> _listBridges;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Case-insensitive matching lets the script's camelCase keys such as adminStatus or
    /// dnsModeError fill the PascalCase Raw properties.
    /// </summary>
    private static readonly JsonSerializerOptions RawOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Runs as one PowerShell pass with errors set to stop, so a failing Get-NetAdapter ends the
    /// script before any JSON is written. Each family section catches its own failures. The
    /// interface block nulls every flag and records interfaceError, so one missing or unrecognised
    /// flag from Flag makes all of them unknown together. Manual routes are the persistent-store
    /// NetMgmt routes plus active-store NetMgmt routes whose prefix and next hop match no
    /// persistent one; a route query that matches nothing raises ObjectNotFound under Stop, which
    /// counts as no routes. Observed routes are the active non-NetMgmt routes. Observed addresses
    /// leave out the Manual and WellKnown origins. Static DNS comes from the interface's NameServer
    /// registry value, where a blank value means automatic. Wrapping rows in @() keeps the output a
    /// JSON array even for zero or one adapter.
    /// </summary>
    internal const string QueryScript =
"$ErrorActionPreference = 'Stop';\n" +
"function Flag($value) { if ($null -eq $value) { throw 'missing interface flag' }; switch ($value.ToString()) { 'Enabled' { return $true } 'Disabled' { return $false } default { throw 'unknown interface flag' } } };\n" +
"function Fam($i, $guid, $fam) {\n" +
"  $o = [ordered]@{};\n" +
"  try { $if = Get-NetIPInterface -InterfaceIndex $i -AddressFamily $fam -ErrorAction Stop | Select-Object -First 1;\n" +
"    $o.dhcp = (Flag $if.Dhcp); $o.automaticMetric = (Flag $if.AutomaticMetric); $o.interfaceMetric = [long]$if.InterfaceMetric;\n" +
"    $o.forwarding = (Flag $if.Forwarding);\n" +
"    if ($fam -eq 'IPv6') { $o.routerDiscovery = $if.RouterDiscovery.ToString(); $o.advertising = (Flag $if.Advertising); $o.managedAddress = (Flag $if.ManagedAddressConfiguration); $o.otherStateful = (Flag $if.OtherStatefulConfiguration) }\n" +
"  } catch { foreach ($k in @('dhcp','automaticMetric','interfaceMetric','forwarding','routerDiscovery','advertising','managedAddress','otherStateful')) { $o[$k] = $null }; $o.interfaceError = $_.Exception.Message };\n" +
"  try { $all = @(Get-NetIPAddress -InterfaceIndex $i -AddressFamily $fam -ErrorAction Stop);\n" +
"    $o.manualAddresses = @($all | Where-Object { $_.PrefixOrigin -eq 'Manual' } | ForEach-Object { [ordered]@{ address = $_.IPAddress; prefixLength = [int]$_.PrefixLength; skipAsSource = [bool]$_.SkipAsSource } });\n" +
"    $o.observedAddresses = @($all | Where-Object { $_.PrefixOrigin -ne 'Manual' -and $_.PrefixOrigin -ne 'WellKnown' } | ForEach-Object { [ordered]@{ address = $_.IPAddress; prefixLength = [int]$_.PrefixLength; skipAsSource = [bool]$_.SkipAsSource } });\n" +
"  } catch { $o.addressError = $_.Exception.Message };\n" +
"  try { $rt = @(try { Get-NetRoute -InterfaceIndex $i -AddressFamily $fam -PolicyStore PersistentStore -ErrorAction Stop | Where-Object { $_.Protocol -eq 'NetMgmt' } } catch { if ($_.CategoryInfo.Category -ne 'ObjectNotFound') { throw } });\n" +
"    $o.manualRoutes = @($rt | ForEach-Object { [ordered]@{ destinationPrefix = $_.DestinationPrefix; nextHop = [string]$_.NextHop; routeMetric = [long]$_.RouteMetric; store = 'PersistentStore'; publish = $_.Publish.ToString(); validLifetime = [string]$_.ValidLifetime; preferredLifetime = [string]$_.PreferredLifetime } });\n" +
"    $ar = @(try { Get-NetRoute -InterfaceIndex $i -AddressFamily $fam -PolicyStore ActiveStore -ErrorAction Stop } catch { if ($_.CategoryInfo.Category -ne 'ObjectNotFound') { throw } });\n" +
"    $activeManual = @($ar | Where-Object { $_.Protocol -eq 'NetMgmt' });\n" +
"    $o.manualRoutes += @($activeManual | ForEach-Object { $route = $_; $duplicate = @($rt | Where-Object { $_.DestinationPrefix -eq $route.DestinationPrefix -and [string]$_.NextHop -eq [string]$route.NextHop }); if ($duplicate.Count -eq 0) { [ordered]@{ destinationPrefix = $_.DestinationPrefix; nextHop = [string]$_.NextHop; routeMetric = [long]$_.RouteMetric; store = 'ActiveStore'; publish = $_.Publish.ToString(); validLifetime = [string]$_.ValidLifetime; preferredLifetime = [string]$_.PreferredLifetime } } });\n" +
"    $ar = @($ar | Where-Object { $_.Protocol -ne 'NetMgmt' });\n" +
"    $o.observedRoutes = @($ar | ForEach-Object { [ordered]@{ destinationPrefix = $_.DestinationPrefix; nextHop = [string]$_.NextHop; routeMetric = [long]$_.RouteMetric; store = 'ActiveStore'; publish = $_.Publish.ToString(); validLifetime = [string]$_.ValidLifetime; preferredLifetime = [string]$_.PreferredLifetime } });\n" +
"  } catch { $o.manualRoutes = $null; $o.observedRoutes = $null; $o.routeError = $_.Exception.Message };\n" +
"  try { $o.dnsServers = @(Get-DnsClientServerAddress -InterfaceIndex $i -AddressFamily $fam -ErrorAction Stop | ForEach-Object { $_.ServerAddresses } | Where-Object { $_ }) } catch { $o.dnsServers = $null };\n" +
"  try { $key = if ($fam -eq 'IPv4') { 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\' + $guid } else { 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\' + $guid };\n" +
"    $ns = (Get-ItemProperty -Path $key -Name NameServer -ErrorAction Stop).NameServer;\n" +
"    if ([string]::IsNullOrWhiteSpace($ns)) { $o.dnsStatic = $false; $o.dnsStaticServers = @() } else { $o.dnsStatic = $true; $o.dnsStaticServers = @($ns -split '[ ,]+' | Where-Object { $_ }) }\n" +
"  } catch { $o.dnsStatic = $null; $o.dnsModeError = 'DNS方式をレジストリから判定できません: ' + $_.Exception.Message };\n" +
"  return $o\n" +
"};\n" +
"$rows = foreach ($a in Get-NetAdapter -IncludeHidden -ErrorAction Stop) {\n" +
"  $i = [int]$a.ifIndex; $g = [string]$a.InterfaceGuid;\n" +
"  $r = [ordered]@{ name = $a.Name; guid = $g; ifIndex = $i };\n" +
"  try { $r.adminStatus = $a.AdminStatus.ToString() } catch { $r.adminStatusError = $_.Exception.Message };\n" +
"  try { $r.bindings = @(Get-NetAdapterBinding -Name $a.Name -ErrorAction Stop | Where-Object { $_.ComponentID -in @('ms_tcpip','ms_tcpip6','ms_bridge','ms_implat') } | ForEach-Object { [ordered]@{ componentId = $_.ComponentID; enabled = [bool]$_.Enabled } }) } catch { $r.bindingsError = $_.Exception.Message };\n" +
"  $r.ipv4 = Fam $i $g 'IPv4'; $r.ipv6 = Fam $i $g 'IPv6';\n" +
"  [pscustomobject]$r\n" +
"};\n" +
"ConvertTo-Json -InputObject @($rows) -Depth 8 -Compress";
    /// <summary>
    /// Joins the script into one line. Statements stay apart because each line break in QueryScript
    /// follows a ';' or '{', or comes just before a closing '}'.
    /// </summary>
    internal static readonly string FlatScript = QueryScript.Replace("\r\n", " ").Replace("\n", " ");

    /// <summary>
    /// Wires the real PowerShell runner, the real bridge list and a 90-second script timeout.
    /// </summary>
    public NicStateReader()
        : this(static (script, timeout) => CommandRunner.RunPowerShell(script, timeout), BridgeController.List, TimeSpan.FromSeconds(90)) { }

    /// <summary>
    /// No argument checks are done here, so a null delegate surfaces only when Capture first calls
    /// it.
    /// </summary>
    public NicStateReader(Func<string, TimeSpan, CommandRunner.Result> runPowerShell,
        Func<IReadOnlyList<BridgeController.BridgeInfo>> listBridges, TimeSpan timeout)
    { _runPowerShell = runPowerShell; _listBridges = listBridges; _timeout = timeout; }

    /// <summary>
    /// The token is handed only to Task.Run, so it can stop the work before it starts; a capture
    /// already running is not interrupted.
    /// </summary>
    public Task<CaptureResult> CaptureAsync(IReadOnlyList<string> nicIds, CancellationToken cancellationToken)
        => Task.Run(() => Capture(nicIds), cancellationToken);

    /// <summary>
    /// Runs the script, parses it, resolves bridges across all rows, then matches the requested ids
    /// in the caller's order. Each id ends up either as a snapshot or in MissingNicIds.
    /// </summary>
    public CaptureResult Capture(IReadOnlyList<string> nicIds)
    {
        // Taken before the script runs, so CapturedAt marks the start of the capture, not its end.
        var capturedAt = DateTimeOffset.UtcNow;
        var notes = new List<string>();
        var result = _runPowerShell(FlatScript, _timeout);
        // A failed run or blank output reports every requested id as missing. The runner's message
        // is kept in the note.
        if (!result.Success || string.IsNullOrWhiteSpace(result.Output))
            return new CaptureResult { CapturedAt = capturedAt, Snapshots = [], MissingNicIds = [.. nicIds],
                Notes = ["取得スクリプトが出力を返しませんでした: " + result.Message] };
        List<RawAdapter> rows;
        // JSON that is literally null deserializes to null and becomes an empty list, so every id
        // ends up missing without a note.
        try { rows = JsonSerializer.Deserialize<List<RawAdapter>>(result.Output, RawOptions) ?? []; }
        catch (JsonException ex) { return new CaptureResult { CapturedAt = capturedAt, Snapshots = [], MissingNicIds = [.. nicIds], Notes = ["取得結果のJSONを読めませんでした: " + ex.Message] }; }
        // Uses every adapter row, requested or not, because membership checks need the whole set
        // of bound adapters.
        var bridge = ReadBridge(rows, notes);
        // Rows whose Guid yields no NIC id are dropped. Two rows yielding the same id make
        // ToDictionary throw ArgumentException out of Capture.
        var byNic = rows.Where(r => MachineIdentity.NicIdFromInterfaceGuid(r.Guid) is not null)
            .ToDictionary(r => MachineIdentity.NicIdFromInterfaceGuid(r.Guid)!, r => r, StringComparer.Ordinal);
        var snapshots = new List<NicSnapshot>();
        var missing = new List<string>();
        // Formatted once so every snapshot in this capture carries the same stamp text.
        var stamp = UtcStamp.Format(capturedAt);
        // Output follows nicIds order; an id listed twice produces two snapshots from the same
        // row.
        foreach (var nicId in nicIds)
        {
            if (byNic.TryGetValue(nicId, out var r)) snapshots.Add(ToSnapshot(nicId, r, stamp, bridge)); else missing.Add(nicId);
        }
        return new CaptureResult { CapturedAt = capturedAt, Snapshots = snapshots, MissingNicIds = missing, Notes = notes };
    }

    /// <summary>
    /// A blank name becomes a placeholder, and a 200-character name keeps its first 128 characters.
    /// Bindings without a component id are dropped rather than failing the whole list.
    /// </summary>
    private static NicSnapshot ToSnapshot(string nicId, RawAdapter r, string stamp, BridgeView bridge) => new()
    {
        NicId = nicId,
        DisplayName = string.IsNullOrWhiteSpace(r.Name) ? "(名称不明)" : r.Name.Length > 128 ? r.Name[..128] : r.Name,
        CapturedAt = stamp,
        AdminStatus = Admin(r.AdminStatus, r.AdminStatusError),
        Bindings = r.Bindings is null ? Unknown<List<BindingSetting>>(r.BindingsError ?? "バインドを取得できません") : Item<List<BindingSetting>>.Known(r.Bindings.Where(b => b.ComponentId is not null).Select(b => new BindingSetting { ComponentId = b.ComponentId!, Enabled = b.Enabled }).ToList()),
        Bridge = bridge.For(nicId),
        Ipv4 = Family4(r.Ipv4),
        Ipv6 = Family6(r.Ipv6),
    };

    /// <summary>
    /// A null family, meaning the row had no ipv4 object, makes every field Unknown with the
    /// generic reasons. The three interface values all share InterfaceError, matching the script
    /// nulling them together.
    /// </summary>
    private static SnapshotFamily4 Family4(RawFamily? f) => new()
    {
        Ip = new SnapshotIp4
        {
            Dhcp = Bool(f?.Dhcp, f?.InterfaceError), ManualAddresses = Addresses(f?.ManualAddresses, f?.AddressError),
            ManualRoutes = Routes(f?.ManualRoutes, f?.RouteError), AutomaticMetric = Bool(f?.AutomaticMetric, f?.InterfaceError), InterfaceMetric = UInt(f?.InterfaceMetric, f?.InterfaceError),
        },
        Dns = Dns(f),
        Observed = Observed(f),
    };

    /// <summary>
    /// Adds the IPv6-only flags, which the script fills only for the IPv6 family. They too share
    /// InterfaceError, so they become unknown together.
    /// </summary>
    private static SnapshotFamily6 Family6(RawFamily? f) => new()
    {
        Ip = new SnapshotIp6
        {
            Dhcp = Bool(f?.Dhcp, f?.InterfaceError), ManualAddresses = Addresses(f?.ManualAddresses, f?.AddressError),
            ManualRoutes = Routes(f?.ManualRoutes, f?.RouteError), AutomaticMetric = Bool(f?.AutomaticMetric, f?.InterfaceError), InterfaceMetric = UInt(f?.InterfaceMetric, f?.InterfaceError),
            RouterDiscovery = RouterDiscovery(f?.RouterDiscovery, f?.InterfaceError), Advertising = Bool(f?.Advertising, f?.InterfaceError), ManagedAddress = Bool(f?.ManagedAddress, f?.InterfaceError),
            OtherStateful = Bool(f?.OtherStateful, f?.InterfaceError), Forwarding = Bool(f?.Forwarding, f?.InterfaceError),
        },
        Dns = Dns(f),
        Observed = Observed(f),
    };

    /// <summary>
    /// Derives both parts from DnsStatic. A registry value of "a b" gives static with ["a","b"], a
    /// blank value gives auto with a Known empty list, and a failed registry read makes both
    /// Unknown with DnsModeError.
    /// </summary>
    private static SnapshotDns Dns(RawFamily? f)
    {
        if (f is null) return new SnapshotDns { Assignment = Unknown<string>("取得なし"), Servers = Unknown<List<string>>("取得なし") };
        var assignment = f.DnsStatic is null ? Unknown<string>(f.DnsModeError ?? "DNS方式を判定できません") : Item<string>.Known(f.DnsStatic.Value ? "static" : "auto");
        Item<List<string>> servers = f.DnsStatic is null
            ? Unknown<List<string>>(f.DnsModeError ?? "DNS方式を判定できません")
            : f.DnsStatic.Value
                ? (f.DnsStaticServers is null ? Unknown<List<string>>("手動DNS値を取得できません") : Item<List<string>>.Known(f.DnsStaticServers.ToList()))
                : Item<List<string>>.Known([]);
        return new SnapshotDns { Assignment = assignment, Servers = servers };
    }

    /// <summary>
    /// All or nothing: addresses, routes and resolver list must all be present. A missing resolver
    /// list has no error key of its own, so it takes the generic reason unless address or route
    /// errors exist.
    /// </summary>
    private static Item<ObservedValues> Observed(RawFamily? f)
    {
        if (f is null) return Unknown<ObservedValues>("取得なし");
        if (f.ObservedAddresses is null || f.ObservedRoutes is null || f.DnsServers is null)
            return Unknown<ObservedValues>(f.AddressError ?? f.RouteError ?? "観測値を取得できません");
        // One malformed address or route throws FormatException out of the Select and makes the
        // whole observed set Unknown with that message.
        try
        {
            return Item<ObservedValues>.Known(new ObservedValues
            {
                Addresses = f.ObservedAddresses.Select(ToAddress).ToList(),
                Routes = f.ObservedRoutes.Select(ToRoute).ToList(),
                DnsServers = f.DnsServers.ToList(),
            });
        }
        catch (FormatException ex) { return Unknown<ObservedValues>(ex.Message); }
    }
    /// <summary>
    /// A null flag means the script could not read it, so it becomes Unknown with the section
    /// error.
    /// </summary>
    private static Item<bool> Bool(bool? v, string? error) => v is null ? Unknown<bool>(error ?? "取得できません") : Item<bool>.Known(v.Value);
    /// <summary>
    /// Range-checks before the cast: -1 or 4294967296 give Unknown, 25 gives Known 25u.
    /// </summary>
    private static Item<uint> UInt(long? v, string? error) => v is null or < 0 or > uint.MaxValue ? Unknown<uint>(error ?? "取得できません") : Item<uint>.Known((uint)v.Value);
    private static Item<List<AddressSetting>> Addresses(List<RawAddress>? v, string? error)
    {
        // A section error wins even if a list is present, so leftovers from a partly failed
        // section are never reported as Known.
        if (error is not null || v is null) return Unknown<List<AddressSetting>>(error ?? "アドレスを取得できません");
        try { return Item<List<AddressSetting>>.Known(v.Select(ToAddress).ToList()); }
        catch (FormatException ex) { return Unknown<List<AddressSetting>>(ex.Message); }
    }

    private static Item<List<RouteSetting>> Routes(List<RawRoute>? v, string? error)
    {
        // Same rule as Addresses. The script nulls both route lists on failure, and any bad entry
        // rejects the whole list.
        if (error is not null || v is null) return Unknown<List<RouteSetting>>(error ?? "経路を取得できません");
        try { return Item<List<RouteSetting>>.Known(v.Select(ToRoute).ToList()); }
        catch (FormatException ex) { return Unknown<List<RouteSetting>>(ex.Message); }
    }
    /// <summary>
    /// Caps every reason at 256 characters, cutting a longer exception message to its first 256.
    /// </summary>
    private static Item<T> Unknown<T>(string reason) => Item<T>.Unknown(reason.Length > 256 ? reason[..256] : reason);
    private static AddressSetting ToAddress(RawAddress a)
    {
        // An address that is neither IPv4 nor IPv6 gets maxLength -1, so every prefix fails. For
        // example, IPv4 with /33 is rejected and IPv6 with /64 is accepted.
        var maxLength = RecordValidator.IsIp(a.Address, 4) ? 32 : RecordValidator.IsIp(a.Address, 6) ? 128 : -1;
        if (a.PrefixLength < 0 || a.PrefixLength > maxLength) throw new FormatException("アドレスまたはプレフィックスが不正");
        return new AddressSetting { Address = a.Address, PrefixLength = a.PrefixLength, SkipAsSource = a.SkipAsSource };
    }

    /// <summary>
    /// Checks run in order: prefix, metric, store, publish, then both lifetimes. The first failure
    /// throws and rejects the list it belongs to.
    /// </summary>
    private static RouteSetting ToRoute(RawRoute r)
    {
        var (destination, prefixLength) = SplitPrefix(r.DestinationPrefix);
        if (r.RouteMetric is < 0 or > uint.MaxValue) throw new FormatException("経路メトリックが不正");
        // The store must match the script's exact spelling, so only these two values reach the
        // mapping below.
        if (r.Store is not ("PersistentStore" or "ActiveStore")) throw new FormatException("経路保存先が不明");
        // Publish is compared case-insensitively, so "Yes" and "AGE" pass and are stored
        // lowercase. A null publish fails here.
        if (r.Publish?.ToLowerInvariant() is not ("no" or "yes" or "age")) throw new FormatException("経路公開方式が不明");
        return new RouteSetting
        {
            Destination = destination,
            PrefixLength = prefixLength,
            NextHop = r.NextHop ?? "",
            Metric = (uint)r.RouteMetric,
            Store = string.Equals(r.Store, "PersistentStore", StringComparison.OrdinalIgnoreCase) ? "persistent" : "active",
            Publish = (r.Publish ?? "No").ToLowerInvariant() switch
            {
                "yes" => "yes",
                "age" => "age",
                _ => "no",
            },
            ValidLifetimeSeconds = ToLifetime(r.ValidLifetime),
            PreferredLifetimeSeconds = ToLifetime(r.PreferredLifetime),
        };
    }

    /// <summary>
    /// "Infinite" in any case, or the invariant "c" text of TimeSpan.MaxValue, means no expiry.
    /// Otherwise "01:00:00" parses to 3600 seconds, and fractions are cut off by the cast.
    /// </summary>
    private static Lifetime ToLifetime(string? text)
    {
        if (string.Equals(text, "Infinite", StringComparison.OrdinalIgnoreCase) || text == TimeSpan.MaxValue.ToString("c", System.Globalization.CultureInfo.InvariantCulture))
            return Lifetime.Infinite;
        // Null or unparsable text, a negative span, or more seconds than a uint holds all throw,
        // rejecting the route.
        if (!TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var span)
            || span.TotalSeconds < 0 || span.TotalSeconds > uint.MaxValue)
            throw new FormatException("経路寿命を取得できません");
        return Lifetime.FromSeconds((uint)span.TotalSeconds);
    }

    private static (string, int) SplitPrefix(string? destinationPrefix)
    {
        var slash = (destinationPrefix ?? "").LastIndexOf('/');
        if (slash < 0 || !int.TryParse(destinationPrefix![(slash + 1)..], out var length))
            throw new FormatException("経路プレフィックスが不明");
        var destination = destinationPrefix![..slash];
        // An unparsable destination gets maxLength -1, so every length fails the range check and the
        // route is rejected.
        var maxLength = RecordValidator.IsIp(destination, 4) ? 32 : RecordValidator.IsIp(destination, 6) ? 128 : -1;
        if (length < 0 || length > maxLength) throw new FormatException("経路プレフィックスが不正");
        return (destination, length);
    }
    /// <summary>
    /// Accepts both the Up/Down and Enabled/Disabled spellings in any case. Anything else,
    /// including null, becomes Unknown with the script's error or a default reason.
    /// </summary>
    private static Item<string> Admin(string? value, string? error) => value?.ToLowerInvariant() switch
    { "up" or "enabled" => Item<string>.Known("enabled"), "down" or "disabled" => Item<string>.Known("disabled"), _ => Unknown<string>(error ?? "管理状態が不明です") };
    /// <summary>
    /// Normalizes the three known modes to fixed spellings such as controlledByDhcp. Any other
    /// value, including the null left by an interface error, is Unknown.
    /// </summary>
    private static Item<string> RouterDiscovery(string? value, string? error) => value?.ToLowerInvariant() switch
    { "enabled" => Item<string>.Known("enabled"), "disabled" => Item<string>.Known("disabled"), "controlledbydhcp" => Item<string>.Known("controlledByDhcp"), _ => Unknown<string>(error ?? "RA受信方式が不明です") };

    /// <summary>
    /// Fills a BridgeView that every snapshot shares. It sets Error when membership cannot be
    /// proven, leaves it empty when no bridge exists, and sets Membership when every check passes.
    /// </summary>
    private BridgeView ReadBridge(List<RawAdapter> rows, List<string> notes)
    {
        var view = new BridgeView();
        try
        {
            // If any row lacks bindings, no NIC can be ruled in or out, so bridge state is Unknown
            // for all.
            if (rows.Any(r => r.Bindings is null))
            {
                view.Error = "全NICのブリッジバインドを確認できません";
                return view;
            }
            var bridgeAdapters = rows.Where(r => r.Bindings?.Any(b => b.ComponentId == "ms_bridge" && b.Enabled) == true).ToList();
            var protocolAdapters = rows.Where(r => r.Bindings?.Any(b => b.ComponentId == "ms_implat" && b.Enabled) == true).ToList();
            // With no bridge or bridge-protocol binding anywhere, the view stays empty and every
            // NIC gets Known(null), meaning not bridged.
            if (bridgeAdapters.Count == 0 && protocolAdapters.Count == 0) return view;
            var active = _listBridges();
            // Requires exactly one listed bridge and exactly one adapter with ms_bridge enabled.
            // Two bridges, or one listed with none bound, are reported as an error rather than
            // paired by guess.
            if (active.Count != 1 || bridgeAdapters.Count != 1)
            {
                view.Error = "ブリッジ一覧が不完全か所属を区別できません";
                return view;
            }
            // Both GUIDs are normalized before comparing, and a GUID that cannot be normalized
            // counts as a mismatch.
            var bridgeId = MachineIdentity.Normalize(active[0].InterfaceGuid);
            if (bridgeId is null || bridgeId != MachineIdentity.Normalize(bridgeAdapters[0].Guid))
            {
                view.Error = "ブリッジGUIDが一致しません";
                return view;
            }
            // Members must number at least two, exclude the bridge adapter, have usable GUIDs, and
            // match the bridge's member names exactly. Names "A","B" against members {"A","B"}
            // pass, while {"A","B","C"} fails.
            if (protocolAdapters.Count < 2
                || protocolAdapters.Any(r => MachineIdentity.Normalize(r.Guid) is null || MachineIdentity.Normalize(r.Guid) == bridgeId)
                || !protocolAdapters.Select(r => r.Name).ToHashSet(StringComparer.Ordinal).SetEquals(active[0].Members))
            {
                view.Error = "ブリッジメンバー集合を完全に照合できません";
                return view;
            }
            // The HashSet collapses repeats, and For looks NICs up in it.
            foreach (var protocol in protocolAdapters) view.Members.Add(MachineIdentity.NicIdFromInterfaceGuid(protocol.Guid)!);
            // Sorted ordinally so the member list does not depend on adapter enumeration order.
            view.Membership = new BridgeMembership { BridgeId = bridgeId, MemberNicIds = [.. view.Members.OrderBy(static x => x, StringComparer.Ordinal)] };
            return view;
        }
        catch (Exception ex) { notes.Add("ブリッジ取得で例外: " + ex.Message); view.Error = "ブリッジ情報を取得できません: " + ex.Message; return view; }
    }

    /// <summary>
    /// Holds the outcome of ReadBridge for all snapshots in one capture.
    /// </summary>
    private sealed class BridgeView
    {
        public string? Error;
        public BridgeMembership? Membership;
        public HashSet<string> Members = new(StringComparer.Ordinal);
        /// <summary>
        /// Error outranks membership. A NIC outside a found bridge gets Known(null), not Unknown.
        /// </summary>
        public Item<BridgeMembership> For(string nicId) => Error is not null ? Item<BridgeMembership>.Unknown(Error) : Membership is not null && Members.Contains(nicId) ? Item<BridgeMembership>.Known(Membership) : Item<BridgeMembership>.Known(null);
    }

    /// <summary>
    /// Mirrors one script row. A key missing from the JSON leaves its property null, and the
    /// mapping reads that as not captured.
    /// </summary>
    internal sealed class RawAdapter
    {
        public string? Name { get; set; }
        public string? Guid { get; set; }
        public int IfIndex { get; set; }
        public string? AdminStatus { get; set; }
        public string? AdminStatusError { get; set; }
        public List<RawBinding>? Bindings { get; set; }
        public string? BindingsError { get; set; }
        public RawFamily? Ipv4 { get; set; }
        public RawFamily? Ipv6 { get; set; }
    }

    internal sealed class RawBinding { public string? ComponentId { get; set; } public bool Enabled { get; set; } }
    internal sealed class RawAddress { public string? Address { get; set; } public int PrefixLength { get; set; } public bool SkipAsSource { get; set; } }
    /// <summary>
    /// Store holds the script's literal store name, and the lifetimes are the [string] form of the
    /// cmdlet's values, parsed later by ToLifetime.
    /// </summary>
    internal sealed class RawRoute { public string? DestinationPrefix { get; set; } public string? NextHop { get; set; } public long RouteMetric { get; set; } public string? Store { get; set; } public string? Publish { get; set; } public string? ValidLifetime { get; set; } public string? PreferredLifetime { get; set; } }
    /// <summary>
    /// Holds one address family of a row. Each Error property is set by the catch of its own script
    /// section, and nullable values read null when that section failed.
    /// </summary>
    internal sealed class RawFamily
    {
        public bool? Dhcp { get; set; }
        public bool? AutomaticMetric { get; set; }
        public long? InterfaceMetric { get; set; }
        public bool? Forwarding { get; set; }
        public string? RouterDiscovery { get; set; }
        public bool? Advertising { get; set; }
        public bool? ManagedAddress { get; set; }
        public bool? OtherStateful { get; set; }
        public string? InterfaceError { get; set; }
        public List<RawAddress>? ManualAddresses { get; set; }
        public List<RawAddress>? ObservedAddresses { get; set; }
        public string? AddressError { get; set; }
        public List<RawRoute>? ManualRoutes { get; set; }
        public List<RawRoute>? ObservedRoutes { get; set; }
        public string? RouteError { get; set; }
        public List<string>? DnsServers { get; set; }
        /// <summary>
        /// Null means the registry read failed. False comes with an empty static list, and true
        /// comes with the split NameServer entries.
        /// </summary>
        public bool? DnsStatic { get; set; }
        public List<string>? DnsStaticServers { get; set; }
        public string? DnsModeError { get; set; }
    }
}
