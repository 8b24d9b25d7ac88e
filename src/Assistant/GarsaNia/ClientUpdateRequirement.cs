/*
 * Turns a server rejection body into the minimum client versions required, and formats them as a
 * multi-line notice. Parse accepts either a flat object or one nested under an object-valued
 * "detail". It keeps only versions shaped like digits.digits.digits and returns null unless at
 * least one survives. DisplayText lists each present version, then the message, then a fixed note
 * that uploads are paused.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarsaNia
{
    internal sealed record ClientUpdateRequirement(string MinimumAssistantVersion, string MinimumAddonVersion, string Message)
    {
        internal static ClientUpdateRequirement? Parse(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // When detail is a string, as in the first test body, root stays the outer object,
                // so versions are read from the top level.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object)
                    root = detail;
                if (root.ValueKind != JsonValueKind.Object) return null;
                var assistant = Version(root, "minimum_assistant_version");
                var addon = Version(root, "minimum_addon_version");
                // A body with only a message, or only malformed versions, yields null, so callers
                // see no update requirement.
                if (assistant == null && addon == null) return null;
                var message = root.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String
                    ? text.GetString() ?? "当前版本无法可靠识别新的订单簿格式"
                    : "当前版本无法可靠识别新的订单簿格式";
                return new ClientUpdateRequirement(assistant, addon, message);
            }
            catch (JsonException)
            {
                // Non-JSON bodies also return null instead of throwing.
                return null;
            }
        }

        internal string DisplayText()
        {
            var lines = new List<string>();
            if (MinimumAssistantVersion != null) lines.Add($"必须更新同步器到 {MinimumAssistantVersion}。");
            if (MinimumAddonVersion != null) lines.Add($"必须更新插件到 {MinimumAddonVersion}。");
            lines.Add(Message);
            lines.Add("更新前上传已暂停，本地扫描会保留。");
            return string.Join("\n", lines);
        }

        private static string? Version(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
            var version = value.GetString();
            // For example "0.3.99" is kept, while "0.3" or "v0.3.99" becomes null.
            return !string.IsNullOrWhiteSpace(version) && Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") ? version : null;
        }
    }
}
