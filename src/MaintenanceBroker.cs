/*
 * Runs a PowerShell script body in a separate hidden powershell.exe, elevated through UAC when
 * needed, and gets its result back over a named pipe. RunAsync creates a pipe for each call that
 * only the current user can open. WrapScript puts the body inside a wrapper that connects to that
 * pipe and writes one JSON object with Success and either Data or Error. RunAsync reads that
 * object to the end, turns a failure into an IOException and returns Data.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO.Pipes;

namespace SystemCleaner;

public static class MaintenanceBroker
{
    /// <summary>
    /// Under UAC, a token that is not elevated reports false here even for an administrator
    /// account.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    /// <summary>
    /// The pipe name must match the exact generated form because it is placed inside a
    /// single-quoted PowerShell string. With ErrorActionPreference set to Stop, any error from the
    /// body becomes a Success=false message. Writing UTF-8 without a BOM gives the reader plain
    /// JSON.
    /// </summary>
    public static string WrapScript(string pipe, string body)
    {
        if (!Regex.IsMatch(pipe, @"\A5011-[a-f0-9]{32}\z"))
            throw new ArgumentException("Invalid operation channel.");
        return $$"""
$ErrorActionPreference='Stop'
$ProgressPreference='SilentlyContinue'
$pipe = New-Object System.IO.Pipes.NamedPipeClientStream('.','{{pipe}}', [System.IO.Pipes.PipeDirection]::Out)
try {
    $pipe.Connect(30000)
    $writer = New-Object System.IO.StreamWriter($pipe, (New-Object System.Text.UTF8Encoding($false)))
    try {
        try {
            $data = & {
{{body}}
            }
            $message = @{Success=$true; Data=$data} | ConvertTo-Json -Depth 8 -Compress
        } catch { $message = @{Success=$false; Error=$_.Exception.Message} | ConvertTo-Json -Compress }
        $writer.Write($message)
        $writer.Flush()
    } finally { $writer.Dispose() }
} finally { $pipe.Dispose() }
""";
    }

    public static async Task<JsonNode?> RunAsync(string body, bool requireElevation = true)
    {
        var pipeName = "5011-" + Guid.NewGuid().ToString("N");
        using var identity = WindowsIdentity.GetCurrent();
        var acl = new PipeSecurity();
        // Blocks inherited rules, so only the current user's SID gets access. An elevated process
        // must therefore run under the same account to connect.
        acl.SetAccessRuleProtection(true, false);
        acl.AddAccessRule(new PipeAccessRule(identity.User!,
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        using var pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, acl);
        var script = WrapScript(pipeName, body);
        // Uses the absolute system path rather than a PATH search. "runas" is used only when
        // elevation is required and the process is not already an administrator.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = true, Verb = requireElevation && !IsAdministrator ? "runas" : "", WindowStyle = ProcessWindowStyle.Hidden };
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            psi.ArgumentList.Add(arg);
        Process process;
        // Native error 1223 is the Win32 code for an operation the user cancelled, here the UAC
        // prompt.
        try { process = Process.Start(psi) ?? throw new IOException("The Windows feature operation could not start."); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { throw new IOException("Administrator approval was canceled. No Windows feature operation was started."); }
        using (process)
        {
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // Allows 45 seconds for approving the prompt and connecting, and a separate 30 minutes
            // for the result.
            try { await pipe.WaitForConnectionAsync(connectTimeout.Token); }
            catch (OperationCanceledException)
            { throw new IOException("Windows did not connect. Approve the administrator prompt with the same Windows account, then try again."); }
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            string json;
            try { json = await reader.ReadToEndAsync(timeout.Token); }
            catch (OperationCanceledException)
            { throw new IOException("Windows is taking longer than expected and may still be working. Check Windows Features before starting another change."); }
            if (string.IsNullOrWhiteSpace(json))
                throw new IOException("Windows ended the operation without a result. Reload features to check the current state.");
            var result = JsonNode.Parse(json) ?? throw new IOException("No operation result.");
            // Anything other than a literal true Success, including a missing field, counts as
            // failure.
            if (result["Success"]?.GetValue<bool>() is not true) throw new IOException(result["Error"]?.GetValue<string>() ?? "Windows could not complete the operation.");
            // DeepClone detaches Data from the parsed tree so that it can stand on its own.
            return result["Data"]?.DeepClone();
        }
    }
}
