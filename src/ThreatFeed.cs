namespace SystemCleaner;

public sealed class ThreatFeedSettings
{
    public bool Enabled { get; set; }
    public bool RememberAuthKey { get; set; }
    public string AuthKey { get; set; }
    public string? ProtectedAuthKey { get; set; }
}

public sealed class FeedIndicator
{
    public string Host { get; set; } = "";
    public string SampleUrl { get; set; } = "";
    public int OnlineRecords { get; set; }
    /// <summary>
    /// Null in older caches, which kept only SampleUrl; Scanner then warns that exact-URL checks
    /// for shared services rely on those samples alone.
    /// </summary>
    public List<string>? ReportedUrls { get; set; }
}

/// <summary>Exact URLhaus host data.</summary>
public sealed class ThreatFeedSnapshot
{
    public int Version { get; set; } = 1;
    public DateTimeOffset UpdatedAt { get; set; }
    public string Origin { get; set; } = "";
    public int Records { get; set; }
    public List<FeedIndicator> Indicators { get; set; } = [];

    /// <summary>
    /// Shown as the scan's URLhaus status and its first coverage entry.
    /// </summary>
    public string Summary => $"URLhaus: {Indicators.Count:N0} exact hosts from {Records:N0} online records | {UpdatedAt.LocalDateTime:g} | {Origin}";
}
