/*
 * Lists installed desktop programs from the per-user and machine Uninstall registry keys in both
 * registry views, plus current-user Store packages read by a PowerShell script, and turns a chosen
 * entry into an uninstall plan. Load gathers programs and warnings, and Plan maps an entry to a
 * Settings, Store, MSI or Vendor plan. Revalidate checks that the registry entry still matches
 * what was loaded, and Launch starts Vendor and MSI plans. Store removal goes through
 * StoreRemovalScript, which reuses ValidatePackage.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SystemCleaner;
public sealed class InstalledProgram
{
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string Type { get; set; } = "Desktop";
    public string Scope { get; set; } = "";
    public string Id { get; set; } = "";
    public string RegistryTarget { get; set; } = "";
    public string Command { get; set; } = "";
    public bool WindowsInstaller { get; set; }
    public bool NoRemove { get; set; }
    /// <summary>
    /// The checks run in order, so NoRemove wins even for a Store app.
    /// </summary>
    public string Availability => NoRemove ? "Managed by Windows" : Type == "Store app" ? "Uninstall for this user" :
        WindowsInstaller || Command.Length > 0 ? "Uninstaller available" : "Use Windows Settings";
}
public sealed class ProgramInventory
{
    public List<InstalledProgram> Programs { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
public static class InstalledPrograms
{
    public const string UninstallBranch = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Emits a compressed JSON array whose keys match InstalledProgram properties, leaving out
    /// framework and resource packages; @() and -InputObject keep a single package as an array.
    /// </summary>
    public const string StoreInventoryScript = """
$ErrorActionPreference='Stop'
$apps = @(Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage } | ForEach-Object {
    @{Name=$_.Name; Publisher=$_.Publisher; Version=$_.Version.ToString(); Type='Store app'; Scope='Current user'; Id=$_.PackageFullName; NoRemove=[bool]$_.NonRemovable}
})
ConvertTo-Json -InputObject $apps -Depth 4 -Compress
""";
    public static ProgramInventory Load()
    {
        var inventory = new ProgramInventory();
        // Within each hive the 64-bit view comes first, so when both views show the same entry,
        // the grouping below keeps the 64-bit copy.
        var sources = new[] {(RegistryHive.CurrentUser, RegistryView.Registry64), (RegistryHive.CurrentUser, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32)};
        foreach (var (hive, view) in sources)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var root = baseKey.OpenSubKey(UninstallBranch); if (root == null) continue;
                foreach (var id in root.GetSubKeyNames())
                    try
                    {
                        // Each subkey has its own catch, so one unreadable entry becomes a warning
                        // and the rest still load.
                        using var key = root.OpenSubKey(id);
                        // DWORD values come back as int, so only a DWORD of 1 hides an entry.
                        if (key?.GetValue("SystemComponent") is int hidden && hidden == 1) continue;
                        var name = key?.GetValue("DisplayName") as string; if (string.IsNullOrWhiteSpace(name)) continue;
                        // RegistryTarget is stored as hive|view|path, for example
                        // LocalMachine|Registry32|Software\...\Uninstall\AppId, and Revalidate
                        // reopens it. Equals(value, 1) holds only for a DWORD 1, not for the
                        // string "1".
                        inventory.Programs.Add(new() { Name = name, Publisher = key!.GetValue("Publisher") as string ?? "",
                            Version = key.GetValue("DisplayVersion") as string ?? "", Id = id, RegistryTarget = $"{hive}|{view}|{UninstallBranch}\\{id}",
                            Scope = hive == RegistryHive.CurrentUser ? "Current user" : "All users",
                            Command = key.GetValue("UninstallString") as string ?? "",
                            WindowsInstaller = Equals(key.GetValue("WindowsInstaller"), 1), NoRemove = Equals(key.GetValue("NoRemove"), 1) });
                    } catch (Exception ex) { inventory.Warnings.Add($"{id}: {ex.Message}"); }
            } catch (Exception ex) { inventory.Warnings.Add($"{hive} {view}: {ex.Message}"); }
        }
        // Entries with the same scope, id, name and command, ignoring case, collapse to the first
        // one; Store apps are added afterwards and are not grouped.
        inventory.Programs = inventory.Programs.GroupBy(p => $"{p.Scope}|{p.Id}|{p.Name}|{p.Command}", StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // A script failure or bad JSON keeps the desktop list and adds a warning; a JSON null adds
        // nothing.
        try { inventory.Programs.AddRange(JsonSerializer.Deserialize<List<InstalledProgram>>(WindowsCommand.Run(StoreInventoryScript, 60_000), Rules.Json) ?? []); }
        catch (Exception ex) { inventory.Warnings.Add("Store apps could not be read: " + ex.Message); }
        inventory.Programs = inventory.Programs.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        return inventory;
    }
    /// <summary>
    /// A rejected case returns the Settings plan instead of throwing, except an invalid Store
    /// identity. The exists parameter lets a test avoid the disk.
    /// </summary>
    public static UninstallPlan Plan(InstalledProgram program, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        var none = new UninstallPlan("Settings", "", "");
        if (program.NoRemove) return none;
        if (program.Type == "Store app") { ValidatePackage(program.Id); return new UninstallPlan("Store", "", "", program.Id); }
        // An MSI entry whose subkey name is a GUID ignores its command and gets a fixed msiexec /x
        // plan.
        if (program.WindowsInstaller && Guid.TryParse(program.Id, out var msiKey)) return MsiPlan(msiKey);
        var command = Environment.ExpandEnvironmentVariables(program.Command).Trim();
        if (command.Length == 0 || command.Contains('\n') || command.Contains('\r') || command.Contains('\0')) return none;
        string file, arguments;
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end < 0 || end + 1 < command.Length && !char.IsWhiteSpace(command[end + 1])) return none;
            file = command[1..end]; arguments = command[(end + 1)..].TrimStart();
        }
        else
        {
            var match = Regex.Match(command, @"^(.+?\.exe)(?:\s+(.*))?$", RegexOptions.IgnoreCase);
            if (!match.Success) return none;
            file = match.Groups[1].Value; arguments = match.Groups[2].Value;
        }
        if (file.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) || file.Equals("msiexec", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Only /I or /X followed by a braced GUID is accepted, and either one becomes a /x
            // removal plan.
            var match = Regex.Match(arguments, @"^/[ix]\s*(\{[a-f0-9-]{36}\})(?:\s|$)", RegexOptions.IgnoreCase);
            return match.Success && Guid.TryParse(match.Groups[1].Value, out msiKey) ? MsiPlan(msiKey) : none;
        }
        if (file.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase)) file = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
        // A bare rundll32.exe was resolved above; any other relative name, a non-.exe or a missing
        // file falls back to Settings.
        if (!Path.IsPathFullyQualified(file) || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !exists(file)) return none;
        string[] shells = ["cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe"];
        // Command shells and script hosts are refused even when their path is valid.
        if (shells.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase)) return none;
        return new UninstallPlan("Vendor", file, arguments);
    }
    private static UninstallPlan MsiPlan(Guid product) => new("MSI", Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
        "/x {" + product.ToString().ToUpperInvariant() + "} /norestart");
    public static void ValidatePackage(string package)
    {
        // The id must start with a letter or digit, contain an underscore, use only letters,
        // digits, dots, underscores and hyphens, and be at most 300 characters. This means it
        // cannot hold the quote that closes the PowerShell literal below.
        if (package.Length > 300 || !Regex.IsMatch(package, @"\A[A-Za-z0-9][A-Za-z0-9._-]+\z") || !package.Contains('_'))
            throw new ArgumentException("Invalid Store package identity. Refresh the program list.");
    }
    /// <summary>
    /// The script checks that exactly one removable package has this full name, removes it, and
    /// throws if it is still listed, so the success text prints only after removal.
    /// </summary>
    public static string StoreRemovalScript(string package) { ValidatePackage(package); return "$ErrorActionPreference='Stop'\n$id = '" + package + "'\n$app = @(Get-AppxPackage | Where-Object { $_.PackageFullName -eq $id })\nif ($app.Count -ne 1) { throw 'This package changed or is no longer installed. Refresh the list.' }\nif ($app[0].NonRemovable -or $app[0].IsFramework -or $app[0].IsResourcePackage) { throw 'Windows manages this package. Use Windows Settings.' }\nRemove-AppxPackage -Package $id -ErrorAction Stop\nif (@(Get-AppxPackage | Where-Object { $_.PackageFullName -eq $id }).Count -gt 0) { throw 'The package is still listed. Review Windows Settings.' }\n'Store app removed for the current user.'"; }
    public static void Revalidate(InstalledProgram program)
    {
        if (program.Type == "Store app") return;
        using var key = Journal.OpenRegistry(program.RegistryTarget, false);
        // A changed display name, uninstall command or either DWORD flag throws, so the list must
        // be reloaded first.
        if (!Equals(key.GetValue("DisplayName"), program.Name) || (key.GetValue("UninstallString") as string ?? "") != program.Command ||
            Equals(key.GetValue("NoRemove"), 1) != program.NoRemove || Equals(key.GetValue("WindowsInstaller"), 1) != program.WindowsInstaller)
            throw new IOException("This program's registration changed. Refresh the list before uninstalling.");
    }
    public static string Launch(UninstallPlan plan)
    {
        // Store and Settings plans throw here.
        if (plan.Method is not ("Vendor" or "MSI")) throw new InvalidOperationException("No desktop uninstaller is available.");
        // The process handle is disposed right away; the method does not wait for the uninstaller.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(plan.FileName, plan.Arguments)
        { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(plan.FileName), WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal });
        if (process == null) throw new IOException("Windows could not start the uninstaller.");
        return "Uninstaller opened. Follow its prompts, then refresh the program list to check the result.";
    }
}
