/*
 * Records each repair as a JSON entry in a directory before it changes a file or a registry value,
 * so that the change can be undone later. ReplaceFile and RemoveRun first check that the target
 * still matches what the scan saw. They then save the entry and check again just before writing.
 * AddPolicy adds a numbered registry string in the same way. Restore writes the saved "before"
 * state back only if the current state equals the recorded before or after value, then saves the
 * entry again marked as restored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;

namespace SystemCleaner;

public sealed class Journal(string directory)
{
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the final name, so an interrupted write
    /// leaves the old entry or a stray .tmp file rather than a half-written .json.
    /// </summary>
    void Save(JournalEntry entry)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, entry.Id + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(entry, Rules.Json));
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// A missing directory gives an empty list. A file that deserializes to null throws with its
    /// path, so one bad entry fails the whole listing.
    /// </summary>
    public List<JournalEntry> Entries() => Directory.Exists(directory)
        ? Directory.GetFiles(directory, "*.json").Select(p => JsonSerializer.Deserialize<JournalEntry>(File.ReadAllText(p), Rules.Json) ?? throw new InvalidDataException(p)).OrderByDescending(e => e.Time).ToList()
        : [];
    /// <summary>
    /// The order matters: processes are checked, the file is compared with the scan hash, and the
    /// journal entry holding both full contents in Base64 is saved before anything is written.
    /// </summary>
    public void ReplaceFile(string target, string expectedHash, byte[] after, string process)
    {
        EnsureClosed(process);
        var before = File.ReadAllBytes(target);
        if (Hash(before) != expectedHash) throw new IOException("File changed since scan. Scan again before repairing.");
        var entry = new JournalEntry { Kind = "file", Target = target, Before = Convert.ToBase64String(before), After = Convert.ToBase64String(after), Process = process };
        Save(entry);
        // Passes the hash of the bytes just read, so that AtomicWrite can detect a change made
        // between saving the journal entry and replacing the file.
        AtomicWrite(target, after, Hash(before));
    }

    /// <summary>
    /// The temp file sits next to the target, so the move is a rename in the same directory. The
    /// finally block removes the temp file only when the move did not happen, because a successful
    /// move leaves no file at that name.
    /// </summary>
    static void AtomicWrite(string path, byte[] bytes, string expectedHash)
    {
        var temp = path + ".systemcleaner-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (Hash(File.ReadAllBytes(path)) != expectedHash)
                throw new IOException("File changed during repair. No replacement performed.");
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// A null or empty name skips the check. Every returned process handle is disposed whether or
    /// not the check throws.
    /// </summary>
    public static void EnsureClosed(string process)
    {
        if (string.IsNullOrEmpty(process)) return;
        Process[] running = Process.GetProcessesByName(process);
        try
        {
            if (running.Length != 0) throw new IOException($"Close all {process} windows and background processes, then try again. The app does not force-close browsers.");
        }
        finally { foreach (var item in running) item.Dispose(); }
    }
    /// <summary>
    /// The target has the form "Hive|View|SubKey", for example "CurrentUser|Registry64|Software\X".
    /// The split limit of 3 keeps any further '|' inside the subkey path. A writable open creates
    /// missing keys. A read-only open of a missing key throws. The caller owns the returned key.
    /// </summary>
    public static RegistryKey OpenRegistry(string target, bool writable)
    {
        var parts = target.Split('|', 3);
        using var baseKey = RegistryKey.OpenBaseKey(Enum.Parse<RegistryHive>(parts[0]), Enum.Parse<RegistryView>(parts[1]));
        return (writable ? baseKey.CreateSubKey(parts[2], true) : baseKey.OpenSubKey(parts[2]))
            ?? throw new IOException("Registry key is missing.");
    }
    /// <summary>
    /// Reads the raw string without expanding %VARS%. A non-string value reads as null, which fails
    /// the comparison with Expected.
    /// </summary>
    public void RemoveRun(Finding finding)
    {
        using var key = OpenRegistry(finding.Target, true);
        var before = key.GetValue(finding.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (before != finding.Expected) throw new IOException("Startup value changed since scan. Scan again.");
        // The entry has no After, so Restore accepts a missing value (null) as the repaired state
        // and writes Before back with its saved kind.
        var entry = new JournalEntry { Kind = "registry", Target = finding.Target, Name = finding.Name, Before = before, ValueKind = key.GetValueKind(finding.Name) };
        Save(entry);
        // Checks value and kind a second time after the journal save, so a change made in that gap
        // stops the deletion.
        if (!Equals(key.GetValue(finding.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), before) || key.GetValueKind(finding.Name) != entry.ValueKind)
            throw new IOException("Startup value changed during repair. No removal performed.");
        key.DeleteValue(finding.Name, true);
    }
    /// <summary>
    /// Returns false if any value already equals the pattern. Otherwise it takes the lowest unused
    /// positive number as the name; for example, existing names "1", "2" and "4" give "3".
    /// </summary>
    public bool AddPolicy(string path, string pattern)
    {
        var target = $"CurrentUser|Registry64|{path}";
        using var key = OpenRegistry(target, true);
        if (key.GetValueNames().Any(n => Equals(key.GetValue(n), pattern))) return false;
        int index = 1; while (key.GetValueNames().Contains(index.ToString())) index++;
        // Before stays null, so Restore deletes this value instead of writing an old one back.
        var entry = new JournalEntry { Kind = "registry", Target = target, Name = index.ToString(), After = pattern, ValueKind = RegistryValueKind.String };
        Save(entry);
        if (key.GetValueNames().Contains(entry.Name)) throw new IOException("Policy list changed during update. Retry protection.");
        key.SetValue(entry.Name, pattern);
        if (!Equals(key.GetValue(entry.Name), pattern)) throw new IOException("Policy write could not be verified.");
        return true;
    }
    /// <summary>
    /// If the current state already equals Before, nothing is written, but the entry is still
    /// marked restored.
    /// </summary>
    public void Restore(JournalEntry entry)
    {
        if (entry.Restored) throw new IOException("Already restored.");
        if (entry.Kind == "file")
        {
            EnsureClosed(entry.Process);
            var now = File.ReadAllBytes(entry.Target);
            var before = Convert.FromBase64String(entry.Before!);
            if (Hash(now) != Hash(before))
            {
                if (Hash(now) != Hash(Convert.FromBase64String(entry.After!))) throw new IOException("File changed after repair. Automatic undo refused to preserve newer settings. Backup is retained.");
                AtomicWrite(entry.Target, before, Hash(now));
            }
        }
        else if (entry.Kind == "registry")
        {
            using var key = OpenRegistry(entry.Target, true);
            var now = key.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (!Equals(now, entry.Before))
            {
                // The kind is compared only when a value exists, because a deleted value has no
                // kind.
                if (!Equals(now, entry.After) || (now is not null && key.GetValueKind(entry.Name) != entry.ValueKind)) throw new IOException("Registry value changed after repair. Automatic undo refused.");
                if (entry.Before is null) key.DeleteValue(entry.Name, false);
                else key.SetValue(entry.Name, entry.Before, entry.ValueKind);
            }
        }
        else throw new InvalidDataException("Unknown journal entry kind.");
        // Saving under the same Id overwrites the original entry file.
        entry.Restored = true; Save(entry);
    }
}
