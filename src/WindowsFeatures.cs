using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace SystemCleaner;
public sealed class WindowsFeature
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    /// <summary>
    /// The load script returns only the identifier, so "Microsoft-Hyper-V-All" or "TelnetClient" is
    /// split at hyphens and case changes into words.
    /// </summary>
    public string DisplayName => Regex.Replace(Name.Replace('-', ' ').Replace('_', ' '), @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    /// <summary>
    /// Unknown states are shown as Windows names them.
    /// </summary>
    public string Status => State switch
    {
        "Enabled" => "Enabled", "Disabled" => "Disabled", "DisabledWithPayloadRemoved" => "Disabled (files removed)",
        "EnablePending" => "Enabled after restart", "DisablePending" => "Disabled after restart", _ => State
    };
    // A removed payload can be turned on again; Windows downloads it. Pending and unknown states
    // allow neither change.
    public bool CanEnable => State is "Disabled" or "DisabledWithPayloadRemoved";
    public bool CanDisable => State == "Enabled";
}
public static class WindowsFeatures
{
    // The same listing as the load script in MainForm.Controls.cs, so a change result refreshes the
    // grid in the form Parse reads.
    private const string ListScript = "@(Get-WindowsOptionalFeature -Online -ErrorAction Stop | ForEach-Object { @{Name=$_.FeatureName; State=$_.State.ToString()} })";
    public static List<WindowsFeature> Parse(JsonNode? data)
    {
        // PowerShell unrolls a one-item result to a bare object and an empty one to null.
        IEnumerable<JsonNode?> items = data switch { null => [], JsonArray array => array, _ => [data] };
        return items.Select(item => new WindowsFeature { Name = item?["Name"]?.GetValue<string>() ?? "", State = item?["State"]?.GetValue<string>() ?? "" })
            .OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    /// <summary>
    /// -All also turns on required parent features; -NoRestart leaves the restart to the user. The
    /// result carries the feature's new state, whether Windows asks for a restart, and the full list.
    /// </summary>
    public static string ChangeScript(WindowsFeature feature, bool enable)
    {
        // The name goes inside a single-quoted PowerShell string. This character set has no quote, so
        // it cannot end the literal early.
        if (feature.Name.Length > 300 || !Regex.IsMatch(feature.Name, @"\A[A-Za-z0-9][A-Za-z0-9._-]*\z"))
            throw new ArgumentException("Invalid Windows feature name. Refresh the feature list.");
        return "$name = '" + feature.Name + "'\n" +
            (enable ? "$result = Enable-WindowsOptionalFeature -Online -FeatureName $name -All -NoRestart -ErrorAction Stop\n" :
                "$result = Disable-WindowsOptionalFeature -Online -FeatureName $name -NoRestart -ErrorAction Stop\n") +
            "@{State=(Get-WindowsOptionalFeature -Online -FeatureName $name -ErrorAction Stop).State.ToString(); RestartNeeded=[bool]$result.RestartNeeded; Features=" + ListScript + "}";
    }
}
