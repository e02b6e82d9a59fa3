/*
 * Tests that per-browser website user-agent rules are saved, normalised and validated, and that
 * each browser gets its own generated extension folder holding only its own rules. Each test
 * instance gets a fresh store rooted in its own temporary folder, which Dispose deletes
 * afterwards. The first test saves, generates, inspects the written rules.json and manifest.json,
 * then removes a rule and generates again to check the files are rewritten.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SystemCleaner;

namespace SystemCleaner.Tests;

public class UserAgentStoreTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps saved rules and generated folders from leaking between tests,
    /// since xUnit builds a new instance for each test.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ua-" + Guid.NewGuid().ToString("N"));
    readonly UserAgentStore store;

    public UserAgentStoreTests() => store = new(dir);

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Parses one generated JSON file from an extension folder; the null-forgiving operator assumes
    /// the file holds more than a JSON null.
    /// </summary>
    static JsonNode Read(string folder, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, file)))!;

    [Fact]
    public void GeneratedExtensionSetsTheAgentForExactlyTheSavedHostsOfItsBrowser()
    {
        store.Upsert(new() { Browser = "Chrome", Host = "https://Example.com/page?x=1", Agent = "Old" });
        // The URL above reduces to the lowercase host example.com, so this save replaces the "Old"
        // rule rather than adding one, and the agent is stored trimmed.
        store.Upsert(new() { Browser = "Chrome", Host = "example.com", Agent = " Agent A " });
        store.Upsert(new() { Browser = "Chrome", Host = "news.test.org", Agent = "Agent B", IncludeSubdomains = true });
        store.Upsert(new() { Browser = "Firefox", Host = "other.org", Agent = "Agent C" });

        Assert.Equal(["example.com|Agent A", "news.test.org|Agent B", "other.org|Agent C"],
            store.Load().Select(r => r.Host + "|" + r.Agent).OrderBy(s => s));
        Assert.Contains(store.ExtensionPath("Chrome"), store.Generate("Chrome"));
        var folder = store.ExtensionPath("Chrome");
        var rules = Read(folder, "rules.json").AsArray();
        // Two rules, not three, because the Firefox rule stays out of the Chrome extension.
        Assert.Equal(2, rules.Count);
        var exact = rules.Single(r => r!["action"]!["requestHeaders"]![0]!["value"]!.GetValue<string>() == "Agent A")!;
        Assert.Equal("modifyHeaders", exact["action"]!["type"]!.GetValue<string>());
        Assert.Contains("main_frame", exact["condition"]!["resourceTypes"]!.AsArray().Select(t => t!.GetValue<string>()));
        // The host alone: its subdomains and look-alike hosts stay untouched.
        var pattern = new Regex(exact["condition"]!["regexFilter"]!.GetValue<string>());
        // The filter accepts any scheme and an explicit port, but the host must match in full with
        // its dot taken literally, which the "examplexcom" case checks.
        Assert.True(pattern.IsMatch("https://example.com/a") && pattern.IsMatch("http://example.com:8080/"));
        Assert.False(pattern.IsMatch("https://a.example.com/") || pattern.IsMatch("https://example.com.evil.org/") || pattern.IsMatch("https://examplexcom/"));
        var subdomains = rules.Single(r => r!["action"]!["requestHeaders"]![0]!["value"]!.GetValue<string>() == "Agent B")!;
        // A rule that includes subdomains matches by request domain, with the bare host, rather
        // than by the anchored regex.
        Assert.Equal("news.test.org", subdomains["condition"]!["requestDomains"]![0]!.GetValue<string>());
        var manifest = Read(folder, "manifest.json");
        Assert.Equal(["*://example.com/*", "*://*.news.test.org/*"], manifest["host_permissions"]!.AsArray().Select(h => h!.GetValue<string>()));
        // Only the Firefox manifest carries a gecko section with an id.
        Assert.Null(manifest["browser_specific_settings"]);

        store.Generate("Firefox");
        var firefox = Read(store.ExtensionPath("Firefox"), "manifest.json");
        Assert.NotNull(firefox["browser_specific_settings"]!["gecko"]!["id"]);
        Assert.Single(Read(store.ExtensionPath("Firefox"), "rules.json").AsArray());

        store.Remove("Chrome", "example.com");
        // Generating again rewrites rules.json in the same folder, so the removed site's rule
        // disappears.
        store.Generate("Chrome");
        Assert.Equal("Agent B", Read(folder, "rules.json").AsArray().Single()!["action"]!["requestHeaders"]![0]!["value"]!.GetValue<string>());
    }

    [Fact]
    public void BadBrowserWebsiteOrAgentIsRefusedAndNothingIsSaved()
    {
        // Blank agents, agents with line breaks, non-host text, wildcard hosts and unknown
        // browsers each throw with a message.
        foreach (var rule in new SiteUserAgent[]
        {
            new() { Browser = "Chrome", Host = "example.com", Agent = "  " },
            new() { Browser = "Chrome", Host = "example.com", Agent = "A\r\nX-Injected: 1" },
            new() { Browser = "Chrome", Host = "not a site", Agent = "A" },
            new() { Browser = "Chrome", Host = "https://*.example.com/", Agent = "A" },
            new() { Browser = "Safari", Host = "example.com", Agent = "A" },
        })
            Assert.False(string.IsNullOrEmpty(Assert.Throws<ArgumentException>(() => store.Upsert(rule)).Message));
        // A refused rule leaves no trace in storage.
        Assert.Empty(store.Load());
    }
}
