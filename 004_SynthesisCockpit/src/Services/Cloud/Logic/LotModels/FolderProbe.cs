namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Is this machine allowed to write the folder?</summary>
/// <remarks>
/// One write-and-delete of a throwaway file, up front, answers it.
/// </remarks>
public static class FolderProbe
{
    /// <summary>Name prefix of the throwaway probe file.</summary>
    public const string ProbePrefix = ".lordador-write-test-";

    /// <summary>Can this machine write there?</summary>
    /// <remarks>
    /// Tests the DEEPEST ANCESTOR THAT EXISTS, not the folder itself: a folder that
    /// does not exist yet would otherwise simply fail the probe, although it can be
    /// created wherever its existing ancestor is writable.
    /// </remarks>
    public static bool IsWritable(string folder) => IsWritable(
        folder,
        System.IO.Directory.Exists,
        dir =>
        {
            // The GUID in the name keeps concurrent probes from colliding and avoids overwriting
            // an existing file.
            var probe = System.IO.Path.Combine(dir, ProbePrefix + System.Guid.NewGuid().ToString("N") + ".tmp");
            System.IO.File.WriteAllText(probe, "");
            System.IO.File.Delete(probe);
        });

    /// <summary>
    /// The testable core: injectable filesystem so the ancestor-walk is proven without
    /// touching disk.
    /// </summary>
    public static bool IsWritable(string folder, Func<string, bool> dirExists, Action<string> writeAndDelete)
    {
        // A URL, a relative path or a blank string is refused before any disk access.
        if (!ModelFileLayout.IsFileSystemPath(folder) || dirExists is null || writeAndDelete is null) return false;

        string target;
        // GetFullPath throws on malformed paths; that counts as not writable, not as an error.
        try { target = Path.GetFullPath(folder); }
        catch (Exception) { return false; }

        // Walk up to the nearest ancestor that already exists; the parent-equals-self
        // check stops the walk at a root.
        while (!string.IsNullOrEmpty(target) && !dirExists(target))
        {
            string parent;
            try { parent = Path.GetDirectoryName(target); }
            catch (Exception) { return false; }
            // A root whose parent is empty or itself ends the walk with false, so a missing drive
            // never loops forever.
            if (string.IsNullOrEmpty(parent) || string.Equals(parent, target, StringComparison.OrdinalIgnoreCase)) return false;
            target = parent;
        }
        // The loop leaves target empty only when the full path itself was empty.
        if (string.IsNullOrEmpty(target)) return false;

        // Any exception from the write-and-delete, including access denied, means not writable.
        try { writeAndDelete(target); return true; }
        catch (Exception) { return false; }
    }
}
