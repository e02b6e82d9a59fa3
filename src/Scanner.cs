using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SystemCleaner;

public sealed class Scanner
{
    public ScanReport Scan(Rules rules, ThreatFeedSnapshot? feed = null, string? feedWarning = null)
    {
        var report = new ScanReport();
        var feedMatcher = new FeedMatcher(feed);
        report.URLhausStatus = feed?.Summary ?? feedWarning ?? "Disabled";
        report.Coverage.Add(report.URLhausStatus);
        if (feedWarning != null) report.Warnings.Add(feedWarning);
        if (feed != null && DateTimeOffset.UtcNow - feed.UpdatedAt > TimeSpan.FromHours(24))
            report.Warnings.Add("URLhaus cache is more than 24 hours old. Update it before relying on these associations.");
        if (feed != null)
        {
            report.Coverage.Add("Known shared services such as GitHub and Google Drive require an exact listed URL; generic host permissions and unrelated URLs are not flagged.");
            if (feed.Indicators.Any(i => FeedMatcher.RequiresExactUrl(i.Host) && i.ReportedUrls == null))
                report.Warnings.Add("This older URLhaus cache stores only one sample URL per host. Shared-service checks are limited to those samples until your next normal list refresh; API cooldowns still apply.");
        }

        foreach (var browser in BrowserCleaner.Browsers)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), browser.DataPath);
            if (!Directory.Exists(root))
            {
                report.Coverage.Add($"{browser.Name}: no profile directory for current user");
                continue;
            }
            try
            {
                foreach (var profile in Directory.EnumerateDirectories(root).Where(p => Path.GetFileName(p) == "Default" || Path.GetFileName(p).StartsWith("Profile ")))
                {
                    foreach (var file in new[] { "Preferences", "Secure Preferences" })
                    {
                        var path = Path.Combine(profile, file);
                        if (!File.Exists(path)) continue;
                        try
                        {
                            var raw = File.ReadAllBytes(path);
                            var json = JsonNode.Parse(raw) as JsonObject ?? throw new InvalidDataException("Invalid preferences");
                            var feedHits = feedMatcher.InBrowser(json);
                            if (feedHits.Count > 0)
                                report.Findings.Add(FeedMatcher.Review($"{browser.Name} settings", path, feedHits));
                            var edits = BrowserCleaner.Clean(json, rules);
                            if (edits.Count > 0)
                                report.Findings.Add(new Finding
                                {
                                    Category = $"{browser.Name} settings", Location = path,
                                    Evidence = string.Join("; ", edits), Kind = file == "Preferences" ? "preferences" : "review",
                                    Target = path, Expected = Journal.Hash(raw), Process = browser.Process,
                                    Action = file == "Preferences" ? "Remove matching permissions / startup URLs (close browser first)" : "Protected browser settings: review in browser; do not edit directly"
                                });
                        }
                        catch (Exception ex) { report.Warnings.Add($"{path}: {ex.Message}"); }
                    }
                    var extensions = Path.Combine(profile, "Extensions");
                    if (!Directory.Exists(extensions)) continue;
                    foreach (var manifestFile in Directory.EnumerateFiles(extensions, "manifest.json", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var manifestText = File.ReadAllText(manifestFile);
                            var manifest = JsonNode.Parse(manifestText);
                            var name = manifest?["name"]?.GetValue<string>() ?? "Name unavailable";
                            var feedHits = feedMatcher.InJson(manifest);
                            if (feedHits.Count > 0)
                            {
                                var finding = FeedMatcher.Review($"{browser.Name} extension", manifestFile, feedHits);
                                finding.Name = name;
                                report.Findings.Add(finding);
                            }
                            if (rules.MatchesText(manifestText))
                                report.Findings.Add(new Finding
                                {
                                    Category = $"{browser.Name} extension", Name = name, Location = manifestFile,
                                    Evidence = "Rule domain appears in extension manifest",
                                    Action = "Review and remove the extension in browser; check browser sync"
                                });
                        }
                        catch (Exception ex) { report.Warnings.Add($"{manifestFile}: {ex.Message}"); }
                    }
                }
                report.Coverage.Add($"{browser.Name}: profile preferences and extension manifests scanned");
            }
            catch (Exception ex)
            {
                report.Warnings.Add($"{browser.Name}: {ex.Message}");
            }
        }

        // The current user's Run keys are one key in both views, so only the machine's are read twice.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in hive == RegistryHive.CurrentUser ? new[] { RegistryView.Registry64 } : new[] { RegistryView.Registry64, RegistryView.Registry32 })
        foreach (var path in new[] { @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce" })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(path);
                if (key == null) continue;
                foreach (var name in key.GetValueNames())
                {
                    var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (value == null) continue;
                    var fullPath = $"{hive}|{view}|{path}";
                    var feedHits = feedMatcher.InText(value);
                    if (feedHits.Count > 0) report.Findings.Add(FeedMatcher.Review("Startup registry", fullPath + " / " + name, feedHits));
                    if (rules.MatchesText(value))
                        report.Findings.Add(new Finding
                        {
                            Category = "Startup registry", Location = fullPath + " / " + name, Evidence = value,
                            Kind = hive == RegistryHive.CurrentUser ? "run" : "review", Target = fullPath, Name = name, Expected = value,
                            Action = hive == RegistryHive.CurrentUser ? "Back up and remove this startup value" : "Machine startup entry: administrator review required"
                        });
                }
            }
            catch (Exception ex)
            {
                report.Warnings.Add($"{hive} {view} {path}: {ex.Message}");
            }
        }
        report.Coverage.Add("Run / RunOnce: current user and machine, 32-bit and 64-bit views");

        InspectBrowserPolicies(report, rules, feedMatcher);
        InspectWindowsPersistence(report, rules, feedMatcher);

        report.Coverage.Add("Scope: current Windows user's Chromium profiles; other users, Firefox storage, history, extension scripts and arbitrary binaries are not scanned.");
        return report;
    }

    private static void InspectBrowserPolicies(ScanReport report, Rules rules, FeedMatcher feedMatcher)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var browser in BrowserCleaner.Browsers)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var policy = baseKey.OpenSubKey(browser.PolicyPath);
                if (policy == null) continue;
                string[] subkeys = ["", "RestoreOnStartupURLs", "NotificationsAllowedForUrls", "ExtensionInstallForcelist", "ExtensionSettings", "Recommended"];
                foreach (var child in subkeys)
                using (var key = child.Length == 0 ? baseKey.OpenSubKey(browser.PolicyPath) : policy.OpenSubKey(child))
                {
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                    {
                        if (key.GetValue(name) is not string value) continue;
                        var feedHits = feedMatcher.InText(value);
                        if (feedHits.Count > 0) report.Findings.Add(FeedMatcher.Review($"{browser.Name} policy", $"{hive}\\{browser.PolicyPath}\\{child} / {name}", feedHits));
                        if (rules.MatchesText(value))
                            report.Findings.Add(new Finding
                            {
                                Category = $"{browser.Name} policy", Location = $"{hive}\\{browser.PolicyPath}\\{child} / {name}", Evidence = value,
                                Action = "Review policy source / administrator; a managed setting may restore the unwanted site"
                            });
                    }
                }
            }
            catch (Exception ex) { report.Warnings.Add($"{browser.Name} policy inspection: {ex.Message}"); }
        }
        report.Coverage.Add("Browser homepage, search, startup, notification-allow and extension policy values inspected; blocking lists excluded");
    }

    private static void InspectWindowsPersistence(ScanReport report, Rules rules, FeedMatcher feedMatcher)
    {
        try
        {
            var script = """
                $ErrorActionPreference = 'Stop'
                $items = [System.Collections.Generic.List[object]]::new()
                try {
                    Get-ScheduledTask | ForEach-Object {
                        $task = $_
                        foreach ($action in $task.Actions) {
                            $items.Add(@{Category='Scheduled task';Location=($task.TaskPath+$task.TaskName);Evidence=($action.Execute+' '+$action.Arguments+' '+$action.WorkingDirectory)})
                        }
                    }
                } catch { $items.Add(@{Category='Warning';Location='Scheduled tasks';Evidence=$_.Exception.Message}) }
                try {
                    Get-CimInstance Win32_Service | ForEach-Object { $items.Add(@{Category='Service';Location=$_.Name;Evidence=$_.PathName}) }
                } catch { $items.Add(@{Category='Warning';Location='Services';Evidence=$_.Exception.Message}) }
                $shell = New-Object -ComObject WScript.Shell
                foreach ($dir in @([Environment]::GetFolderPath('Startup'),[Environment]::GetFolderPath('CommonStartup'))) {
                    try {
                        Get-ChildItem -LiteralPath $dir -File | ForEach-Object {
                            $text = $_.Name
                            if ($_.Extension -eq '.lnk') { $link = $shell.CreateShortcut($_.FullName); $text += ' '+$link.TargetPath+' '+$link.Arguments }
                            elseif ($_.Extension -in @('.url','.bat','.cmd','.ps1','.vbs','.js')) { $text += ' '+[IO.File]::ReadAllText($_.FullName) }
                            $items.Add(@{Category='Startup file';Location=$_.FullName;Evidence=$text})
                        }
                    } catch { $items.Add(@{Category='Warning';Location=$dir;Evidence=$_.Exception.Message}) }
                }
                ConvertTo-Json -InputObject @($items.ToArray()) -Depth 4 -Compress
                """;
            foreach (var item in JsonNode.Parse(WindowsCommand.Run(script, 60000))!.AsArray())
            {
                var category = item!["Category"]!.GetValue<string>();
                var location = item["Location"]?.GetValue<string>() ?? "";
                var evidence = item["Evidence"]?.GetValue<string>() ?? "";
                if (category == "Warning") report.Warnings.Add(location + ": " + evidence);
                else
                {
                    var feedHits = feedMatcher.InText(evidence);
                    if (feedHits.Count > 0) report.Findings.Add(FeedMatcher.Review(category, location, feedHits));
                    if (rules.MatchesText(evidence))
                        report.Findings.Add(new Finding
                        {
                            Category = category, Location = location, Evidence = evidence,
                            Action = "Review persistence entry manually; no automatic deletion"
                        });
                }
            }
            report.Coverage.Add("Scheduled tasks, service command lines, Startup folder text and shortcut targets inspected (access failures listed below)");
        }
        catch (Exception ex) { report.Warnings.Add("Windows persistence inspection incomplete: " + ex.Message); }
    }
}

public static class WindowsCommand
{
    public static string Run(string script, int timeout)
    {
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        using var process = Process.Start(new ProcessStartInfo(powershell)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [Text.Encoding]::UTF8; " + script)) }
        }) ?? throw new IOException("Could not start Windows PowerShell.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout)) { process.Kill(true); throw new TimeoutException("Windows operation timed out; its results are incomplete."); }
        var output = stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();
        if (process.ExitCode != 0) throw new IOException(error.Length > 0 ? error : "Windows operation failed.");
        return output;
    }
}
