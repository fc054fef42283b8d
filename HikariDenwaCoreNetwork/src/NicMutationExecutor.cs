/*
 * Turns a validated mutation plan into a PowerShell script and runs it in a child process whose
 * descendants are tracked as one job. NicMutationCommandBuilder checks each step and renders one
 * script line per step, all aimed at the adapter found by GUID at the top of the script.
 * NicMutationExecutor encodes that script and starts it, then waits for the process tree to empty
 * within a timeout, then a grace period, then forced termination. The journal is called in a fixed
 * order: BeforeStart, then Started, then Finished. NicProfile and NicProfileStore hold named
 * adapter profiles, summarize them as display lines, and load or save them as JSON, falling back
 * to built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rtk.NicState.Coordination;
using Rtk.NicState.Contracts;
using Rtk.NicState.Validation;

namespace HikariDenwa.Core.Network;

/// <summary>
/// Validation happens while the text is built, so a plan with any bad step throws ArgumentException
/// and yields no script at all.
/// </summary>
public static class NicMutationCommandBuilder
{
    /// <summary>
    /// NicId is interpolated into a single-quoted literal without Q, so the UUID check is the only
    /// limit on its characters.
    /// </summary>
    public static string Build(MutationPlan plan)
    {
        if (!RecordValidator.IsUuid(plan.OperationId)) throw new ArgumentException("operationId は小文字UUIDが必要");
        if (!RecordValidator.IsUuid(plan.NicId)) throw new ArgumentException("nicId は小文字UUIDが必要");
        var script = new StringBuilder();
        script.AppendLine("$ErrorActionPreference = 'Stop';");
        // InterfaceGuid is stringified, stripped of braces and lowercased so it can equal the
        // lowercase UUID in NicId. -IncludeHidden lets hidden adapters match, and First 1 leaves
        // $a as one adapter or nothing. The doubled braces are C# escapes for literal braces.
        script.AppendLine($"$a = Get-NetAdapter -IncludeHidden | Where-Object {{ ([string]$_.InterfaceGuid).Trim('{{','}}').ToLowerInvariant() -eq '{plan.NicId}' }} | Select-Object -First 1;");
        // Exit code 3 means the adapter is missing, which keeps it apart from a failing step. The
        // error is written with Continue, since under 'Stop' it would end the script with 1 first.
        script.AppendLine("if (-not $a) { Write-Error 'target adapter not found' -ErrorAction Continue; exit 3 };");
        // Interface-level cmdlets below address the adapter by this index, while adapter-level
        // ones use $a.Name.
        script.AppendLine("$i = [int]$a.ifIndex;");
        // Steps run in plan order, and under 'Stop' the first failing cmdlet ends the script with
        // a nonzero code, so later steps never run.
        foreach (var step in plan.Steps) script.AppendLine(Line(step));
        script.AppendLine("exit 0");
        return script.ToString();
    }

    /// <summary>
    /// family is null for any value other than 4 or 6. Cases that render {family} either reject
    /// null directly or reach Ip, which throws for such a family, so a null never reaches the
    /// script text.
    /// </summary>
    private static string Line(MutationStep step)
    {
        string? family = step.Family == 4 ? "IPv4" : step.Family == 6 ? "IPv6" : null;
        switch (step.Kind)
        {
            case "setAdminStatus":
                if (!AdminStatuses.IsValid(step.AdminStatus)) throw Bad(step);
                return step.AdminStatus == "enabled" ? "Enable-NetAdapter -Name $a.Name -Confirm:$false;" : "Disable-NetAdapter -Name $a.Name -Confirm:$false;";
            case "setBinding":
                // The pattern allows 1 to 128 letters, digits, underscore, dot or hyphen, so Q
                // never finds a quote here.
                if (step.ComponentId is null || !Regex.IsMatch(step.ComponentId, "^[A-Za-z0-9_.-]{1,128}$") || step.Enabled is null) throw Bad(step);
                return (step.Enabled.Value ? "Enable-NetAdapterBinding" : "Disable-NetAdapterBinding") + " -Name $a.Name -ComponentID '" + Q(step.ComponentId) + "';";
            case "setDhcp":
                if (family is null || step.Enabled is null) throw Bad(step);
                return $"Set-NetIPInterface -InterfaceIndex $i -AddressFamily {family} -Dhcp {(step.Enabled.Value ? "Enabled" : "Disabled")};";
            case "addAddress":
                // Ip runs before Prefix, so an invalid family fails first. Prefix bounds are
                // inclusive: family 4 accepts 0 to 32, so 33 throws; family 6 accepts up to 128.
                Ip(step.Address?.Address, step.Family); Prefix(step.Address!.PrefixLength, step.Family);
                // SkipAsSource becomes a PowerShell $true or $false literal. Out-Null drops the
                // new address object so that stdout stays empty on success.
                return $"New-NetIPAddress -InterfaceIndex $i -AddressFamily {family} -IPAddress '{Q(step.Address.Address)}' -PrefixLength {step.Address.PrefixLength} -SkipAsSource ${(step.Address.SkipAsSource ? "true" : "false")} -Confirm:$false | Out-Null;";
            case "removeAddress":
                Ip(step.Address?.Address, step.Family);
                // Removal matches on address only; no prefix length is passed.
                return $"Remove-NetIPAddress -InterfaceIndex $i -AddressFamily {family} -IPAddress '{Q(step.Address!.Address)}' -Confirm:$false;";
            case "setDnsAuto":
                if (family is null) throw Bad(step);
                // DnsTarget has already checked that exactly one DNS client entry exists.
                // ResetServerAddresses then clears the manual list.
                return DnsTarget(family) + "Set-DnsClientServerAddress -InputObject $dns[0] -ResetServerAddresses;";
            case "setDnsStatic":
                // One to 64 servers are accepted, and each must be an address of the step's own
                // family.
                if (family is null || step.Servers is null || step.Servers.Count == 0 || step.Servers.Count > 64) throw Bad(step);
                foreach (var server in step.Servers) Ip(server, step.Family);
                // Each server is single-quoted after Q and joined into one @(...) array argument.
                return DnsTarget(family) + "Set-DnsClientServerAddress -InputObject $dns[0] -ServerAddresses @(" + string.Join(",", step.Servers.Select(v => "'" + Q(v) + "'")) + ");";
            case "addRoute":
                Route(step.Route, step.Family);
                // Destination and length form one 'dest/len' prefix. A Store of "persistent" maps
                // to PersistentStore, and every other valid store maps to ActiveStore.
                return $"New-NetRoute -InterfaceIndex $i -AddressFamily {family} -DestinationPrefix '{Q(step.Route!.Destination)}/{step.Route.PrefixLength}' -NextHop '{Q(step.Route.NextHop)}' -RouteMetric {step.Route.Metric} -PolicyStore {(step.Route.Store == "persistent" ? "PersistentStore" : "ActiveStore")} -Publish {Publish(step.Route.Publish)} -ValidLifetime {Duration(step.Route.ValidLifetimeSeconds)} -PreferredLifetime {Duration(step.Route.PreferredLifetimeSeconds)} -Confirm:$false | Out-Null;";
            case "removeRoute":
                Route(step.Route, step.Family);
                // Removal takes only the fields that identify the route; metric, publish and
                // lifetimes are not passed.
                return $"Remove-NetRoute -InterfaceIndex $i -AddressFamily {family} -DestinationPrefix '{Q(step.Route!.Destination)}/{step.Route.PrefixLength}' -NextHop '{Q(step.Route.NextHop)}' -PolicyStore {(step.Route.Store == "persistent" ? "PersistentStore" : "ActiveStore")} -Confirm:$false;";
            case "setMetric":
                if (family is null || step.AutomaticMetric is null) throw Bad(step);
                // A disabled automatic metric needs an explicit InterfaceMetric. The throw
                // expression inside the interpolation raises Bad when it is null.
                if (!step.AutomaticMetric.Value)
                    return $"Set-NetIPInterface -InterfaceIndex $i -AddressFamily {family} -AutomaticMetric Disabled -InterfaceMetric {step.InterfaceMetric ?? throw Bad(step)};";
                return $"Set-NetIPInterface -InterfaceIndex $i -AddressFamily {family} -AutomaticMetric Enabled;";
            case "setRouterDiscovery":
                // Any valid mode other than "enabled" or "disabled" renders ControlledByDHCP. This
                // and the following IPv6-only cases ignore step.Family.
                if (!RouterDiscoveryModes.IsValid(step.RouterDiscovery)) throw Bad(step);
                return "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv6 -RouterDiscovery " +
                       (step.RouterDiscovery == "enabled" ? "Enabled" : step.RouterDiscovery == "disabled" ? "Disabled" : "ControlledByDHCP") + ";";
            case "setAdvertising":
                if (step.Enabled is null) throw Bad(step);
                return "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv6 -Advertising " + (step.Enabled.Value ? "Enabled" : "Disabled") + ";";
            case "setManagedFlags":
                if (step.ManagedAddress is null || step.OtherStateful is null) throw Bad(step);
                return $"Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv6 -ManagedAddressConfiguration {(step.ManagedAddress.Value ? "Enabled" : "Disabled")} -OtherStatefulConfiguration {(step.OtherStateful.Value ? "Enabled" : "Disabled")};";
            case "setForwarding":
                if (step.Enabled is null) throw Bad(step);
                return "Set-NetIPInterface -InterfaceIndex $i -AddressFamily IPv6 -Forwarding " + (step.Enabled.Value ? "Enabled" : "Disabled") + ";";
            // An unknown kind makes the whole plan fail rather than being skipped.
            default:
                throw new ArgumentException("未知の変更種別 '" + step.Kind + "' は実行しません");
        }
    }
    /// <summary>
    /// @() forces an array so that Count works for zero or one result. Any count other than 1
    /// throws, which ends the script with a nonzero code under 'Stop'.
    /// </summary>
    private static string DnsTarget(string family)
        => "$dns = @(Get-DnsClientServerAddress -InterfaceIndex $i -AddressFamily " + family + " -ErrorAction Stop); if ($dns.Count -ne 1) { throw 'DNS target is ambiguous' }; ";
    /// <summary>
    /// An infinite lifetime maps to TimeSpan.MaxValue; otherwise the seconds become a TimeSpan.
    /// </summary>
    private static string Duration(Lifetime value)
        => value.IsInfinite ? "([TimeSpan]::MaxValue)" : $"([TimeSpan]::FromSeconds({value.Seconds}))";
    /// <summary>
    /// "yes" maps to Yes and "age" maps to Age; any other value falls back to No.
    /// </summary>
    private static string Publish(string p) => p == "yes" ? "Yes" : p == "age" ? "Age" : "No";
    /// <summary>
    /// Doubling a single quote is the escape inside single-quoted PowerShell strings, so O'x is
    /// rendered between quotes as O''x.
    /// </summary>
    private static string Q(string v) => v.Replace("'", "''");
    private static ArgumentException Bad(MutationStep s) => new("変更手 '" + s.Kind + "' の値が不正です");
    /// <summary>
    /// The family is checked before the address, so family 5 throws without calling IsIp.
    /// </summary>
    private static void Ip(string? v, int family) { if ((family != 4 && family != 6) || !RecordValidator.IsIp(v, family)) throw new ArgumentException($"IPv{family} アドレスとして不正: '{v}'"); }
    private static void Prefix(int prefix, int family) { if (prefix < 0 || prefix > (family == 4 ? 32 : 128)) throw new ArgumentException("prefixLength が範囲外"); }
    private static void Route(RouteSetting? r, int family)
    {
        if (r is null) throw new ArgumentException("経路が無い");
        // The lifetimes are compared by Order, so a preferred lifetime longer than the valid one
        // is rejected before any address check.
        if (r.PreferredLifetimeSeconds.Order > r.ValidLifetimeSeconds.Order) throw new ArgumentException("経路の優先寿命が有効寿命を超えています");
        Ip(r.Destination, family); Ip(r.NextHop, family); Prefix(r.PrefixLength, family);
        if (!RouteStores.IsValid(r.Store) || !RoutePublishModes.IsValid(r.Publish)) throw new ArgumentException("経路の store/publish が不正");
    }
}

/// <summary>
/// 変更計画の変更手を一つの Windows PowerShell 子孫ツリー内で順に適用する。
/// </summary>
public sealed class NicMutationExecutor : IMutationExecutor
{
    /// <summary>
    /// This is the main wait for the process tree and defaults to three minutes.
    /// </summary>
    private readonly TimeSpan _timeout;
    private readonly IOperationProcessJournal? _journal;
    /// <summary>
    /// When set, this replaces BuildStart so that tests start a different process.
    /// </summary>
    private readonly Func<MutationPlan, ProcessStartInfo>? _testStart;

    public NicMutationExecutor(TimeSpan? timeout = null, IOperationProcessJournal? journal = null)
    {
        _timeout = timeout ?? TimeSpan.FromMinutes(3);
        // A zero or negative timeout is rejected at construction.
        if (_timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        _journal = journal;
    }

    // 実起動経路のテストでは、実機へ変更を入れないための起動器だけを差し替える。
    internal NicMutationExecutor(IOperationProcessJournal journal, Func<MutationPlan, ProcessStartInfo> testStart, TimeSpan timeout)
        : this(timeout, journal)
        => _testStart = testStart;

    /// <summary>
    /// An empty plan returns success without touching the journal. A missing journal returns a
    /// failure before anything starts. A negative grace, or cancellation already requested, throws
    /// before launch.
    /// </summary>
    public async Task<MutationOutcome> ExecuteAsync(MutationPlan plan, CancellationToken userCancel, TimeSpan terminationGrace)
    {
        if (plan.IsEmpty) return new MutationOutcome { Started = false, Completed = true, TerminationConfirmed = true, ExitCode = 0, Message = "変更なし" };
        if (_journal is null) return Failure(false, "保護された終了台帳が接続されていません");
        if (terminationGrace < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(terminationGrace));
        userCancel.ThrowIfCancellationRequested();
        // The start info is built outside the try blocks, so a validation exception from the
        // builder propagates before any journal entry exists.
        var start = _testStart?.Invoke(plan) ?? BuildStart(plan);
        string executionId;
        try
        {
            // The returned executionId ties the later Started and Finished records to this run.
            executionId = _journal.BeforeStart(plan.OperationId, plan.NicId);
        }
        catch (Exception exception)
        {
            return Failure(false, "起動前の終了台帳を保存できません: " + exception.Message);
        }
        OwnedProcessJob owned;
        try
        {
            // The callback records the process id and its UTC start time. If the launch or that
            // record fails, the outcome reports not started, but the message asks for termination
            // to be rechecked.
            owned = OwnedProcessJob.Start(start, process =>
                _journal.Started(plan.OperationId, plan.NicId, executionId, process.Id, process.StartTime.ToUniversalTime()));
        }
        catch (Exception exception)
        {
            return Failure(false, "起動または起動証跡の保存に失敗しました。終了再確認が必要です: " + exception.Message);
        }
        using (owned)
        {
            // Both pipes are drained from the start, so a child filling a redirected stream cannot
            // block while the tree is awaited.
            var stdout = owned.StandardOutput.ReadToEndAsync();
            var stderr = owned.StandardError.ReadToEndAsync();
            bool completed = false;
            bool terminal = false;
            try
            {
                // This returns true only if the tree empties within _timeout. Cancellation is
                // swallowed so that the termination path below still runs.
                try { completed = await owned.WaitForEmptyAsync(_timeout, userCancel).ConfigureAwait(false); }
                // 取消はMutation責任の終了証跡を止めない。通常時間も取消時の猶予も、
                // ここからは呼出し側の取消も使わず子孫だけの終点を待つ。
                catch (OperationCanceledException) { }
                // With a three-minute timeout and a ten-second grace, a tree still alive after
                // three minutes gets ten more seconds here, then up to five after forced
                // termination.
                terminal = completed || await owned.WaitForEmptyAsync(terminationGrace, default).ConfigureAwait(false);
                // 猶予後も残る子孫はJob内で終了させ、さらに最大5秒の独立猶予を待つ。
                if (!terminal) terminal = await owned.TerminateAndWaitAsync(TimeSpan.FromSeconds(5), default).ConfigureAwait(false);
                // Finished is recorded even when termination failed, with Unknown evidence. If
                // this call throws, the run is reported as started but unconfirmed.
                _journal.Finished(plan.OperationId, plan.NicId, executionId, terminal,
                    terminal ? WriterTerminationEvidence.Exact : WriterTerminationEvidence.Unknown);
            }
            catch (Exception exception)
            {
                return Failure(true, "終了確証を永続化できません: " + exception.Message);
            }
            // Without confirmed termination, no exit code or output is reported.
            if (!terminal) return Failure(true, "子孫を含む変更処理の終了を確認できません");
            // Each stream is awaited for at most five seconds; a fault or timeout yields an empty
            // string.
            var outText = await SafeRead(stdout).ConfigureAwait(false);
            var err = await SafeRead(stderr).ConfigureAwait(false);
            // Non-blank stderr wins over stdout. Exit code 3 comes from the missing-adapter branch
            // of the script, and runs ended by timeout or cancel get a prefix.
            return new MutationOutcome
            {
                Started = true, Completed = completed, TerminationConfirmed = true, ExitCode = owned.Process.ExitCode,
                Message = (completed ? "" : "取消・時間切れ後に終了。") + (string.IsNullOrWhiteSpace(err) ? outText : err).Trim()
            };
        }
    }
    /// <summary>
    /// The prefix makes PowerShell write UTF-8 without a BOM, which matches the UTF-8 decoding set
    /// on both streams below.
    /// </summary>
    private static ProcessStartInfo BuildStart(MutationPlan plan)
    {
        // 子プロセスの標準出力は親の日本語表示に影響しないよう、UTF-8固定で読む。
        string script = "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " + NicMutationCommandBuilder.Build(plan);
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        // This also avoids any command-line quoting of the script.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // The full path under the system directory means the executable is not looked up through
        // PATH.
        string ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        return new ProcessStartInfo(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
    }
    /// <summary>
    /// ExitCode is left at its default because no usable exit code exists on these paths.
    /// </summary>
    private static MutationOutcome Failure(bool started, string message) => new()
    {
        Started = started,
        Completed = false,
        TerminationConfirmed = false,
        Message = message
    };
    /// <summary>
    /// The bare catch also covers the TimeoutException from WaitAsync.
    /// </summary>
    private static async Task<string> SafeRead(Task<string> task)
    { try { return await task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { return ""; } }
}

public sealed class NicAddressSetting
{
    public string Address { get; set; } = "";
    public int PrefixLength { get; set; }
    /// <summary>
    /// Renders as address/prefix, the form used in the summary lines.
    /// </summary>
    public override string ToString() => $"{Address}/{PrefixLength}";
}

public sealed class NicRouteSetting
{
    public string DestinationPrefix { get; set; } = "";
    public string? NextHop { get; set; }
    public bool Publish { get; set; }
    /// <summary>
    /// Routes with this set to false are left out of Summarize.
    /// </summary>
    public bool AddOnApply { get; set; } = true;
    /// <summary>
    /// The arrow and next hop appear only when a non-blank NextHop is set.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(NextHop)
        ? DestinationPrefix
        : DestinationPrefix + " → " + NextHop;
}

/// <summary>NIC構成プロファイル。</summary>
public sealed class NicProfile
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Risk is stored as its enum name rather than a number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public NicRisk Risk { get; set; } = NicRisk.Medium;
    public List<NicAddressSetting> Ipv4Addresses { get; set; } = new();
    public List<NicAddressSetting> Ipv6Addresses { get; set; } = new();
    public List<NicRouteSetting> Routes { get; set; } = new();
    public bool ResetToDhcp { get; set; }
    public bool AdvertiseIpv6 { get; set; }
    public bool RaManagedFlags { get; set; }

    /// <summary>「何が変わるか」の表示。</summary>
    public IReadOnlyList<string> Summarize()
    {
        // ResetToDhcp overrides every other setting and returns the shared fixed list.
        if (ResetToDhcp) return ResetToDhcpSteps;
        var items = new List<string>();
        foreach (var address in Ipv4Addresses) items.Add($"固定IP(IPv4) {address} を付ける");
        foreach (var address in Ipv6Addresses) items.Add($"固定IP(IPv6) {address} を付ける");
        foreach (var route in Routes.Where(r => r.AddOnApply))
            items.Add(route.Publish ? $"経路 {route} を追加しRAで広報する" : $"経路 {route} を追加する");
        if (AdvertiseIpv6) items.Add("IPv6のRAを広報する");
        if (RaManagedFlags) items.Add("RAのM/Oフラグを立てる");
        return items;
    }

    /// <summary>
    /// DHCPへ戻すプロファイルの変更内容。
    /// </summary>
    public static readonly IReadOnlyList<string> ResetToDhcpSteps = new[]
    {
        "手で設定した固定IPをすべて削除する",
        "経路の広報が残したエニーキャストを削除する",
        "手で追加した経路をすべて削除する",
        "IPv6のRA広報を止める",
        "RAのM/Oフラグを下ろす",
        "DNSサーバーの手動指定を解除する",
        "IPv4・IPv6ともIP自動取得(DHCP)へ戻す"
    };
}

/// <summary>
/// プロファイル設定ファイルの読み書き。
/// 場所: %ProgramData%\HikariDenwaTools\NicManager\profiles.json（ユーザー別AppDataは使わない）。
/// </summary>
public static class NicProfileStore
{
    /// <summary>
    /// Property names match in any case on read. Relaxed escaping writes non-ASCII text such as the
    /// Japanese names as-is.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// This is one machine-wide file under the common application data folder, computed once.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "HikariDenwaTools", "NicManager", "profiles.json");

    /// <summary>
    /// A missing file causes defaults to be created, saved and returned. A null or empty list also
    /// falls through to defaults. A parse failure moves the file aside as .broken, replacing any
    /// earlier one.
    /// </summary>
    public static List<NicProfile> Load(string? path = null)
    {
        string target = path ?? DefaultPath;
        if (!File.Exists(target))
        {
            var defaults = CreateDefaults();
            TrySave(defaults, target);
            return defaults;
        }
        try
        {
            var loaded = System.Text.Json.JsonSerializer.Deserialize<List<NicProfile>>(
                File.ReadAllText(target, Encoding.UTF8), JsonOptions);
            // The property pattern excludes both null and an empty list.
            if (loaded is { Count: > 0 }) return loaded;
        }
        catch (Exception)
        {
            // 壊れていたら退避してから規定値を配る（壊れたまま落ちない）。
            try { File.Move(target, target + ".broken", overwrite: true); } catch { /* ignore */ }
        }
        // This is reached after a parse failure and after a valid but empty list, which is then
        // overwritten with the defaults.
        var fallback = CreateDefaults();
        TrySave(fallback, target);
        return fallback;
    }

    public static void Save(IEnumerable<NicProfile> profiles, string? path = null)
    {
        string target = path ?? DefaultPath;
        string? dir = Path.GetDirectoryName(target);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The profiles are materialized once with ToList before serializing, so the input
        // enumerable is read only once.
        string json = System.Text.Json.JsonSerializer.Serialize(profiles.ToList(), JsonOptions);
        // UTF-8（BOMなし）で書く。
        File.WriteAllText(target, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private static void TrySave(IEnumerable<NicProfile> profiles, string path)
    {
        // Errors are swallowed so that Load still returns defaults when the location is not
        // writable.
        try { Save(profiles, path); } catch { /* 既定値の保存失敗は無視（次回再び試行） */ }
    }

    /// <summary>
    /// A new list is built on each call, so callers can change it freely. All three defaults set
    /// ResetToDhcp, so each one summarizes as ResetToDhcpSteps.
    /// </summary>
    public static List<NicProfile> CreateDefaults() => new()
    {
        new NicProfile
        {
            Name = "事務所／自宅（IP自動取得）",
            Description = "通常業務の状態。固定IP・RA広報・M/Oフラグ・追加経路をすべて外して"
                        + "DHCPへ戻す。",
            Risk = NicRisk.Medium,
            ResetToDhcp = true
        },
        new NicProfile
        {
            Name = "現場（Probe用・素の状態）",
            Description = "回線切り分けツールを使う前提の素の状態。前回の作業の設定が残って"
                        + "いないことを保証する。",
            Risk = NicRisk.Medium,
            ResetToDhcp = true
        },
        new NicProfile
        {
            Name = "BRU保守側（IP自動取得）", Description = "BRUのLAN/保守ポート直結用。DHCPで192.168.1.100を受け取り、管理画面(http://192.168.1.1)へ入る。",
            Risk = NicRisk.Medium, ResetToDhcp = true
        },
    };
}
