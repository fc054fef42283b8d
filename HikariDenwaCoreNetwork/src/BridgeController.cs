/*
 * Builds and removes a Windows network bridge over two wired adapters by running netsh and
 * PowerShell, and writes a restore-journal entry before any change so that a leftover bridge can
 * be removed later. CreateAsync checks its inputs and runs Create on a worker thread. Create
 * records the entry and calls CreateOnce; if that reports a bridge missing one member, Create
 * destroys it, waits, and tries once more. CreateOnce snapshots the existing bridge GUIDs, runs
 * the create command, polls for the new bridge, checks both members, adds any missing one and then
 * turns off IP on the bridge. Destroy, List and the discovery helpers are static, and every wait
 * is a blocking sleep loop with a fixed deadline.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using HikariDenwa.Core.Cleanup;

namespace HikariDenwa.Core.Network;

/// <summary>
/// 2本の有線アダプタをつなぐための設定（ブリッジ）。
///
/// 2本を 1 つの仮想アダプタにまとめ、見かけ上の回線を 1 つにする。
///
/// 元のネットワーク構成を変える道具なので、
/// 作る・消すだけに絞り、設定を直接は書き換えない。
/// 組み立てを始める前に作業記録へ登録するため、
/// 異常終了しても残った設定を戻せる。
///
/// 片方のアダプタが組み込まれないことがある。その状態では 2 本が
/// 別々の配線に分かれ、どちらにも主装置が見えない。既存設定を捨てて
/// 作り直し、組み込まれなかった方は後から足す。
/// </summary>
public sealed class BridgeController
{
    /// <summary>
    /// Journal shared by every create call on this instance; the same entry is written before the
    /// netsh change and again once the bridge GUID is known.
    /// </summary>
    private readonly RestoreJournal _journal;

    public BridgeController(RestoreJournal journal) => _journal = journal;

    /// <summary>
    /// 2つのアダプタをつなぐ設定を作る。失敗時は可能な限り元に戻す。
    /// </summary>
    public async Task<Result> CreateAsync(WiredAdapter first, WiredAdapter second)
    {
        // Rejected before anything is journaled, so a refusal leaves nothing to restore.
        if (!first.IsUsable || !second.IsUsable)
        {
            return new Result(false,
                "選ばれたアダプタはこの道具では使えません。");
        }
        // Adapters are compared by InterfaceIndex, the same value later passed to netsh.
        if (first.InterfaceIndex == second.InterfaceIndex)
        {
            return new Result(false,
                "同じアダプタを2つ指定することはできません。");
        }

        // Task.Run keeps the blocking command calls and Thread.Sleep polling off the caller's
        // thread.
        return await Task.Run(() => Create(first, second));
    }

    /// <summary>
    /// One RestoreAction object is reused across both attempts, so every journal write for this
    /// bridge updates the same entry.
    /// </summary>
    private Result Create(WiredAdapter first, WiredAdapter second)
    {
        // 復元処理 — つなぐ設定を外す。
        var action = new RestoreAction
        {
            Kind = "BridgeCreated",
            Description = $"{first.Name} と {second.Name} をつなぐ設定（ブリッジ）",
            BridgeMembers = [first.Name, second.Name]
        };
        // 作業を始める前に記録する。完了行だけを書く方式だと、作成の途中で
        // 処理が終了したとき、残った「つなぐ設定」が手順に現れない。
        try { _journal.Record(action); }
        catch (Exception ex) { return new Result(false,
            $"作業の記録を保存できなかったため、設定を変更しませんでした: {ex.Message}"); }

        // Only the "one member still missing" path sets Retryable; success and every other failure
        // return here unchanged.
        var attempt = CreateOnce(first, second, action);
        if (!attempt.Retryable)
        {
            return attempt.Result;
        }

        // 片方が組み込まれなかったときは、設定を消して1回だけ作り直す。
        // 壊れた設定で運用を始めることを防ぐため。
        var existing = attempt.Result.BridgeId;
        // The retryable result carries the new bridge's GUID, so Destroy targets that bridge
        // rather than falling back to the first one it finds.
        if (existing is not null)
        {
            var removed = Destroy(existing);
            if (!removed.Success)
            {
                // If removal fails there is no second attempt; the old bridge id and name are
                // returned so the caller can still point at the leftover.
                return new Result(false,
                    "つなぐ設定を作り直せませんでした。" + removed.Message +
                    " 元の配線に戻し、NIC管理ツールで「つなぐ設定」が残っていないか確認してください。",
                    attempt.Result.BridgeId, attempt.Result.BridgeName);
            }
            // 直前に消したばかりの設定の後始末が終わるのを待ってから
            // 次の作成へ進む。
            Thread.Sleep(3000);
        }

        // The second result is returned even if it is retryable again, so at most two bridges are
        // built per call.
        return CreateOnce(first, second, action).Result;
    }

    /// <summary>
    /// アダプタを1組になるまでまとめる1回分。結果と、
    /// やり直しの要否を返す。
    /// </summary>
    private Attempt CreateOnce(WiredAdapter first, WiredAdapter second, RestoreAction action)
    {
        // 作成前の候補を名前ではなく識別情報で持つ。
        var before = CollectBridgeCandidateIds();
        // Creates the bridge from the two interface indexes with a 60-second limit.
        var result = CommandRunner.RunNetsh(
            $"bridge create {first.InterfaceIndex} {second.InterfaceIndex}",
            TimeSpan.FromSeconds(60));

        if (!result.Success)
        {
            // 作成が失敗しても、設定が半端に残ることがある。
            // 残っていれば記録に識別情報を残し、後から外せるようにする。
            var torn = FindBridgeAdapters().FirstOrDefault(a => !before.Contains(a.InterfaceGuid));
            // With no debris there is nothing to undo, so the entry is completed; otherwise it is
            // written again with the debris GUID.
            if (torn is null)
            {
                _journal.Complete(action);
            }
            else
            {
                action.BridgeId = torn.InterfaceGuid;
                _journal.Record(action);
            }
            return new Attempt(new Result(false,
                $"ケーブルをつなぐ設定に失敗しました。{result.Message}",
                torn?.InterfaceGuid, torn?.Name), false);
        }

        // If no new bridge appears within 15 seconds, the failure returns without a BridgeId and
        // the journal entry is left open.
        var bridge = WaitForNewBridge(before);
        if (bridge is null)
        {
            return new Attempt(new Result(false,
                "ケーブルをつなぐ設定は実行しましたが、確認できませんでした。" +
                "元の配線に戻してください。"), false);
        }

        action.BridgeId = bridge.InterfaceGuid;
        // Completing and then recording again leaves the stored entry carrying the bridge GUID.
        _journal.Complete(action);
        _journal.Record(action);

        // 2本とも入ったことを確認し、入らなかった方を名指しで足す。
        // 片方だけ組み込まれた状態では、2本が別々の配線に
        // 分かれて主装置が見えない。
        string? note = null;
        // Each check waits up to 20 seconds. For example, if only the second adapter is missing,
        // only that one is added, and a further 20-second wait follows.
        if (!WaitForBothMembers(bridge, first, second))
        {
            AddMissingMembers(bridge, first, second);
            note = "2本のうち片方が入らなかったので、後から足し直しました。";
            if (!WaitForBothMembers(bridge, first, second))
            {
                // This is the only path that makes Create destroy the bridge and build it again.
                return new Attempt(new Result(false,
                    "つなぐ設定はできましたが、2本のうち片方しか組み込まれませんでした。" +
                    "このままでは回線が通らないため、作り直します。",
                    bridge.InterfaceGuid, bridge.Name), true);
            }
        }

        // ブリッジにIPv4/IPv6（DHCP・リンクローカル）を残すと、
        // パソコン自身に 169.254.x.x が付き、回線に出てしまう。
        // 作業用のブリッジは線を束ねるだけで、回線としては使わない。
        var detach = DetachIpBindings(bridge.Name);
        // A detach failure is not retried; the bridge stays in place, its id is returned, and the
        // journal still holds its GUID.
        if (!detach.Success)
        {
            // 成功の文言にせず、失敗として作業を止める。
            return new Attempt(new Result(false,
                "つなぐ設定はできましたが、パソコン自身が回線に出ないようにする設定に"
                + "失敗しました。このままでは主装置のIPアドレスを奪う恐れがあります。"
                + "元の配線に戻してください。" + detach.Message,
                bridge.InterfaceGuid, bridge.Name), false);
        }

        return new Attempt(new Result(true, "ケーブルをつなぎました。",
            bridge.InterfaceGuid, bridge.Name, note), false);
    }

    /// <summary>
    /// 指定したアダプタのうち、組み込まれていないものを足す。
    /// 名前や記述の一致には頼らず、実際の組み込み状況で判定する。
    /// </summary>
    private static void AddMissingMembers(BridgeInfo bridge, params WiredAdapter[] wanted)
    {
        // Membership is matched against the braced GUIDs captured from netsh, case-insensitively,
        // so adapter.Id must be in the same braced form to count as present.
        var members = FindMemberGuidsViaNetsh().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var adapter in wanted)
        {
            if (members.Contains(adapter.Id))
            {
                continue;
            }

            // The result of the add command is ignored; the next WaitForBothMembers call decides
            // whether it worked.
            CommandRunner.RunNetsh(
                $"bridge add {adapter.InterfaceIndex} to '{CommandRunner.EscapeForPowerShell(bridge.InterfaceGuid)}'",
                TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// 2本とも組み込まれるのを待つ。時間内に終わらなければ、
    /// 片方だけが入った状態として false を返す。
    /// </summary>
    private static bool WaitForBothMembers(BridgeInfo bridge, WiredAdapter first, WiredAdapter second)
    {
        // The check runs before the deadline test, so membership is read at least once and again
        // after the deadline passes, about 21 reads over 20 seconds.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (true)
        {
            var members = FindMemberGuidsViaNetsh().ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (members.Contains(first.Id) && members.Contains(second.Id))
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// A null or blank id falls back to the first Multiplexor adapter found; if there is none, the
    /// call reports success because nothing is left to remove.
    /// </summary>
    public static Result Destroy(string? bridgeId)
    {
        var target = bridgeId;
        if (string.IsNullOrWhiteSpace(target))
        {
            target = FindBridgeAdapters().FirstOrDefault()?.InterfaceGuid;
            if (string.IsNullOrWhiteSpace(target))
            {
                return new Result(true, "つなぐ設定は残っていませんでした。");
            }
        }

        // The command's own outcome is not checked; success is decided by the wait below, and the
        // command's message appears only in the failure text.
        var result = CommandRunner.RunNetsh(
            $"bridge destroy '{CommandRunner.EscapeForPowerShell(target)}'",
            TimeSpan.FromSeconds(60));

        // 設定が消えたことを確かめるまで、次の段取りへ進まない。
        if (!WaitForBridgeGone(TimeSpan.FromSeconds(30)))
        {
            // The wait requires that no Multiplexor adapter remains at all, not only the target,
            // so any other bridge present makes this path fail after 30 seconds.
            return new Result(false, "つなぐ設定を解除できませんでした。" +
                "パソコンのネットワーク設定が作業用のまま残っています。" +
                $"ネットワークの設定を確認できる人に相談してください。{result.Message}");
        }

        return new Result(true, "つなぐ設定を解除しました。");
    }

    /// <summary>
    /// ブリッジから IPv4 と IPv6 の両方を外す。
    ///
    /// ブリッジ側に IPv4/IPv6（DHCP・リンクローカル）が残ると、
    /// パソコン自身に 169.254.x.x が付く状態になる。
    /// 作業用ブリッジは回線には使わない。
    /// </summary>
    private static CommandRunner.Result DetachIpBindings(string bridgeName)
    {
        // The name is escaped once and used in both commands, which disable the IPv4 (ms_tcpip)
        // and IPv6 (ms_tcpip6) bindings.
        var escaped = CommandRunner.EscapeForPowerShell(bridgeName);
        return CommandRunner.RunPowerShell(
            $"Disable-NetAdapterBinding -Name '{escaped}' -ComponentID ms_tcpip -ErrorAction Stop; " +
            $"Disable-NetAdapterBinding -Name '{escaped}' -ComponentID ms_tcpip6 -ErrorAction Stop",
            TimeSpan.FromSeconds(60));
    }

    /// <summary>既存のつなぐ設定の識別情報の集合。</summary>
    private static HashSet<string> CollectBridgeCandidateIds() =>
        FindBridgeAdapters().Select(a => a.InterfaceGuid).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Members are filled in only when exactly one bridge exists, because the netsh member list is
    /// not tied to a named bridge; with zero or several bridges, the list is returned without
    /// members.
    /// </summary>
    public static IReadOnlyList<BridgeInfo> List()
    {
        var bridges = FindBridgeAdapters();
        if (bridges.Count != 1)
        {
            return bridges;
        }

        var members = FindBridgeMemberNames(bridges[0].Name);
        return [bridges[0] with { Members = members }];
    }

    /// <summary>
    /// つなぐ設定に組み込まれた2本の名前を返す。
    /// </summary>
    private static IReadOnlyList<string> FindBridgeMemberNames(string bridgeName)
    {
        // 組み込み状況はまず netsh で調べる。netsh が読めない、または
        // 識別情報から名前が解決できない場合は PowerShell へ落とす。
        var guids = FindMemberGuidsViaNetsh();
        // Order: netsh GUIDs are resolved to names first; if either step yields nothing, the
        // ms_implat binding list is used instead.
        if (guids.Count > 0)
        {
            var resolved = ResolveAdapterNames(guids);
            if (resolved.Count > 0)
            {
                return resolved;
            }
        }

        return FindMemberNamesViaMultiplexorProtocol(bridgeName);
    }

    /// <summary>
    /// ブリッジに組み込まれているアダプタの識別情報一覧。
    ///
    /// <c>netsh bridge show adapter</c> の各行から、番号の次にある識別情報を取り、
    /// 末尾から3つ目の列が「Yes」の行だけを組み込み済みとみなす。
    /// </summary>
    private static IReadOnlyList<string> FindMemberGuidsViaNetsh()
    {
        var listed = CommandRunner.RunNetsh("bridge show adapter", TimeSpan.FromSeconds(30));
        if (string.IsNullOrWhiteSpace(listed.Output))
        {
            return Array.Empty<string>();
        }

        var members = new List<string>();
        foreach (var raw in listed.Output.Split('\n'))
        {
            // Matches a line with a leading number, then a 36-character braced GUID, then the
            // remaining columns.
            var match = Regex.Match(raw, @"^\s*\d+\s+(\{[0-9A-Fa-f-]{36}\})\s+(.+)$");
            if (!match.Success)
            {
                continue;
            }

            // rest[^3] is the third token from the end. For example, ["A","Yes","B","C"] gives
            // "Yes", so that GUID counts as a member; lines with fewer than three tokens are
            // skipped.
            var rest = match.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (rest.Length >= 3 && string.Equals(rest[^3], "Yes", StringComparison.OrdinalIgnoreCase))
            {
                members.Add(match.Groups[1].Value);
            }
        }

        return members;
    }

    private static IReadOnlyList<string> ResolveAdapterNames(IReadOnlyList<string> guids)
    {
        // @($rows) forces a JSON array even for one adapter, so the output always deserializes
        // into a list; -IncludeHidden lets hidden adapters be resolved too.
        var listed = CommandRunner.RunPowerShell(
            "$rows = Get-NetAdapter -IncludeHidden -ErrorAction SilentlyContinue | Select-Object Name, InterfaceGuid; ConvertTo-Json -InputObject @($rows) -Compress",
            TimeSpan.FromSeconds(30));
        if (string.IsNullOrWhiteSpace(listed.Output))
        {
            return Array.Empty<string>();
        }

        try
        {
            var all = JsonSerializer.Deserialize<List<BridgeInfo>>(listed.Output,
                          new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? [];
            var wanted = guids.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only Name and InterfaceGuid are read; GUIDs are compared case-insensitively, and
            // unmatched GUIDs are dropped.
            return all.Where(a => wanted.Contains(a.InterfaceGuid)).Select(a => a.Name).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// 多重化プロトコルのバインドが有効なアダプタから、
    /// ブリッジ自身を除いたものを組み込まれている相手とみなす。
    /// </summary>
    private static IReadOnlyList<string> FindMemberNamesViaMultiplexorProtocol(string bridgeName)
    {
        // Lists adapters whose ms_implat binding is enabled; the bridge itself is then removed by
        // name, ignoring case.
        var listed = CommandRunner.RunPowerShell(
            "$rows = Get-NetAdapterBinding -ComponentID ms_implat -ErrorAction SilentlyContinue | Where-Object { $_.Enabled } | Select-Object -ExpandProperty Name; ConvertTo-Json -InputObject @($rows) -Compress",
            TimeSpan.FromSeconds(30));
        if (string.IsNullOrWhiteSpace(listed.Output))
        {
            return Array.Empty<string>();
        }

        try
        {
            var names = JsonSerializer.Deserialize<List<string>>(listed.Output) ?? [];
            return names.Where(n => !string.Equals(n, bridgeName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    private static IReadOnlyList<BridgeInfo> FindBridgeAdapters()
    {
        // 作業用ブリッジは、アダプタの記述に Multiplexor を含むもので見分ける。
        var listed = CommandRunner.RunPowerShell(
            "$rows = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like '*Multiplexor*' } | Select-Object Name, InterfaceGuid; ConvertTo-Json -InputObject @($rows) -Compress",
            TimeSpan.FromSeconds(30));
        if (!listed.Success || string.IsNullOrWhiteSpace(listed.Output))
        {
            return Array.Empty<BridgeInfo>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<BridgeInfo>>(listed.Output,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<BridgeInfo>();
        }
    }

    /// <summary>
    /// Polls every 500 ms for up to 15 seconds; unlike WaitForBothMembers, there is no final check
    /// after the deadline.
    /// </summary>
    private static BridgeInfo? WaitForNewBridge(HashSet<string> before)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            var current = FindBridgeAdapters();
            var appeared = current.FirstOrDefault(a => !before.Contains(a.InterfaceGuid));
            if (appeared is not null)
            {
                return appeared;
            }

            Thread.Sleep(500);
        }

        return null;
    }

    /// <summary>
    /// Succeeds only when no Multiplexor adapter is listed, then sleeps one more second before
    /// returning.
    /// </summary>
    private static bool WaitForBridgeGone(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (FindBridgeAdapters().Count == 0)
            {
                // 一覧から消えた直後は、裏でまだ解除処理が続いていることがある。
                Thread.Sleep(1000);
                return true;
            }
            Thread.Sleep(500);
        }
        return false;
    }

    /// <summary>
    /// Note is set only on a successful create in which a missing member had to be added again.
    /// </summary>
    public sealed record Result(
        bool Success,
        string Message,
        string? BridgeId = null,
        string? BridgeName = null,
        string? Note = null);

    /// <summary>1回分の結果と、作り直すべきかどうか。</summary>
    private sealed record Attempt(Result Result, bool Retryable);

    /// <summary>
    /// Used both as the JSON target for the PowerShell output and as the type returned by List;
    /// Members stays empty unless List fills it in.
    /// </summary>
    public sealed record BridgeInfo
    {
        public string Name { get; init; } = "";
        public string InterfaceGuid { get; init; } = "";

        /// <summary>
        /// この作業用ブリッジに組み込まれている2本の名前。実行時に求める。
        /// </summary>
        public IReadOnlyList<string> Members { get; init; } = [];
    }
}
