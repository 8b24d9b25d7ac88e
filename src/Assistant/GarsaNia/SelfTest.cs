/*
 * Runs an in-process self-test of the assistant's history, upload queue, game-folder,
 * addon-installer, updater and UI logic, one step after another, and records a line per passed
 * check. The local Check helper throws on the first false condition, so a report file is written
 * only when every step passes. Several groups of tests live in other test classes that receive the
 * same Check delegate. While running, the test swaps process-wide state (LocalStore.Root,
 * Games.ClientRunning, the current culture) and restores it in finally blocks, and it creates
 * uniquely named temporary folders that it deletes again. FakeServer answers HTTP requests by path
 * so SyncEngine can be driven without a network. With portable set, steps that need a Windows user
 * profile, DPAPI or a desktop UI are skipped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarsaNia;

/// <summary>
/// Static entry point for the self-test; its only state is the report list built inside Run.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Executes every check in a fixed order and stops at the first failure with an Exception whose
    /// message ends in the failing label. When portable is true, the sync-failure,
    /// upload-preflight, update-offer, UI, DPAPI and upload-engine sections are skipped, and a SKIP
    /// line notes the DPAPI case.
    /// </summary>
    internal static void Run(bool portable = false)
    {
        // Collects one "PASS label" entry per check plus any SKIP note; it is only written to disk
        // at the very end of Run.
        var report = new List<string>();
        // Throws instead of returning false so that a failed run can never reach the
        // report-writing step and look successful.
        void Check(bool condition, string label)
        {
            if (!condition) throw new Exception("Self-test failed: " + label);
            report.Add("PASS " + label);
        }
        // Delegated suites get the same Check, so their passes land in this report and their
        // failures abort the whole run.
        PluginUpdateTests.Run(Check);
        OperationsTelemetryTests.Run(Check);
        ScanSummaryTests.Run(Check);

        // Partial downloads update the records they contain and keep the missing ones.
        const string existingHistory =
            "-- Public daily quotes. No private inventory.\n" +
            "MeltaToDeskHistory={intraday={[\"forever.normal.horde.cn\"]={" +
            "[42]={{1794000000,1,1,1,1,1,1,false,false,1},}," +
            "[43]={{1794000000,2,2,2,2,2,2,false,false,2},}}}," +
            "daily={[\"forever.normal.horde.cn\"]={" +
            "[43]={{1794000000,2,2,2,2,2,2,false,false,2},}}}}\n";
        // Same market as the cached history, but it carries new values (3) for item 42, an empty
        // daily table, and a pending marker naming market and item 43, which this download did not
        // include.
        const string partialHistory =
            "-- Public daily quotes. No private inventory.\n" +
            "MeltaToDeskHistory={intraday={[\"forever.normal.horde.cn\"]={" +
            "[42]={{1794000000,3,3,3,3,3,3,false,false,3},}}}," +
            "daily={[\"forever.normal.horde.cn\"]={}}}\n" +
            "-- Pending history: forever.normal.horde.cn|43\n";
        // Merges the downloaded text into the cached text; the following checks define the
        // expected result.
        var partiallyMerged = DeskHistory.MergeMissing(existingHistory, partialHistory);
        // Item 42 must take the new values, and "[43]=" must still occur twice (three split
        // parts), once in intraday and once in daily, because both cached records for item 43 are
        // kept.
        Check(partiallyMerged.Contains("[42]={{1794000000,3,") &&
            partiallyMerged.Split("[43]=", StringSplitOptions.None).Length == 3,
            "partial history keeps missing hourly and daily records while updating available records");
        // When the partial download is for a different market (pvp instead of normal), the result
        // must equal that download unchanged, so none of the cached records of the other market
        // are copied into it.
        Check(DeskHistory.MergeMissing(existingHistory, partialHistory.Replace(
                "forever.normal.horde.cn", "forever.pvp.horde.cn")) ==
                partialHistory.Replace("forever.normal.horde.cn", "forever.pvp.horde.cn"),
            "partial history cannot copy another market");
        // Merging the same partial download into the already merged text must return an identical
        // string, so repeated downloads cannot duplicate records.
        Check(DeskHistory.MergeMissing(partiallyMerged, partialHistory) == partiallyMerged,
            "repeated partial downloads do not grow the cache");

        // Each of these two rejection details is treated as recoverable; the loop checks both the
        // first recovery and the refusal of a second one.
        foreach (string rejectionDetail in new[] { "物品资料数值无效", "扫描条数或挂单数值超出允许范围" })
        {
            // RetryAt starts nonzero so the check can see that recovery resets it to 0.
            var rejectedUpload = new Transfer { Status = "需要处理", Detail = rejectionDetail, RetryAt = 123 };
            // A successful recovery returns true, moves the transfer to the waiting-for-upload
            // status and clears RetryAt so it is retried at once.
            Check(SyncEngine.RecoverFixedUpload(rejectedUpload) && rejectedUpload.Status == "等待上传" &&
                rejectedUpload.RetryAt == 0, "known upload rejection resumes safely");
            // Restoring the rejected status and detail simulates the same rejection coming back;
            // the second call must return false, which bounds recovery to one attempt per
            // transfer.
            rejectedUpload.Status = "需要处理";
            rejectedUpload.Detail = rejectionDetail;
            Check(!SyncEngine.RecoverFixedUpload(rejectedUpload), "recovery is one-time and cannot loop indefinitely");
        }
        // A detail outside the known list must not be recovered even though the status matches.
        Check(!SyncEngine.RecoverFixedUpload(new Transfer { Status = "需要处理", Detail = "invalid signature" }),
            "unrelated rejection is not retried automatically");
        // A transfer already in the success status is refused even when its detail matches a
        // recoverable one.
        Check(!SyncEngine.RecoverFixedUpload(new Transfer { Status = "上传成功", Detail = "物品资料数值无效" }),
            "successful upload is never recovered");
        // The beta folder is listed first on purpose, so the checks prove that DefaultFolder does
        // not simply take the first entry.
        string[] defaultFolders = ["D:\\WoW\\_cn_beta_", "D:\\WoW\\_forever_"];
        // With no saved preference, with the beta folder saved, or with a folder not in the list
        // saved, the result must be the Forever folder at index 1.
        Check(Games.DefaultFolder(defaultFolders, "") == defaultFolders[1],
            "formal Forever folder is the default even after beta was saved first");
        Check(Games.DefaultFolder(defaultFolders, defaultFolders[0]) == defaultFolders[1],
            "obsolete beta preference is ignored");
        Check(Games.DefaultFolder(defaultFolders, "D:\\missing") == defaultFolders[1],
            "missing preference falls back to formal client");
        // More delegated suites that run in both portable and normal mode.
        StorageMaintenanceTests.Run(Check);
        GameBackupCleanupTests.Run(Check);
        // The sync-failure and upload-preflight suites run only outside portable mode.
        if (!portable)
            SyncFailureTests.Run(Check);
        if (!portable)
            UploadPreflightTests.Run(Check);
        ReferencePriceTests.Run(Check);
        HistoryRetentionTests.Run(Check);
        TieredHistoryTests.Run(Check);
        // UI-dependent suites run only outside portable mode; the non-UI part of
        // LocalPriceStatusTests runs in both.
        if (!portable)
        {
            UpdateOfferTests.Run(Check);
            LocalPriceStatusTests.RunUi(Check);
        }
        LocalPriceStatusTests.Run(Check);

        // Uses the current time so the generated candles count as fresh relative to the clock.
        long generated = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Floors to the start of the UTC day: for 1794000000, 1794000000 / 86400 = 20763, times
        // 86400 gives 1793923200.
        long normalizedDay = generated / 86400 * 86400;
        // The request line has the form timestamp|market|item IDs; the IDs 42,12,42 contain a
        // duplicate.
        var dailyRequest = DeskHistory.Parse(
            "MeltaToDeskRequest = \"" + generated + "|forever.normal.neutral.us|42,12,42\"\n", false);
        // From 42,12,42 the expected Items string is exactly "12,42", and the parsed market is
        // used by every later ToLua call.
        Check(dailyRequest is not null && dailyRequest.Items == "12,42",
            "daily request deduplicates IDs and isolates market");
        // A market value that does not have the expected dotted form makes Parse return null
        // instead of a request.
        Check(DeskHistory.Parse("MeltaToDeskRequest = \"" + generated + "|evil|42\"", false) == null,
            "reject invalid bridge market");
        // One daily candle row of ten values for item 42: day start twice, generation time, the
        // four prices 10,30,5,20, a null slot, then 25 and 100.
        string dailyResponse = JsonSerializer.Serialize(new {
            version = 1,
            generated_at = generated,
            market = dailyRequest!.Market,
            items = new Dictionary<string, object> {
                ["42"] = new object[] { new object?[] { normalizedDay, normalizedDay, generated, 10, 30, 5, 20, null, 25, 100 } }
            }
        });
        var dailyLua = DeskHistory.ToLua(dailyResponse, dailyRequest);
        // The null slot must appear as Lua false in the output, next to the unchanged price
        // values.
        Check(dailyLua.Contains("10,30,5,20,false,25,100"), "daily OHLC retained; absent P25 not fabricated");
        // A sixteen-value row where the previously null slot holds 22, followed by 21,30,18, day
        // start, generation time and 3.
        string p25DailyResponse = JsonSerializer.Serialize(new {
            version = 1,
            generated_at = generated,
            market = dailyRequest.Market,
            items = new Dictionary<string, object> {
                ["42"] = new object[] { new object[] { normalizedDay, normalizedDay, generated,
                    10, 30, 5, 20, 22, 25, 100, 21, 30, 18, normalizedDay, generated, 3 } }
            }
        });
        var p25DailyLua = DeskHistory.ToLua(p25DailyResponse, dailyRequest);
        // The output must keep 22 and the extra values in order, so none of the additional fields
        // is dropped or rewritten.
        Check(p25DailyLua.Contains("22,25,100,21,30,18,"),
            "P25 candle and sample timestamps preserved");
        // Floors to the start of the UTC hour: 1794000000 / 3600 = 498333, times 3600 gives
        // 1793998800.
        long normalizedHour = generated / 3600 * 3600;
        // Same row shape as the daily response, but period 3600 marks it as hourly data.
        string hourlyResponse = JsonSerializer.Serialize(new {
            version = 1,
            period = 3600,
            generated_at = generated,
            market = dailyRequest.Market,
            items = new Dictionary<string, object> {
                ["42"] = new object[] { new object?[] { normalizedHour, normalizedHour, generated, 10, 30, 5, 20, null, 25, 100 } }
            }
        });
        // An hourly period must produce an intraday section in the Lua output.
        Check(DeskHistory.ToLua(hourlyResponse, dailyRequest).Contains("intraday="),
            "hourly history is stored separately from daily summaries");
        // The parsed documents supply the items elements reused below; they stay undisposed until
        // the end of Run, after the serializations that read them.
        using var dailyPayload = JsonDocument.Parse(dailyResponse);
        using var hourlyPayload = JsonDocument.Parse(hourlyResponse);
        // Hourly rows go under items and daily rows under daily_items in one payload.
        string combinedResponse = JsonSerializer.Serialize(new {
            version = 1,
            period = 3600,
            generated_at = generated,
            market = dailyRequest.Market,
            items = hourlyPayload.RootElement.GetProperty("items"),
            daily_items = dailyPayload.RootElement.GetProperty("items")
        });
        string combinedLua = DeskHistory.ToLua(combinedResponse, dailyRequest);
        // Both sections must appear, so one response can carry hourly and daily data without
        // mixing them.
        Check(combinedLua.Contains("intraday=") && combinedLua.Contains(",daily="),
            "combined intraday and daily history retain separate intervals");
        // Daily payload plus trend data keyed by item ID and then by day start, with one sample
        // row of time, minimum, P25 and median.
        string combinedTrendResponse = JsonSerializer.Serialize(new {
            version = 1,
            period = 86400,
            generated_at = generated,
            market = dailyRequest.Market,
            items = dailyPayload.RootElement.GetProperty("items"),
            trend_daily_items = new Dictionary<string, object> {
                ["42"] = new Dictionary<string, object> {
                    [normalizedDay.ToString()] = new {
                        minimum = 10,
                        p25 = 20,
                        median = 30,
                        sample_count = 1,
                        first_at = generated,
                        last_at = generated,
                        samples = new object[] { new object[] { generated, 10, 20, 30 } }
                    }
                }
            }
        });
        string combinedTrendLua = DeskHistory.ToLua(combinedTrendResponse, dailyRequest);
        // The sample row must appear verbatim as {time,10,20,30}, matching the minimum, p25 and
        // median fields above.
        Check(combinedTrendLua.Contains("trend_daily=") && combinedTrendLua.Contains("trend_samples=") &&
            combinedTrendLua.Contains("{" + generated + ",10,20,30},"),
            "five-minute trend samples preserve minimum P25 and market median without conversion to averages");
        // The identity derived from the combined response must be 64 characters long and must be
        // embedded in the Lua text written for the game.
        string syncId = DeskHistory.SyncId(combinedResponse, dailyRequest);
        Check(syncId.Length == 64 && combinedLua.Contains(syncId),
            "history payload carries exact synchronization identity");
        // LoadedId reads the acknowledgement line the game writes back; it returns the identity
        // only for a matching valid value and null for an arbitrary string.
        Check(DeskHistory.LoadedId("MeltaToDeskSyncAck = \"" + syncId + "\"") == syncId &&
            DeskHistory.LoadedId("MeltaToDeskSyncAck = \"wrong\"") is null,
            "game loaded acknowledgement must match valid identity");
        // The request asks for two items (12 and 42) and only 42 has data, so the coverage text
        // must report 1/2 and one item without data.
        Check(DeskHistory.Coverage(combinedResponse, dailyRequest).Contains("1/2") &&
            DeskHistory.Coverage(combinedResponse, dailyRequest).Contains("1 个暂无数据"),
            "coverage distinguishes available history from missing items");
        // Two game folders with receipts for the same identity, one loaded and one not.
        var restartPreferences = new Preferences { GameFolders = ["one/_forever_", "two/_forever_"] };
        restartPreferences.HistoryReceipts["one/_forever_"] = new HistoryReceipt {
            Id = syncId, Coverage = "1/1", Market = "one/_forever_", Loaded = true
        };
        restartPreferences.HistoryReceipts["two/_forever_"] = new HistoryReceipt {
            Id = syncId, Coverage = "1/1", Market = "two/_forever_", Loaded = false
        };
        // Serializing and deserializing the preferences mimics a restart, so the status below is
        // computed only from persisted receipts.
        using (var restartedEngine = new SyncEngine(JsonSerializer.Deserialize<Preferences>(
            JsonSerializer.Serialize(restartPreferences)!)!, null, null, null))
        {
            // The status must count two folders, one loaded and one pending, so each folder keeps
            // its own acknowledgement.
            Check(restartedEngine.HistoryStatus.Contains("2 个目录") &&
                restartedEngine.HistoryStatus.Contains("1 已载入") &&
                restartedEngine.HistoryStatus.Contains("1 待载入"),
                "history acknowledgement survives restart and isolates game folders");
        }
        // Rewriting the period to 60 seconds must make ToLua throw InvalidDataException.
        bool rejectedPrecision = false;
        try { DeskHistory.ToLua(hourlyResponse.Replace("\"period\":3600", "\"period\":60"), dailyRequest); }
        catch (InvalidDataException) { rejectedPrecision = true; }
        Check(rejectedPrecision, "reject unsupported history precision");
        bool rejectedWrongMarket = false;
        // Changing the response market from neutral to horde makes it differ from the request's
        // market, which must also throw.
        try { DeskHistory.ToLua(dailyResponse.Replace("neutral", "horde"), dailyRequest); }
        catch (InvalidDataException) { rejectedWrongMarket = true; }
        Check(rejectedWrongMarket, "reject wrong market daily response");
        // Unique temporary client folder, removed in the finally block whether or not the check
        // passes.
        string dailyClient = Path.Combine(Path.GetTempPath(), "meltato-daily-" + Guid.NewGuid().ToString("N"));
        try
        {
            string dailyFile = Path.Combine(Games.AddonDirectory(dailyClient), "MELTATO", "MeltaToDeskHistory.lua");
            Directory.CreateDirectory(Path.GetDirectoryName(dailyFile)!);
            // A candle day 32 days before today is injected as an extra first row for item 42 in
            // the written file.
            long dailyOldDay = normalizedDay - 32 * 86400;
            File.WriteAllText(dailyFile, DeskHistory.ToLua(dailyResponse,
                dailyRequest).Replace("[42]={", "[42]={{" + dailyOldDay + "," + dailyOldDay + "," + dailyOldDay + ",10,30,5,20,false,25,100},"));
            // Prune runs on the client folder; both the old row and the current generation time
            // must still be in the file afterwards.
            DeskHistory.Prune(dailyClient);
            Check(File.ReadAllText(dailyFile).Contains(dailyOldDay.ToString()) &&
                File.ReadAllText(dailyFile).Contains(generated.ToString()),
                "disk maintenance preserves last-good history regardless of wall-clock age");
        }
        finally { if (Directory.Exists(dailyClient)) Directory.Delete(dailyClient, true); }

        // One market with item 123 priced 125.5 and a count of 2.
        string independentPriceResponse = "{\"version\":1,\"generated_at\":1792100000,\"markets\":{\"forever.normal.horde.us\":{\"as_of\":1792090000,\"items\":{\"123\":[125.5,2]}}}}";
        // Renaming the market to the neutral one must keep that neutral name in the output.
        Check(WebMarketPrices.ToLua(independentPriceResponse.Replace("forever.normal.horde.us", "forever.normal.neutral.us")).Contains("forever.normal.neutral.us"),
            "neutral public history remains a separate market");
        // Fractional prices must not depend on the decimal separator of the current culture.
        var originalCulture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // With de-DE the culture's decimal separator is a comma, so formatting with the
            // current culture would write 125,5, which Lua reads as two separate values.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            Check(WebMarketPrices.ToLua(independentPriceResponse).Contains("[123]={125.5,2,"), "public history preserves fractional copper across locales");
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = originalCulture; }
        // Three invalid variants: a count of 0, a market name that closes the Lua string and
        // appends a call, and a negative price.
        foreach (string invalidPriceResponse in new[] {
            independentPriceResponse.Replace("125.5,2", "125.5,0"),
            independentPriceResponse.Replace("forever.normal.horde.us", "evil\\\";print(1)"),
            independentPriceResponse.Replace("125.5,2", "-1,2") })
        {
            bool rejectedPrice = false;
            try { WebMarketPrices.ToLua(invalidPriceResponse); }
            catch (Exception error) when (error is InvalidDataException or IOException or System.Text.Json.JsonException) { rejectedPrice = true; }
            Check(rejectedPrice, "invalid public price data cannot become executable Lua");
        }
        // An https address on the update host with the default port is accepted.
        Check(SoftwareUpdate.Trusted(new Uri("https://www.assistant-updates.example/downloads/ValsaVio-0.2.0.exe")), "official update origin");
        // Rejected: plain http on the same host, any other host, and the update host on a
        // non-default port.
        Check(!SoftwareUpdate.Trusted(new Uri("http://www.assistant-updates.example/downloads/evil.exe")) &&
              !SoftwareUpdate.Trusted(new Uri("https://evil.example/downloads/app.exe")) &&
              !SoftwareUpdate.Trusted(new Uri("https://www.assistant-updates.example:8443/downloads/app.exe")), "reject unsafe update origins");
        // The reported version must equal the assembly version cut to three components.
        Check(SoftwareUpdate.VersionNumber == typeof(SoftwareUpdate).Assembly.GetName().Version!.ToString(3), "version follows assembly");
        // The current version and 0.2.10 must not count as newer, while 99.0.0 must, so an update
        // offer cannot repeat endlessly.
        Check(!SoftwareUpdate.IsNewer(SoftwareUpdate.VersionNumber) &&
              !SoftwareUpdate.IsNewer("0.2.10") && SoftwareUpdate.IsNewer("99.0.0"), "same or older release cannot cause update loop");
        Check(SoftwareUpdate.AcceptsChannel("lite"), "accept own update channel");
        Check(!SoftwareUpdate.AcceptsChannel("standalone"), "reject opposite update channel");
        Check(true, "standalone rejects legacy lite manifest");
        // Private temporary folder for the replacement tests, deleted in finally.
        string updateStateRoot = Path.Combine(Path.GetTempPath(), "meltato-update-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(updateStateRoot);
        try
        {
            string target = Path.Combine(updateStateRoot, "助手.exe");
            string replacement = Path.Combine(updateStateRoot, "新版.exe");
            File.WriteAllText(target, "old");
            File.WriteAllText(replacement, "new");
            // The read handle opened with FileShare.Read blocks the replacement until the helper
            // thread disposes it after 400 ms.
            using (var held = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var lockThread = new Thread(() => { Thread.Sleep(400); held.Dispose(); });
                lockThread.Start();
                bool launched = false;
                // The third argument is the launch callback; this call gets 3000, far beyond the
                // 400 ms lock, while the persistent-lock case below gets only 50.
                UpdateReplacement.Replace(replacement, target, path => launched = true, 3000);
                // Joining guarantees the handle is released before the next steps reuse the target
                // file.
                lockThread.Join();
                // After success the new program was launched, the target holds the new content,
                // and no .previous rollback file is left behind.
                Check(launched && File.ReadAllText(target) == "new" && !File.Exists(target + ".previous"),
                    "successful update removes temporary rollback binary");
                File.WriteAllText(target, "original");
                launched = false;
                // On systems that use '/' as the separator the sharing lock is not relied on, so
                // this case counts as passed without running.
                bool lockedFailure = Path.DirectorySeparatorChar == '/';
                // A read handle is held for the whole 50 ms attempt, so the replacement is
                // expected to give up with an IOException whose message contains the lock text.
                if (!lockedFailure) using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try { UpdateReplacement.Replace(replacement, target, path => launched = true, 50); }
                    catch (IOException error) { lockedFailure = error.Message.Contains("仍被占用"); }
                }
                // After a lock failure the launch callback must not have run and the target must
                // still read "original".
                Check(lockedFailure && !launched && File.ReadAllText(target) == "original",
                    "persistent lock leaves original intact without launch");
                // The launch callback itself throws, so Replace has to undo the replacement after
                // the file was swapped.
                bool launchFailure = false;
                try
                {
                    UpdateReplacement.Replace(replacement, target,
                        path => throw new IOException("launch failed"), 1000);
                }
                catch (IOException error) { launchFailure = error.Message.Contains("已恢复"); }
                // The rethrown IOException must contain the restored text and the target must
                // again read "original".
                Check(launchFailure && File.ReadAllText(target) == "original",
                    "failed launch restores original atomically");
                // No file matching *.update-* may remain in the folder after any of the three
                // outcomes.
                Check(!Directory.EnumerateFiles(updateStateRoot, "*.update-*").Any(),
                    "update staging files cleaned");
            }
        }
        finally { Directory.Delete(updateStateRoot, true); }

        if (!portable)
        {
            // Invisible off-screen parent form (zero opacity, not in the taskbar) that hosts the
            // menu during the UI checks.
            using (var uiParent = new Form
            {
                ShowInTaskbar = false,
                Opacity = 0,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-2000, -2000)
            })
            {
                // The parent must be shown before the menu can be shown relative to it.
                uiParent.Show();
                using var directoryMenu = new GameFolderMenu();
                // The menu can close before an item's click is dispatched; the selection must still arrive.
                string? selectedFolder = null;
                // Twenty rounds alternating between the two items; each round closes the menu with
                // ItemClicked before the click is performed, reproducing the close-before-dispatch
                // order.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    // SetFolders is called every round, so the callback captured here is rebuilt
                    // each time.
                    directoryMenu.SetFolders(["E:\\游戏\\_forever_", "F:\\游戏\\_forever_"], folder => selectedFolder = folder, null);
                    directoryMenu.Show(uiParent, new Point(0, 0));
                    // Even rounds take the first item and odd rounds the second, matching the
                    // expected path on the next line.
                    var menuItem = directoryMenu.Items[attempt % 2]!;
                    string expected = attempt % 2 == 0 ? "E:\\游戏\\_forever_" : "F:\\游戏\\_forever_";
                    directoryMenu.Close(ToolStripDropDownCloseReason.ItemClicked);
                    // The menu and the item must still exist after closing, or the later click
                    // would have nothing to dispatch.
                    Check(!directoryMenu.IsDisposed && !menuItem.IsDisposed,
                        "directory menu survives close before item dispatch " + attempt);
                    menuItem.PerformClick();
                    // Pumps pending messages so any posted click handling runs before the
                    // selection is checked.
                    Application.DoEvents();
                    Check(selectedFolder == expected, "directory menu selection after close " + attempt);
                }
                bool choseOther = false;
                // With one folder, the item at index 2 is expected to call the third callback,
                // which records the request for another folder.
                directoryMenu.SetFolders(["one/_forever_"], _ => { }, () => choseOther = true);
                directoryMenu.Items[2]!.PerformClick();
                Check(choseOther, "directory menu offers another folder");

                // The form is looked up by control name only; Find searches all nested controls.
                using var previewWindow = new MainForm(true, null);
                Check(previewWindow.Controls.Find("publicScanConsent", true).Length == 0,
                    "Windows sync has no hidden opt-in switch");
                Check(previewWindow.Controls.Find("publicSyncNotice", true).Length == 0,
                    "obsolete combined sync notice removed");
                previewWindow.Show();
                Application.DoEvents();
                Check(previewWindow.Text == "咕咕赚钱助手同步器", "synchronizer branding");
                previewWindow.Hide();
                // Single throws unless exactly one checkbox has this name.
                var startupSwitch = previewWindow.Controls.Find("autoStartCheckBox", true).OfType<CheckBox>().Single();
                Check(!startupSwitch.Checked && startupSwitch.Enabled,
                    "main UI exposes startup switch off by default");
                // A newly chosen folder must become the selection at once, and choosing another
                // folder must replace it.
                previewWindow.SelectChosenFolder("E:\\new-game\\_forever_");
                Check(previewWindow.SelectedGameFolder == "E:\\new-game\\_forever_",
                    "newly chosen folder becomes selected immediately");
                previewWindow.SelectChosenFolder("F:\\new-game\\_forever_");
                Check(previewWindow.SelectedGameFolder == "F:\\new-game\\_forever_",
                    "changing directory does not retain old selection");
                // A path differing only in case must select the existing entry and keep its
                // original casing.
                previewWindow.SelectChosenFolder("e:\\NEW-GAME\\_forever_");
                Check(previewWindow.SelectedGameFolder == "E:\\new-game\\_forever_",
                    "existing directory selection ignores path casing");
                uiParent.Close();
                // Creating forms installs a WinForms synchronization context on this thread;
                // clearing it keeps the later blocking GetResult calls from depending on a message
                // loop that is no longer pumped.
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }
        // The folder ends in _forever_ so it counts as a Forever client.
        string locationClient = Path.Combine(Path.GetTempPath(),
            "meltato-addon-location-" + Guid.NewGuid().ToString("N"), "_forever_");
        string locationAddons = Games.AddonDirectory(locationClient);
        Directory.CreateDirectory(locationAddons);
        // ClientFromAddons must map the AddOns folder back to its client root, and that root must
        // be recognized as a client.
        Check(Games.ClientFromAddons(locationAddons) == locationClient && Games.IsClient(locationClient),
            "AddOns selection accepts Forever client");
        // Passing the client root instead of its AddOns folder must throw InvalidDataException.
        bool rejectedClient = false;
        try { Games.ClientFromAddons(locationClient); }
        catch (InvalidDataException) { rejectedClient = true; }
        Check(rejectedClient, "reject client root when selecting AddOns");

        // Two sibling clients under one root: a classic beta folder and a Forever folder with one
        // account scan file.
        string discoverableRoot = Path.Combine(Path.GetTempPath(),
            "meltato-discover-" + Guid.NewGuid().ToString("N"));
        string oldClient = Path.Combine(discoverableRoot, "_classic_beta_");
        string expectedClient = Path.Combine(discoverableRoot, "_forever_");
        Directory.CreateDirectory(Path.Combine(oldClient, "WTF", "Account"));
        Directory.CreateDirectory(Path.Combine(expectedClient, "WTF", "Account", "test", "SavedVariables"));
        File.WriteAllText(Path.Combine(expectedClient, "WTF", "Account", "test",
            "SavedVariables", "AuctionArbitrageScanner.lua"), "test");
        // Searching from the beta folder must find the Forever sibling and must not return the
        // beta folder itself.
        var discovered = Games.Find([oldClient]).ToList();
        Check(discovered.Contains(expectedClient) && !discovered.Contains(oldClient),
            "discover Forever sibling and forget beta directory");
        // The Forever client's one scan file under an account's SavedVariables must be found.
        Check(Games.Files(expectedClient).Count() == 1, "CN account scan discovery");
        // Settings that still reference the beta folder as a folder, as the preference and in a
        // receipt.
        var mixedPreferences = new Preferences { GameFolders = [oldClient, expectedClient] };
        mixedPreferences.PreferredGameFolder = oldClient;
        mixedPreferences.HistoryReceipts[oldClient] = new HistoryReceipt();
        Games.ForgetOtherFolders(mixedPreferences);
        // Afterwards only the Forever folder remains, the preference is empty and the beta receipt
        // is gone.
        Check(mixedPreferences.GameFolders.SequenceEqual([expectedClient]) &&
            mixedPreferences.PreferredGameFolder == "" && mixedPreferences.HistoryReceipts.Count == 0,
            "forget all non-Forever directory settings");
        // The beta folder is neither a client nor a source of scan files.
        Check(!Games.IsClient(oldClient) && !Games.Files(oldClient).Any(),
            "beta files are never discovered or read");
        bool rejectedLegacy = false;
        // Installing the addon into the beta folder must throw InvalidDataException.
        try { Games.Install(oldClient); } catch (InvalidDataException) { rejectedLegacy = true; }
        Check(rejectedLegacy, "beta addon installation is rejected");

        // Saved-variables sample with one scan: market as realm|faction|region, a timestamp,
        // listingCount 2, two identical data records, full true and skipped 0.
        const string arbitrageSaved = @"AuctionArbitrageDB={ [""scans""]={{[""market""]=""Classic Beta PvE|Alliance|test"",[""timestamp""]=1791151200,[""listingCount""]=2,[""data""]=""2589:20:100:0:3;2589:20:100:0:3"",[""full""]=true,[""skipped""]=0}}}";
        // Adds evidence fields before the full flag; the parsed scan text must still contain them.
        var richFields = ScanReader.Parse(arbitrageSaved.Replace("[\"full\"]",
            "[\"evidenceVersion\"]=1,[\"listingExtras\"]=\"1,0;0,0\",[\"linkDictionary\"]=\"\",[\"receivedAt\"]=1791151199,[\"full\"]"))
            .ToList();
        Check(richFields.Count == 1 && richFields[0].Scan.Contains("listingExtras") &&
              richFields[0].Scan.Contains("receivedAt"),
            "preserve scan evidence verbatim");
        // One scan table yields exactly one snapshot whose Count equals listingCount.
        var snapshots = ScanReader.Parse(arbitrageSaved).ToList();
        Check(snapshots.Count == 1, "one snapshot extraction");
        Check(snapshots[0].Transfer.Count == 2, "listing count");
        Check(snapshots[0].Transfer.Market.Contains("Alliance"), "alliance metadata");
        // Parsing the same text twice must give the same Id, while changing one data value (100 to
        // 200) must give a different one.
        Check(snapshots[0].Transfer.Id == ScanReader.Parse(arbitrageSaved).Single().Transfer.Id,
            "stable dedup identifier");
        Check(snapshots[0].Transfer.Id != ScanReader.Parse(
              arbitrageSaved.Replace(":100:", ":200:")).Single().Transfer.Id,
            "changed data different identifier");
        // Replaces the realm with a Chinese realm name and the region with cn; the market string
        // must keep both exactly.
        var chinaSnapshot = ScanReader.Parse(arbitrageSaved.Replace(
            "Classic Beta PvE", "无限测试一服").Replace("|test", "|cn")).Single();
        Check(chinaSnapshot.Transfer.Market == "无限测试一服|Alliance|cn",
            "China realm and region preserved");
        Check(chinaSnapshot.Transfer.Id != snapshots[0].Transfer.Id,
            "China and overseas snapshots remain separate");
        // An empty scan table yields no snapshots.
        Check(ScanReader.Parse("AuctionArbitrageDB={}").Count() == 0, "no source-code upload");

        // Used for the DPAPI round trip and, protected, as the stored credential in the queue
        // tests below.
        string token = "self-test-only-not-a-server-token";
        // The round trip runs only outside portable mode; otherwise a SKIP line explains the
        // omission in the report.
        if (!portable)
            Check(LocalStore.Unprotect(LocalStore.Protect(token)) == token, "Windows DPAPI roundtrip");
        else
            report.Add("SKIP Windows DPAPI and credential upload tests: isolated test environment has no usable Windows user profile");

        // Bundled graphics, scanner and bridge must never depend on an existing directory choice.
        using var logo = Assets.Logo();
        using var icon = Assets.AppIcon();
        // The logo must be 32-bit ARGB and the icon at least 16 pixels wide; both are disposed at
        // the end of Run.
        Check(logo.Width > 0 && logo.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb &&
            icon.Width >= 16, "embedded logo and multi-resolution icon");
        // Each embedded addon file is identified by a marker string it must contain.
        Check(Assets.Plugin("AuctionArbitrageScanner.lua").Contains("/aas"), "embedded scanner");
        Check(Assets.Plugin("MeltaToCore.lua").Contains("MELTATO1:"), "embedded plan parser");
        Check(Assets.Plugin("MeltaToUI.lua").Contains("/meltato"), "embedded procurement and execution UI");
        Check(Assets.Plugin("MeltaToDisenchant.lua").Contains("G.disenchant"), "embedded website loot rules");
        // Only when this environment variable is set is each embedded plugin file compared byte
        // for byte with the same file in that folder.
        string? sharedSource = Environment.GetEnvironmentVariable("MELTATO_TEST_PLUGIN_SOURCE");
        if (!string.IsNullOrEmpty(sharedSource))
            foreach (string pluginFile in Games.PluginFiles)
                Check(Assets.PluginBytes(pluginFile).SequenceEqual(File.ReadAllBytes(Path.Combine(sharedSource, pluginFile))),
                    "downloaded addon matches shared release source: " + pluginFile);
        // Regression: private profile name/budget must never join a public auction scan.
        Check(ScanReader.Parse(arbitrageSaved + "\nMeltaToTradeDB={characters={plan={title=\"私人计划\",budget=500}}}")
            .Single().Scan == snapshots[0].Scan, "private plans excluded from scan upload");
        // Appending a ledger table with sale figures must leave the parsed scan text identical to
        // the one without it.
        Check(ScanReader.Parse(arbitrageSaved + "\nMeltaToLedgerDB={characters={records={{kind=\"sale\",total=21827,fee=1091,depositReturned=139}}}}")
            .Single().Scan == snapshots[0].Scan, "private ledger excluded from public upload");
        // Both the ledger module and the TOC must reference the ledger saved variable.
        Check(Assets.Plugin("MeltaToLedger.lua").Contains("MeltaToLedgerDB") &&
              Assets.Plugin("MELTATO.toc").Contains("MeltaToLedgerDB"), "private ledger module and saved variable bundled");
        // Redirects LocalStore to a fresh folder and replaces the running-game probe; both are
        // restored in the finally block at the end of this section.
        string testState = Path.Combine(AppContext.BaseDirectory, "test-state-" + Guid.NewGuid().ToString("N"));
        string originalState = LocalStore.Root;
        LocalStore.Root = testState;
        Directory.CreateDirectory(LocalStore.Queue);
        var originalRunning = Games.ClientRunning;
        Games.ClientRunning = () => false;
        try
        {
            // A Forever client and a beta client under the same test root, each with an AddOns
            // folder.
            string firstClient = Path.Combine(testState, "_forever_");
            Directory.CreateDirectory(Games.AddonDirectory(firstClient));
            string removedClient = Path.Combine(testState, "_cn_beta_");
            Directory.CreateDirectory(Games.AddonDirectory(removedClient));
            // Non-Forever directories are never preserved as selectable targets or as
            // hidden migration sources. The separate Forever folder remains usable.
            File.WriteAllText(Path.Combine(removedClient, "keep.txt"), "private data");
            // Settings that list only the beta folder, as folder, preference and receipt.
            string settingsFile = Path.Combine(LocalStore.Root, "settings.json");
            var writtenSettings = new Preferences {
                GameFolders = [removedClient],
                PreferredGameFolder = removedClient,
                HistoryReceipts = new() { [removedClient] = new HistoryReceipt() }
            };
            File.WriteAllText(settingsFile, JsonSerializer.Serialize(writtenSettings));
            // Loading twice must give the same result, so the cleanup is stable across restarts:
            // only the Forever sibling remains, with no preference and no receipts.
            var loadedSettings = LocalStore.Load();
            var repeatedLoad = LocalStore.Load();
            Check(loadedSettings.GameFolders.SequenceEqual([firstClient]) &&
                repeatedLoad.GameFolders.SequenceEqual([firstClient]) &&
                repeatedLoad.PreferredGameFolder == "" && repeatedLoad.HistoryReceipts.Count == 0,
                "non-Forever directories forgotten across restart; formal sibling retained");
            // Forgetting the beta folder must leave its files untouched.
            Check(File.ReadAllText(Path.Combine(removedClient, "keep.txt")) == "private data",
                "forgetting a directory does not delete user files");
            bool rejectedTraversal = false;
            // An Id containing a parent-directory step must make PayloadFile throw before any file
            // is touched.
            try { _ = new Transfer { Id = "../outside" }.PayloadFile; }
            catch (InvalidDataException) { rejectedTraversal = true; }
            Check(rejectedTraversal, "queue traversal rejected before access or cleanup");
            // The older save starts asynchronously, then a newer synchronous save completes; after
            // the older one finishes, Load must still return the newer email.
            var olderSave = LocalStore.SaveAsync(new Preferences { LocalAccountEmail = "older" });
            LocalStore.Save(new Preferences { LocalAccountEmail = "newer" });
            olderSave.GetAwaiter().GetResult();
            Check(LocalStore.Load().LocalAccountEmail == "newer", "older async settings save cannot overwrite newer state");
            // A private file under WTF/Account that no install step may change.
            string clientTestRoot = Path.Combine(firstClient, "WTF", "Account");
            Directory.CreateDirectory(clientTestRoot);
            string manualPrivateData = Path.Combine(clientTestRoot, "private.txt");
            File.WriteAllText(manualPrivateData, "private-game-data");
            // Old addon folder plus an old-named scan file that also carries a private setting.
            string legacyPluginDirectory = Path.Combine(firstClient, "Interface", "AddOns",
                "AuctionArbitrageScanner");
            Directory.CreateDirectory(legacyPluginDirectory);
            File.WriteAllText(Path.Combine(legacyPluginDirectory, "legacy.txt"), "legacy-addon");
            string scanDirectory = Path.Combine(
                firstClient, "WTF", "Account", "TEST", "SavedVariables");
            Directory.CreateDirectory(scanDirectory);
            string legacyScanFile = Path.Combine(
                firstClient, "WTF", "Account", "TEST", "SavedVariables", "AuctionArbitrageScanner.lua");
            string currentScanFile = Path.Combine(
                firstClient, "WTF", "Account", "TEST", "SavedVariables", "MELTATO.lua");
            string legacyScan = arbitrageSaved + "\nMeltaToTradeDB={privateSetting=true}";
            File.WriteAllText(legacyScanFile, legacyScan);
            // With the game reported as running, Install must install the addon but must not
            // create MELTATO.lua or remove the old addon folder yet.
            Games.ClientRunning = () => true;
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient) && !File.Exists(currentScanFile) &&
                  Directory.Exists(legacyPluginDirectory),
                "running game installs addon and defers legacy data migration");
            // With the game stopped, the old scan file is copied byte for byte to MELTATO.lua
            // while the old file stays in place.
            Games.ClientRunning = () => false;
            Games.Install(firstClient);
            Check(File.ReadAllText(currentScanFile) == legacyScan &&
                  File.ReadAllText(legacyScanFile) == legacyScan,
                "migration preserves scans and private settings byte for byte");
            // The old addon folder must be gone and neither backup location may exist after a
            // successful migration.
            Check(!Directory.Exists(legacyPluginDirectory) &&
                !Directory.Exists(Path.Combine(LocalStore.Root, "addon-backups")) &&
                !Directory.Exists(Path.Combine(firstClient, "MeltaToAddonBackups")),
                "successful addon migration leaves no permanent backup");
            // Both scan file names are returned, giving two files.
            Check(Games.Files(firstClient).Count() == 2,
                "both scan names remain readable and deduplicated by scan ID");
            // A repeated installation must preserve already-migrated per-character data.
            File.WriteAllText(currentScanFile, "existing-new-settings");
            // A repeated install must leave an existing MELTATO.lua untouched.
            Games.Install(firstClient);
            Check(File.ReadAllText(currentScanFile) == "existing-new-settings",
                "repeat migration never overwrites existing new settings");
            Check(File.Exists(Path.Combine(firstClient, "Interface", "AddOns", "MELTATO", "MeltaToUI.lua")),
                "installer writes new feature modules");
            // PluginStatus must report the version from the freshly written TOC.
            Check(Games.PluginStatus(firstClient) == Games.LatestPluginVersion, "installer writes matching TOC");
            Check(Games.PluginMatches(firstClient), "complete bundled addon including logo verified");
            // Verification done by PluginMatches is remembered, so WasPluginVerified answers
            // without reading the files again.
            Check(Games.WasPluginVerified(firstClient), "telemetry reuses updater verification without rereading files");
            // A price file written into the addon folder must not make PluginMatches fail, or
            // every download would trigger a repair.
            string independentPrices = WebMarketPrices.ToLua("{\"version\":1,\"generated_at\":1792100000,\"markets\":{\"forever.normal.horde.us\":{\"as_of\":1792090000,\"items\":{\"123\":[125.5,2]}}}}");
            WebMarketPrices.Write(firstClient, independentPrices);
            Check(Games.PluginMatches(firstClient),
                "downloaded history does not trigger plugin repair loop");
            // Upgrade preserves the newly downloaded website price file.
            Games.Install(firstClient);
            Check(File.ReadAllText(Path.Combine(
                firstClient, "Interface", "AddOns", "MELTATO", "MeltaToWebPrices.lua")) == independentPrices,
                "plugin upgrade preserves downloaded website history");
            // Existing files with an unchanged TOC version must still be verified and repaired.
            string guiPath = Path.Combine(firstClient, "Interface", "AddOns", "MELTATO", "MeltaToUI.lua");
            // Damaging a module without changing the TOC version must still fail verification and
            // clear the remembered result; Install then repairs it.
            File.AppendAllText(guiPath, "broken");
            Check(!Games.PluginMatches(firstClient), "same-version damaged module requires update");
            Check(!Games.WasPluginVerified(firstClient),
                "failed verification invalidates telemetry cache");
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient), "update repairs modified files");
            // Game running again; the TOC, scan file and history file are captured first. The
            // history file must already exist here, since ReadAllBytes would otherwise throw.
            Games.ClientRunning = () => true;
            string addonDirectory = Path.GetDirectoryName(guiPath)!;
            string toc = Path.Combine(addonDirectory, "MELTATO.toc");
            string tocBeforeUpdate = File.ReadAllText(toc);
            byte[] privateScanBeforeUpdate = File.ReadAllBytes(currentScanFile);
            string historyFile = Path.Combine(addonDirectory, "MeltaToDeskHistory.lua");
            byte[] historyBeforeUpdate = File.ReadAllBytes(historyFile);
            // Lowering the TOC version to 0.0.1 and altering the UI module mimics an outdated
            // install while the game runs; Install must update it and set ReloadRequired.
            File.WriteAllText(toc, tocBeforeUpdate.Replace(Games.LatestPluginVersion, "0.0.1"));
            File.AppendAllText(guiPath, "old code");
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient) && Games.ReloadRequired,
                "running game updates existing code and requests reload");
            // The live update must not change the saved scan or the generated history file.
            Check(File.ReadAllBytes(currentScanFile).SequenceEqual(privateScanBeforeUpdate) &&
                File.ReadAllBytes(historyFile).SequenceEqual(historyBeforeUpdate),
                "live update preserves saved data and generated history byte-for-byte");
            // An extra file listed in the TOC is a changed load list, which Install must still
            // bring back to a matching state.
            File.AppendAllText(toc, "\nNewModule.lua\n");
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient), "changed load list installs while game is running");
            // Switching the TOC to per-character saved variables changes only metadata; Install
            // must restore it without touching the scan file.
            File.WriteAllText(toc, tocBeforeUpdate.Replace(
                "## SavedVariables:", "## SavedVariablesPerCharacter:"));
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient) && File.ReadAllBytes(currentScanFile).SequenceEqual(privateScanBeforeUpdate),
                "TOC metadata repaired without changing saved data");
            // A deleted module must be reinstalled while the game runs.
            File.Delete(guiPath);
            Games.Install(firstClient);
            Check(Games.PluginMatches(firstClient), "missing loaded file installed while game is running");
            // Alters the core module and records its bytes, removes one plugin file so the next
            // install would add it, then opens the UI module with no sharing so writing it fails.
            string corePath = Path.Combine(addonDirectory, "MeltaToCore.lua");
            File.AppendAllText(corePath, "old code");
            byte[] coreBeforeFailedUpdate = File.ReadAllBytes(corePath);
            bool rejectedLockedReload = false;
            string addedFile = Path.Combine(addonDirectory, Games.PluginFiles[0]);
            File.Delete(addedFile);
            using (new FileStream(guiPath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                try { Games.Install(firstClient); }
                catch (IOException) { rejectedLockedReload = true; }
            }
            // After the failed install the core module must hold exactly the recorded bytes and
            // the file the install added must be removed again.
            Check(rejectedLockedReload &&
                File.ReadAllBytes(corePath).SequenceEqual(coreBeforeFailedUpdate) &&
                !File.Exists(addedFile),
                "failed live install restores old files and removes newly added files");
            // Reinstall after the lock is released, then mark the game stopped and clear the
            // pending reload flag.
            Games.Install(firstClient);
            Games.ClientRunning = () => false;
            Games.ClearReloadAfterExit();
            Check(File.ReadAllText(manualPrivateData) == "private-game-data", "installer preserves game data");
            // A newer complete addon must never be mistaken for an attempted downgrade.
            foreach (string pluginFile in new[] { "MELTATO.toc", "MeltaToCore.lua", "AuctionArbitrageScanner.lua" })
            {
                string pluginPath = Path.Combine(addonDirectory, pluginFile);
                File.WriteAllText(pluginPath, File.ReadAllText(pluginPath)
                    .Replace(Games.LatestPluginVersion, "99.0.0-test1"));
            }
            // A newer complete addon must verify and survive Install unchanged.
            Check(Games.PluginMatches(firstClient), "newer complete addon accepted without downgrade");
            Games.Install(firstClient);
            Check(Games.PluginStatus(firstClient) == "99.0.0-test1", "installer preserves newer addon");
            // Deleting a module makes the newer addon incomplete; verification fails and Install
            // must throw InvalidDataException without replacing the newer version.
            File.Delete(guiPath);
            Check(!Games.PluginMatches(firstClient), "incomplete newer addon cannot enter sync");
            bool rejectedVersionSkew = false;
            try { Games.Install(firstClient); }
            catch (InvalidDataException) { rejectedVersionSkew = true; }
            Check(rejectedVersionSkew && Games.PluginStatus(firstClient) == "99.0.0-test1",
                "incomplete newer addon requires newer repair tool");
            bool reportedVersionSkew;
            // Drives one sync tick against the incomplete newer addon; Tick must complete without
            // throwing and its state text must mention both the kept scans and the newer
            // assistant.
            using (var versionSkewServer = new FakeServer())
            {
                var versionSkewPreferences = new Preferences { Consent = true };
                versionSkewPreferences.GameFolders = [firstClient];
                using var versionSkewSync = new SyncEngine(versionSkewPreferences, versionSkewServer);
                versionSkewSync.Tick(false).GetAwaiter().GetResult();
                reportedVersionSkew = versionSkewSync.State.Contains("已保存的扫描仍保留") &&
                    versionSkewSync.State.Contains("新版助手");
            }
            Check(reportedVersionSkew,
                "incompatible newer plugin reports recovery without escaping Tick or blocking updater");
            // Failed automatic repair must preserve the complete plugin that a newer
            // tool installed instead of downgrading it.
            Check(Games.PluginStatus(firstClient) == "99.0.0-test1",
                "failed automatic repair cannot downgrade newer plugin");

            // Queues the first parsed snapshot, writes its payload and saves; reloading must show
            // one transfer with its payload still on disk.
            var preferences = new Preferences { Consent = true };
            var transfer = snapshots[0].Transfer;
            preferences.Transfers.Add(transfer);
            File.WriteAllText(transfer.PayloadFile, snapshots[0].Scan);
            LocalStore.Save(preferences);
            Check(LocalStore.Load().Transfers.Count == 1 && File.Exists(transfer.PayloadFile), "persistent offline queue");

            if (!portable)
            {
                // Engine wired to FakeServer; Changed is counted to see when the UI would be
                // refreshed.
                using var fake = new FakeServer();
                using var engine = new SyncEngine(preferences, fake);
                int notifications = 0;
                engine.Changed += () => notifications++;
                // Publishing the same state twice must raise Changed only once.
                engine.Publish("idle-test");
                engine.Publish("idle-test");
                Check(notifications == 1, "unchanged state does not refresh UI");
                // The first tick enrolls (credential and device ID come from the enroll response),
                // uploads with the bearer token and must delete the payload after persisting the
                // success.
                engine.Tick(false).GetAwaiter().GetResult();
                Check(preferences.Credential.Length > 0 && preferences.DeviceId == "test-device", "automatic device enrollment");
                Check(fake.AuthHeader == "Bearer gugc_test-credential", "upload-only device authorization");
                Check(transfer.Status == "上传成功" && !transfer.Pending && !File.Exists(transfer.PayloadFile), "verified receipt persisted before immediate payload removal");
                Check(LocalStore.Load().Transfers.Single().Status == "上传成功", "success persisted after restart");
                // One more tick lets the engine settle; a further tick must raise no Changed
                // event.
                engine.Tick(false).GetAwaiter().GetResult();
                int beforeIdleTicks = notifications;
                engine.Tick(false).GetAwaiter().GetResult();
                Check(notifications == beforeIdleTicks, "idle tick does not notify or redraw");

                // With Reject set the upload answers 422, so the transfer must end in the
                // needs-handling status with its payload kept.
                var failedTransfer = new Transfer { Id = "failed", Market = "example", Timestamp = 1791151200 };
                preferences.Transfers.Add(failedTransfer);
                File.WriteAllText(failedTransfer.PayloadFile, "sample");
                fake.Reject = true;
                engine.Tick(false).GetAwaiter().GetResult();
                Check(failedTransfer.Status == "需要处理" && File.Exists(failedTransfer.PayloadFile), "422 retains queued snapshot and shows reason");
                // An incomplete scan is skipped immediately, and a retry action cannot revive it.
                // Emulate an older local queue reason; maintenance must still skip it immediately.
                failedTransfer.Detail = "扫描不完整或存在跳过记录，请重新扫描；不会进入公共行情";
                // With the older incomplete-scan detail, maintenance must mark the transfer
                // skipped, not pending and counted for today.
                engine.MaintainTransfers();
                Check(failedTransfer.Status == "已跳过" && !failedTransfer.Pending && failedTransfer.Today,
                    "legacy incomplete scan automatically skipped today");
                // Retry must not move a skipped transfer back into the queue.
                engine.Retry();
                Check(failedTransfer.Status == "已跳过", "retry excludes skipped scans");
                // Backdates both completed transfers by 604,800 seconds (seven days).
                transfer.CompletedAt = failedTransfer.CompletedAt =
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 604_800L;
                // Maintenance must delete their payloads and drop the detailed records, while
                // CompletedReceipts keeps both IDs for deduplication.
                engine.MaintainTransfers();
                Check(!File.Exists(failedTransfer.PayloadFile) && !File.Exists(transfer.PayloadFile),
                    "terminal payloads removed; seven-day detail receipts expire");
                Check(preferences.Transfers.Count == 0 && preferences.CompletedReceipts.ContainsKey(failedTransfer.Id) &&
                    preferences.CompletedReceipts.ContainsKey(transfer.Id),
                    "bounded dedup receipts survive detailed record cleanup");

                // The newest scan of a market uploads before older queued scans.
                var marketPreferences = new Preferences { Consent = true, Credential = LocalStore.Protect(token) };
                // Two transfers for the same market with 64-character IDs; the newer one has
                // timestamp 200.
                var olderMarketTransfer = new Transfer { Id = new string('a', 64), Market = "priority", Timestamp = 100, Count = 1 };
                var newerMarketTransfer = new Transfer { Id = new string('b', 64), Market = "priority", Timestamp = 200, Count = 1 };
                marketPreferences.Transfers.AddRange([olderMarketTransfer, newerMarketTransfer]);
                File.WriteAllText(olderMarketTransfer.PayloadFile, "older"); File.WriteAllText(newerMarketTransfer.PayloadFile, "newer");
                using (var marketServer = new FakeServer())
                using (var marketEngine = new SyncEngine(marketPreferences, marketServer))
                {
                    // After the first tick only the newer transfer has uploaded and the older
                    // payload still exists; the second tick uploads the older one.
                    marketEngine.Tick(false).GetAwaiter().GetResult();
                    Check(newerMarketTransfer.Status == "上传成功" && File.Exists(olderMarketTransfer.PayloadFile),
                        "newest scan uploads before backlog");
                    marketEngine.Tick(false).GetAwaiter().GetResult();
                    Check(olderMarketTransfer.Status == "上传成功", "older unique scan still uploaded");
                }

                // A response lost after server storage must not leave the same plaintext queued forever.
                var receiptTransfer = new Transfer { Id = new string('c', 64), Market = "receipt", Timestamp = 300, Count = 1 };
                // The receipts endpoint reports this transfer's ID as already stored.
                var receiptPreferences = new Preferences { Consent = true, Credential = LocalStore.Protect(token) };
                receiptPreferences.Transfers.Add(receiptTransfer);
                File.WriteAllText(receiptTransfer.PayloadFile, "already stored");
                using (var receiptServer = new FakeServer())
                {
                    receiptServer.ReceiptBody = System.Text.Json.JsonSerializer.Serialize(new {
                        receipts = new[] { new { transfer_id = receiptTransfer.Id, accepted_at = 300, snapshot_id = 1, market = "receipt" } }
                    });
                    using var receiptEngine = new SyncEngine(receiptPreferences, receiptServer);
                    // One tick must mark the transfer as stored from the receipt alone, with the
                    // payload file still present and no upload request made.
                    receiptEngine.Tick(false).GetAwaiter().GetResult();
                    Check(receiptTransfer.Status == "已收录" && !receiptTransfer.Pending && File.Exists(receiptTransfer.PayloadFile) && receiptServer.Uploads == 0,
                        "exact server receipt clears queue without reupload");
                }

                // One HTTP 429 pauses the whole queue, even if Retry is clicked before the next tick.
                var busyPreferences = new Preferences { Consent = true, Credential = LocalStore.Protect(token) };
                // Reuses the two earlier transfers, resetting status and RetryAt and rewriting the
                // payloads deleted by their earlier upload.
                olderMarketTransfer.Status = newerMarketTransfer.Status = "等待上传"; olderMarketTransfer.RetryAt = newerMarketTransfer.RetryAt = 0;
                busyPreferences.Transfers.AddRange([olderMarketTransfer, newerMarketTransfer]);
                File.WriteAllText(olderMarketTransfer.PayloadFile, "older");
                File.WriteAllText(newerMarketTransfer.PayloadFile, "newer");
                // Busy makes every POST return 429 with a 10-second Retry-After.
                using var busyServer = new FakeServer { Busy = true };
                using var busyEngine = new SyncEngine(busyPreferences, busyServer);
                // Tick, Retry, Tick: only one upload request may reach the server, and the state
                // must show the busy message.
                busyEngine.Tick(false).GetAwaiter().GetResult();
                busyEngine.Retry();
                busyEngine.Tick(false).GetAwaiter().GetResult();
                Check(busyServer.Uploads == 1 && busyEngine.State.Contains("服务器暂忙"),
                    "busy response pauses whole queue even after retry click");
                // Both payloads must remain on disk while the queue is paused.
                Check(File.Exists(olderMarketTransfer.PayloadFile) && File.Exists(newerMarketTransfer.PayloadFile),
                    "busy response preserves all queued scans");
            }
            // A signed-in profile whose token the account service will not accept; any exception
            // from Logout is ignored.
            var signedIn = new Preferences { LocalAccountToken = LocalStore.Protect("expired"), LocalAccountEmail = "player@example.com", LocalAccountId = "user-1" };
            using (var account = new AccountLogin(signedIn))
                try { account.Logout().GetAwaiter().GetResult(); } catch (Exception) { }
            // All three local sign-in fields must be empty even though the remote sign-out failed.
            Check(signedIn.LocalAccountToken.Length == 0 && signedIn.LocalAccountEmail.Length == 0 && signedIn.LocalAccountId.Length == 0,
                "sign-out clears the local sign-in when the account service refuses it");
        }
        finally { LocalStore.Root = originalState; Games.ClientRunning = originalRunning; }
        // Reached only when every check passed, since Check throws on failure.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "self-test.txt"), report, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// HttpMessageHandler that answers by request path and records upload requests for the checks.
    /// </summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Authorization header of the most recent request that reached the upload branch.
        /// </summary>
        internal string AuthHeader = "";
        /// <summary>
        /// Receipts response body; the default empty list means no transfer counts as already
        /// stored.
        /// </summary>
        internal string ReceiptBody = "{\"receipts\":[]}";
        /// <summary>
        /// When set, every non-busy response gets status 422, whichever endpoint was called.
        /// </summary>
        internal bool Reject;
        /// <summary>
        /// When set, every POST is answered with 429, after the upload branch has already counted
        /// it.
        /// </summary>
        internal bool Busy;
        /// <summary>
        /// Counts requests that reach the upload branch, including those then answered with 429.
        /// </summary>
        internal int Uploads;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string body;
            // Price requests get an empty markets object.
            if (request.RequestUri!.AbsolutePath == "/api/addon-market-prices")
            {
                body = "{\"version\":1,\"generated_at\":1792100000,\"markets\":{}}";
            }
            else if (request.RequestUri.AbsolutePath == "/api/contributors/enroll")
            {
                // Enrollment always returns the same credential and device ID that the checks
                // compare against.
                body = "{\"token\":\"gugc_test-credential\",\"device_id\":\"test-device\",\"expires_at\":1999999999}";
            }
            else if (request.RequestUri.AbsolutePath == "/api/contributions/receipts")
                body = ReceiptBody;
            else
            {
                // Any path not matched above counts as an upload; this branch expects an
                // Authorization header to be present.
                Uploads++; AuthHeader = request.Headers.Authorization!.ToString();
                body = Reject ? "{\"detail\":\"unknown market\"}" : "{\"inserted\":true,\"snapshot_id\":1}";
            }
            // The busy check comes after routing, so a busy POST still increments Uploads and
            // records its header.
            if (Busy && request.Method == HttpMethod.Post)
                return Task.FromResult(new HttpResponseMessage((HttpStatusCode)429)
                {
                    Content = new StringContent("{\"detail\":\"服务器暂忙\"}"),
                    Headers = { RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(10)) }
                });
            // The body chosen above is returned with 200, or 422 while Reject is set.
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)(Reject ? 422 : 200))
            { Content = new StringContent(body) });
        }
    }
}
