/*
 * Moves a file to a target path without overwriting anything, appending "_2", "_3" and so on to
 * the name until one is free, and returns the path actually used. When the source sits in another
 * directory, it is first copied to a GUID-named .partial staging file beside the target and
 * flushed, so the final step is a rename within the target directory.
 */
using System.Globalization;
using System.IO;

namespace ObneTec.Client.Services;

internal static class NativeImageFiles
{
    internal static string MoveUnique(string source, string target)
    {
        var targetDirectory = Path.GetDirectoryName(Path.GetFullPath(target))!;
        // Compares only full directory paths, ordinally and ignoring case, so any different
        // directory takes the copy path, even on the same volume.
        var crossVolume = !string.Equals(Path.GetDirectoryName(Path.GetFullPath(source)), targetDirectory, StringComparison.OrdinalIgnoreCase);
        var stagingFile = crossVolume ? Path.Combine(targetDirectory, $".交付_{Guid.NewGuid():N}.partial") : source;
        try
        {
            if (crossVolume)
            {
                File.Copy(source, stagingFile, overwrite: false);
                using (var stream = new FileStream(stagingFile, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    // Pushes the copied bytes to disk before the rename exposes the file under its
                    // final name.
                    stream.Flush(flushToDisk: true);
                }
            }
            var baseName = Path.GetFileNameWithoutExtension(target);
            var extension = Path.GetExtension(target);
            for (var index = 1; ; index++)
            {
                // For a target "out/a.png", this tries a.png, then a_2.png, a_3.png and so on.
                var candidate = Path.Combine(targetDirectory, baseName + (index == 1 ? "" : "_" + index.ToString(CultureInfo.InvariantCulture)) + extension);
                try
                {
                    // Only a clash with an existing file or directory moves on to the next index.
                    // Any other IOException leaves the loop, and the finally block removes the
                    // staging file.
                    File.Move(stagingFile, candidate, overwrite: false);
                }
                catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
                {
                    continue;
                }
                // Deleting the source is best effort, so a locked source leaves a copy behind
                // while the move still succeeds.
                if (crossVolume) { try { File.Delete(source); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                return candidate;
            }
        }
        finally
        {
            if (crossVolume) { try { File.Delete(stagingFile); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
