/*
 * Removes URL-matched entries from a parsed Chromium-style preferences object and returns one text
 * line per edit. Clean edits the JsonObject in place. It covers site permission exceptions under
 * the profile and partition sections, a matching homepage, and matching startup URLs. The caller's
 * Rules.MatchesUrl decides every removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace SystemCleaner;

public static class BrowserCleaner
{
    /// <summary>
    /// Each tuple gives a display name, the User Data path under local AppData, the process name
    /// and a policy registry path.
    /// </summary>
    public static readonly (string Name, string DataPath, string Process, string PolicyPath)[] Browsers =
    [
        ("Edge", "Microsoft\\Edge\\User Data", "msedge", "Software\\Policies\\Microsoft\\Edge"),
        ("Chrome", "Google\\Chrome\\User Data", "chrome", "Software\\Policies\\Google\\Chrome"),
        ("Brave", "BraveSoftware\\Brave-Browser\\User Data", "brave", "Software\\Policies\\BraveSoftware\\Brave")
    ];

    public static List<string> Clean(JsonObject root, Rules rules)
    {
        var changes = new List<string>();
        foreach (var area in new[] { "profile", "partition" })
        {
            if (root[area]?["content_settings"]?["exceptions"] is not JsonObject exceptions) continue;
            // ToList snapshots the entries so removing keys does not disturb the enumeration.
            foreach (var permission in exceptions.ToList())
            {
                if (permission.Value is not JsonObject entries) continue;
                foreach (var entry in entries.ToList())
                {
                    if (!rules.MatchesUrl(entry.Key)) continue;
                    entries.Remove(entry.Key);
                    changes.Add($"Remove {permission.Key} permission: {entry.Key}");
                }
            }
        }
        if (root["homepage"] is JsonValue home && home.TryGetValue<string>(out var homeUrl) && rules.MatchesUrl(homeUrl))
        {
            root["homepage"] = "chrome://newtab/";
            root["homepage_is_newtabpage"] = true;
            changes.Add("Reset matching homepage to new tab");
        }
        if (root["session"]?["startup_urls"] is JsonArray startup)
        {
            // Walking backwards keeps the unvisited indexes valid after each RemoveAt.
            for (var i = startup.Count - 1; i >= 0; i--)
            {
                if (startup[i] is not JsonValue value || !value.TryGetValue<string>(out var url) || !rules.MatchesUrl(url)) continue;
                changes.Add($"Remove startup URL: {url}");
                startup.RemoveAt(i);
            }
            // Restore mode 5 is set only when this call's removals emptied the startup list.
            if (startup.Count == 0 && changes.Any(c => c.StartsWith("Remove startup URL"))) root["session"]!["restore_on_startup"] = 5;
        }
        return changes;
    }
}
