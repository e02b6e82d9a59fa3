/*
 * Tests the URLhaus feed store: importing a CSV into a snapshot of hosts, downloading with a key,
 * reusing the cache and cooling down after a failure, normalizing hosts, and storing settings.
 * Each test instance works in its own temporary folder, which Dispose removes. The download test
 * runs a loopback HttpListener and rewrites the program's config file to point at it, putting the
 * file back in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SystemCleaner;

namespace SystemCleaner.Tests;

public sealed class ThreatFeedStoreTests : IDisposable
{
    /// <summary>
    /// The import requires this header; the second import below fails without it.
    /// </summary>
    const string Header = "# id,dateadded,url,url_status,last_online,threat,tags,urlhaus_link,reporter";
    /// <summary>
    /// 48 characters; UpdateAsync refuses the first 40 of them as a key.
    /// </summary>
    const string Key = "0123456789abcdef0123456789abcdef0123456789abcdef";
    readonly string folder = Path.Combine(Path.GetTempPath(), "feed-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// One export row in which only the URL, status and threat vary.
    /// </summary>
    static string Row(string url, string status = "online", string threat = "malware_download") =>
        $"\"1\",\"2025-01-06 10:00:00\",\"{url}\",\"{status}\",\"\",\"{threat}\",\"exe,loader\",\"https://urlhaus.abuse.ch/url/1/\",\"reporter\"";

    [Fact]
    public void ImportKeepsOnlineMalwareRowsByExactHostAndRefusesAFileWithoutTheHeader()
    {
        var store = new ThreatFeedStore(folder);
        Directory.CreateDirectory(folder);
        var csv = Path.Combine(folder, "export.csv");
        var shared = "https://raw.githubusercontent.com/someone/tool/main/t.exe";
        // Two online URLs for one host (one with different case and a trailing dot), an offline
        // row, a phishing row, a shared-host URL and a line that is not a URL.
        File.WriteAllLines(csv, ["# URLhaus export", Header, Row("http://Payload.Example./a.exe"), Row("http://payload.example/b.exe"),
            Row("http://payload.example/c.exe", status: "offline"), Row("http://other.example/x", threat: "phishing"), Row(shared), Row("not a url")]);

        var snapshot = store.Import(csv);
        // Three rows are kept: the two payload URLs and the shared one.
        Assert.Equal(3, snapshot.Records);
        Assert.Equal(new[] { "payload.example", "raw.githubusercontent.com" }, snapshot.Indicators.Select(i => i.Host));
        // Both spellings map to one host with two records, and the reported URLs keep their
        // original text.
        Assert.Equal(2, snapshot.Indicators[0].OnlineRecords);
        Assert.Equal(new[] { "http://Payload.Example./a.exe", "http://payload.example/b.exe" }, snapshot.Indicators[0].ReportedUrls);
        // The cache is what scans read: on a shared host only the listed URL matches.
        var matcher = new FeedMatcher(store.LoadSnapshot());
        Assert.Single(matcher.InText("start " + shared));
        Assert.Empty(matcher.InText("https://raw.githubusercontent.com/someone/tool/main/other.exe"));

        File.WriteAllLines(csv, [Row("http://new.example/a.exe")]);
        // A file with rows but no header is refused, and the earlier snapshot stays cached.
        Assert.Throws<InvalidDataException>(() => store.Import(csv));
        Assert.Equal(3, store.LoadSnapshot()!.Records);
    }

    [Fact]
    public async Task DownloadSendsTheKeyReusesAFreshCacheAndCoolsDownAfterAFailureWithoutShowingTheKey()
    {
        var requests = 0;
        // Binding to port 0 gets a free port from the system, which is then released for
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers 200 with one CSV row for the right key and 403 otherwise, counting each request.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref requests);
                var known = context.Request.QueryString["auth-key"] == Key;
                var body = Encoding.UTF8.GetBytes(known ? Header + "\n" + Row("http://payload.example/a.exe") : "");
                context.Response.StatusCode = known ? 200 : 403;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        var restore = SetExportAddress($"http://127.0.0.1:{port}/files/exports/recent.csv");
        try
        {
            var store = new ThreatFeedStore(folder);
            Assert.Equal("payload.example", Assert.Single((await store.UpdateAsync(Key)).Indicators).Host);
            Assert.False(store.LastUpdateUsedCache);
            await store.UpdateAsync(Key);
            Assert.True(store.LastUpdateUsedCache);
            // The second update reused the fresh cache, so only one request reached the server.
            Assert.Equal(1, requests);

            var other = new ThreatFeedStore(Path.Combine(folder, "other"));
            // A 40-character key is refused before any request is made.
            await Assert.ThrowsAsync<ArgumentException>(() => other.UpdateAsync(Key[..40]));
            var wrong = Key.Replace('0', 'e');
            var failure = await Assert.ThrowsAsync<IOException>(() => other.UpdateAsync(wrong));
            // The 403 becomes an IOException whose message does not contain the key.
            Assert.DoesNotContain(wrong, failure.Message);
            // Straight after that failure, even the right key is refused without a request, which
            // keeps the count at 2.
            await Assert.ThrowsAsync<InvalidOperationException>(() => other.UpdateAsync(Key));
            Assert.Equal(2, requests);
        }
        finally { restore(); }
    }

    [Fact]
    public void HostsTakeOneComparableFormAndAnythingElseIsNull()
    {
        // User info, port, path and the trailing dot are dropped, and the host is lower-cased and
        // punycode-encoded.
        Assert.Equal("xn--bcher-kva.example", ThreatFeedStore.HostFromUrl("https://user@Bücher.EXAMPLE.:8443/p?q"));
        // IPv6 addresses are written in their compressed form.
        Assert.Equal("2001:db8::1", ThreatFeedStore.HostFromUrl("http://[2001:DB8:0::1]/x"));
        Assert.Equal("2001:db8::1", ThreatFeedStore.NormalizeHost("2001:DB8:0:0::1"));
        Assert.Equal("198.51.100.23", ThreatFeedStore.NormalizeHost("198.51.100.23"));
        Assert.Equal("sensor.community", ThreatFeedStore.NormalizeHost("Sensor.Community."));
        // Version numbers, times and malformed names are not hosts.
        foreach (var token in new[] { "1.2", "10.0.19041", "12:30", "a..example", "readme.1", "" })
            Assert.Null(ThreatFeedStore.NormalizeHost(token));
        // A file URL has no host, so the result is null.
        Assert.Null(ThreatFeedStore.HostFromUrl("file:///tmp/export.csv"));
    }

    [Fact]
    public void SettingsDefaultWithoutAFileAndAProtectedKeyReadsBack()
    {
        var store = new ThreatFeedStore(folder);
        Assert.False(store.LoadSettings().Enabled);
        // The key is encrypted with DPAPI for the current user before saving; UnprotectKey
        // reverses it.
        var protectedKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Key), null, DataProtectionScope.CurrentUser));
        store.SaveSettings(new ThreatFeedSettings { Enabled = true, ProtectedAuthKey = protectedKey });
        var settings = store.LoadSettings();
        Assert.True(settings.Enabled);
        Assert.Equal(Key, ThreatFeedStore.UnprotectKey(settings.ProtectedAuthKey!));
        // Saving writes only the settings file into the folder.
        Assert.Equal(new[] { store.SettingsPath }, Directory.GetFiles(folder));
    }

    /// <summary>
    /// Points the program's config file, copied beside the tests, at the local listener. The
    /// returned action puts the file back.
    /// </summary>
    static Action SetExportAddress(string address)
    {
        // The config file sits beside the assembly under the assembly's name with .config
        // appended.
        var file = typeof(ThreatFeedStore).Assembly.Location + ".config";
        var original = File.ReadAllText(file);
        var config = XDocument.Parse(original);
        // Single throws unless exactly one add element has this key.
        config.Descendants("add").Single(e => (string?)e.Attribute("key") == "UrlhausExportAddress").SetAttributeValue("value", address);
        config.Save(file);
        return () => File.WriteAllText(file, original);
    }
}
