/*
 * Records one change with its target, value name, values before and after, and registry value
 * type; Restored marks it undone, and Id defaults to a 32-digit hex GUID.
 */
namespace SystemCleaner;
using Microsoft.Win32;
public sealed class JournalEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public string Kind { get; set; } = "";
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Before { get; set; }
    public string? After { get; set; }
    public string Process { get; set; } = "";
    public RegistryValueKind ValueKind { get; set; } = RegistryValueKind.Unknown;
    public bool Restored { get; set; }
}
