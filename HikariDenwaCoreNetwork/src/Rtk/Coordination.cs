using System.Diagnostics;
using Rtk.NicState.Contracts;

namespace Rtk.NicState.Coordination;

public interface IMutationExecutor
{
    Task<MutationOutcome> ExecuteAsync(MutationPlan plan, CancellationToken userCancel, TimeSpan terminationGrace);
}

/// <summary>
/// 変更処理の子プロセスの起動と終了を記録する台帳。実行器の呼び出し側が渡す。
/// </summary>
public interface IOperationProcessJournal
{
    /// <summary>起動の前に記録し、この実行の識別子を返す。</summary>
    string BeforeStart(string operationId, string nicId);
    void Started(string operationId, string nicId, string executionId, int processId, DateTime startUtc);
    void Finished(string operationId, string nicId, string executionId, bool terminationConfirmed, WriterTerminationEvidence evidence);
}

public enum WriterTerminationEvidence
{
    Exact,
    Unknown,
}

/// <summary>起動した子プロセスを持ち、その終了を待つ、または終わらせる。</summary>
public sealed class OwnedProcessJob : IDisposable
{
    private OwnedProcessJob(Process process) => Process = process;

    public Process Process { get; }
    public StreamReader StandardOutput => Process.StandardOutput;
    public StreamReader StandardError => Process.StandardError;

    public static OwnedProcessJob Start(ProcessStartInfo startInfo, Action<Process> onStarted)
    {
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("プロセスを起動できませんでした。");
        onStarted(process);
        return new OwnedProcessJob(process);
    }

    /// <summary>
    /// True once the process has exited, false at the timeout. Throws when cancelled.
    /// </summary>
    public async Task<bool> WaitForEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            await Process.WaitForExitAsync(cancellationToken).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>子孫を含めて終わらせ、その終了を待つ。</summary>
    public Task<bool> TerminateAndWaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        Process.Kill(entireProcessTree: true);
        return WaitForEmptyAsync(timeout, cancellationToken);
    }

    public void Dispose() => Process.Dispose();
}

public static class MachineIdentity
{
    /// <summary>
    /// The interface GUID without braces, in lower case; null when the text is no GUID.
    /// </summary>
    public static string? NicIdFromInterfaceGuid(string? interfaceGuid) =>
        Guid.TryParse(interfaceGuid, out var guid) ? guid.ToString("D") : null;

    /// <summary>GUID を比べるための正規形（NicIdFromInterfaceGuid と同じ）。</summary>
    public static string? Normalize(string? guid) => NicIdFromInterfaceGuid(guid);
}
