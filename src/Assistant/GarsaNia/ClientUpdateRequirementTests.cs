/*
 * Self-checks for the forced-update path, reported through the supplied check callback. It first
 * parses two response shapes. It then points LocalStore at a throwaway temp directory and drives a
 * SyncEngine against a fake HTTP handler whose capability endpoint answers 426, checking that the
 * scan stays queued and no upload starts. Next it reflects into MainForm to simulate an unfinished
 * sync tick and confirm that exiting from the dialog keeps the timer off. Finally it inspects the
 * dialog's buttons and border; LocalStore.Root is restored in finally so later code sees the real
 * store.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace GarsaNia
{
    internal static class ClientUpdateRequirementTests
    {
        internal static void Run(Action<bool, string> check)
        {
            var requirement = ClientUpdateRequirement.Parse("{\"code\":\"version_too_low\",\"detail\":\"版本过低\",\"minimum_assistant_version\":\"0.3.99\",\"minimum_addon_version\":\"0.3.99\"}");
            // The requirement parsed here is reused for the MainForm and dialog checks below, so
            // this parse must succeed.
            check(requirement?.MinimumAssistantVersion == "0.3.99" && requirement.MinimumAddonVersion == "0.3.99" && requirement.DisplayText().Contains("必须更新同步器到 0.3.99") && requirement.DisplayText().Contains("必须更新插件到 0.3.99"), "required-update response includes non-optional sync and addon versions");
            var nested = ClientUpdateRequirement.Parse("{\"detail\":{\"detail\":\"版本过低\",\"minimum_addon_version\":\"0.3.99\"}}");
            // Only the addon version sits in the nested object, so the assistant version must stay
            // null.
            check(nested?.MinimumAssistantVersion == null && nested?.MinimumAddonVersion == "0.3.99", "required-update parser accepts FastAPI nested detail");

            var originalRoot = LocalStore.Root;
            // The GUID suffix gives each run its own directory, so leftovers from a failed run
            // cannot affect this one.
            var testRoot = Path.Combine(Path.GetTempPath(), "meltato-forced-update-" + Guid.NewGuid().ToString("N"));
            LocalStore.Root = testRoot;
            Directory.CreateDirectory(LocalStore.Queue);
            try
            {
                var transfer = Transfer();
                using var server = new Server();
                using var engine = new SyncEngine(new Preferences { Consent = true, Credential = LocalStore.Protect("test-only"), Transfers = new List<Transfer> { transfer } }, server);
                ClientUpdateRequirement? observed = null;
                // Captures the requirement the engine raises, so the check can confirm the
                // server's assistant version reached subscribers.
                engine.UpdateRequired += value => observed = value;
                engine.Tick(false).GetAwaiter().GetResult();
                // Pending staying true and the payload file still existing show the scan was kept
                // rather than discarded; RawUploads of 0 shows nothing was sent.
                check(transfer.Status == "需要更新" && transfer.Pending && File.Exists(transfer.PayloadFile) && server.RawUploads == 0 && observed?.MinimumAssistantVersion == "0.3.99", "version rejection pauses uploads and preserves the local scan");
                engine.Tick(false).GetAwaiter().GetResult();
                // CapabilityCalls staying at 1 means the second tick neither asked the server
                // again nor attempted an upload.
                check(server.CapabilityCalls == 1 && server.RawUploads == 0, "required update blocks repeated upload attempts");
                engine.CompleteRequiredUpdate();
                check(transfer.Status == "等待上传" && engine.RequiredClientUpdate == null, "completed update resumes the retained scan");
                using (var window = new MainForm(false, new Preferences()))
                {
                    const BindingFlags member = BindingFlags.NonPublic | BindingFlags.Instance;
                    // The private timer is read by reflection so its Enabled state can be checked
                    // after exit.
                    var sync = (System.Windows.Forms.Timer)typeof(MainForm).GetField("timer", member)!.GetValue(window)!;
                    // The requirement arrives during a sync tick, which exit waits for.
                    var tick = new TaskCompletionSource<bool>();
                    // Storing an unfinished task in the engine's private running field makes the
                    // window see a tick in progress until SetResult below.
                    typeof(SyncEngine).GetField("running", member)!.SetValue(typeof(MainForm).GetField("engine", member)!.GetValue(window), tick.Task);
                    using var exit = new System.Windows.Forms.Timer { Interval = 100 };
                    // The dialog may block the Invoke below, so this timer, running on the UI
                    // message loop, finds it and clicks Exit; it stops first so it acts only once.
                    exit.Tick += (_, _) => { if (Application.OpenForms.OfType<RequiredUpdateDialog>().FirstOrDefault() is { } open) { exit.Stop(); open.ExitButton.PerformClick(); } };
                    exit.Start();
                    typeof(MainForm).GetMethod("ShowRequiredUpdate", member)!.Invoke(window, new object[] { requirement! });
                    // Checked while the fake tick is still unfinished, so shutdown is still
                    // waiting.
                    check(!sync.Enabled, "exit from the required-update dialog keeps sync stopped while the assistant shuts down");
                    // Completing the fake tick lets the pending shutdown finish.
                    tick.SetResult(true);
                    // Pumps messages for at most 200 × 50 ms, about 10 seconds, waiting for the
                    // window to dispose itself.
                    for (var wait = 0; wait < 200 && !window.IsDisposed; wait++) { Application.DoEvents(); Thread.Sleep(50); }
                }
            }
            finally
            {
                LocalStore.Root = originalRoot;
                // Runs even if a check or engine call threw, so no temporary store is left behind.
                if (Directory.Exists(testRoot)) InstallFiles.DeleteTree(testRoot);
            }

            // Built after the real store is restored; it uses the first parsed requirement.
            using (var dialog = new RequiredUpdateDialog(requirement!))
            {
                check(dialog.UpdateButton.Text == "立即更新" && dialog.ExitButton.Text == "退出" && !dialog.ControlBox && dialog.TopMost, "required-update dialog exposes only mandatory update and exit");
                check(!dialog.AllowClose && dialog.FormBorderStyle == FormBorderStyle.FixedDialog && !dialog.ControlBox, "required-update dialog cannot be dismissed before an action");
            }
            // Clears the WinForms synchronization context that creating controls installed on this
            // thread, so later code does not post to a disposed UI context.
            SynchronizationContext.SetSynchronizationContext(null);
        }

        private static Transfer Transfer()
        {
            // Parses the same text that is written to the payload file, so the transfer's metadata
            // matches its file; Single demands exactly one scan.
            var transfer = ScanReader.Parse("AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=1,[\"build\"]=70959,[\"addonVersion\"]=\"0.1.0\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1\"} } }").Single().Transfer;
            // The file must exist so the later File.Exists check can prove it was retained.
            File.WriteAllText(transfer.PayloadFile, "AuctionArbitrageDB = { [\"scans\"] = { [\"market\"]=\"CAMWOW CN1 Realm 1 PvE|Horde|cn\",[\"realm\"]=\"CAMWOW CN1 Realm 1 PvE\",[\"faction\"]=\"Horde\",[\"region\"]=\"cn\",[\"timestamp\"]=1795340000,[\"listingCount\"]=1,[\"build\"]=70959,[\"addonVersion\"]=\"0.1.0\",[\"full\"]=true,[\"skipped\"]=0,[\"data\"]=\"100:1:100:0:1\"} } }");
            return transfer;
        }

        private sealed class Server : HttpMessageHandler
        {
            internal int CapabilityCalls;
            internal int RawUploads;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var path = request.RequestUri!.AbsolutePath;
                // Receipts and market prices return empty successful payloads, so only the
                // capability endpoint reports a problem.
                if (path == "/api/contributions/receipts") return Task.FromResult(Reply("{\"receipts\":[]}"));
                if (path == "/api/addon-market-prices") return Task.FromResult(Reply("{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}"));
                if (path == "/api/contributions/scan-summary-capabilities")
                {
                    CapabilityCalls++;
                    // Status 426 with a string detail exercises the flat-body branch of Parse.
                    return Task.FromResult(Reply("{\"code\":\"version_too_low\",\"detail\":\"版本过低\",\"minimum_assistant_version\":\"0.3.99\"}", HttpStatusCode.UpgradeRequired));
                }
                // Any other path gets a generic success; only scan uploads are counted.
                if (path == "/api/contributions/scans") RawUploads++;
                return Task.FromResult(Reply("{\"inserted\":true}"));
            }

            private static HttpResponseMessage Reply(string body, HttpStatusCode code = HttpStatusCode.OK) => new HttpResponseMessage(code) { Content = new StringContent(body) };
        }
    }
}
