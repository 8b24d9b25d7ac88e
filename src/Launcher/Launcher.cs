/*
 * Forwards the launcher's arguments to the executable in the runtime subfolder, or runs
 * UpdateDialog when the first argument is --update-dialog. Quote rewraps each argument so the
 * child parses the same values. Only self-test and preview runs wait and pass the child's exit
 * code on; any failure shows a message box and exits with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static class Launcher {
    internal static string Quote(string value) {
        var builder = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') {
                slashes++;
            } else if (c == '"') {
                // Backslashes before a quote are doubled, and one more escapes the quote: in a\"b
                // one slash precedes the quote, so three are written.
                builder.Append('\\', slashes * 2 + 1);
                builder.Append(c);
                slashes = 0;
            } else {
                builder.Append('\\', slashes);
                builder.Append(c);
                slashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped: C:\dir\ becomes
        // "C:\dir\\".
        builder.Append('\\', slashes * 2);
        return builder.Append('"').ToString();
    }

    [STAThread]
    static void Main(string[] args) {
        try {
            if (args.Length > 0 && args[0] == "--update-dialog") {
                UpdateDialog.Run(args);
                return;
            }
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string assembly = Path.Combine(root, "runtime", "ValsaVio.exe");
            if (!File.Exists(assembly)) throw new IOException("运行组件缺失，请重新运行安装包修复。");
            var info = new ProcessStartInfo(assembly, String.Join(" ", args.Select(Quote))) {
                UseShellExecute = false,
                WorkingDirectory = root
            };
            using (Process process = Process.Start(info)) {
                if (process == null) throw new IOException("无法启动助手");
                // Other runs return at once, leaving the child running.
                if (args.Contains("--self-test") || args.Contains("--self-test-portable") || args.Contains("--preview") || args.Contains("--preview-setup")) {
                    process.WaitForExit();
                    Environment.ExitCode = process.ExitCode;
                }
            }
        } catch (Exception ex) {
            MessageBox.Show("无法启动咕咕赚钱助手同步器：" + ex.Message, "咕咕赚钱助手同步器");
            Environment.ExitCode = 1;
        }
    }
}
