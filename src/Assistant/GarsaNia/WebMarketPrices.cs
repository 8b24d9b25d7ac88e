/*
 * Validates a per-market item price table, merges it with the copy already saved in an addon
 * folder, and writes the result back as Lua text. Incoming JSON is checked and rendered by ToLua.
 * Merge turns the saved Lua back into JSON through ReadSaved, combines the two by timestamps, and
 * renders the result again. MergeWrite reads the file, merges, and calls Write only when the text
 * changed. LocalInspector parses the same file into per-market item counts and as_of times, and
 * caches them by file size and write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarsaNia
{
static class WebMarketPrices
{
    /// <summary>
    /// Returns the uppercase hex SHA-256 of one market's block, from its `["name"]={` through the
    /// matching closing brace. It returns null when the name fails the pattern, the file is missing
    /// or over 48 MiB (48 &lt;&lt; 20 = 50,331,648 bytes), or the market is absent.
    /// </summary>
    internal static string MarketDigest(string folder, string market)
    {
        // The \A and \z anchors reject any extra text, so only a full market name can be spliced
        // into the search string below.
        if (!Regex.IsMatch(market,
            @"\Aforever\.(normal|pvp|rp|rppvp)\.(horde|alliance|neutral)\.(cn|us|eu|kr|tw)\z"))
            return null;
        string path = Path.Combine(Games.AddonDirectory(folder), "MELTATO", "MeltaToWebPrices.lua");
        if (!File.Exists(path) || new FileInfo(path).Length > 48 << 20) return null;
        string text = File.ReadAllText(path), start = "[\"" + market + "\"]={";
        int index = text.IndexOf(start, StringComparison.Ordinal);
        if (index < 0) return null;
        int depth = 0;
        // The loop starts on the `{` that ends the start string, so depth is 1 first. For
        // `["m"]={as_of=1,items={[5]={2,1,1},}}` depth runs 1,2,3,2,1,0, and the hash covers
        // everything up to that last brace. Braces are counted as raw characters.
        for (int i = index + start.Length - 1; i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0)
                return Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(text.Substring(index, i + 1 - index))));
        }
        return null;
    }

    /// <summary>
    /// Throws unless the document holds exactly one market with at least one item.
    /// </summary>
    internal static void RequireSingleMarket(string json)
    {
        using (JsonDocument document = JsonDocument.Parse(json))
        {
            JsonProperty[] markets = document.RootElement.GetProperty("markets")
                .EnumerateObject().ToArray();
            if (markets.Length != 1 || !markets[0].Value.GetProperty("items")
                    .EnumerateObject().Any())
                throw new InvalidDataException("该市场参考价尚未准备好，已有数据保留");
            // The Lua text is discarded; the call runs only for the validation exceptions ToLua
            // throws.
            ToLua(json);
        }
    }

    internal static string Merge(string oldLua, string json)
    {
        RequireSingleMarket(json);
        JsonNode incoming = JsonNode.Parse(json);
        JsonObject newMarkets = incoming["markets"].AsObject();
        long incomingGeneratedAt = incoming["generated_at"].GetValue<long>();
        JsonObject saved = ReadSaved(oldLua);
        long savedGeneratedAt = saved["generated_at"].GetValue<long>();
        JsonObject savedMarkets = saved["markets"].AsObject();
        foreach (KeyValuePair<string, JsonNode> entry in newMarkets)
        {
            JsonNode old = savedMarkets[entry.Key], fresh = entry.Value;
            // Keeps the saved market when its generated_at is newer than the incoming top-level
            // time, or its as_of is newer than the incoming market's. Equal times fall through and
            // are replaced. For example, saved as_of 200 against incoming 150 keeps the saved
            // data.
            if (old != null && (old["generated_at"].GetValue<long>() > incomingGeneratedAt ||
                old["as_of"].GetValue<long>() > fresh["as_of"].GetValue<long>()))
                continue;
            // Incoming items win on the same id, and saved items missing from the incoming market
            // are carried over.
            JsonNode merged = fresh.DeepClone();
            if (old != null)
                foreach (KeyValuePair<string, JsonNode> item in old["items"].AsObject())
                    if (merged["items"][item.Key] == null)
                        merged["items"][item.Key] = item.Value.DeepClone();
            // Any per-market generated_at in the incoming data is overwritten with the incoming
            // top-level time.
            merged["generated_at"] = incomingGeneratedAt;
            savedMarkets[entry.Key] = merged;
        }
        // Taking the maximum keeps the top-level time from moving backwards. It also keeps every
        // market's generated_at at or below it, which ToLua requires.
        saved["generated_at"] = Math.Max(savedGeneratedAt, incomingGeneratedAt);
        // Rendering re-validates the merged table, so it throws if more than 60 markets or 150,000
        // prices in total result.
        return ToLua(saved.ToJsonString());
    }

    /// <summary>
    /// Reads the saved Lua with regular expressions rather than a Lua parser, so it accepts only
    /// the layout ToLua writes.
    /// </summary>
    private static JsonObject ReadSaved(string oldLua)
    {
        // Strips lines that start with `--`, then all whitespace, so the matches below do not
        // depend on line breaks or indentation.
        string compact = Regex.Replace(oldLua, @"(?m)^--[^\r\n]*", "");
        compact = Regex.Replace(compact, @"\s+", "");
        // These three forms, including an empty string for a missing file, count as an empty table
        // with generated_at 0.
        if (compact == "MeltaToWebPrices={version=1,markets={}}" ||
            compact == "MeltaToWebPrices=MeltaToWebPricesor{}" || compact == "")
            return new JsonObject { ["version"] = 1, ["generated_at"] = 0L, ["markets"] = new JsonObject() };
        Match envelope = Regex.Match(compact,
            @"\AMeltaToWebPrices=\{version=1,generated_at=(\d+),markets=\{");
        // The text must begin with the exact header and end with the `}}` that closes markets and
        // the outer table.
        if (!envelope.Success || !compact.EndsWith("}}"))
            throw new InvalidDataException("已有参考价文件格式无法安全合并");
        long generatedAt = long.Parse(envelope.Groups[1].Value);
        // The body is the run of market entries between `markets={` and the final `}}`. Each entry
        // ends in `},`.
        string body = compact.Substring(envelope.Length,
            compact.Length - 2 - envelope.Length);
        int cursor = 0;
        JsonObject markets = new JsonObject();
        // \G ties each match to the end of the previous one. Market generated_at is optional, and
        // each item is `[id]={price,n[,time]},` with n from 1 to 7.
        const string MarketPattern = @"\G\[""(forever\.(?:normal|pvp|rp|rppvp)\.(?:horde|alliance|neutral)\.(?:cn|us|eu|kr|tw))""\]=\{as_of=(\d+),(?:generated_at=(\d+),)?items=\{((?:\[\d+\]=\{[0-9.]+,[1-7](?:,[0-9]+)?\},)*)\}\},";
        foreach (Match market in Regex.Matches(body, MarketPattern, RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2)))
        {
            // A gap between matches means unrecognised text, so the whole file is rejected instead
            // of being partly read.
            if (market.Index != cursor) throw new InvalidDataException("已有参考价市场格式无效");
            cursor += market.Length;
            var items = new JsonObject();
            foreach (Match item in Regex.Matches(market.Groups[4].Value,
                @"\[(\d+)\]=\{([0-9.]+),([1-7])(?:,(\d+))?\},"))
                items.Add(item.Groups[1].Value, new JsonArray
                {
                    decimal.Parse(item.Groups[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(item.Groups[3].Value),
                    item.Groups[4].Success ? long.Parse(item.Groups[4].Value)
                        : long.Parse(market.Groups[2].Value)
                });
            markets.Add(market.Groups[1].Value, new JsonObject {
                ["as_of"] = long.Parse(market.Groups[2].Value),
                ["generated_at"] = market.Groups[3].Success ? long.Parse(market.Groups[3].Value) : generatedAt,
                ["items"] = items
            });
        }
        // Text after the last matched market also rejects the file.
        if (cursor != body.Length) throw new InvalidDataException("已有参考价内容无效");
        /* Fail here, where adding a market can still roll back cleanly. */
        JsonObject saved = new JsonObject
        {
            ["version"] = 1,
            ["generated_at"] = generatedAt,
            ["markets"] = markets
        };
        // Runs the value checks the patterns cannot express, such as future times or prices out of
        // range, on the rebuilt table.
        ToLua(saved.ToJsonString());
        return saved;
    }

    /// <summary>
    /// Unlike Write, this throws when MELTATO.toc is missing rather than returning silently.
    /// </summary>
    internal static void MergeWrite(string folder, string json)
    {
        string meltato = Path.Combine(Games.AddonDirectory(folder), "MELTATO");
        if (!File.Exists(Path.Combine(meltato, "MELTATO.toc")))
            throw new IOException("插件目录暂不可用");
        string path = Path.Combine(meltato, "MeltaToWebPrices.lua");
        if (File.Exists(path) && new FileInfo(path).Length > 48 << 20)
            throw new InvalidDataException("已有参考价文件过大");
        // A missing file reads as an empty string, which ReadSaved treats as an empty table.
        string oldLua = File.Exists(path) ? File.ReadAllText(path) : "";
        string lua = Merge(oldLua, json);
        // Skipping identical text leaves the file's size and write time unchanged, so
        // LocalInspector's cache stays valid.
        if (lua != oldLua) Write(folder, lua);
    }

    internal static string ToLua(string json)
    {
        if (json.Length > 48 << 20) throw new InvalidDataException("网站行情文件过大");
        using (JsonDocument document = JsonDocument.Parse(json))
        {
            JsonElement root = document.RootElement;
            if (root.GetProperty("version").GetInt32() != 1)
                throw new InvalidDataException("未知行情格式");
            long generatedAt = root.GetProperty("generated_at").GetInt64();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Allows generated_at up to 300 seconds ahead of the local clock. Zero or negative
            // times are rejected.
            if (generatedAt <= 0 || generatedAt > now + 300)
                throw new InvalidDataException("行情时间无效");
            StringBuilder lua = new StringBuilder(
                "-- Public website history; generated by ValsaVio.\n");
            lua.Append("MeltaToWebPrices={version=1,generated_at=").Append(generatedAt)
                .Append(",markets={\n");
            int markets = 0, prices = 0;
            foreach (JsonProperty market in root.GetProperty("markets").EnumerateObject())
            {
                // The counter rises before the check, so the 61st market throws.
                if (++markets > 60 || !Regex.IsMatch(market.Name,
                    @"\Aforever\.(normal|pvp|rp|rppvp)\.(horde|alliance|neutral)\.(cn|us|eu|kr|tw)\z"))
                    throw new InvalidDataException("未知市场");
                long asOf = market.Value.GetProperty("as_of").GetInt64();
                if (asOf <= 0 || asOf > generatedAt + 300)
                    throw new InvalidDataException("市场时间无效");
                // The market time defaults to the top-level time and may never exceed it.
                long marketGeneratedAt = market.Value.TryGetProperty("generated_at", out JsonElement marketGenerated)
                    ? marketGenerated.GetInt64() : generatedAt;
                if (marketGeneratedAt <= 0 || marketGeneratedAt > generatedAt)
                    throw new InvalidDataException("参考价版本时间无效");
                lua.Append("[\"").Append(market.Name).Append("\"]={as_of=")
                    .Append(asOf).Append(",generated_at=").Append(marketGeneratedAt)
                    .Append(",items={\n");
                foreach (JsonProperty item in market.Value.GetProperty("items").EnumerateObject())
                {
                    // The price counter runs across all markets together, not per market.
                    if (++prices > 150000 || !int.TryParse(item.Name, out int itemId) ||
                        itemId <= 0)
                        throw new InvalidDataException("物品编号无效");
                    if (item.Value.GetArrayLength() is not 2 and not 3)
                        throw new InvalidDataException("价格格式无效");
                    // The price must be strictly between 0 and 10^12, and the second value between
                    // 1 and 7.
                    if (item.Value[0].GetDecimal() <= 0 || item.Value[0].GetDecimal() >= 1000000000000M ||
                        item.Value[1].GetInt32() is < 1 or > 7)
                        throw new InvalidDataException("历史价无效");
                    // The invariant culture always writes a dot as the decimal separator, which is
                    // what ReadSaved's `[0-9.]+` expects.
                    lua.Append('[').Append(itemId).Append("]={")
                        .Append(item.Value[0].GetDecimal().ToString(CultureInfo.InvariantCulture))
                        .Append(',').Append(item.Value[1].GetInt32());
                    if (item.Value.GetArrayLength() == 3)
                    {
                        long medianAsOf = item.Value[2].GetInt64();
                        if (medianAsOf <= 0 || medianAsOf > asOf + 300)
                            throw new InvalidDataException("物品参考价时间无效");
                        lua.Append(',').Append(medianAsOf);
                    }
                    else lua.Append(',').Append(asOf);
                    lua.Append("},\n");
                }
                lua.Append("}},\n");
            }
            lua.Append("}}\n");
            return lua.ToString();
        }
    }

    /// <summary>
    /// Caches one result per path, compared without case, for as long as the inspector instance
    /// lives.
    /// </summary>
    internal sealed class LocalInspector
    {
        readonly Dictionary<string, (long Size, long Modified, LocalData Result)> cache =
            new Dictionary<string, (long, long, LocalData)>(StringComparer.OrdinalIgnoreCase);
        internal LocalData Read(string folder)
        {
            string file = Path.Combine(Games.AddonDirectory(folder), "MELTATO",
                "MeltaToWebPrices.lua");
            try
            {
                FileInfo info = new FileInfo(file);
                // A deleted file drops its cache entry, so a later file at the same path is read
                // afresh.
                if (!info.Exists) { cache.Remove(file); return new LocalData(
                    new Dictionary<string, (int, long)>()); }
                // A cache hit needs both the size and the UTC write ticks to match.
                if (cache.TryGetValue(file, out var cached) &&
                    cached.Size == info.Length &&
                    cached.Modified == info.LastWriteTimeUtc.Ticks)
                    return cached.Result;
                // An oversized file gives an error result and is not cached.
                if (info.Length > 48 << 20)
                    return new LocalData(new Dictionary<string, (int, long)>(),
                        "本地参考价文件超过读取上限，原文件保留");
                long expectedSize = info.Length,
                    expectedModified = info.LastWriteTimeUtc.Ticks;
                string saved = File.ReadAllText(file);
                JsonObject markets = ReadSaved(saved)["markets"].AsObject();
                var result = markets.ToDictionary(
                    item => item.Key,
                    item => (
                        item.Value["items"].AsObject().Count,
                        item.Value["as_of"].GetValue<long>()));
                // Re-reads size and write time after parsing. If the file changed during the read,
                // an "updating" error is returned and nothing is cached.
                info.Refresh();
                if (!info.Exists || info.Length != expectedSize ||
                    info.LastWriteTimeUtc.Ticks != expectedModified)
                    return new LocalData(new Dictionary<string, (int, long)>(),
                        "参考价正在更新，稍后确认");
                LocalData current = new LocalData(result);
                cache[file] = (expectedSize, expectedModified, current);
                return current;
            }
            catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException || error is InvalidDataException ||
                error is FormatException || error is OverflowException ||
                error is ArgumentException || error is RegexMatchTimeoutException ||
                error is JsonException || error is InvalidOperationException)
            {
                // Only the listed exception types become error results; any other exception
                // propagates to the caller.
                return new LocalData(new Dictionary<string, (int, long)>(),
                    "无法确认本地参考价：" + error.Message);
            }
        }
    }

    /// <summary>
    /// An empty Error means the read succeeded. Markets maps each market name to its item count and
    /// as_of.
    /// </summary>
    internal sealed record LocalData(
        Dictionary<string, (int Items, long AsOf)> Markets, string Error = "")
    {
        /// <summary>
        /// With no argument, true if any market has items; otherwise only the named market is
        /// checked.
        /// </summary>
        internal bool HasData(string market = null) => market == null
            ? Markets.Values.Any(v => v.Items > 0)
            : Markets.TryGetValue(market, out var value) && value.Items > 0;
        /// <summary>
        /// Shows the error text if there is one. Otherwise it lists one line per market with items,
        /// with as_of converted to local time.
        /// </summary>
        internal string Details => Error.Length > 0 ? Error :
            string.Join("\n", Markets.Where(p => p.Value.Items > 0)
                .Select(p => p.Key + " · " + p.Value.Items + " 件物品 · 数据时间 " +
                    DateTimeOffset.FromUnixTimeSeconds(p.Value.AsOf)
                        .LocalDateTime.ToString("yyyy/MM/dd HH:mm")));
    }

    /// <summary>
    /// Does nothing when MELTATO.toc is missing from the addon folder.
    /// </summary>
    internal static void Write(string folder, string lua)
    {
        string path = Path.Combine(Games.AddonDirectory(folder), "MELTATO", "MeltaToWebPrices.lua");
        if (!File.Exists(Path.Combine(Path.GetDirectoryName(path), "MELTATO.toc"))) return;
        /* Replace the complete file, never just the current client region. */
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Writes UTF-8 without a byte order mark. If the write or the move throws, the finally
            // block removes the leftover temporary file.
            File.WriteAllText(temporary, lua, new UTF8Encoding(false));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
}
