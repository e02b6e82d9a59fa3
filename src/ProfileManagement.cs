using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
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
