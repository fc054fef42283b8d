using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace HikariDenwa.Core.Network;

/// <summary>
/// スクリプトを一時 .ps1 に書き、Windows PowerShell を管理者として（UAC の確認つきで）実行する。
/// </summary>
public static class ElevatedScriptRunner
{
    public sealed record Result(bool Success, bool Cancelled, string Message);

    /// <summary>
    /// Blocks with no timeout until the elevated script ends. Only the exit code comes back,
    /// because runas needs shell execute, which cannot redirect output.
    /// </summary>
    public static Result Run(string script, string actionLabel, string scriptPrefix)
    {
        // A new GUID for each run keeps concurrent runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"{scriptPrefix}_{Guid.NewGuid():N}.ps1");
        try
        {
            // Windows PowerShell が日本語のアダプタ名を読み違えないよう、BOM 付き UTF-8 で書く。
            File.WriteAllText(path, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            using var process = Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{path}\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            })!;
            process.WaitForExit();
            return process.ExitCode == 0
                ? new Result(true, false, "")
                : new Result(false, false, $"{actionLabel}のスクリプトが終了コード {process.ExitCode} で終わりました。");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223: the UAC prompt was refused.
            return new Result(false, true, $"管理者としての実行が許可されなかったため、{actionLabel}を取りやめました。");
        }
        catch (Exception ex)
        {
            return new Result(false, false, $"{actionLabel}のスクリプトを管理者として実行できませんでした: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including a refused prompt.
            try { File.Delete(path); } catch { /* 一時ファイルの削除失敗は無視 */ }
        }
    }
}
