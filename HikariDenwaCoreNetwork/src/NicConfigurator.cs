/*
 * Applies a profile's addresses, routes and IPv6 router-advertisement settings to one named
 * network adapter, reverts them, or resets the adapter to automatic addressing. Each public
 * operation builds a PowerShell script, runs it through ElevatedScriptRunner or CommandRunner
 * depending on the chosen mode, then reads the adapter back with NicInspector.Find. A verify
 * function checks that state. Success is decided only by that read-back state, never by the
 * command's exit status. The command's failure message is kept only to be appended to the final
 * message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwa.Core.Network;

/// <summary>
/// ネットワークアダプタへプロファイルの設定を適用・復元する。
/// コマンドを送っただけでは成功にせず、実際の状態を読み返して意図どおりかを確かめる。
/// </summary>
/// <param name="mode">ネットワークの操作をどう実行するか</param>
/// <param name="scriptPrefix">一時スクリプトの識別語</param>
public sealed class NicConfigurator(NicCommandMode mode = NicCommandMode.Direct, string scriptPrefix = "HikariDenwa_NicConfig")
{
    /// <summary>
    /// Elevated sends the script through ElevatedScriptRunner as a multi-line script; any other
    /// value joins it into one PowerShell command line for CommandRunner.
    /// </summary>
    private readonly NicCommandMode _mode = mode;
    /// <summary>
    /// Passed unchanged to ElevatedScriptRunner.Run; the direct path does not use it.
    /// </summary>
    private readonly string _scriptPrefix = scriptPrefix;

    /// <summary>プロファイルの内容をネットワークへ適用する。</summary>
    public Result Apply(string adapterName, NicProfile profile)
    {
        // A reset-to-DHCP profile skips its own addresses and routes entirely and is verified with
        // VerifyReset instead of VerifyApplied.
        if (profile.ResetToDhcp)
        {
            return ResetToDhcp(adapterName, $"「{profile.Name}」の適用");
        }

        return Execute(
            adapterName,
            $"「{profile.Name}」の適用",
            nic => BuildApplyScript(nic, profile),
            state => VerifyApplied(state, profile));
    }

    /// <summary>プロファイルの内容を元に戻す。</summary>
    public Result Revert(string adapterName, NicProfile profile)
    {
        // Same short-circuit as Apply, so reverting a reset-to-DHCP profile performs another full
        // reset rather than undoing anything.
        if (profile.ResetToDhcp)
        {
            return ResetToDhcp(adapterName, $"「{profile.Name}」の復元");
        }

        return Execute(
            adapterName,
            $"「{profile.Name}」の復元",
            nic => BuildRevertScript(nic, profile),
            state => VerifyReverted(state, profile));
    }

    /// <summary>自動取得の既定へ戻す。戻したあとに「自動取得のまま」でいるかを実際に読み返して確かめる。</summary>
    public Result ResetToDhcp(string adapterName, string? actionLabel = null) =>
        Execute(
            adapterName,
            actionLabel ?? "IP自動取得(DHCP)へ戻す",
            BuildResetScript,
            VerifyReset);

    /// <summary>
    /// BRU の委譲プレフィックスへの経路を加える。次のホップ(リンクローカル)はその場に応じて変わるので、
    /// プロファイルの適用とは別にして、実際にルータが案内してきた値を入れる入口を設ける。
    /// </summary>
    public Result ApplyDelegatedRoute(string adapterName, string delegatedPrefix, int prefixLength, string bruLinkLocal)
    {
        // Only a parseable IPv6 link-local address is accepted as the next hop; anything else
        // returns a failure before any command is run.
        if (!IPAddress.TryParse(bruLinkLocal, out var ip)
            || ip.AddressFamily != AddressFamily.InterNetworkV6
            || !ip.IsIPv6LinkLocal)
        {
            return new Result(
                false,
                "BRUのリンクローカルアドレス(fe80::～)が正しく入力されていません。" +
                "BRU接続後にDHCPv6要求から自動入力されるのを待つか、手動で入力してください。");
        }

        // Rebuilding from the raw bytes drops any zone index, so "fe80::1%12" becomes "fe80::1"
        // before it is written into the script.
        var nextHop = new IPAddress(ip.GetAddressBytes()).ToString();
        // An unparseable delegatedPrefix makes IPAddress.Parse throw here, before any command is
        // run. With 2001:db8:1234:5678::1 and 56 this yields 2001:db8:1234:5600::/56.
        var network = ComputeNetworkPrefix(delegatedPrefix, prefixLength);

        return Execute(
            adapterName,
            "BRU経路の適用",
            nic =>
            {
                var script = new StringBuilder();
                // 同じ場所に以前の値が残っていれば掃除してから足す
                script.AppendLine(RemoveRoute(nic, network));
                script.AppendLine(
                    $"New-NetRoute -InterfaceAlias '{nic}' -DestinationPrefix '{Esc(network)}' " +
                    $"-NextHop '{Esc(nextHop)}' -ErrorAction SilentlyContinue | Out-Null");
                return script.ToString();
            },
            state =>
            {
                // The check only looks at the destination prefix in the persistent routes; the
                // next hop is not compared.
                var present = state.PersistentRoutes.Any(
                    r => string.Equals(r.Destination, network, StringComparison.OrdinalIgnoreCase));
                return present ? null : $"経路 {network} が追加されていません。";
            });
    }

    private Result Execute(string adapterName, string actionLabel, Func<string, string> scriptFactory, Func<NicState, string?> verify)
    {
        // コマンドを送ったあと、verify で実際の状態(NicState)を読み返して意図どおりかを確かめる。
        if (string.IsNullOrWhiteSpace(adapterName))
        {
            // Nothing is run for a blank adapter name, and no read-back is attempted.
            return new Result(false, "対象のネットワークアダプタが指定されていません。無関係なネットワークへ設定を当てないため、対象は必ず明示してください。");
        }

        // The adapter name is escaped once here. Every script builder receives an already-escaped
        // name and must insert it as is, without calling Esc again.
        var script = scriptFactory(Esc(adapterName));
        string? commandOutput = null;
        if (_mode == NicCommandMode.Elevated)
        {
            // 出力を UTF-8 で受け取れるようにしてから、昇格して実行する
            var runResult = ElevatedScriptRunner.Run(
                "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " + Environment.NewLine + script,
                actionLabel,
                _scriptPrefix);
            // A cancelled elevation returns at once with the runner's message, and no read-back is
            // done.
            if (runResult.Cancelled)
            {
                return new Result(false, runResult.Message);
            }
            // A failure message is only remembered, not returned. If the adapter still ends up in
            // the wanted state, the result is success.
            commandOutput = runResult.Success ? null : runResult.Message;
        }
        else
        {
            // 複数行のスクリプトを 1 行のコマンドにまとめる
            var inline = script.Replace("\r\n", "; ").Replace("\n", "; ");
            // Each line ends with its own newline, so joining gives "cmd1; cmd2; " with a trailing
            // separator.
            var commandResult = CommandRunner.RunPowerShell(inline, TimeSpan.FromSeconds(120));
            commandOutput = commandResult.Success ? null : commandResult.Message;
        }

        // 意図した状態になっているかは、コマンドの結果ではなく実際の設定そのもので確かめる
        return Verify(adapterName, actionLabel, verify, commandOutput);
    }

    private static Result Verify(string adapterName, string actionLabel, Func<NicState, string?> verify, string? commandMessage)
    {
        // The command's failure text, if any, is attached to every message below except the
        // success message.
        var commandPart = string.IsNullOrWhiteSpace(commandMessage) ? "" : $"（コマンドの出力: {commandMessage}）";

        // Not finding the adapter counts as failure, even when the command itself reported
        // success.
        var state = NicInspector.Find(adapterName);
        if (state == null)
        {
            // 現在の状態を読めなければ、設定が入ったかどうかは判断できない。成功にはしない
            return new Result(
                false,
                $"{actionLabel}のあと、アダプタ「{adapterName}」の状態を確認できませんでした。" +
                $"実際にどうなったか分からないため、成功とはみなしません。{commandPart}");
        }

        // The verify function returns null for "as intended", or else the first problem text it
        // finds.
        var problem = verify(state);
        if (problem != null)
        {
            return new Result(
                false,
                $"{actionLabel}を実行しましたが、実際の状態が意図どおりではありません。{problem}{commandPart}",
                state);
        }

        // The read-back state is returned on success and on a failed check, but not when the
        // adapter could not be read.
        return new Result(true, $"{actionLabel}が完了しました（実際の状態で確認済み）。", state);
    }

    /// <summary>
    /// 追加した設定が実際に入っているかを確かめる。入っていなければ失敗にする。
    /// </summary>
    private static string? VerifyApplied(NicState state, NicProfile profile)
    {
        // Addresses are compared as case-insensitive text. A profile address only counts as
        // present when it is written in the same textual form that the adapter reports.
        var present = state.Ipv4Addresses.Concat(state.Ipv6Addresses).ToList();

        var missingAddresses = profile.Ipv4Addresses.Concat(profile.Ipv6Addresses)
            .Where(want => !present.Any(have => string.Equals(have.Address, want.Address, StringComparison.OrdinalIgnoreCase)))
            .Select(want => want.Address)
            .ToList();
        if (missingAddresses.Count > 0)
        {
            return $"付いていないアドレス: {string.Join(" / ", missingAddresses)}。";
        }

        // Advertising counts as on only when the reported value is "Enabled"; a null or any other
        // value fails this check.
        if (profile.AdvertiseIpv6 && !IsOn(state.Ipv6Advertising))
        {
            return "IPv6のRA広報が有効になっていません。";
        }

        // Both the managed and the other-stateful flags must read "Enabled".
        if (profile.RaManagedFlags && (!IsOn(state.ManagedAddress) || !IsOn(state.OtherStateful)))
        {
            return "RAのM/Oフラグが立っていません。";
        }

        // Only routes marked AddOnApply are expected, matching what BuildApplyScript adds.
        var missingRoutes = profile.Routes
            .Where(r => r.AddOnApply && !HasRoute(state, r.DestinationPrefix))
            .Select(r => r.DestinationPrefix)
            .ToList();
        if (missingRoutes.Count > 0)
        {
            return $"追加されていない経路: {string.Join(" / ", missingRoutes)}。";
        }

        return null;
    }

    /// <summary>
    /// Reads the persistent routes captured in the state; unlike the public overload, it runs no
    /// command.
    /// </summary>
    private static bool HasRoute(NicState state, string destinationPrefix) =>
        state.PersistentRoutes.Any(r => string.Equals(r.Destination, destinationPrefix, StringComparison.OrdinalIgnoreCase));

    // 復元後に、プロファイルのアドレス・経路、エニーキャスト、RA広報、M/Oフラグが残っていないかを読み返して確かめる。
    private static string? VerifyReverted(NicState state, NicProfile profile)
    {
        var present = state.Ipv4Addresses.Concat(state.Ipv6Addresses).ToList();

        // Fails if any profile address is still on the adapter, IPv4 and IPv6 alike.
        var remaining = profile.Ipv4Addresses.Concat(profile.Ipv6Addresses)
            .Where(unwanted => present.Any(have => string.Equals(have.Address, unwanted.Address, StringComparison.OrdinalIgnoreCase)))
            .Select(a => a.Address)
            .ToList();
        if (remaining.Count > 0)
        {
            return $"消えていないアドレス: {string.Join(" / ", remaining)}。";
        }

        // 経路の広報で足されたエニーキャストが残っていないか
        var leftoverAnycast = state.Ipv6Addresses.Where(a => a.IsAnycast).Select(a => a.Address).ToList();
        if (leftoverAnycast.Count > 0)
        {
            return $"経路の広報が残したエニーキャストが消えていません: {string.Join(" / ", leftoverAnycast)}。";
        }
        if (IsOn(state.Ipv6Advertising))
        {
            return "IPv6のRA広報が有効なまま残っています。";
        }

        // Every profile route is checked, including ones not marked AddOnApply, because
        // BuildRevertScript removes all of them.
        var leftoverRoutes = profile.Routes
            .Where(r => HasRoute(state, r.DestinationPrefix))
            .Select(r => r.DestinationPrefix)
            .ToList();
        if (leftoverRoutes.Count > 0)
        {
            return $"消えていない経路: {string.Join(" / ", leftoverRoutes)}。";
        }

        if (state.HasStrayMoFlags)
        {
            return "RAのM/Oフラグが立ったまま残っています。";
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order, and the message names only the first leftover found.
    /// </summary>
    private static string? VerifyReset(NicState state)
    {
        // 手動(Manual)とエニーキャストのアドレスが残っていないか
        var leftoverAddresses = state.LeftoverAddresses.Select(a => a.ToString()).ToList();
        if (leftoverAddresses.Count > 0)
        {
            return $"アドレスが残っています: {string.Join(" / ", leftoverAddresses)}。";
        }

        // Any persistent route at all fails the reset, not only routes that came from a profile.
        if (state.PersistentRoutes.Count > 0)
        {
            return $"追加経路が残っています: {string.Join(" / ", state.PersistentRoutes)}。";
        }

        if (IsOn(state.Ipv6Advertising))
        {
            return "IPv6のRA広報が有効なまま残っています。";
        }

        if (state.HasStrayMoFlags)
        {
            return "RAのM/Oフラグが立ったまま残っています（DHCPv6が無効なのにM/Oだけ有効）。";
        }

        // Only IPv4 DHCP is read back here; the IPv6 DHCP switch set by the script is not checked.
        if (!IsOn(state.Dhcpv4))
        {
            return "IPv4がIP自動取得になっていません。";
        }

        return null;
    }

    /// <summary>
    /// Null and values other than "Enabled" both read as off.
    /// </summary>
    private static bool IsOn(string? value) =>
        string.Equals(value, "Enabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted strings, so a name containing "it's"
    /// becomes "it''s" inside the quotes.
    /// </summary>
    private static string Esc(string value) => value.Replace("'", "''");

    private static string BuildApplyScript(string nic, NicProfile profile)
    {
        var script = new StringBuilder();

        // Errors are silenced so that one address that already exists does not stop the rest.
        // Addresses still missing afterwards are caught by VerifyApplied.
        foreach (var address in profile.Ipv4Addresses.Concat(profile.Ipv6Addresses))
        {
            script.AppendLine(
                $"New-NetIPAddress -InterfaceAlias '{nic}' -IPAddress '{Esc(address.Address)}' " +
                $"-PrefixLength {address.PrefixLength} -ErrorAction SilentlyContinue | Out-Null");
        }

        foreach (var route in profile.Routes.Where(r => r.AddOnApply))
        {
            // "-Publish Yes" makes the route part of the router advertisement. BuildRevertScript
            // later removes the anycast addresses this can leave behind.
            var publish = route.Publish ? " -Publish Yes" : "";
            // Without a next hop the route is on-link through the adapter.
            var nextHop = string.IsNullOrWhiteSpace(route.NextHop)
                ? "" : $" -NextHop '{Esc(route.NextHop)}'";

            script.AppendLine(
                $"New-NetRoute -InterfaceAlias '{nic}' -DestinationPrefix '{Esc(route.DestinationPrefix)}'" +
                $"{nextHop}{publish} -ErrorAction SilentlyContinue | Out-Null");
        }

        if (profile.AdvertiseIpv6)
        {
            script.AppendLine(
                $"Set-NetIPInterface -InterfaceAlias '{nic}' -AddressFamily IPv6 -Advertising Enabled -ErrorAction SilentlyContinue");
        }

        // 相手が DHCPv6 で取りにくるように M/O フラグを立てる
        if (profile.RaManagedFlags)
        {
            script.AppendLine(
                $"netsh interface ipv6 set interface '{nic}' managedaddress=enabled otherstateful=enabled | Out-Null");
        }

        return script.ToString();
    }

    private static string BuildRevertScript(string nic, NicProfile profile)
    {
        var script = new StringBuilder();

        // Undo order: addresses, then profile routes, then advertising and M/O flags, then
        // leftover anycast addresses, and finally DHCP for IPv4 and IPv6.
        foreach (var address in profile.Ipv4Addresses.Concat(profile.Ipv6Addresses))
        {
            script.AppendLine(
                $"Remove-NetIPAddress -InterfaceAlias '{nic}' -IPAddress '{Esc(address.Address)}' " +
                $"-Confirm:$false -ErrorAction SilentlyContinue");
        }

        foreach (var route in profile.Routes)
        {
            script.AppendLine(RemoveRoute(nic, route.DestinationPrefix));
        }

        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -AddressFamily IPv6 -Advertising Disabled -ErrorAction SilentlyContinue");
        script.AppendLine($"netsh interface ipv6 set interface '{nic}' managedaddress=disabled otherstateful=disabled | Out-Null");
        // 経路の広報で足されたエニーキャストを外す
        script.AppendLine(
            $"Get-NetIPAddress -InterfaceAlias '{nic}' -AddressFamily IPv6 -ErrorAction SilentlyContinue " +
            $"| Where-Object {{ $_.Type -eq 'Anycast' }} | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue");
        // Without "-AddressFamily", this line switches DHCP on for the IPv4 side; the next line
        // does the same for IPv6.
        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -Dhcp Enabled -ErrorAction SilentlyContinue");
        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -AddressFamily IPv6 -Dhcp Enabled -ErrorAction SilentlyContinue");

        return script.ToString();
    }

    /// <summary>
    /// Unlike the revert script, this one ignores any profile. It removes every manual or anycast
    /// address and every persistent route on the adapter, and it also resets the DNS servers.
    /// </summary>
    private static string BuildResetScript(string nic)
    {
        var script = new StringBuilder();

        // 手動で付けたアドレスとエニーキャストを外す
        script.AppendLine(
            $"Get-NetIPAddress -InterfaceAlias '{nic}' -ErrorAction SilentlyContinue " +
            $"| Where-Object {{ $_.PrefixOrigin -eq 'Manual' -or $_.Type -eq 'Anycast' }} " +
            $"| Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue");

        // 追加された持続経路をすべて外す
        script.AppendLine(
            $"foreach ($r in @(Get-NetRoute -InterfaceAlias '{nic}' -PolicyStore PersistentStore -ErrorAction SilentlyContinue)) " +
            $"{{ Remove-NetRoute -InterfaceAlias '{nic}' -DestinationPrefix $r.DestinationPrefix -Confirm:$false -ErrorAction SilentlyContinue }}");

        // RA広報、M/Oフラグ、DNSサーバーを既定へ戻す
        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -AddressFamily IPv6 -Advertising Disabled -ErrorAction SilentlyContinue");
        // M/O flags are changed through netsh, with output discarded, in the same way as in the
        // apply and revert scripts.
        script.AppendLine($"netsh interface ipv6 set interface '{nic}' managedaddress=disabled otherstateful=disabled | Out-Null");
        script.AppendLine($"Set-DnsClientServerAddress -InterfaceAlias '{nic}' -ResetServerAddresses -ErrorAction SilentlyContinue");

        // 最後に自動取得へ戻す
        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -Dhcp Enabled -ErrorAction SilentlyContinue");
        // DHCP is switched on last, after the manual addresses and routes are gone.
        script.AppendLine($"Set-NetIPInterface -InterfaceAlias '{nic}' -AddressFamily IPv6 -Dhcp Enabled -ErrorAction SilentlyContinue");

        return script.ToString();
    }

    /// <summary>
    /// The destination is escaped here, but the adapter name is expected to be escaped already.
    /// </summary>
    private static string RemoveRoute(string nic, string destinationPrefix) =>
        $"Remove-NetRoute -InterfaceAlias '{nic}' -DestinationPrefix '{Esc(destinationPrefix)}' " +
        $"-Confirm:$false -ErrorAction SilentlyContinue";

    /// <summary>
    /// 指定したアダプタに指定の Destination の経路が登録されているかを、OS から読んで判定する。
    /// </summary>
    public static bool HasRoute(string adapterName, string destinationPrefix)
    {
        // A blank argument is treated as "route still present", so a caller waiting for removal
        // never takes it as done.
        if (string.IsNullOrWhiteSpace(adapterName) || string.IsNullOrWhiteSpace(destinationPrefix))
        {
            return true; // 判別できない場合は残っているものとみなす
        }

        // This asks the live routing table through a separate 30-second PowerShell call and is not
        // limited to the persistent store.
        var result = CommandRunner.RunPowerShell(
            $"$r = @(Get-NetRoute -InterfaceAlias '{Esc(adapterName)}' " +
            $"-DestinationPrefix '{Esc(destinationPrefix)}' -ErrorAction SilentlyContinue); " +
            $"if ($r.Count -gt 0) {{ 'yes' }} else {{ 'no' }}",
            TimeSpan.FromSeconds(30));

        // A failed command also means "present", for the same reason as a blank argument.
        if (!result.Success)
        {
            return true; // 読めなかったときは残っているものとみなす
        }

        // Only an exact "no" after trimming means absent; empty or unexpected output counts as
        // present.
        return !string.Equals(result.Output.Trim(), "no", StringComparison.OrdinalIgnoreCase);
    }

    public static string ComputeNetworkPrefix(string address, int prefixLength)
    {
        // アドレスのホスト部をゼロにしてネットワークプレフィックスを求める
        var bytes = IPAddress.Parse(address).GetAddressBytes();
        // For a length of 60, wholeBytes is 7 and remainder is 4: bytes from index 8 onward are
        // zeroed, and byte 7 is masked with 0xF0.
        var wholeBytes = prefixLength / 8;
        var remainder = prefixLength % 8;
        for (var i = wholeBytes + (remainder > 0 ? 1 : 0); i < bytes.Length; i++)
        {
            bytes[i] = 0;
        }

        if (remainder > 0)
        {
            // The shift result is wider than a byte, and the cast keeps the low eight bits. With
            // remainder 4, 0xFF << 4 is 0xFF0, which gives 0xF0, so 0x78 becomes 0x70.
            byte keepMask = (byte)(0xFF << (8 - remainder));
            bytes[wholeBytes] &= keepMask;
        }

        return $"{new IPAddress(bytes)}/{prefixLength}";
    }

    /// <summary>サブネットマスクからプレフィックス長を求める。</summary>
    public static int SubnetMaskToPrefixLength(string subnetMask)
    {
        var bytes = IPAddress.Parse(subnetMask).GetAddressBytes();
        var length = 0;
        foreach (var b in bytes)
        {
            for (var v = b; v != 0; v >>= 1)
            {
                length += v & 1;
            }
        }
        return length;
    }

    /// <summary>
    /// State is present only when the adapter could be read back after the command.
    /// </summary>
    public sealed record Result(bool Success, string Message, NicState? State = null);
}
