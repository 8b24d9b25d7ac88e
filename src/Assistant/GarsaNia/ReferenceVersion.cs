namespace GarsaNia;

// Pending community-reference update with its retry state.
sealed class ReferenceUpdate
{
    public long RetryAt { get; set; }
    /// <summary>
    /// Starts empty rather than null; individual values may be null.
    /// </summary>
    public Dictionary<string, object?> Metadata { get; set; } = new();
    /// <summary>
    /// Empty string, not null, when no error is stored.
    /// </summary>
    public string LastError { get; set; } = "";
}
// Last downloaded community-reference version for one market.
sealed class ReferenceVersion
{
    public string Market { get; set; } = "";
    public string ETag { get; set; } = "";
    public Dictionary<string, string> Files { get; set; } = new();
}
