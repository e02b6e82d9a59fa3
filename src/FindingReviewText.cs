/*
 * Builds the plain-text body of the dialog for one finding. It starts with a status paragraph
 * chosen by whether the finding is repairable, adds labelled sections copied from the finding's
 * fields, and ends with next-step guidance chosen by category.
 */
namespace SystemCleaner;

public static class FindingReviewText
{
    public static string Describe(Finding finding)
    {
        // Only Repairable decides the opening paragraph; no other field is checked here.
        var status = finding.Repairable
            ? "Repair available: close the affected browser, select this row's checkbox, then use Repair selected. A backup is saved before changes."
            : "REVIEW ONLY — this finding is not an automatic cleanup target. A reference to a reported host or URL is evidence to investigate, not proof that the browser profile or extension is malicious. Do not delete the profile or extension folder based on this reference alone.";
        // Any category containing "extension", in any letter case, gets extension-manager advice;
        // every other category gets the settings, task and policy advice.
        var guidance = finding.Category.Contains("extension", StringComparison.OrdinalIgnoreCase)
            ? "Review this extension in your browser's extension manager (edge://extensions, chrome://extensions or brave://extensions). Check its name, publisher and permissions. If you decide it is unwanted, remove it there and review browser sync. Open containing folder only helps locate the manifest; it does not uninstall anything."
            : "For browser settings, inspect the specific notification/site permission or startup entry. A generic permission for GitHub or Google Drive is not proof of a malicious download. For a genuinely unwanted domain you have reviewed, add it on Blocked sites and rescan for supported repairs. For tasks, services and managed policies, investigate the named entry before changing Windows settings.";
        // A null or empty name drops this section and its heading, so no empty heading is shown.
        var nameSection = string.IsNullOrEmpty(finding.Name) ? "" : $"\r\n\r\nENTRY / MANIFEST NAME\r\n{finding.Name}";
        // Sections are separated by blank CRLF lines, and fields are inserted as they are, so a
        // null field shows as empty text.
        return $"{status}\r\n\r\nLOCATION TYPE\r\n{finding.Category}{nameSection}\r\n\r\nMATCHED BY\r\n{finding.Source}\r\n\r\nLOCATION\r\n{finding.Location}\r\n\r\nEVIDENCE\r\n{finding.Evidence}\r\n\r\nAVAILABLE ACTION\r\n{finding.Action}\r\n\r\nNEXT STEPS\r\n{guidance}\r\n\r\nNo reported malware URL is opened from this dialog.";
    }
}
