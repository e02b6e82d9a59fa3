using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace SystemCleaner;

public sealed class ThreatFeedSettings
{
    public bool Enabled { get; set; }
    public bool RememberAuthKey { get; set; }
    public string? AuthKey { get; set; }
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

/// <summary>
/// The URLhaus cache and Threat intelligence settings, kept as JSON files in one folder.
/// </summary>
public sealed class ThreatFeedStore(string directory)
{
    // Official exports name their columns in this commented line.
    const string Header = "# id,dateadded,url,url_status,last_online,threat,tags,urlhaus_link,reporter";
    static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(1);
    static readonly TimeSpan FailureCooldown = TimeSpan.FromMinutes(5);
    DateTimeOffset lastFailure = DateTimeOffset.MinValue;

    /// <summary>
    /// The URLhaus folder beside the program, so the cache and a remembered key travel with it.
    /// </summary>
    public static ThreatFeedStore Default() => new(Path.Combine(AppContext.BaseDirectory, "URLhaus"));
    public string CachePath => Path.Combine(directory, "cache.json");
    public string SettingsPath => Path.Combine(directory, "settings.json");
    /// <summary>
    /// Set by UpdateAsync: true when it returned the fresh cache without a request.
    /// </summary>
    public bool LastUpdateUsedCache { get; private set; }

    public ThreatFeedSettings LoadSettings()
    {
        // No settings file means the defaults: feed off, no key remembered.
        if (!File.Exists(SettingsPath)) return new ThreatFeedSettings();
        return JsonSerializer.Deserialize<ThreatFeedSettings>(File.ReadAllText(SettingsPath), Rules.Json)
            ?? throw new InvalidDataException("URLhaus settings are invalid.");
    }

    public void SaveSettings(ThreatFeedSettings settings) => Write(SettingsPath, settings);

    /// <summary>
    /// abuse.ch Auth-Keys are 48 lowercase hexadecimal characters; anything shorter is a key still
    /// being typed. The message never repeats the key.
    /// </summary>
    public static void ValidateKey(string key)
    {
        if (!Regex.IsMatch(key, "^[0-9a-f]{48}$"))
            throw new ArgumentException("Enter a complete abuse.ch Auth-Key (48 hexadecimal characters).");
    }

    /// <summary>
    /// A key saved in protected form is Base64 of DPAPI data for the current Windows account, so
    /// other accounts cannot read it back.
    /// </summary>
    public static string UnprotectKey(string protectedKey) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Null when nothing was downloaded or imported yet; a cache that cannot be read throws.
    /// </summary>
    public ThreatFeedSnapshot? LoadSnapshot()
    {
        if (!File.Exists(CachePath)) return null;
        return JsonSerializer.Deserialize<ThreatFeedSnapshot>(File.ReadAllText(CachePath), Rules.Json)
            ?? throw new InvalidDataException("The URLhaus cache is empty.");
    }

    public ThreatFeedSnapshot Import(string path)
    {
        var snapshot = Parse(File.ReadAllText(path), "Imported from " + path);
        Write(CachePath, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Order matters: a cache under an hour old is returned without a request, a failure in the
    /// last five minutes refuses the attempt, and only then is the key checked and the export
    /// downloaded. abuse.ch asks for exports no more often than every five minutes.
    /// </summary>
    public async Task<ThreatFeedSnapshot> UpdateAsync(string key)
    {
        LastUpdateUsedCache = false;
        ThreatFeedSnapshot? cached = null;
        // An unreadable cache is replaced by the download, not reported.
        try { cached = LoadSnapshot(); } catch (Exception) { }
        if (cached != null && DateTimeOffset.UtcNow - cached.UpdatedAt < CacheLifetime)
        {
            LastUpdateUsedCache = true;
            return cached;
        }
        if (DateTimeOffset.UtcNow - lastFailure < FailureCooldown)
            throw new InvalidOperationException($"The last URLhaus download failed less than five minutes ago. Try again after {(lastFailure + FailureCooldown).LocalDateTime:t}.");
        ValidateKey(key);
        // The program's config file names the export, so a test run can point it at a local
        // stand-in. It is read from beside the program on each download.
        var address = ConfigurationManager.OpenExeConfiguration(typeof(ThreatFeedStore).Assembly.Location).AppSettings.Settings["UrlhausExportAddress"]?.Value
            ?? throw new ConfigurationErrorsException("SystemCleaner.exe.config has no UrlhausExportAddress setting.");
        try
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(address + "?auth-key=" + key);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Check the Auth-Key and your account access.");
            var snapshot = Parse(await response.Content.ReadAsStringAsync(), "URLhaus recent export");
            Write(CachePath, snapshot);
            return snapshot;
        }
        catch (Exception ex)
        {
            lastFailure = DateTimeOffset.UtcNow;
            // The request address carries the key, and network errors may quote it.
            throw new IOException("URLhaus download failed: " + ex.GetBaseException().Message.Replace(key, "[Auth-Key]"));
        }
    }

    /// <summary>
    /// The host as FeedMatcher compares it, or null when the text is not an absolute URL with a
    /// host.
    /// </summary>
    public static string? HostFromUrl(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? NormalizeHost(uri.Host) : null;

    /// <summary>
    /// One comparable form: "Bücher.Example." becomes "xn--bcher-kva.example" and "[2001:DB8::1]"
    /// becomes "2001:db8::1". IPv4 counts only as four dotted numbers, so a version such as "1.2"
    /// is not read as an address; a name needs a letter top-level label, so "1.2.3" is no host.
    /// </summary>
    public static string? NormalizeHost(string token)
    {
        var host = token.Trim().TrimEnd('.');
        if (host.StartsWith("[") && host.EndsWith("]")) host = host[1..^1];
        if (host.Contains(':') || Regex.IsMatch(host, @"^\d+(?:\.\d+){3}$"))
            return IPAddress.TryParse(host, out var address) ? address.ToString() : null;
        try { host = new IdnMapping().GetAscii(host).ToLowerInvariant(); }
        catch (ArgumentException) { return null; }
        return host.Length <= 253 && Regex.IsMatch(host, @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{1,59})$") ? host : null;
    }

    /// <summary>
    /// Keeps rows whose url_status is online and threat is malware_download, grouped by exact
    /// host. Every listed URL is kept, since shared hosts match only a listed URL.
    /// </summary>
    static ThreatFeedSnapshot Parse(string text, string origin)
    {
        if (!text.Split('\n').Any(line => line.Trim() == Header))
            throw new InvalidDataException("Not an official URLhaus CSV export: the commented column header is missing.");
        var snapshot = new ThreatFeedSnapshot { UpdatedAt = DateTimeOffset.UtcNow, Origin = origin };
        var hosts = new Dictionary<string, FeedIndicator>();
        using var parser = new TextFieldParser(new StringReader(text))
        {
            TextFieldType = FieldType.Delimited, Delimiters = [","], HasFieldsEnclosedInQuotes = true, CommentTokens = ["#"]
        };
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields();
            if (fields == null) continue;
            if (fields.Length != 9) throw new InvalidDataException("A URLhaus row does not have the nine export columns.");
            if (fields[3] != "online" || fields[5] != "malware_download") continue;
            var host = HostFromUrl(fields[2]);
            if (host == null) continue;
            if (!hosts.TryGetValue(host, out var indicator))
                hosts[host] = indicator = new FeedIndicator { Host = host, SampleUrl = fields[2], ReportedUrls = [] };
            indicator.OnlineRecords++;
            indicator.ReportedUrls!.Add(fields[2]);
            snapshot.Records++;
        }
        snapshot.Indicators = hosts.Values.ToList();
        return snapshot;
    }

    void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(directory);
        // A unique temporary name keeps concurrent saves apart; writing then moving keeps a
        // half-written file out of place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Rules.Json));
            File.Move(temporary, path, true);
        }
        finally
        {
            // The temporary file is still there only if the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
