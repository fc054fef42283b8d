namespace HikariDenwa.Core.Network;

/// <summary>
/// アダプタに付いている 1 つの IP アドレス。Get-NetIPAddress の値をそのまま持つ。
/// </summary>
public sealed record NicIpAddress(string Address, int PrefixLength, string Origin, string Type)
{
    /// <summary>利用者が手動で付けたアドレスか(Get-NetIPAddress の PrefixOrigin が Manual)。</summary>
    public bool IsManual => string.Equals(Origin, "Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>Get-NetIPAddress の Type が Anycast か。</summary>
    public bool IsAnycast => string.Equals(Type, "Anycast", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A textual prefix test on Address. The fe80: match ignores case.
    /// </summary>
    public bool IsLinkLocal =>
        Address.StartsWith("169.254.", StringComparison.Ordinal) ||
        Address.StartsWith("fe80:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 自動取得へ戻すときに外す対象か。リンクローカル以外の手動アドレスとエニーキャストが該当する。
    /// </summary>
    public bool IsLeftover => (IsManual && !IsLinkLocal) || IsAnycast;

    /// <summary>
    /// Anycast entries are shown without a prefix length and are marked as anycast.
    /// </summary>
    public override string ToString() => IsAnycast ? $"{Address}（エニーキャスト）" : $"{Address}/{PrefixLength}";
}
