/*
 * Runs the scanner, the repair journal, domain protection, blocked-site rules, installed-program
 * plans and tray lifecycle rules against a temporary data folder and per-user registry keys. The
 * constructor points XDG_DATA_HOME at the test folder, and Dispose puts the previous value back
 * and deletes the folder, so scans and saved rules see only what a test writes. Registry values
 * and keys get GUID-based names and are deleted in finally blocks, even when an assertion fails.
 * Repairs go through a Journal whose entries are then restored to check undo.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

// Scans read the data folders from the environment, so tests that point them elsewhere run one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemCleaner.Tests;

public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// The per-user autostart key; the first test adds a uniquely named value here and deletes it
    /// in finally.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly string folder = Path.Combine(Path.GetTempPath(), "SystemCleanerTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so that Dispose can put back the earlier value, including null, which clears the
    /// variable.
    /// </summary>
    readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public CleanupTests()
    {
        // The folder has to exist before tests write into it.
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A fresh subkey name on each call, so leftovers from an earlier failed run cannot collide;
    /// callers delete the whole tree in finally.
    /// </summary>
    static string TestKey() => @"Software\SystemCleanerTests\" + Guid.NewGuid().ToString("N");

    [Fact]
    public void ScanFindsRuleDomainsAndRepairsUndoBack()
    {
        // An Edge Default profile inside the redirected data folder.
        var profile = Path.Combine(folder, "Microsoft", "Edge", "User Data", "Default");
        Directory.CreateDirectory(profile);
        var preferences = Path.Combine(profile, "Preferences");
        // Has two notification exceptions, one on a subdomain of the blocked domain and one on an
        // unrelated site, and startup set to open example.com.
        const string original = """{"profile":{"content_settings":{"exceptions":{"notifications":{"https://ads.example.com:443,*":{"setting":1},"https://fine.org:443,*":{"setting":1}}}}},"session":{"restore_on_startup":4,"startup_urls":["https://example.com/"]}}""";
        File.WriteAllText(preferences, original);
        var runName = "SystemCleanerTest" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue(runName, @"C:\Tools\agent.exe --open https://www.example.com/");
        try
        {
            var rules = new Rules { Domains = ["example.com"] };
            var report = new Scanner().Scan(rules);
            // Exactly one preferences finding is expected, and its evidence names only the
            // matching notification exception.
            var browser = Assert.Single(report.Findings, f => f.Kind == "preferences");
            Assert.Contains("Remove notifications permission: https://ads.example.com:443,*", browser.Evidence);
            // Filtered by the unique value name, because the real Run key may hold other entries.
            var run = Assert.Single(report.Findings, f => f.Kind == "run" && f.Name == runName);

            // Repair selected does this for each kind of finding.
            var journal = new Journal(Path.Combine(folder, "Backups"));
            // Reads the file that the finding points at and cleans it in memory; the journal then
            // writes the result.
            var root = JsonNode.Parse(File.ReadAllBytes(browser.Target))!.AsObject();
            BrowserCleaner.Clean(root, rules);
            // ReplaceFile compares browser.Expected with the file's current hash and refuses on a
            // mismatch, as JournalRefusesTargetsChangedSinceScanOrRepair shows.
            journal.ReplaceFile(browser.Target, browser.Expected, Encoding.UTF8.GetBytes(root.ToJsonString(Rules.Json)), browser.Process);
            journal.RemoveRun(run);
            var cleaned = JsonNode.Parse(File.ReadAllText(preferences))!;
            // The cleaned file holds 5 where the original had 4, and the unrelated site's
            // exception stays.
            Assert.Equal(5, cleaned["session"]!["restore_on_startup"]!.GetValue<int>());
            Assert.NotNull(cleaned["profile"]!["content_settings"]!["exceptions"]!["notifications"]!["https://fine.org:443,*"]);
            // A second scan finds nothing repairable, so both the file and the Run value were
            // handled.
            Assert.DoesNotContain(new Scanner().Scan(rules).Findings, f => f.Repairable);

            // Restoring every entry undoes both the file replacement and the Run value removal.
            foreach (var entry in journal.Entries()) journal.Restore(entry);
            Assert.Equal(original, File.ReadAllText(preferences));
            using var restored = Registry.CurrentUser.OpenSubKey(RunKey)!;
            Assert.Equal(@"C:\Tools\agent.exe --open https://www.example.com/", restored.GetValue(runName));
            Assert.All(journal.Entries(), e => Assert.True(e.Restored));
        }
        finally
        {
            // DeleteValue with false does not throw if the value is already gone.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.DeleteValue(runName, false);
        }
    }

    [Fact]
    public void ScanWithTheFeedReportsExactListedHostsForReviewOnly()
    {
        // Chrome Profile 1 with a homepage on the listed host, and notification exceptions for a
        // subdomain wildcard and for a shared hosting host.
        var profile = Path.Combine(folder, "Google", "Chrome", "User Data", "Profile 1");
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, "Preferences"), """{"homepage":"http://payload.example/start","profile":{"content_settings":{"exceptions":{"notifications":{"[*.]sub.payload.example,*":{},"https://raw.githubusercontent.com:443,*":{}}}}}}""");
        // One indicator is a whole host with an online record; the shared host only counts for its
        // one reported URL.
        var feed = new ThreatFeedSnapshot
        {
            UpdatedAt = DateTimeOffset.UtcNow, Records = 2,
            Indicators = [new() { Host = "payload.example", SampleUrl = "http://payload.example/a.exe", OnlineRecords = 1 },
                new() { Host = "raw.githubusercontent.com", SampleUrl = "https://raw.githubusercontent.com/u/r/main/t.exe", ReportedUrls = ["https://raw.githubusercontent.com/u/r/main/t.exe"] }]
        };

        // Empty Rules, so any finding comes from the feed.
        var report = new Scanner().Scan(new Rules(), feed);

        // Only the homepage matches: the subdomain wildcard is not the exact host, and the
        // shared-host exception is not the reported URL.
        var finding = Assert.Single(report.Findings);
        // Feed hits are for review only and cannot be repaired.
        Assert.Equal(("URLhaus cache", "review", false), (finding.Source, finding.Kind, finding.Repairable));
        Assert.Equal("payload.example (host association; example reported URL: http://payload.example/a.exe)", finding.Evidence);
        Assert.Equal(feed.Summary, report.URLhausStatus);

        var matcher = new FeedMatcher(feed);
        // A longer name that ends in the host, a name that starts with it, and another URL on the
        // shared host all fail to match.
        Assert.Empty(matcher.InText("suffix.payload.example payload.example.org https://raw.githubusercontent.com/u/r/main/other.exe"));
        // The escaped slashes decode on parse, so the value equals the reported URL and the shared
        // host matches.
        Assert.Equal(["raw.githubusercontent.com"], matcher.InJson(JsonNode.Parse("""{"update_url":"https:\/\/raw.githubusercontent.com\/u\/r\/main\/t.exe"}""")!).Select(i => i.Host));
        // Thirteen copies of one indicator end the evidence with "; +1 more hosts", so the
        // indicators past the shown limit are summed up as a count.
        Assert.Contains("; +1 more hosts", FeedMatcher.Review("x", "y", Enumerable.Repeat(feed.Indicators[0], 13).ToList()).Evidence);
    }

    [Fact]
    public void JournalRefusesTargetsChangedSinceScanOrRepair()
    {
        var journal = new Journal(Path.Combine(folder, "Backups"));
        var target = Path.Combine(folder, "Preferences");
        File.WriteAllText(target, "{}");
        // The hash of content the file does not hold, so ReplaceFile must refuse and record
        // nothing.
        var scanned = Journal.Hash(Encoding.UTF8.GetBytes("{\"old\":1}"));
        Assert.Throws<IOException>(() => journal.ReplaceFile(target, scanned, [1], ""));
        Assert.Empty(journal.Entries());

        // With the file's current hash the replacement goes ahead and is journaled.
        journal.ReplaceFile(target, Journal.Hash(File.ReadAllBytes(target)), Encoding.UTF8.GetBytes("{\"a\":1}"), "");
        // Writing after the repair makes the file differ from what the journal wrote.
        File.WriteAllText(target, "{\"newer\":1}");
        var entry = Assert.Single(journal.Entries());
        // Restore refuses rather than overwrite the newer content, and that content stays.
        Assert.Throws<IOException>(() => journal.Restore(entry));
        Assert.Equal("{\"newer\":1}", File.ReadAllText(target));

        var path = TestKey();
        // Target joins hive, registry view and key path with '|'; Expected holds the command line
        // that the value must still have.
        var finding = new Finding { Kind = "run", Target = "CurrentUser|Registry64|" + path, Name = "Agent", Expected = "agent.exe example.com" };
        using (var key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue("Agent", "agent.exe other.org");
        try
        {
            // The stored value differs from Expected, so RemoveRun throws and leaves the value in
            // place.
            Assert.Throws<IOException>(() => journal.RemoveRun(finding));
            using var key = Registry.CurrentUser.OpenSubKey(path)!;
            Assert.Equal("agent.exe other.org", key.GetValue("Agent"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
    }

    [Fact]
    public void ProtectionAddsBlocksAndReverseRemovesOnlyTheAppsOwn()
    {
        var policy = TestKey();
        // Names 1 and 3 are already taken, so 2 is the first free name.
        using (var key = Registry.CurrentUser.CreateSubKey(policy + @"\URLBlocklist")) { key.SetValue("1", "admin.org"); key.SetValue("3", "other.org"); }
        try
        {
            var journal = new Journal(Path.Combine(folder, "Backups"));
            // Apply domain protection writes both policies for each domain.
            Assert.True(journal.AddPolicy(policy + @"\URLBlocklist", "example.com"));
            Assert.True(journal.AddPolicy(policy + @"\NotificationsBlockedForUrls", "[*.]example.com"));
            // Adding the same domain again returns false.
            Assert.False(journal.AddPolicy(policy + @"\URLBlocklist", "example.com"));
            // The new entry got the free name 2.
            using (var key = Registry.CurrentUser.OpenSubKey(policy + @"\URLBlocklist")!) Assert.Equal("example.com", key.GetValue("2"));

            // The test key is the only policy root given to DomainProtection.
            var protection = new DomainProtection(journal, [policy]);
            // Only the domain added through the journal is listed; admin.org and other.org are
            // not.
            Assert.Equal(["example.com"], protection.Domains());
            var result = protection.Reverse(["example.com"]);
            // Two values are removed, one from each policy.
            Assert.Equal(2, result.Removed);
            Assert.Empty(result.Failures);
            Assert.Empty(protection.Domains());
            using var blocklist = Registry.CurrentUser.OpenSubKey(policy + @"\URLBlocklist")!;
            // The values that were already there remain.
            Assert.Equal(["1", "3"], blocklist.GetValueNames().OrderBy(n => n));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(policy, false); }
    }

    [Fact]
    public void BlockedSitesSaveLoadAndMatchWholeHosts()
    {
        // Without a user copy the shipped rules.json applies.
        Assert.Empty(Rules.Load().Domains);
        // Case and the trailing dot are dropped and the duplicate collapses, keeping first-seen
        // order.
        new Rules { Domains = ["Example.COM.", "example.com", "ads.test.org"] }.Save();
        Assert.Equal(["example.com", "ads.test.org"], Rules.Load().Domains);

        // URLs, wildcards, single labels and names with a leading hyphen are refused.
        foreach (var bad in new[] { "https://example.com", "*.example.com", "example", "-bad.com" })
            Assert.Throws<ArgumentException>(() => Rules.Normalize(bad));
        var rules = new Rules { Domains = ["example.com"] };
        // A subdomain inside free text matches.
        Assert.True(rules.MatchesText("run https://cdn.example.com/x"));
        // Names that only contain the domain, or extend it, do not match.
        Assert.False(rules.MatchesText("badexample.com example.com.au"));
        Assert.True(rules.MatchesUrl("[*.]example.com,*"));
        Assert.False(rules.MatchesUrl("https://example.community/"));

        // A saved file with one invalid domain makes Load throw instead of dropping that entry.
        File.WriteAllText(Rules.RulesPath, """{"version":1,"domains":["example.com","not a domain"]}""");
        Assert.Throws<ArgumentException>(() => Rules.Load());
    }

    [Fact]
    public void ProgramsListRegisteredAppsAndPlanOnlySafeUninstallers()
    {
        var id = "SystemCleanerTest" + Guid.NewGuid().ToString("N");
        var branch = InstalledPrograms.UninstallBranch + "\\" + id;
        var uninstaller = Path.Combine(folder, "uninst.exe");
        // An uninstall entry with a quoted path and a /S argument in the current user's uninstall
        // branch.
        using (var key = Registry.CurrentUser.CreateSubKey(branch)) { key.SetValue("DisplayName", id); key.SetValue("UninstallString", "\"" + uninstaller + "\" /S"); }
        try
        {
            // The same entry may be listed under more than one registry view; this picks the
            // Registry64 one.
            var program = InstalledPrograms.Load().Programs.First(p => p.Name == id && p.RegistryTarget.Contains("Registry64"));
            Assert.Equal("Current user", program.Scope);
            // When the predicate returns true, the vendor command is used, split into file and
            // arguments; when it returns false, Plan falls back to Settings.
            var plan = InstalledPrograms.Plan(program, _ => true);
            Assert.Equal(("Vendor", uninstaller, "/S"), (plan.Method, plan.FileName, plan.Arguments));
            Assert.Equal("Settings", InstalledPrograms.Plan(program, _ => false).Method);
            using (var key = Registry.CurrentUser.CreateSubKey(branch)) key.SetValue("UninstallString", "\"" + uninstaller + "\" /S /other");
            // Changing the uninstall string after listing makes Revalidate throw.
            Assert.Throws<IOException>(() => InstalledPrograms.Revalidate(program));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(branch, false); }

        var guid = Guid.NewGuid();
        // An MSI /I command becomes /x with the product code upper-cased in braces plus
        // /norestart, and REBOOT=1 is dropped.
        Assert.Equal("/x {" + guid.ToString().ToUpperInvariant() + "} /norestart",
            InstalledPrograms.Plan(new InstalledProgram { Command = "MsiExec.exe /I{" + guid + "} REBOOT=1" }).Arguments);
        var cmd = Path.Combine(folder, "cmd.exe");
        // A cmd.exe command falls back to Settings even though the predicate approves it.
        Assert.Equal("Settings", InstalledPrograms.Plan(new InstalledProgram { Command = cmd + " /c del x" }, _ => true).Method);
        // A bare file name with no folder falls back to Settings as well.
        Assert.Equal("Settings", InstalledPrograms.Plan(new InstalledProgram { Command = "uninst.exe /S" }, _ => true).Method);
        // NoRemove leads to Settings even for a Windows Installer product.
        Assert.Equal("Settings", InstalledPrograms.Plan(new InstalledProgram { NoRemove = true, WindowsInstaller = true, Id = guid.ToString("B") }).Method);
        // A package name carrying a quote and a second command is refused.
        Assert.Throws<ArgumentException>(() => InstalledPrograms.StoreRemovalScript("Pkg_1'; Remove-Item x"));
    }

    [Fact]
    public void TrayMonitoringClosesHidesOrWaitsInOrder()
    {
        var store = new MonitorPreferencesStore(folder);
        // With no saved file, monitoring is off.
        Assert.False(store.Load().Enabled);
        store.Save(true);
        Assert.True(store.Load().Enabled);

        // A Windows shutdown exits even with the first two flags set.
        Assert.Equal(WindowCloseAction.Exit, TrayLifecycle.OnClose(true, true, false, CloseReason.WindowsShutDown));
        // With the third flag set, a user close gives ExitAfterOperation; without it, the same
        // case hides to the tray.
        Assert.Equal(WindowCloseAction.ExitAfterOperation, TrayLifecycle.OnClose(true, true, true, CloseReason.UserClosing));
        Assert.Equal(WindowCloseAction.HideToTray, TrayLifecycle.OnClose(true, true, false, CloseReason.UserClosing));
        // With the first flag off and the second on, a user close waits for the operation; with
        // both off it exits.
        Assert.Equal(WindowCloseAction.WaitForOperation, TrayLifecycle.OnClose(false, true, false, CloseReason.UserClosing));
        Assert.Equal(WindowCloseAction.Exit, TrayLifecycle.OnClose(false, false, false, CloseReason.UserClosing));

        var first = new ScanReport { Findings = [new() { Location = "a" }, new() { Location = "b" }], Warnings = ["w"] };
        var reordered = new ScanReport { Findings = [first.Findings[1], first.Findings[0]], Warnings = ["w"] };
        // The fingerprint ignores finding order, but a missing warning changes it.
        Assert.Equal(TrayLifecycle.Fingerprint(first), TrayLifecycle.Fingerprint(reordered));
        Assert.NotEqual(TrayLifecycle.Fingerprint(first), TrayLifecycle.Fingerprint(new ScanReport { Findings = first.Findings }));
    }
}
