namespace DorleVik.Engine;

public static class ImportExecutor
{
    /// <summary>
    /// Returns the folder inside an extracted version folder that holds the program files: the
    /// version folder itself, or the highest folder below it that holds a file. Null when no file
    /// is there at all, so an empty or half-made folder does not count as a cached version.
    /// </summary>
    public static string? ResolveProgramFiles(string versionPath)
    {
        var firstFile = Directory.EnumerateFiles(versionPath, "*", SearchOption.AllDirectories)
            .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar))
            .FirstOrDefault();
        return firstFile == null ? null : Path.GetDirectoryName(firstFile);
    }
}
