/*
 * Checks the update prompt rules with settings kept in a temporary root. A new release is offered,
 * and a deferral survives a reload. A manual check overrides the deferral, and a later release is
 * offered again. Turning automatic updates off silences only the automatic prompt. The previous
 * root is restored and the temporary tree deleted in finally.
 */
using System.IO;
using System.Text.Json;

namespace GarsaNia;

internal static class UpdateOfferTests {
    internal static void Run(Action<bool,string> check) {
        var oldRoot = LocalStore.Root;
        var root = Path.Combine(Path.GetTempPath(), "meltato-update-choice-" + Guid.NewGuid().ToString("N"));
        try {
            LocalStore.Root = root;
            var settings = new Preferences { AutoUpdate = true };
            check(SoftwareUpdate.ShouldPrompt(settings, "99.0.0", false), "new ordinary release is offered before download");
            SoftwareUpdate.Defer(settings, "99.0.0");
            // Reading settings.json directly stands in for an app restart after Defer has saved.
            var reloaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Path.Combine(root, "settings.json")));
            check(!SoftwareUpdate.ShouldPrompt(reloaded!, "99.0.0", false), "deferred version stays silent after app restart");
            check(SoftwareUpdate.ShouldPrompt(reloaded!, "99.0.0", true), "manual check can install deferred version");
            check(SoftwareUpdate.ShouldPrompt(reloaded!, "99.0.1", false), "a later release is offered again");
            reloaded.AutoUpdate = false;
            check(!SoftwareUpdate.ShouldPrompt(reloaded, "99.0.1", false) && SoftwareUpdate.ShouldPrompt(reloaded, "99.0.1", true),
                "automatic update preference preserved while manual updates remain available");
        } finally {
            LocalStore.Root = oldRoot;
            InstallFiles.DeleteTree(root);
        }
    }
}
