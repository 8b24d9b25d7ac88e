/*
 * Replaces a program file through a staged copy. The new file is copied next to the target,
 * swapped in with File.Replace keeping a ".previous" backup, and launched. If the launch fails the
 * backup is restored, and the IOException thrown says whether the restore worked. A successful
 * launch deletes the backup, and any leftover staged copy is always removed. Retry repeats a
 * replace while the file is locked, until the timeout.
 */
using System.Diagnostics;
using System.IO;

namespace GarsaNia;

internal static class UpdateReplacement {
    internal static void Replace(string source, string target, Action<string> launch, int timeoutMs = 30000) {
        var staged = target + ".update-" + Guid.NewGuid().ToString("N");
        var backup = target + ".previous";
        try {
            File.Copy(source, staged);
            Retry(() => File.Replace(staged, target, backup), timeoutMs);
            try {
                launch(target);
            } catch (Exception launchFailure) {
                try { Retry(() => File.Replace(backup, target, null), timeoutMs); }
                catch (Exception rollback) { throw new IOException("新版启动失败，旧版保留在：" + backup, new AggregateException(launchFailure, rollback)); }
                throw new IOException("新版启动失败，已恢复原版本，请重新打开助手。", launchFailure);
            }
            try { if (File.Exists(backup)) File.Delete(backup); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        } finally {
            try { if (File.Exists(staged)) File.Delete(staged); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
    }

    private static void Retry(Action replace, int timeoutMs) {
        var timer = Stopwatch.StartNew();
        while (true) {
            try { replace(); return; }
            catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33) {
                if (timer.ElapsedMilliseconds >= timeoutMs)
                    throw new IOException("助手程序文件仍被占用。请从右下角托盘退出咕咕赚钱助手，关闭其他助手和更新窗口后重试。无需关闭游戏；原版本未被覆盖。", e);
                // Waits up to 250 ms but never past the deadline, and at least 1 ms.
                Thread.Sleep((int)Math.Min(250, Math.Max(1, timeoutMs - timer.ElapsedMilliseconds)));
            }
        }
    }
}
