/*
 * Tests browser profile discovery, homepage changes, homepage parsing and validation, and saved
 * homepage bookmarks against a private temporary tree. Each test writes fake local and roaming
 * data folders under root and finds profiles through the Discover helper, which also fails the
 * test on any warning. Homepage changes go through a Journal stored in the same tree, so a test
 * can check both the rewritten settings and the backup that undoes them. Dispose deletes the whole
 * tree afterwards.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using SystemCleaner;

namespace SystemCleaner.Tests;

public sealed class BrowserManagementTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root; the "N" format
    /// gives 32 hex digits without hyphens.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "bm-" + Guid.NewGuid().ToString("N"));
    string Local => Path.Combine(root, "local");
    string Roaming => Path.Combine(root, "roaming");
    // Chromium data folders are joined as Discover joins them, from BrowserCleaner.Browsers.
    string Edge => Path.Combine(Local, BrowserCleaner.Browsers[0].DataPath);
    /// <summary>
    /// A single Firefox profile folder in the roaming tree; tests write prefs.js into it so that
    /// Discover lists it.
    /// </summary>
    string FirefoxProfile => Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles", "abc.default");

    /// <summary>
    /// Creates any missing parent folders first, so a test can write a deep path in one call.
    /// </summary>
    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Asserts that discovery produced no warnings, so a test fails on a discovery problem here
    /// rather than later on a missing profile.
    /// </summary>
    List<ManagedBrowserProfile> Discover()
    {
        var warnings = new List<string>();
        var found = BrowserManagement.Discover(Local, Roaming, warnings);
        Assert.Empty(warnings);
        return found;
    }

    /// <summary>
    /// The recursive delete removes the fake data folders and any backups under root; the existence
    /// check covers tests that write no files, such as the homepage validation test.
    /// </summary>
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void DiscoverListsStandardProfilesWithTheirCacheAndProcess()
    {
        Write(Path.Combine(Edge, "Default", "Preferences"), "{}");
        Write(Path.Combine(Edge, "Profile 1", "Preferences"), "{}");
        // System Profile has a Preferences file but is missing from the expected list, so
        // discovery skips it by name.
        Write(Path.Combine(Edge, "System Profile", "Preferences"), "{}");
        // Profile 2 has no Preferences file and is expected to be skipped.
        Directory.CreateDirectory(Path.Combine(Edge, "Profile 2"));
        // This browser keeps Preferences directly in its roaming data folder, with no profile
        // subfolder; its expected cache is in the matching local folder.
        Write(Path.Combine(Roaming, "Opera Software", "Opera Stable", "Preferences"), "{}");
        Write(Path.Combine(FirefoxProfile, "prefs.js"), "");
        // A Firefox profile folder without prefs.js is expected to be left out.
        Directory.CreateDirectory(Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles", "empty"));

        // Each profile is flattened to browser, name, cache folder and process, then sorted
        // ordinally, so the comparison does not depend on discovery order.
        var found = Discover().Select(p => $"{p.Browser}|{p.Name}|{p.CacheDirectory}|{p.Process}").OrderBy(s => s, StringComparer.Ordinal);

        // The Firefox cache is expected in the local tree's matching Profiles path under cache2,
        // although its settings come from roaming; Chromium caches are a Cache folder inside the
        // profile.
        Assert.Equal(new[]
        {
            $"Edge|Default|{Path.Combine(Edge, "Default", "Cache")}|msedge",
            $"Edge|Profile 1|{Path.Combine(Edge, "Profile 1", "Cache")}|msedge",
            $"Firefox|abc.default|{Path.Combine(Local, "Mozilla", "Firefox", "Profiles", "abc.default", "cache2")}|firefox",
            $"Opera|Opera Stable|{Path.Combine(Local, "Opera Software", "Opera Stable", "Cache")}|opera"
        }, found);
    }

    [Fact]
    public void ChromiumHomepageChangeClearsCacheAndUndoRestoresSettings()
    {
        // Besides the homepage, the new-tab flag and the startup settings, the key "other" is
        // included and must survive the change unchanged.
        var original = """{"homepage":"https://bad.example/","homepage_is_newtabpage":true,"session":{"restore_on_startup":1,"startup_urls":["https://bad.example/"]},"other":1}""";
        Write(Path.Combine(Edge, "Default", "Preferences"), original);
        // Three cache files, two of them in a subfolder, give the count of 3 removed files checked
        // below.
        foreach (var file in new[] { "index", Path.Combine("Cache_Data", "a"), Path.Combine("Cache_Data", "b") })
            Write(Path.Combine(Edge, "Default", "Cache", file), "x");
        var profile = Discover().Single();
        var journal = new Journal(Path.Combine(root, "Backups"));
        // Later assertions compare against the normalized address this returns, not against the
        // typed text.
        var url = BrowserManagement.ValidateHomepage("https://good.example");

        var result = BrowserManagement.SetHomepage(profile, url, journal);

        // A single tuple comparison checks the removed count and that no cache deletion failed.
        Assert.Equal((3, 0), (result.CacheFilesRemoved, result.CacheFailures.Count));
        Assert.Empty(Directory.GetFiles(profile.CacheDirectory, "*", SearchOption.AllDirectories));
        Assert.Equal(url, BrowserManagement.ReadHomepage(profile));
        var settings = JsonNode.Parse(File.ReadAllText(profile.SettingsFile))!;
        Assert.False(settings["homepage_is_newtabpage"]!.GetValue<bool>());
        // Startup is expected to change from 1 to 4, with the new address as the only startup URL.
        Assert.Equal(4, settings["session"]!["restore_on_startup"]!.GetValue<int>());
        Assert.Equal($"[\"{url}\"]", settings["session"]!["startup_urls"]!.ToJsonString());
        // The unrelated key survives, so the change edits the JSON rather than rewriting it from
        // scratch.
        Assert.Equal(1, settings["other"]!.GetValue<int>());
        // The backup is what Undo changes restores and Use homepage from backup reads.
        var entry = Assert.Single(journal.Entries());
        // Only one entry is recorded, and it is for the settings file; the cleared cache files add
        // none.
        Assert.Equal(profile.SettingsFile, entry.Target);
        journal.Restore(entry);
        // Restoring gives back the exact original text, old homepage included.
        Assert.Equal(original, File.ReadAllText(profile.SettingsFile));
    }

    [Fact]
    public void FirefoxHomepageChangeReplacesStartupPrefsAndClearsLocalCache()
    {
        // The homepage_override.mstone pref shares the browser.startup prefix, but the assertions
        // below expect it to be kept.
        Write(Path.Combine(FirefoxProfile, "prefs.js"), "user_pref(\"browser.startup.homepage\", \"https://bad.example/\");\r\nuser_pref(\"browser.startup.page\", 3);\r\nuser_pref(\"browser.startup.homepage_override.mstone\", \"1\");\r\n");
        var profile = Discover().Single();
        // The cache file is written after discovery, at the path Discover reports, which lies in
        // the local tree.
        Write(Path.Combine(profile.CacheDirectory, "entries", "a"), "x");

        var result = BrowserManagement.SetHomepage(profile, "https://good.example/", new Journal(Path.Combine(root, "Backups")));

        Assert.Equal(1, result.CacheFilesRemoved);
        var prefs = File.ReadAllText(profile.SettingsFile);
        Assert.Equal("https://good.example/", BrowserManagement.ReadHomepage(profile));
        // The old homepage and the page value 3 are gone, not just shadowed by later lines, and
        // page value 1 is written in user_pref form.
        Assert.DoesNotContain("bad.example", prefs);
        Assert.DoesNotContain("\"browser.startup.page\", 3", prefs);
        Assert.Contains("user_pref(\"browser.startup.page\", 1);", prefs);
        Assert.Contains("homepage_override.mstone", prefs);
    }

    [Fact]
    public void RefusedSettingsWriteLeavesCacheAndSettingsAlone()
    {
        Write(Path.Combine(Edge, "Default", "Preferences"), "{}");
        Write(Path.Combine(Edge, "Default", "Cache", "a"), "x");
        // A process that is surely running stands in for an open browser.
        var profile = Discover().Single() with { Process = Process.GetCurrentProcess().ProcessName };
        var journal = new Journal(Path.Combine(root, "Backups"));

        // SetHomepage throws IOException while that process runs; the three checks below show this
        // happens before it clears the cache, writes settings or adds a journal entry.
        Assert.Throws<IOException>(() => BrowserManagement.SetHomepage(profile, "https://good.example/", journal));

        Assert.True(File.Exists(Path.Combine(profile.CacheDirectory, "a")));
        Assert.Equal("{}", File.ReadAllText(profile.SettingsFile));
        Assert.Empty(journal.Entries());
    }

    [Fact]
    public void FirefoxHomepageReadsTheLastAssignmentAndUndoesEscapes()
    {
        // With two assignments the later one wins, and its \" and \\ escapes decode to a quote and
        // a backslash.
        Assert.Equal("https://x.example/\"q\\", BrowserManagement.FirefoxHomepage(
            "user_pref(\"browser.startup.homepage\", \"https://old.example/\");\nuser_pref(\"browser.startup.homepage\", \"https://x.example/\\\"q\\\\\");\n"));
        // A pref whose name only begins with browser.startup.homepage does not count, so the
        // result is null.
        Assert.Null(BrowserManagement.FirefoxHomepage("user_pref(\"browser.startup.homepage_override.mstone\", \"1\");\n"));
    }

    [Fact]
    public void ValidateHomepageNormalizesHttpAddressesAndRefusesOthers()
    {
        // Spaces are trimmed, the scheme and host are lower-cased, and a root slash is added.
        Assert.Equal("https://example.com/", BrowserManagement.ValidateHomepage(" HTTPS://Example.COM "));
        // Other schemes, bare names, empty input and relative paths are all refused.
        foreach (var bad in new[] { "ftp://x", "example", "", "/example", "file:///c:/x", "javascript:alert(1)" })
            Assert.Throws<ArgumentException>(() => BrowserManagement.ValidateHomepage(bad));
    }

    [Fact]
    public void BookmarksKeepOneAddressPerProfile()
    {
        var bookmarks = new HomepageBookmarks(Path.Combine(root, "Homepages"));
        var edge = new ManagedBrowserProfile("Edge", "Default", Path.Combine(Edge, "Default"), "", "msedge");
        var chrome = new ManagedBrowserProfile("Chrome", "Default", Path.Combine(Local, "Chrome", "Default"), "", "chrome");
        // Before any save, Load returns null.
        Assert.Null(bookmarks.Load(edge));

        bookmarks.Save(edge, "https://first.example/");
        // A second save for the same profile replaces the first.
        bookmarks.Save(edge, "https://second.example/");

        var saved = bookmarks.Load(edge)!;
        Assert.Equal(("Edge", "https://second.example/"), (saved.Browser, saved.Url));
        // SavedAt is stamped at save time; the one-minute window allows for a slow run.
        Assert.True(DateTimeOffset.Now - saved.SavedAt < TimeSpan.FromMinutes(1));
        // A Chrome profile that is also named Default gets nothing back, so bookmarks are not
        // keyed by profile name alone.
        Assert.Null(bookmarks.Load(chrome));
    }
}
