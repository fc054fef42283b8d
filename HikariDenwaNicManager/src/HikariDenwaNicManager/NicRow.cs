/*
 * Turns one NicState into ready-to-show text, a lamp state and WPF visibility values for one
 * adapter row. Every property is computed from State each time it is read, so a row only changes
 * when a new row is built from a new state. The private helpers turn raw status and origin words
 * into Japanese, and the address lines cap how many entries they show.
 */
using System.Windows;
using HikariDenwa.Core.Network;
using HikariDenwa.Core.Theme;

namespace HikariDenwaNicManager;

/// <summary>
/// <see cref="NicState"/> を画面表示用に整えたもの。
/// 見せ方（日本語への置き換え・省略）はここだけが責任を持つ。
/// </summary>
public sealed class NicRow
{
    public NicRow(NicState state)
    {
        State = state;
    }

    public NicState State { get; }

    // ---- そのまま見せる文字 --------------------------------------------
    public string Name => State.Name;
    public string Description => State.Description;
    /// <summary>
    /// Leftover work settings outrank link state, so an adapter with leftovers and a live link
    /// still shows Warn, not Ok.
    /// </summary>
    public StatusState Lamp => State.HasWorkArtifacts
        ? StatusState.Warn
        : State.IsLinkUp ? StatusState.Ok : StatusState.Idle;

    public string StatusHeadline => State.HasWorkArtifacts
        ? "⚠ 作業用の設定が残っています"
        : LinkText;

    /// <summary>
    /// Any status word not listed here is shown unchanged rather than hidden.
    /// </summary>
    public string LinkText => State.Status switch
    {
        "Up" => "✓ リンクあり",
        "Disconnected" => "ケーブル未接続",
        "Disabled" => "無効",
        "Not Present" => "存在しません",
        _ => State.Status,
    };

    /// <summary>線の種類・速度・番号を 1 行にまとめた文字。</summary>
    /// <remarks>色は <see cref="Lamp"/> が持つので、ここには色の語を入れない。</remarks>
    public string Badge => $"{(State.IsWireless ? "無線" : "有線")}  {State.LinkSpeed}  ifIndex {State.InterfaceIndex}";

    public string Ipv4Text => Format(State.Ipv4Addresses, keepOthers: 3);

    public string Ipv6Text => Format(State.Ipv6Addresses, keepOthers: 2);

    public string FlagsText =>
        $"DHCP v4:{Ja(State.Dhcpv4)} v6:{Ja(State.Dhcpv6)}   RA広報:{Ja(State.Ipv6Advertising)}   " +
        $"RAのM/O:{Ja(State.ManagedAddress)}/{Ja(State.OtherStateful)}";

    public string GatewayDnsText =>
        $"ゲートウェイ {(string.IsNullOrWhiteSpace(State.Ipv4Gateway) ? "(なし)" : State.Ipv4Gateway)}   " +
        $"DNS {DnsText}";

    private string DnsText
    {
        get
        {
            if (State.DnsServers.Count == 0)
            {
                return "(なし)";
            }
            var shown = string.Join(", ", State.DnsServers.Take(2));
            // With five DNS servers, the first two are joined and "ほか3件" is added; with two or
            // fewer nothing is added.
            var rest = State.DnsServers.Count - Math.Min(2, State.DnsServers.Count);
            return rest <= 0 ? shown : $"{shown} ほか{rest}件";
        }
    }

    public string RouteText =>
        State.PersistentRoutes.Count == 0
            ? "(なし)"
            : string.Join("   ", State.PersistentRoutes.Select(r => r.ToString()));

    /// <summary>
    /// Collapsed rather than Hidden, so the route line takes no space when there are no persistent
    /// routes.
    /// </summary>
    public Visibility RouteVisibility =>
        State.PersistentRoutes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string ArtifactText => string.Join(" / ", State.WorkArtifactReasons);

    public Visibility ArtifactVisibility =>
        State.HasWorkArtifacts ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ProductionWarningVisibility =>
        State.IsProductionLan ? Visibility.Visible : Visibility.Collapsed;

    public Visibility HikariWanNoteVisibility =>
        State.LooksLikeHikariWan ? Visibility.Visible : Visibility.Collapsed;

    // ---- 変換 -----------------------------------------------------------

    /// <summary>
    /// アドレスを 1 行にまとめる。取り残しのアドレスは全部先に見せ、
    /// それ以外は決まった件数だけ見せて、はみ出た分は件数だけ添える。
    /// </summary>
    private static string Format(IReadOnlyList<NicIpAddress> addresses, int keepOthers)
    {
        // An empty list yields "(なし)" before any filtering, so the line is never blank.
        if (addresses.Count == 0)
        {
            return "(なし)";
        }

        var leftovers = addresses.Where(a => a.IsLeftover).ToList();
        var others = addresses.Where(a => !a.IsLeftover).ToList();

        // Leftover addresses are all shown whatever keepOthers is. Anycast entries get no origin
        // label.
        var shown = leftovers.Concat(others.Take(keepOthers))
            .Select(a => a.IsAnycast ? a.ToString() : $"{a}（{OriginJa(a.Origin)}）");

        // Only non-leftover addresses count toward the overflow. For example, with one leftover,
        // five others and keepOthers 3, four addresses are shown followed by "ほか2件".
        var rest = others.Count - Math.Min(keepOthers, others.Count);
        var line = string.Join("   ", shown);
        return rest <= 0 ? line : $"{line}   ほか{rest}件";
    }

    private static string OriginJa(string origin) => origin switch
    {
        "Manual" => "固定",
        "Dhcp" => "自動取得",
        "WellKnown" => "自動構成",
        "RouterAdvertisement" => "RA由来",
        _ => origin,
    };

    /// <summary>
    /// Any value other than Enabled or Disabled, including null, is shown as "不明".
    /// </summary>
    private static string Ja(string enabledOrDisabled) => enabledOrDisabled switch
    {
        "Enabled" => "有効",
        "Disabled" => "無効",
        _ => "不明",
    };
}
