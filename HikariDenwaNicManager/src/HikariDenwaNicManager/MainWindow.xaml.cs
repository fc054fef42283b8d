/*
 * The window lists network adapters in two lists, split by whether the inspector marks each one as
 * a work wire. It lets the user reset the selected adapter to DHCP, apply a saved profile to it,
 * or remove leftover bridges. Each refresh reads adapters and bridges away from the UI thread,
 * rebuilds both lists, restores the earlier selection by name, and then rewrites the tab headers,
 * the bridge panel and the summary banner. Every action first shows a dialog that defaults to
 * Cancel, then runs on the thread pool while _busy keeps buttons disabled, logs its result and
 * ends with a full refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HikariDenwa.Core.Network;
using HikariDenwa.Core.Theme;

namespace HikariDenwaNicManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor from the profile store and bound to the combo. It is only
    /// read afterwards.
    /// </summary>
    private readonly List<NicProfile> _profiles;
    /// <summary>
    /// Shared by the DHCP reset and the profile apply actions. Both run it inside Task.Run through
    /// RunAsync.
    /// </summary>
    private readonly NicConfigurator _configurator = new(NicCommandMode.CurrentElevatedProcess);
    /// <summary>
    /// Set by SetBusy(true) and cleared only by the SetBusy(false) at the end of RefreshAsync.
    /// Click handlers return early while it is set, and UpdateButtons disables the buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Raised around code that assigns ItemsSource or SelectedItem, so HandleSelectionChanged
    /// ignores the events those assignments raise.
    /// </summary>
    private bool _suspendSelection;
    /// <summary>
    /// Snapshot from the last refresh. It starts empty, so UpdateButtons sees zero bridges before
    /// the first refresh finishes.
    /// </summary>
    private IReadOnlyList<BridgeController.BridgeInfo> _bridges = Array.Empty<BridgeController.BridgeInfo>();

    public MainWindow()
    {
        InitializeComponent();
        _profiles = NicProfileStore.Load();
        ProfileCombo.ItemsSource = _profiles;
        ProfileCombo.SelectedIndex = 0;
        ProfileCombo.ToolTip = "保存先: " + NicProfileStore.DefaultPath;

        // The first refresh waits until the window has loaded, so the busy cursor and summary
        // apply to a visible window.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        SetBusy(true, "状態を調べています…", "アダプタとブリッジを取得しています。数秒かかります。");

        // Only the name is kept, because every refresh builds new NicRow objects and a reference
        // to the old row would match nothing.
        var selectedName = Selected?.Name;
        var adapters = await NicInspector.EnumerateAsync();
        _bridges = await Task.Run(BridgeController.List);

        // Absent adapters without leftovers are dropped and only counted for the summary. Absent
        // adapters that still carry work settings stay listed so they can be cleaned.
        var hiddenCount = adapters.Count(a => !a.IsPresent && !a.HasWorkArtifacts);
        var all = adapters.Where(a => a.IsPresent || a.HasWorkArtifacts).Select(a => new NicRow(a)).ToList();
        var wire = Sort(all.Where(r => r.State.IsWorkWire));
        var other = Sort(all.Where(r => !r.State.IsWorkWire));

        // Replacing ItemsSource can raise SelectionChanged, and this flag stops that from reaching
        // OnTargetChanged with a half-built state.
        _suspendSelection = true;
        WireList.ItemsSource = wire;
        OtherList.ItemsSource = other;
        _suspendSelection = false;

        WireEmptyNote.Visibility = wire.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // RestoreSelection ends in OnTargetChanged, which also refreshes the button states for the
        // new rows.
        RestoreSelection(selectedName, wire, other);
        UpdateTabHeaders(wire, other);
        UpdateBridgePanel();
        UpdateSummary(all, hiddenCount);
        // No headline is passed, so the banner text just written by UpdateSummary stays in place.
        SetBusy(false);
    }

    /// <summary>
    /// Rows with work settings come first, then rows with link up, then wired before wireless,
    /// because false sorts before true. For example, a row with leftovers and no link ranks above a
    /// clean row with link.
    /// </summary>
    private static List<NicRow> Sort(IEnumerable<NicRow> rows) => rows
        .OrderByDescending(r => r.State.HasWorkArtifacts)
        .ThenByDescending(r => r.State.IsLinkUp)
        .ThenBy(r => r.State.IsWireless)
        .ToList();

    private void RestoreSelection(string? previouslySelected, List<NicRow> wire, List<NicRow> other)
    {
        // Fallback order is the same name in the wire list, the same name in the other list, the
        // first wire row with leftovers, then the first other row with leftovers. If none match,
        // nothing is selected.
        var previous = Find(wire, previouslySelected) ?? Find(other, previouslySelected)
                       ?? wire.FirstOrDefault(r => r.State.HasWorkArtifacts)
                       ?? other.FirstOrDefault(r => r.State.HasWorkArtifacts);

        _suspendSelection = true;
        // A row belongs to only one list, so at most one list gets a selection. OnTargetChanged
        // then runs once after both assignments.
        WireList.SelectedItem = previous is not null && wire.Contains(previous) ? previous : null;
        OtherList.SelectedItem = previous is not null && other.Contains(previous) ? previous : null;
        _suspendSelection = false;
        OnTargetChanged();
    }

    /// <summary>
    /// ⚠1 等のバナーを一覧ページを離れずに見られるよう、タブのヘッダーにも出す。
    /// </summary>
    private void UpdateTabHeaders(List<NicRow> wire, List<NicRow> other)
    {
        WireTabItem.Header = Tabbed("接続できる線", wire);
        OtherTabItem.Header = Tabbed("接続できる線ではない", other);
    }

    private static string Tabbed(string title, List<NicRow> rows)
    {
        var artifacts = rows.Count(r => r.State.HasWorkArtifacts);
        // For example, three rows with leftovers give the title followed by " ⚠3". Zero leftovers
        // leave the title bare.
        return artifacts == 0 ? title : $"{title} ⚠{artifacts}";
    }

    private void UpdateSummary(IReadOnlyList<NicRow> rows, int hiddenCount)
    {
        var leftover = rows.Where(r => r.State.HasWorkArtifacts).Select(r => r.Name).ToList();
        var hidden = hiddenCount > 0 ? $"（非表示 {hiddenCount} 枚）" : "";

        // Bridges outrank per-adapter leftovers, which outrank the clean state. The hidden-adapter
        // note is appended in every branch.
        if (_bridges.Count > 0)
        {
            SetSummary(
                StatusState.Error,
                "✕ つなぐ設定（ブリッジ）が残っています",
                string.Join(" / ", _bridges.Select(b => b.Name)) + "。ケーブルを抜いてから「操作」タブで解除。" + hidden);
        }
        else if (leftover.Count > 0)
        {
            SetSummary(
                StatusState.Warn,
                $"⚠ 作業用の設定が {leftover.Count} 枚のアダプタに残っています",
                "対象: " + string.Join(" / ", leftover) + "。「操作」タブの「IP自動取得へ戻す」で消せます。" + hidden);
        }
        else
        {
            SetSummary(
                StatusState.Ok,
                "✓ 作業用の設定は残っていません",
                "固定IP・追加経路・RA広報・M/Oフラグ・ブリッジのいずれも無し。" + hidden);
        }
    }

    /// <summary>
    /// The state is set on both the banner and the headline, so each can style itself from it.
    /// </summary>
    private void SetSummary(StatusState state, string headline, string detail)
    {
        StatusProps.SetState(SummaryBanner, state);
        StatusProps.SetState(SummaryHeadline, state);
        SummaryHeadline.Text = headline;
        SummaryDetail.Text = detail;
    }

    private void UpdateBridgePanel()
    {
        // With no bridges, the remove button stays disabled whatever the busy state is.
        if (_bridges.Count == 0)
        {
            BridgeStateText.Text = "残っていません。";
            DestroyBridgeButton.IsEnabled = false;
            return;
        }

        var lines = _bridges.Select(b =>
        {
            // An empty member list is shown as a placeholder word instead of a blank.
            var members = b.Members.Count > 0 ? string.Join(" ＋ ", b.Members) : "不明";
            return $"{b.Name}  {b.InterfaceGuid}  つないでいるアダプタ: {members}";
        });
        BridgeStateText.Text = string.Join(Environment.NewLine, lines);
        // The button stays disabled during an operation even when bridges exist.
        DestroyBridgeButton.IsEnabled = !_busy;
    }

    /// <summary>
    /// The wire list is checked first. HandleSelectionChanged keeps at most one list selected, so
    /// only one candidate is normally non-null.
    /// </summary>
    private NicRow? Selected => (WireList.SelectedItem ?? OtherList.SelectedItem) as NicRow;

    private void WireList_SelectionChanged(object sender, SelectionChangedEventArgs e) => HandleSelectionChanged(WireList, OtherList);
    private void OtherList_SelectionChanged(object sender, SelectionChangedEventArgs e) => HandleSelectionChanged(OtherList, WireList);

    private void HandleSelectionChanged(ListBox changed, ListBox theOther)
    {
        if (_suspendSelection) return;
        // When the user picks in one list while the other still holds a selection, the other is
        // cleared under suspension. This stops its own SelectionChanged from running
        // OnTargetChanged a second time.
        if (changed.SelectedItem is not null && theOther.SelectedItem is not null)
        {
            _suspendSelection = true;
            theOther.SelectedItem = null;
            _suspendSelection = false;
        }
        OnTargetChanged();
    }

    private void OnTargetChanged()
    {
        var row = Selected;
        if (row is null)
        {
            TargetName.Text = "（アダプタを選んでください）";
            TargetDescription.Text = "";
            TargetSummary.Text = "一覧からアダプタを選ぶと操作できます。";
            TargetWarning.Visibility = Visibility.Collapsed;
            UpdateButtons();
            return;
        }

        TargetName.Text = row.Name;
        TargetDescription.Text = row.Description;
        TargetSummary.Text = row.State.HasWorkArtifacts
            ? "作業用の設定が残っています — " + row.ArtifactText
            : "作業用の設定は残っていません。";
        // The /30 note is appended after either summary text, so it shows on clean and leftover
        // rows alike.
        if (row.State.LooksLikeHikariWan)
            TargetSummary.Text += "\u3000※ひかり電話の回線側（/30）です。";
        TargetWarning.Visibility = row.ProductionWarningVisibility;
        UpdateButtons();
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-profile selection leaves the previous badge and steps unchanged.
        if (ProfileCombo.SelectedItem is not NicProfile profile) return;

        var state = RiskState(profile.Risk);
        StatusProps.SetState(ProfileRiskBadge, state);
        StatusProps.SetState(ProfileRiskText, state);
        ProfileRiskText.Text = "危険度 " + RiskJa(profile.Risk);
        ProfileDescription.Text = profile.Description;
        ProfileSteps.ItemsSource = profile.Summarize();
    }

    /// <summary>
    /// Unknown risk values fall back to the lowest level, matching RiskJa.
    /// </summary>
    private static StatusState RiskState(NicRisk risk) => risk switch
    {
        NicRisk.Safe => StatusState.Idle,
        NicRisk.Caution => StatusState.Warn,
        NicRisk.Dangerous => StatusState.Error,
        _ => StatusState.Idle,
    };

    private static string RiskJa(NicRisk risk) => risk switch
    {
        NicRisk.Safe => "低",
        NicRisk.Caution => "中",
        NicRisk.Dangerous => "高",
        _ => "低",
    };

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RefreshAsync();
    }

    private async void ResetDhcpButton_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row is null || _busy) return;

        // The reset always asks at caution level, whichever profile is selected.
        var steps = NicProfile.ResetToDhcpSteps;
        if (!Confirm(row, "IP自動取得（DHCP）へ戻す", steps, NicRisk.Caution,
                "ケーブルが挿さったまま実行すると、そのアダプタがDHCPでアドレスを取りに行きます。"
                + "ひかり電話のWAN側は使えるアドレスが2つしかないため、主装置が使うはずのアドレスを奪います。"))
            return;

        await RunAsync($"「{row.Name}」をIP自動取得へ戻しています…", () => _configurator.ResetToDhcp(row.Name));
    }

    private async void ApplyProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row is null || _busy || ProfileCombo.SelectedItem is not NicProfile profile) return;

        // Only Dangerous profiles get the address-conflict and spoofing warning. Any other risk
        // gets the DHCP warning text.
        var caution = profile.Risk == NicRisk.Dangerous
            ? "対象ネットワーク上に同じIPアドレスの機器があればアドレスが重複し、その機器の通信を止めます。"
              + "RAの広報とSIPサーバーのなりすましも行うため、実回線に繋がった線へは絶対に当てないでください。"
            : "ケーブルが挿さったまま実行すると、そのアダプタがDHCPでアドレスを取りに行きます。";

        if (!Confirm(row, $"構成「{profile.Name}」を当てる", profile.Summarize(), profile.Risk, caution))
            return;

        await RunAsync($"「{row.Name}」へ構成「{profile.Name}」を当てています…", () => _configurator.Apply(row.Name, profile));
    }

    private async void DestroyBridgeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _bridges.Count == 0) return;

        // The copy lets the dialog and the removal loop work from the same list of bridges.
        var bridges = _bridges.ToList();
        var lines = string.Join(Environment.NewLine, bridges.Select(b =>
            $"\u3000{b.Name}\u3000{b.InterfaceGuid}{Environment.NewLine}"
            + $"\u3000\u3000メンバー\u3000{(b.Members.Count > 0 ? string.Join(" ＋ ", b.Members) : "不明")}"));

        var message =
            $"つなぐ設定（ブリッジ）を解除します。（{bridges.Count} 件）{Environment.NewLine}" +
            $"{Environment.NewLine}{lines}{Environment.NewLine}{Environment.NewLine}" +
            "危険度 高" + Environment.NewLine +
            "ブリッジを壊した瞬間、メンバーだったアダプタが単独でDHCPを要求します。"
            + "ひかり電話のWAN側は使えるアドレスが2つしかないため、主装置が使うはずのアドレスを奪います（2026-07-29に実際に発生しました）。"
            + Environment.NewLine + Environment.NewLine +
            "★先にLANケーブルを抜いてありますか。" + Environment.NewLine + Environment.NewLine +
            "解除してよろしいですか。";

        // The default button is Cancel, and any result other than OK aborts the removal and logs
        // it.
        if (MessageBox.Show(this, message, "つなぐ設定を解除する", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            AppendLog("つなぐ設定の解除を取りやめました。");
            return;
        }

        SetBusy(true, "つなぐ設定を解除しています…", "解除したあと、実際に消えたかどうかを確認します。");
        var failed = new List<string>();
        // Bridges are removed one at a time on the thread pool. A failure does not stop the
        // remaining ones, and all failures are shown together afterwards.
        foreach (var bridge in bridges)
        {
            var result = await Task.Run(() => BridgeController.Destroy(bridge.InterfaceGuid));
            AppendLog(result.Success ? $"✓ {bridge.Name}: {result.Message}" : $"✕ {bridge.Name}: {result.Message}");
            if (!result.Success) failed.Add($"{bridge.Name}: {result.Message}");
        }
        if (failed.Count > 0)
            MessageBox.Show(this, string.Join(Environment.NewLine, failed), "解除できませんでした", MessageBoxButton.OK, MessageBoxImage.Warning);

        // The refresh checks whether the bridges are really gone and clears the busy state.
        await RefreshAsync();
    }

    private async Task RunAsync(string busyMessage, Func<NicConfigurator.Result> operation)
    {
        SetBusy(true, busyMessage, "実行したあと、実際にそうなったかどうかを取り直して確認します。");
        // The operation runs off the UI thread. Its Result decides the log mark and whether a
        // warning dialog appears.
        var result = await Task.Run(operation);
        AppendLog(result.Success ? "✓ " + result.Message : "✕ " + result.Message);
        if (!result.Success)
            MessageBox.Show(this, result.Message, "意図どおりになりませんでした", MessageBoxButton.OK, MessageBoxImage.Warning);
        // The adapters are re-read after the operation, so the lists reflect the real state and
        // not the reported one.
        await RefreshAsync();
    }

    /// <summary>
    /// 本番LANの線・ひかり電話の回線側と分かっている線への操作は、その旨を書き添えて再確認する。
    /// 既定は「キャンセル」。
    /// </summary>
    private bool Confirm(NicRow row, string title, IReadOnlyList<string> steps, NicRisk risk, string caution)
    {
        var linkWarning = row.State.IsLinkUp
            ? Environment.NewLine + "★このアダプタは今ケーブルがつながっています（リンクあり）。"
            : "";
        // The production-LAN line takes precedence. The /30 line appears only for adapters that
        // are not flagged as production.
        var productionWarning = row.State.IsProductionLan
            ? Environment.NewLine + "★この線はインターネット・社内LANに使われています（IPv4の既定ゲートウェイあり）。"
            : row.State.LooksLikeHikariWan
                ? Environment.NewLine + "★この線はひかり電話の回線側（/30）です。既定ゲートウェイがありますが、作業対象として正しい線です。"
                : "";

        var message =
            $"{title}{Environment.NewLine}{Environment.NewLine}" +
            $"\u3000対象アダプタ{Environment.NewLine}" +
            $"\u3000\u3000{row.Name}{Environment.NewLine}" +
            $"\u3000\u3000{row.Description}{Environment.NewLine}{Environment.NewLine}" +
            $"\u3000やること{Environment.NewLine}" +
            string.Join(Environment.NewLine, steps.Select(s => $"\u3000\u3000・{s}")) +
            $"{Environment.NewLine}{Environment.NewLine}" +
            $"危険度 {RiskJa(risk)}{Environment.NewLine}" +
            $"{caution}{linkWarning}{productionWarning}{Environment.NewLine}{Environment.NewLine}" +
            "実行してよろしいですか。";

        // The Warning icon is used only for Dangerous risk. The default button is Cancel, so
        // pressing Enter does not run the action.
        if (MessageBox.Show(this, message, title, MessageBoxButton.OKCancel,
                risk == NicRisk.Dangerous ? MessageBoxImage.Warning : MessageBoxImage.Question,
                MessageBoxResult.Cancel) == MessageBoxResult.OK)
            return true;

        AppendLog($"{title} を取りやめました（対象: {row.Name}）。");
        return false;
    }

    private void SetBusy(bool busy, string? headline = null, string? detail = null)
    {
        _busy = busy;
        // The banner changes only when entering busy with a headline. Leaving busy keeps whatever
        // summary was set last.
        if (busy && headline is not null) SetSummary(StatusState.Info, headline, detail ?? "");
        // Setting null restores the inherited cursor.
        Cursor = busy ? Cursors.Wait : null;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var hasSelection = Selected is not null;
        RefreshButton.IsEnabled = !_busy;
        ResetDhcpButton.IsEnabled = !_busy && hasSelection;
        // Applying also needs a profile selected in the combo.
        ApplyProfileButton.IsEnabled = !_busy && hasSelection && ProfileCombo.SelectedItem is NicProfile;
        DestroyBridgeButton.IsEnabled = !_busy && _bridges.Count > 0;
    }

    private void AppendLog(string message)
    {
        // New entries are inserted at the top, so the newest line comes first.
        LogList.Items.Insert(0, $"{DateTime.Now:HH:mm:ss} {message}");
    }

    /// <summary>
    /// A null name returns null without scanning. With duplicate names, the first row in the list
    /// wins.
    /// </summary>
    private static NicRow? Find(List<NicRow> rows, string? name)
        => name is null ? null : rows.FirstOrDefault(r => r.Name == name);
}
