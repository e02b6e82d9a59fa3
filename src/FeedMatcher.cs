using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SystemCleaner;

/// <summary>
/// Exact-host threat matching. No substring matching: suffix.example.com must
/// not match example.com, and sensor.com must not match sensor.community.
/// On shared hosts a URL matches only when it equals a listed URL.
/// </summary>
public sealed class FeedMatcher
{
  // These hosts serve trusted first-party content for many unrelated
  // publishers. Host-only matching would condemn every legitimate
  // GitHub, Google Drive or Dropbox configuration on a machine whenever one
  // publisher's file shared an online URLhaus record.
  private static readonly HashSet<string> SharedHosts = new(StringComparer.OrdinalIgnoreCase)
  {
    "github.com", "www.github.com", "raw.githubusercontent.com", "objects.githubusercontent.com",
    "gist.github.com", "gist.githubusercontent.com", "drive.google.com", "docs.google.com",
    "storage.googleapis.com", "dropbox.com", "www.dropbox.com", "dl.dropboxusercontent.com",
    "onedrive.live.com", "1drv.ms"
  };
  /// <summary>
  /// Any subdomain of blob.core.windows.net is treated as shared, alongside the fixed host list.
  /// </summary>
  public static bool RequiresExactUrl(string host) =>
    SharedHosts.Contains(host) || host.EndsWith(".blob.core.windows.net", StringComparison.OrdinalIgnoreCase);

  // Hostname, IPv6 and loose URL tokens for finding candidate hosts in free text
  private static readonly Regex HostTokens = new(
    @"(?<![\p{L}\p{Nd}_.-])(?:[\p{L}\p{Nd}](?:[\p{L}\p{Nd}-]{0,61}[\p{L}\p{Nd}])?\.)+[\p{L}\p{Nd}-]+\.?(?![\p{L}\p{Nd}_.-])",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);
  private static readonly Regex Ipv6Tokens = new(
    @"(?<![a-z0-9:])[0-9a-f]*:[0-9a-f:]+(?![a-z0-9:])",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);
  private static readonly Regex UrlTokens = new(
    @"https?://[^\s""'<>\\]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

  private readonly Dictionary<string, FeedIndicator> indicators;
  private readonly Dictionary<string, Dictionary<string, string>> sharedUrls = new(StringComparer.OrdinalIgnoreCase);

  public FeedMatcher(ThreatFeedSnapshot? snapshot)
  {
    // Hosts must be unique ignoring case, or ToDictionary throws.
    indicators = snapshot?.Indicators.ToDictionary(i => i.Host, StringComparer.OrdinalIgnoreCase)
      ?? new Dictionary<string, FeedIndicator>(StringComparer.OrdinalIgnoreCase);
    foreach (FeedIndicator indicator in indicators.Values.Where(i => RequiresExactUrl(i.Host)))
    {
      Dictionary<string, string> urls = new(StringComparer.Ordinal);
      // Without a reported URL list, the single sample URL is the only exact match allowed.
      foreach (string url in indicator.ReportedUrls ?? [indicator.SampleUrl])
      {
        string? normalized = NormalizeUrl(url);
        // Keyed by normalized form for comparison; the value keeps the feed's own text for
        // evidence.
        if (normalized is not null) urls[normalized] = url;
      }
      sharedUrls[indicator.Host] = urls;
    }
  }

  public static string? NormalizeUrl(string value)
  {
    string? host = ThreatFeedStore.HostFromUrl(value);
    if (host is null) return null;
    UriBuilder builder = new(value) { Host = host, Fragment = "" };
    return builder.Uri.AbsoluteUri;
  }

  /// <summary>Any URL on a listed dedicated host matches; on a shared host only
  /// a URL whose normalized form equals a listed URL matches.</summary>
  private FeedIndicator? MatchUrl(string url)
  {
    string? host = ThreatFeedStore.HostFromUrl(url);
    if (host is null || !indicators.TryGetValue(host, out FeedIndicator? indicator)) return null;
    if (!RequiresExactUrl(host)) return indicator;
    string? normalized = NormalizeUrl(url);
    // The constructor filled sharedUrls for every indicator whose host requires an exact URL, so
    // this lookup always finds an entry.
    if (normalized is null || !sharedUrls[host].TryGetValue(normalized, out string? exactUrl)) return null;
    // A copy is returned so the evidence shows the listed URL that matched, not the feed's general
    // sample.
    return new FeedIndicator { Host = host, SampleUrl = exactUrl, OnlineRecords = indicator.OnlineRecords, ReportedUrls = indicator.ReportedUrls };
  }

  public List<FeedIndicator> InText(string text)
  {
    // With an empty feed, nothing can match, so the regex scans are skipped.
    if (indicators.Count == 0) return [];
    Dictionary<string, FeedIndicator> matches = new(StringComparer.OrdinalIgnoreCase);
    foreach (Regex regex in new[] { HostTokens, Ipv6Tokens })
      foreach (Match match in regex.Matches(text))
      {
        string? host = ThreatFeedStore.NormalizeHost(match.Value);
        // A bare shared host proves nothing, so shared hosts match only through full URLs below.
        if (host is not null && !RequiresExactUrl(host) && indicators.TryGetValue(host, out FeedIndicator? indicator)) matches[host] = indicator;
      }
    // JSON-escaped slashes ("https:\/\/h") are unescaped so UrlTokens can see them.
    foreach (Match match in UrlTokens.Matches(text.Replace("\\/", "/")))
    {
      FeedIndicator? indicator = MatchUrl(match.Value);
      // Keyed by host, so each host yields one finding, with a later URL match replacing an
      // earlier host match.
      if (indicator is not null) matches[indicator.Host] = indicator;
    }
    return matches.Values.ToList();
  }

  /// <summary>Walk a parsed JSON document collecting URL strings and any key
  /// that is itself a URL (Chromium stores origins as keys).</summary>
  public List<FeedIndicator> InJson(JsonNode node)
  {
    Dictionary<string, FeedIndicator> matches = new(StringComparer.OrdinalIgnoreCase);
    Collect(node);
    return matches.Values.ToList();

    void Collect(JsonNode? value)
    {
      switch (value)
      {
        // Numbers, booleans and nulls carry no host and are ignored.
        case JsonValue jv when jv.TryGetValue(out string? s):
          foreach (FeedIndicator i in InText(s)) matches[i.Host] = i;
          break;
        case JsonObject jo:
          foreach (KeyValuePair<string, JsonNode?> kv in jo)
          {
            foreach (FeedIndicator i in InText(kv.Key)) matches[i.Host] = i;
            Collect(kv.Value);
          }
          break;
        case JsonArray ja:
          foreach (JsonNode? item in ja) Collect(item);
          break;
      }
    }
  }

  /// <summary>Chromium-family preferences: every site content-setting exception,
  /// the homepage, and every startup URL.</summary>
  public List<FeedIndicator> InBrowser(JsonObject root)
  {
    Dictionary<string, FeedIndicator> matches = new();
    foreach (string scope in new[] { "profile", "partition" })
    {
      if (root[scope]?["content_settings"]?["exceptions"] is not JsonObject exceptions) continue;
      foreach (KeyValuePair<string, JsonNode?> exception in exceptions)
      {
        if (exception.Value is not JsonObject setting) continue;
        // The grant keys are the site patterns; their values are ignored.
        foreach (KeyValuePair<string, JsonNode?> grant in setting) Take(grant.Key, permission: true);
      }
    }
    if (root["homepage"] is JsonValue homepage && homepage.TryGetValue(out string? home)) Take(home);
    if (root["session"]?["startup_urls"] is JsonArray startup)
      foreach (JsonNode? item in startup)
        if (item is JsonValue jv && jv.TryGetValue(out string? url)) Take(url);
    return matches.Values.ToList();

    void Take(string origin, bool permission = false)
    {
      if (permission)
      {
        // exception keys are comma-separated pattern pairs and may carry a
        // [*.] wildcard; the first pattern names the site
        origin = origin.Split(',')[0].Replace("[*.]", "");
      }
      if (!origin.Contains("://")) origin = "https://" + origin;
      FeedIndicator? indicator = MatchUrl(origin);
      if (indicator is not null) matches[indicator.Host] = indicator;
    }
  }

  /// <summary>Findings describe URLhaus records, not confirmed infection:
  /// sites are routinely compromised to serve malware without the compromise
  /// itself being proven. Review means review.</summary>
  public static Finding Review(string category, string location, List<FeedIndicator> matches) => new()
  {
    Category = category, Location = location, Source = "URLhaus cache", Kind = "review",
    Evidence = string.Join("; ", matches.Take(12).Select(m =>
      m.Host + (RequiresExactUrl(m.Host) ? " (exact listed URL reference: " : " (host association; example reported URL: ") + m.SampleUrl + ")")) +
      (matches.Count > 12 ? $"; +{matches.Count - 12} more hosts" : ""),
    Action = "Review only. Select this row and choose Review finding. A URLhaus reference alone does not justify removing an extension or blocking an entire shared service."
  };
}
