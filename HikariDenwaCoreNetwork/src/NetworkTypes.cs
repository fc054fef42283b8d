namespace HikariDenwa.Core.Network;

/// <summary>ネットワークの操作をどう実行するか。Elevated だけが実行の仕方を変える。</summary>
public enum NicCommandMode
{
    /// <summary>この処理の権限のまま、子の PowerShell で実行する。</summary>
    Direct,

    /// <summary>一時スクリプトにして、管理者として（UAC の確認つきで）実行する。</summary>
    Elevated,

    /// <summary>この処理がすでに管理者として動いている。</summary>
    CurrentElevatedProcess,
}

/// <summary>構成の危険度。Medium はプロファイルでの中位の呼び名。</summary>
public enum NicRisk
{
    Safe,
    Caution,
    Dangerous,
    /// <summary>
    /// Medium is the same value as Caution, so comparisons and switches cannot tell them apart.
    /// </summary>
    Medium = Caution,
}

public static class NetworkAdapterTraits
{
    /// <summary>
    /// Compared with the whole media type, ignoring case.
    /// </summary>
    private static readonly string[] WirelessMediaTypes = ["Native 802.11", "Wireless WAN"];
    /// <summary>
    /// Matched as substrings, so any description containing one of these words counts as wireless.
    /// </summary>
    private static readonly string[] WirelessWords = ["Wi-Fi", "Wireless", "WLAN", "802.11"];

    /// <summary>無線の媒体か、記述に無線の語を含むアダプタか。大文字小文字は区別しない。</summary>
    public static bool IsWireless(string mediaType, string description) =>
        WirelessMediaTypes.Any(m => string.Equals(mediaType, m, StringComparison.OrdinalIgnoreCase))
        || WirelessWords.Any(w => description.Contains(w, StringComparison.OrdinalIgnoreCase));
}

/// <summary>つなぐ設定（ブリッジ）に組み込む有線アダプタ。NicInspector が読んだ NicState から作る。</summary>
public sealed record WiredAdapter
{
    public WiredAdapter(NicState state)
    {
        // netsh bridge show adapter と同じ、波かっこ付きの GUID。
        Id = state.Guid.StartsWith('{') ? state.Guid : $"{{{state.Guid}}}";
        Name = state.Name;
        InterfaceIndex = state.InterfaceIndex;
        // An adapter that is not present or not a work wire is refused before anything is
        // recorded.
        IsUsable = state.IsWorkWire && state.IsPresent;
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public int InterfaceIndex { get; init; }
    public bool IsUsable { get; init; }
}
