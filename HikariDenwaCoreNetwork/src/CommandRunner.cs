using System.Diagnostics;
using System.Text;

namespace HikariDenwa.Core.Network;

/// <summary>
/// Windows PowerShell（PATH 上の powershell）と netsh を子プロセスで実行する。
/// 画面から待たれるので例外は投げず、起動できない・時間切れも Result で返す。
/// </summary>
public static class CommandRunner
{
    /// <summary>
    /// Success is exit code 0 within the timeout. Message is standard error, else standard output,
    /// trimmed.
    /// </summary>
    public sealed record Result(bool Success, string Output, string Message);

    public static Result RunPowerShell(string script, TimeSpan timeout)
    {
        // 子プロセスの標準出力は UTF-8 固定で読む（NicMutationExecutor と同じ前置き）。
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " + script));
        var start = new ProcessStartInfo("powershell", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are read while the process runs, so a full pipe cannot stall it.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout))
            {
                process.Kill(entireProcessTree: true);
                return new Result(false, "", $"PowerShell が {timeout.TotalSeconds:0} 秒以内に終わらなかったため、止めました。");
            }
            var output = stdout.Result;
            var error = stderr.Result;
            return new Result(process.ExitCode == 0, output, (string.IsNullOrWhiteSpace(error) ? output : error).Trim());
        }
        catch (Exception ex)
        {
            return new Result(false, "", "PowerShell を起動できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// netsh を PowerShell から実行する。引数は呼び出し側が PowerShell 向けに引用済み。
    /// </summary>
    public static Result RunNetsh(string arguments, TimeSpan timeout) => RunPowerShell("netsh " + arguments, timeout);

    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted literals, like NicConfigurator.Esc.
    /// </summary>
    public static string EscapeForPowerShell(string value) => value.Replace("'", "''");
}
