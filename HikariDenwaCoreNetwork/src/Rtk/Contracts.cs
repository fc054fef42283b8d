namespace Rtk.NicState.Contracts;

/// <summary>
/// A value that was read, or the reason it could not be. Known(null) means known to be none.
/// </summary>
public sealed record Item<T>
{
    public bool IsKnown { get; init; }
    public T? Value { get; init; }
    public string? Reason { get; init; }

    public static Item<T> Known(T? value) => new() { IsKnown = true, Value = value };
    public static Item<T> Unknown(string reason) => new() { Reason = reason };
}

/// <summary>経路の寿命。無限はどの有限値よりも上に並ぶ。</summary>
public sealed record Lifetime
{
    public static Lifetime Infinite { get; } = new() { IsInfinite = true };
    public static Lifetime FromSeconds(uint seconds) => new() { Seconds = seconds };

    public bool IsInfinite { get; init; }
    public uint Seconds { get; init; }
    public long Order => IsInfinite ? long.MaxValue : Seconds;
}

public sealed record AddressSetting
{
    public required string Address { get; init; }
    public int PrefixLength { get; init; }
    public bool SkipAsSource { get; init; }
}

public sealed record RouteSetting
{
    public required string Destination { get; init; }
    public int PrefixLength { get; init; }
    public required string NextHop { get; init; }
    public uint Metric { get; init; }
    /// <summary>"persistent" or "active".</summary>
    public required string Store { get; init; }
    /// <summary>"no", "yes" or "age".</summary>
    public required string Publish { get; init; }
    public required Lifetime ValidLifetimeSeconds { get; init; }
    public required Lifetime PreferredLifetimeSeconds { get; init; }
}

public sealed record BindingSetting
{
    public required string ComponentId { get; init; }
    public bool Enabled { get; init; }
}

public sealed record BridgeMembership
{
    public required string BridgeId { get; init; }
    public required List<string> MemberNicIds { get; init; }
}

public record SnapshotIp4
{
    public required Item<bool> Dhcp { get; init; }
    public required Item<List<AddressSetting>> ManualAddresses { get; init; }
    public required Item<List<RouteSetting>> ManualRoutes { get; init; }
    public required Item<bool> AutomaticMetric { get; init; }
    public required Item<uint> InterfaceMetric { get; init; }
}

public sealed record SnapshotIp6 : SnapshotIp4
{
    /// <summary>"enabled", "disabled" or "controlledByDhcp".</summary>
    public required Item<string> RouterDiscovery { get; init; }
    public required Item<bool> Advertising { get; init; }
    public required Item<bool> ManagedAddress { get; init; }
    public required Item<bool> OtherStateful { get; init; }
    public required Item<bool> Forwarding { get; init; }
}

public sealed record SnapshotDns
{
    /// <summary>"static" or "auto".</summary>
    public required Item<string> Assignment { get; init; }
    public required Item<List<string>> Servers { get; init; }
}

public sealed record ObservedValues
{
    public required List<AddressSetting> Addresses { get; init; }
    public required List<RouteSetting> Routes { get; init; }
    public required List<string> DnsServers { get; init; }
}

/// <summary>One address family of a snapshot: its settings, DNS and what was observed.</summary>
public abstract record SnapshotFamily<TIp> where TIp : SnapshotIp4
{
    public required TIp Ip { get; init; }
    public required SnapshotDns Dns { get; init; }
    public required Item<ObservedValues> Observed { get; init; }
}

public sealed record SnapshotFamily4 : SnapshotFamily<SnapshotIp4>;

public sealed record SnapshotFamily6 : SnapshotFamily<SnapshotIp6>;

public sealed record NicSnapshot
{
    public required string NicId { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>UtcStamp.Format の形。</summary>
    public required string CapturedAt { get; init; }
    public required Item<string> AdminStatus { get; init; }
    public required Item<List<BindingSetting>> Bindings { get; init; }
    public required Item<BridgeMembership> Bridge { get; init; }
    public required SnapshotFamily4 Ipv4 { get; init; }
    public required SnapshotFamily6 Ipv6 { get; init; }
}

public sealed record CaptureResult
{
    public DateTimeOffset CapturedAt { get; init; }
    public required List<NicSnapshot> Snapshots { get; init; }
    public required List<string> MissingNicIds { get; init; }
    public required List<string> Notes { get; init; }
}

public sealed record MutationPlan
{
    public required string OperationId { get; init; }
    public required string NicId { get; init; }
    public required List<MutationStep> Steps { get; init; }
    public bool IsEmpty => Steps.Count == 0;
}

/// <summary>変更手 1 つ。Kind ごとに使う値だけを入れる。</summary>
public sealed record MutationStep
{
    public required string Kind { get; init; }
    public int Family { get; init; }
    public string? AdminStatus { get; init; }
    public string? ComponentId { get; init; }
    public bool? Enabled { get; init; }
    public AddressSetting? Address { get; init; }
    public List<string>? Servers { get; init; }
    public RouteSetting? Route { get; init; }
    public bool? AutomaticMetric { get; init; }
    public uint? InterfaceMetric { get; init; }
    public string? RouterDiscovery { get; init; }
    public bool? ManagedAddress { get; init; }
    public bool? OtherStateful { get; init; }
}

public sealed record MutationOutcome
{
    public bool Started { get; init; }
    public bool Completed { get; init; }
    public bool TerminationConfirmed { get; init; }
    public int? ExitCode { get; init; }
    public string Message { get; init; } = "";
}
