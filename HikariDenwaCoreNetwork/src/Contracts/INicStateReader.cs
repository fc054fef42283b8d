using Rtk.NicState.Contracts;

namespace HikariDenwa.Core.Contracts;

/// <summary>指定した NIC の今の設定を読み取る。</summary>
public interface INicStateReader
{
    /// <summary>
    /// Several NICs are read in one call and reported through a single CaptureResult.
    /// </summary>
    Task<CaptureResult> CaptureAsync(IReadOnlyList<string> nicIds, CancellationToken cancellationToken);
}
