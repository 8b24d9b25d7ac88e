/*
 * Defines the serialized shape of a scan summary: a document with market and build metadata holds
 * items, and each item holds price levels. JsonPropertyName maps each property to a fixed
 * snake_case key. All properties are init-only. Strings and lists default to empty and Format
 * defaults to "scan-summary-v1", so a new object or one deserialized without those keys has
 * non-null values. Prices and totals use decimal, while counts use int or long.
 */
using System.Text.Json.Serialization;

namespace GarsaNia;

internal sealed class ScanSummaryDocument
{
    /// <summary>
    /// The default applies when the JSON omits "format" and when the object is built in code
    /// without setting it.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; init; } = "scan-summary-v1";
    [JsonPropertyName("timestamp")] public long Timestamp { get; init; }
    [JsonPropertyName("build")] public long Build { get; init; }
    [JsonPropertyName("market")] public string Market { get; init; } = "";
    [JsonPropertyName("realm")] public string Realm { get; init; } = "";
    [JsonPropertyName("faction")] public string Faction { get; init; } = "";
    [JsonPropertyName("region")] public string Region { get; init; } = "";
    [JsonPropertyName("addon_version")] public string AddonVersion { get; init; } = "";
    /// <summary>
    /// Holds the data hash as text; nothing here checks its length or characters.
    /// </summary>
    [JsonPropertyName("data_sha256")] public string DataSha256 { get; init; } = "";
    [JsonPropertyName("listing_count")] public int ListingCount { get; init; }
    [JsonPropertyName("item_count")] public int ItemCount { get; init; }
    [JsonPropertyName("items")] public IReadOnlyList<ScanSummaryItem> Items { get; init; } = [];
}

internal sealed class ScanSummaryItem
{
    [JsonPropertyName("item_id")] public long ItemId { get; init; }
    [JsonPropertyName("quantity")] public long Quantity { get; init; }
    [JsonPropertyName("auctions")] public int Auctions { get; init; }
    [JsonPropertyName("min_unit_buyout")] public decimal MinUnitBuyout { get; init; }
    [JsonPropertyName("p25")] public decimal P25 { get; init; }
    [JsonPropertyName("median")] public decimal Median { get; init; }
    [JsonPropertyName("buyout_total")] public decimal BuyoutTotal { get; init; }
    /// <summary>
    /// Each level groups listings at one unit buyout, with their own quantity, auction count, total
    /// and time_left.
    /// </summary>
    [JsonPropertyName("levels")] public IReadOnlyList<ScanSummaryLevel> Levels { get; init; } = [];
}

internal sealed class ScanSummaryLevel
{
    [JsonPropertyName("unit_buyout")] public decimal UnitBuyout { get; init; }
    [JsonPropertyName("quantity")] public long Quantity { get; init; }
    [JsonPropertyName("auctions")] public int Auctions { get; init; }
    [JsonPropertyName("buyout_total")] public decimal BuyoutTotal { get; init; }
    [JsonPropertyName("time_left")] public long TimeLeft { get; init; }
}
