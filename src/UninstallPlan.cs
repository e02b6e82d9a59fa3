/*
 * Describes how a program will be removed and gives a one-line preview.
 */
namespace SystemCleaner;
public sealed record UninstallPlan(string Method, string FileName, string Arguments, string Package = "")
{ public string Preview => Method == "Store" ? "Remove current-user Store package: " + Package : Method == "Settings" ? "Open Windows Installed apps" : FileName + " " + Arguments; }
