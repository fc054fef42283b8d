using HikariDenwa.Core.Contracts;
using HikariDenwa.Core.Network;
using Rtk.NicState.Coordination;

// この PC のアダプタを NicInspector で一覧し、INicStateReader で取り直して、
// 1 行に 1 枚ずつ、名前・作業の取り残し・ブリッジの所属を出す。
var adapters = await NicInspector.EnumerateAsync();
INicStateReader reader = new NicStateReader();
// OfType<string> drops adapters whose Guid gives no NIC id, so they are never requested from the
// reader.
var nicIds = adapters.Select(a => MachineIdentity.NicIdFromInterfaceGuid(a.Guid)).OfType<string>().ToList();
var capture = await reader.CaptureAsync(nicIds, CancellationToken.None);

foreach (var adapter in adapters)
{
    var nicId = MachineIdentity.NicIdFromInterfaceGuid(adapter.Guid);
    // A missing snapshot falls to the null arm. IsKnown is tested before Value, so a failed read
    // is never shown as "no bridge".
    var bridge = capture.Snapshots.FirstOrDefault(s => s.NicId == nicId)?.Bridge switch
    {
        null => "ブリッジ: 取得なし",
        { IsKnown: false } unknown => $"ブリッジ: 不明（{unknown.Reason}）",
        { Value: null } => "ブリッジ: なし",
        { Value: var membership } => $"ブリッジ: {membership.BridgeId} のメンバー",
    };
    var leftovers = adapter.HasWorkArtifacts ? string.Join(" / ", adapter.WorkArtifactReasons) : "作業用の設定は残っていません";
    Console.WriteLine($"{adapter.Name}  {leftovers}  {bridge}");
}
