using System.Text.Json;

namespace HikariDenwa.Core.Cleanup;

/// <summary>まだ元に戻していない作業 1 件。</summary>
public sealed class RestoreAction
{
    public string Kind { get; init; } = "";
    public string Description { get; init; } = "";
    public List<string> BridgeMembers { get; init; } = [];

    /// <summary>作った設定の識別情報。作成を確かめたあとで入る。</summary>
    public string? BridgeId { get; set; }
}

/// <summary>
/// 作業記録。異常終了しても残った設定を戻せるよう、まだ戻していない作業を JSON ファイルに持つ。
/// ファイルに前からある記録は消さずに残す。
/// </summary>
public sealed class RestoreJournal(string path)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly object _gate = new();
    private List<RestoreAction>? _pending;

    /// <summary>
    /// Adds the action, or updates it when this same instance is already recorded, and writes the
    /// file. Throws when the file cannot be read or written.
    /// </summary>
    public void Record(RestoreAction action)
    {
        lock (_gate)
        {
            var pending = Pending();
            if (!pending.Contains(action)) pending.Add(action);
            Save(pending);
        }
    }

    /// <summary>戻し終えた作業を記録から外して、ファイルを書き直す。</summary>
    public void Complete(RestoreAction action)
    {
        lock (_gate)
        {
            var pending = Pending();
            pending.Remove(action);
            Save(pending);
        }
    }

    private List<RestoreAction> Pending() => _pending ??= File.Exists(path)
        ? JsonSerializer.Deserialize<List<RestoreAction>>(File.ReadAllText(path), JsonOptions) ?? []
        : [];

    private void Save(List<RestoreAction> pending)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(pending, JsonOptions));
    }
}
