/*
 * Holds the blocked domains, loaded from the user's copy in local app data or else from the copy
 * beside the executable. It normalizes them and matches hosts, free text and URL-like strings
 * against them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SystemCleaner;

public sealed class Rules
{
    public int Version { get; set; } = 1;
    public List<string> Domains { get; set; } = [];
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemCleaner");
    public static string RulesPath => Path.Combine(DataDirectory, "rules.json");
    public static string Normalize(string value)
    {
        // For example, " Example.COM. " becomes "example.com". Labels are 1 to 63 characters with
        // no hyphen at either end, and the last label must be letters only, so a single label such
        // as "localhost" is rejected.
        value = value.Trim().TrimEnd('.').ToLowerInvariant();
        if (value.Length > 253 || !Regex.IsMatch(value, @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$"))
            throw new ArgumentException("Enter a domain only, such as example.com (no URL, path or wildcard).");
        return value;
    }
    public static Rules Load()
    {
        var path = File.Exists(RulesPath) ? RulesPath : Path.Combine(AppContext.BaseDirectory, "rules.json");
        var rules = JsonSerializer.Deserialize<Rules>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Rules are empty.");
        if (rules.Version != 1)
            throw new InvalidDataException("Unsupported rules version.");
        // Any invalid domain makes loading throw. Distinct runs after normalizing, so entries that
        // differ only in case or a trailing dot merge.
        rules.Domains = rules.Domains.Select(Normalize).Distinct().ToList();
        return rules;
    }
    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        var tmp = RulesPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, RulesPath, true);
    }
    /// <summary>
    /// "a.example.com" matches "example.com", but "badexample.com" does not, because the leading
    /// dot is required.
    /// </summary>
    public bool MatchesHost(string host) => Domains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The lookarounds stop a match inside a longer name. "x.example.com/path" matches, while
    /// "example.com.au" does not, because a following dot is rejected.
    /// </summary>
    public bool MatchesText(string text) => Domains.Any(d => Regex.IsMatch(text, @"(?<![a-z0-9_-])(?:[a-z0-9-]+\.)*" + Regex.Escape(d) + @"(?![a-z0-9_.-])", RegexOptions.IgnoreCase));
    public bool MatchesUrl(string text)
    {
        var url = text.Replace("[*.]", "");
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        url = url.Split(',')[0];
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && MatchesHost(uri.Host);
    }
}
