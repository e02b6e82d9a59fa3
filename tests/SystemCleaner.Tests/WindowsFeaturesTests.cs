/*
 * Tests how Windows optional-feature data from PowerShell becomes a sorted list with display names
 * and enable or disable rights, and how a PowerShell script is built to switch one feature. The
 * script tests also check that unusable feature names are refused before any script text is
 * produced.
 */
using System.Text.Json.Nodes;
using SystemCleaner;

namespace SystemCleaner.Tests;

public class WindowsFeaturesTests
{
    [Fact]
    public void ParseReadsBrokerDataSortedWithStateRules()
    {
        var features = WindowsFeatures.Parse(JsonNode.Parse("""
[{"Name":"TelnetClient","State":"Disabled"},{"Name":"Microsoft-Hyper-V-All","State":"Enabled"},
 {"Name":"NetFx3","State":"DisabledWithPayloadRemoved"},{"Name":"Containers","State":"EnablePending"},{"Name":"SMB1Protocol","State":"DisablePending"}]
"""));
        // Display names split the raw name at hyphens and before a capital that follows a
        // lowercase letter, so "NetFx3" becomes "Net Fx3" while "SMB1Protocol" keeps "SMB1".
        Assert.Equal(["Containers", "Microsoft Hyper V All", "Net Fx3", "SMB1 Protocol", "Telnet Client"], features.Select(f => f.DisplayName));
        // Off, even with the payload removed, can be turned on; only on can be turned off; pending neither.
        Assert.Equal([false, false, true, false, true], features.Select(f => f.CanEnable));
        Assert.Equal([false, true, false, false, false], features.Select(f => f.CanDisable));
        // Pending states count by their first word, so EnablePending shows as Enabled.
        Assert.All(features, f => Assert.Contains(f.State.StartsWith("Enable") ? "Enabled" : "Disabled", f.Status));
        // PowerShell sends a single feature as a bare object and no features as null.
        Assert.Equal("Disabled", Assert.Single(WindowsFeatures.Parse(JsonNode.Parse("""{"Name":"TelnetClient","State":"Disabled"}"""))).State);
        // A null payload, meaning no features, gives an empty list rather than an error.
        Assert.Empty(WindowsFeatures.Parse(null));
    }

    [Fact]
    public void ChangeScriptTurnsOneCheckedFeatureOnOrOffWithoutRestart()
    {
        var feature = new WindowsFeature { Name = "Microsoft-Windows-Subsystem-Linux", State = "Disabled" };
        var on = WindowsFeatures.ChangeScript(feature, true);
        var off = WindowsFeatures.ChangeScript(feature, false);
        Assert.Contains("$name = 'Microsoft-Windows-Subsystem-Linux'", on);
        // Enabling passes -All so the feature's parents are switched on too; disabling does not.
        Assert.Contains("Enable-WindowsOptionalFeature -Online -FeatureName $name -All -NoRestart", on);
        Assert.Contains("Disable-WindowsOptionalFeature -Online -FeatureName $name -NoRestart", off);
        Assert.DoesNotContain("Enable-", off);
        foreach (var script in new[] { on, off })
            foreach (var key in new[] { "State=", "RestartNeeded=", "Features=@(Get-WindowsOptionalFeature -Online" })
                Assert.Contains(key, script);
        // The name is placed inside a single-quoted PowerShell string, so quotes, line breaks,
        // spaces, a leading hyphen and an empty name are all rejected.
        foreach (var bad in new[] { "", "Telnet'; Restart-Computer; '", "TelnetClient\n", "-Telnet", "Telnet Client" })
            Assert.Throws<ArgumentException>(() => WindowsFeatures.ChangeScript(new WindowsFeature { Name = bad, State = "Disabled" }, true));
    }
}
