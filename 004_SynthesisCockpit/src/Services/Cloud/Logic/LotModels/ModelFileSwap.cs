namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Puts a downloaded version in place of an existing model file, keeping the old one aside.</summary>
public static class ModelFileSwap
{
    /// <summary>Replaces <paramref name="finalPath"/> with <paramref name="tempPath"/>, keeping old bytes at <paramref name="backupPath"/>.</summary>
    /// <param name="tempPath">The downloaded temp file to move into place.</param>
    /// <param name="finalPath">The destination path to create (or replace).</param>
    /// <param name="backupPath">Where to move the old file when replacing it; required only when the destination exists.</param>
    /// <param name="error">Populated on a non-success outcome; null on success.</param>
    public static SwapOutcome Swap(string tempPath, string finalPath, string backupPath, out string error)
    {
        return Swap(tempPath, finalPath, backupPath, out error, File.Move);
    }

    /// <summary>
    /// The move action can be injected so that failure paths are testable; the public overload uses
    /// File.Move.
    /// </summary>
    internal static SwapOutcome Swap(string tempPath, string finalPath, string backupPath, out string error, Action<string, string> move)
    {
        error = null;
        var movedOld = false;
        // The temp length is taken before any move, so that later a partial final file can be told
        // apart from the old one.
        var tempLen = SafeLength(tempPath);
        try
        {
            var parent = Path.GetDirectoryName(finalPath);
            // A missing destination folder is created, so a first install needs no prior setup.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            if (File.Exists(finalPath))
            {
                if (string.IsNullOrEmpty(backupPath)) { error = "backup path required to replace an existing file"; DeleteQuiet(tempPath); return SwapOutcome.Failed; }
                var backupParent = Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrEmpty(backupParent)) Directory.CreateDirectory(backupParent);
                try { move(finalPath, backupPath); }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33) { error = ex.Message; return SwapOutcome.FileInUse; }
                catch (Exception ex) { error = ex.Message; DeleteQuiet(tempPath); return SwapOutcome.Failed; }
                movedOld = true;
            }
            try { move(tempPath, finalPath); }
            catch (Exception ex)
            {
                error = ex.Message;
                if (movedOld)
                {
                    // Only a final file with exactly the temp size is deleted, since it is
                    // presumed to be the half-moved download and not the original.
                    if (File.Exists(finalPath) && tempLen >= 0 && SafeLength(finalPath) == tempLen) DeleteQuiet(finalPath);
                    // The old file is moved back so that the destination is not left empty; a
                    // failed restore is added to the error.
                    try { move(backupPath, finalPath); }
                    catch (Exception rex) { error += " | restore failed: " + rex.Message; }
                }
                DeleteQuiet(tempPath);
                return SwapOutcome.Failed;
            }
            // Swapped means an old copy now sits at backupPath; Created means there was none.
            return movedOld ? SwapOutcome.Swapped : SwapOutcome.Created;
        }
        catch (Exception ex) { error = ex.Message; DeleteQuiet(tempPath); return SwapOutcome.Failed; }
    }

    private static long SafeLength(string p)
    {
        try { return !string.IsNullOrEmpty(p) && File.Exists(p) ? new FileInfo(p).Length : -1L; }
        catch (Exception) { return -1L; }
    }

    private static void DeleteQuiet(string p)
    {
        try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); }
        catch (Exception) { }
    }
}
