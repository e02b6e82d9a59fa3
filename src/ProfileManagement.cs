using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace SystemCleaner;

public sealed record ManagedBrowserProfile(
    string Browser,
    string Name,
    string Directory,
    string CacheDirectory,
    string Process)
{
    /// <summary>
    /// Exact, case-sensitive match on the browser name.
    /// </summary>
    public bool Firefox => Browser == "Firefox";
    /// <summary>
    /// Firefox profiles keep settings in prefs.js; every other browser uses Preferences in the
    /// profile directory.
    /// </summary>
    public string SettingsFile => Path.Combine(Directory, Firefox ? "prefs.js" : "Preferences");
    public override string ToString() => Browser + " — " + Name;
}

public sealed record BrowserSearchEngine(string Name, string Template, string HelpUrl)
{
    public override string ToString() => Name;
}

public sealed record HomepageBookmark(string Browser, string Profile, string Url, DateTimeOffset SavedAt);

public sealed record HomepageChangeResult(int FilesChanged, int CacheFilesRemoved, List<string> CacheFailures);

public static class BrowserManagement
{
    /// <summary>
    /// Templates use %s for the query, as Chromium's search engine editor expects.
    /// </summary>
    public static readonly BrowserSearchEngine[] SearchEngines =
    [
        new("Brave Search", "https://search.brave.com/search?q=%s", "https://search.brave.com/default"),
        new("DuckDuckGo", "https://duckduckgo.com/?q=%s", "https://duckduckgo.com/duckduckgo-help-pages/desktop/adding-duckduckgo-to-your-browser/"),
        new("Startpage", "https://www.startpage.com/sp/search?query=%s", "https://support.startpage.com/")
    ];

    /// <summary>
    /// Each Chromium browser names its internal scheme after itself (edge://, chrome://, brave://,
    /// opera://); Firefox has its own preferences page.
    /// </summary>
    public static string SearchSettings(string browser) =>
        browser == "Firefox" ? "about:preferences#search" : browser.ToLowerInvariant() + "://settings/searchEngines";

    /// <summary>
    /// AbsoluteUri is the normal form: lower-case scheme and host, escaped path, "/" for an empty
    /// path.
    /// </summary>
    public static string ValidateHomepage(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new ArgumentException("Enter a full http or https address, such as https://example.com/.");
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Standard locations only. A profile counts when its settings file exists; an unreadable
    /// folder becomes a warning and the other browsers are still searched.
    /// </summary>
    public static List<ManagedBrowserProfile> Discover(string localAppData, string roamingAppData, List<string> warnings)
    {
        var profiles = new List<ManagedBrowserProfile>();
        void Search(string root, Func<string, bool> include, Func<string, ManagedBrowserProfile> create)
        {
            if (!Directory.Exists(root)) return;
            try { profiles.AddRange(Directory.GetDirectories(root).Where(include).Select(create)); }
            catch (Exception ex) { warnings.Add($"{root}: {ex.Message}"); }
        }
        foreach (var browser in BrowserCleaner.Browsers)
            Search(Path.Combine(localAppData, browser.DataPath),
                p => (Path.GetFileName(p) == "Default" || Path.GetFileName(p).StartsWith("Profile ")) && File.Exists(Path.Combine(p, "Preferences")),
                p => new(browser.Name, Path.GetFileName(p), p, Path.Combine(p, "Cache"), browser.Process));
        // Opera keeps one profile in roaming AppData; Opera and Firefox keep their cache under the
        // same relative folder in LocalAppData.
        var opera = Path.Combine(roamingAppData, "Opera Software", "Opera Stable");
        if (File.Exists(Path.Combine(opera, "Preferences")))
            profiles.Add(new("Opera", "Opera Stable", opera, Path.Combine(localAppData, "Opera Software", "Opera Stable", "Cache"), "opera"));
        Search(Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles"),
            p => File.Exists(Path.Combine(p, "prefs.js")),
            p => new("Firefox", Path.GetFileName(p), p, Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles", Path.GetFileName(p), "cache2"), "firefox"));
        return profiles;
    }

    public static string ReadHomepage(ManagedBrowserProfile profile)
    {
        var text = File.ReadAllText(profile.SettingsFile);
        return (profile.Firefox ? FirefoxHomepage(text) : JsonNode.Parse(text)?["homepage"]?.GetValue<string>()) ?? "";
    }

    /// <summary>
    /// The last assignment wins, as when Firefox reads prefs.js. Backslash escapes are undone.
    /// </summary>
    public static string? FirefoxHomepage(string prefsText)
    {
        var match = Regex.Matches(prefsText, @"user_pref\(\s*""browser\.startup\.homepage""\s*,\s*""((?:[^""\\]|\\.)*)""\s*\)").Cast<Match>().LastOrDefault();
        return match == null ? null : Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
    }

    /// <summary>
    /// Order matters: the settings file is replaced through the journal first (browser closed,
    /// backup kept for Undo changes); cache files are deleted only after that succeeds, and each
    /// one that cannot be deleted is reported instead of failing the change.
    /// </summary>
    public static HomepageChangeResult SetHomepage(ManagedBrowserProfile profile, string url, Journal journal)
    {
        var before = File.ReadAllBytes(profile.SettingsFile);
        byte[] after;
        if (profile.Firefox)
        {
            // Existing homepage and startup-page lines are dropped; page 1 starts with the homepage.
            var text = Regex.Replace(Encoding.UTF8.GetString(before), @"^user_pref\(\s*""browser\.startup\.(?:homepage|page)"".*(?:\n|$)", "", RegexOptions.Multiline);
            if (text.Length > 0 && !text.EndsWith("\n")) text += "\n";
            after = Encoding.UTF8.GetBytes(text + $"user_pref(\"browser.startup.homepage\", \"{url.Replace("\\", "\\\\").Replace("\"", "\\\"")}\");\nuser_pref(\"browser.startup.page\", 1);\n");
        }
        else
        {
            // Opera has no home button, so its startup pages carry the change there.
            var root = JsonNode.Parse(before) as JsonObject ?? throw new InvalidDataException("Invalid preferences");
            root["homepage"] = url;
            root["homepage_is_newtabpage"] = false;
            if (root["session"] is not JsonObject session) root["session"] = session = new JsonObject();
            // 4 opens the startup URLs.
            session["restore_on_startup"] = 4;
            session["startup_urls"] = new JsonArray(url);
            after = Encoding.UTF8.GetBytes(root.ToJsonString(Rules.Json));
        }
        journal.ReplaceFile(profile.SettingsFile, Journal.Hash(before), after, profile.Process);

        var removed = 0;
        var failures = new List<string>();
        if (Directory.Exists(profile.CacheDirectory))
        {
            try
            {
                foreach (var file in FileSystem.GetFiles(profile.CacheDirectory, Microsoft.VisualBasic.FileIO.SearchOption.SearchAllSubDirectories))
                {
                    try { File.Delete(file); removed++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failures.Add($"{file}: {ex.Message}"); }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failures.Add($"{profile.CacheDirectory}: {ex.Message}"); }
        }
        return new HomepageChangeResult(1, removed, failures);
    }
}

/// <summary>
/// One JSON file per profile; saving again replaces it.
/// </summary>
public sealed class HomepageBookmarks(string directory)
{
    /// <summary>
    /// Named by a hash of the profile folder, compared case-insensitively as Windows paths are.
    /// </summary>
    string PathFor(ManagedBrowserProfile profile) =>
        Path.Combine(directory, Journal.Hash(Encoding.UTF8.GetBytes(profile.Directory.ToUpperInvariant())) + ".json");

    public HomepageBookmark? Load(ManagedBrowserProfile profile)
    {
        var path = PathFor(profile);
        // No file means nothing was saved yet, not an error.
        return File.Exists(path) ? JsonSerializer.Deserialize<HomepageBookmark>(File.ReadAllText(path), Rules.Json) : null;
    }

    public void Save(ManagedBrowserProfile profile, string url)
    {
        Directory.CreateDirectory(directory);
        var path = PathFor(profile);
        // Writing to a unique temporary file then moving keeps a half-written bookmark out of
        // place; the temporary file remains only if the write or move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new HomepageBookmark(profile.Browser, profile.Name, url, DateTimeOffset.Now), Rules.Json));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
