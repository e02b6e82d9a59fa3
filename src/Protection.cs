/*
 * Finds journal entries that added a domain to a browser's URL blocklist or notification-block
 * policy and undoes the chosen ones. Domain turns a qualifying entry into its domain, Domains
 * lists each domain once, and Reverse restores every matching entry through the journal,
 * collecting failures instead of stopping.
 */
using Microsoft.Win32;
namespace SystemCleaner;
public sealed record ProtectionReversal(int Removed, List<string> Failures);
public sealed class DomainProtection(Journal journal, IEnumerable<string>? policyPaths = null)
{
    /// <summary>
    /// Each policy path gives two targets in the CurrentUser|Registry64 form that the journal uses,
    /// matched ignoring case.
    /// </summary>
    private readonly HashSet<string> targets = (policyPaths ?? BrowserCleaner.Browsers.Select(b => b.PolicyPath))
        .SelectMany(path => new[] { "URLBlocklist", "NotificationsBlockedForUrls" }
            .Select(policy => $"CurrentUser|Registry64|{path}\\{policy}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
    private string? Domain(JournalEntry entry)
    {
        // Only an unrestored string value that was added where none existed, and is named by a
        // positive number, counts.
        if (entry.Restored || entry.Kind != "registry" || entry.Before != null || entry.After == null ||
            !targets.Contains(entry.Target) || entry.ValueKind != RegistryValueKind.String ||
            !int.TryParse(entry.Name, out var sequence) || sequence < 1) return null;
        var notifications = entry.Target.EndsWith(@"\NotificationsBlockedForUrls", StringComparison.OrdinalIgnoreCase);
        var value = entry.After;
        if (notifications)
        {
            // For example, [*.]example.com gives example.com.
            if (!value.StartsWith("[*.]", StringComparison.Ordinal)) return null;
            value = value[4..];
        }
        // The value counts only if normalizing leaves it unchanged.
        try { return Rules.Normalize(value) == value ? value : null; } catch (ArgumentException) { return null; }
    }
    public List<string> Domains() => journal.Entries().Select(Domain).OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
    public ProtectionReversal Reverse(IEnumerable<string> domains)
    {
        var requested = domains.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = 0; var failures = new List<string>();
        foreach (var entry in journal.Entries())
        {
            var domain = Domain(entry);
            if (domain == null || !requested.Contains(domain)) continue;
            // The count is of entries, so a domain blocked in several browsers adds more than one.
            try { journal.Restore(entry); removed++; }
            catch (Exception ex) { failures.Add($"{domain} / {entry.Target}: {ex.Message}"); }
        }
        return new(removed, failures);
    }
}
