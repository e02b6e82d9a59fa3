/*
 * Stores a single monitoring on/off flag and decides how the main window reacts to closing.
 * MonitorPreferencesStore reads a JSON file in the given directory, returning disabled when the
 * file is absent, and saves by replacing that file. TrayLifecycle maps close circumstances to an
 * action. It also turns a scan report into an order-independent string, so reports with equal
 * findings and warnings give equal strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SystemCleaner;

public sealed class MonitorPreferences
{
    public bool Enabled { get; set; }
}

public sealed class MonitorPreferencesStore(string directory)
{
    private string PathName => Path.Combine(directory, "monitor-settings.json");

    public MonitorPreferences Load()
    {
        if (!File.Exists(PathName)) return new MonitorPreferences();
        return JsonSerializer.Deserialize<MonitorPreferences>(File.ReadAllText(PathName), Rules.Json)
            ?? throw new InvalidDataException("Monitoring preferences are invalid.");
    }

    public void Save(bool enabled)
    {
        Directory.CreateDirectory(directory);
        // The unique temporary name is moved over the target in one step; finally deletes it only
        // if the write or move failed.
        var temporary = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new MonitorPreferences { Enabled = enabled }, Rules.Json));
            File.Move(temporary, PathName, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

public enum WindowCloseAction { Exit, ExitAfterOperation, HideToTray, WaitForOperation }

public static class TrayLifecycle
{
    /// <summary>
    /// Shutdown and Task Manager closes always exit. An explicit exit defers while busy, and a user
    /// close while monitoring hides to tray. For example, UserClosing with monitoring off and busy
    /// gives WaitForOperation.
    /// </summary>
    public static WindowCloseAction OnClose(
        bool monitoring, bool busy, bool explicitExit, CloseReason reason) =>
        reason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing ? WindowCloseAction.Exit :
        explicitExit ? (busy ? WindowCloseAction.ExitAfterOperation : WindowCloseAction.Exit) :
        reason == CloseReason.UserClosing && monitoring ? WindowCloseAction.HideToTray :
        busy ? WindowCloseAction.WaitForOperation : WindowCloseAction.Exit;

    public static string Fingerprint(ScanReport report) => JsonSerializer.Serialize(new
    {
        Findings = report.Findings.Select(f => $"{f.Category}|{f.Source}|{f.Location}|{f.Evidence}").OrderBy(f => f, StringComparer.Ordinal),
        Warnings = report.Warnings.OrderBy(w => w, StringComparer.Ordinal)
    });
}
