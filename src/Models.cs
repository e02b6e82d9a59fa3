/*
 * Data carried by a scan. Finding holds what a repair needs: Kind, Target, Name, Expected and
 * Process. ScanReport groups findings with coverage notes and warnings.
 */
namespace SystemCleaner;

public sealed class Finding
{
    public bool Selected { get; set; }
    public string Category { get; set; } = "";
    public string Source { get; set; } = "Personal blocked sites";
    public string Location { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Action { get; set; } = "Review manually";
    public string Kind { get; set; } = "review";
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// RemoveRun compares the current registry value with this before removing it.
    /// </summary>
    public string Expected { get; set; } = "";
    public string Process { get; set; } = "";
    /// <summary>
    /// Only the kinds "preferences" and "run" count as repairable; the default "review" does not.
    /// </summary>
    public bool Repairable => Kind is "preferences" or "run";
}

public sealed class ScanReport
{
    public DateTimeOffset Time { get; set; } = DateTimeOffset.Now;
    public List<Finding> Findings { get; set; } = [];
    public List<string> Coverage { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string URLhausStatus { get; set; } = "Disabled";
}
