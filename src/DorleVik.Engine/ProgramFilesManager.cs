/*
 * Manages a per-user cache of program files, with each version in a subfolder named after it under
 * GetCacheRoot. ExtractVersionZip replaces that folder with a zip's contents and strips the
 * downloaded-file marks from them. VerifySha256 checks a file against an expected hash, and
 * GetCachedVersions lists the cached six-digit versions, newest first.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DorleVik.Engine;

public static class ProgramFilesManager
{
    private const string Log = "ProgramFilesManager";

    public static string GetCacheRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Contoso", "DorleVik", "ProgramFiles");
    }

    public static string GetVersionPath(string cacheRoot, string version)
    {
        return Path.Combine(cacheRoot, version);
    }

    public static bool IsVersionCached(string cacheRoot, string version)
    {
        var versionPath = GetVersionPath(cacheRoot, version);
        if (!Directory.Exists(versionPath))
            return false;
        // A folder that exists but in which ImportExecutor.ResolveProgramFiles finds nothing
        // counts as not cached.
        var pfDir = ImportExecutor.ResolveProgramFiles(versionPath);
        return pfDir != null;
    }

    public static string ExtractVersionZip(string zipPath, string cacheRoot, string version)
    {
        var versionPath = GetVersionPath(cacheRoot, version);
        // Any earlier extraction is deleted first, because ExtractToDirectory without an overwrite
        // flag throws when a target file already exists.
        if (Directory.Exists(versionPath))
            Directory.Delete(versionPath, recursive: true);

        Directory.CreateDirectory(versionPath);
        ZipFile.ExtractToDirectory(zipPath, versionPath);
        NatLog.Trace(Log, $"Extracted {zipPath} to {versionPath}");
        UnblockFiles(versionPath);
        return versionPath;
    }

    private static void UnblockFiles(string directory)
    {
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                // Removes the Zone.Identifier alternate data stream that Windows attaches to
                // downloaded files. A failure on one file is swallowed so the loop goes on to the
                // rest.
                File.Delete(file + ":Zone.Identifier");
                count++;
            }
            catch { }
        }
        NatLog.Trace(Log, $"Unblocked {count} files in {directory}");
    }

    public static bool VerifySha256(string filePath, string expectedHash)
    {
        using var stream = File.OpenRead(filePath);
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        // The computed hash is lowercase hex and the comparison ignores case, so an uppercase
        // expected hash also matches.
        return string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    public static List<string> GetCachedVersions(string cacheRoot)
    {
        if (!Directory.Exists(cacheRoot))
            return [];

        // Fixed six-digit names make descending string order equal to numeric order, so "350000"
        // comes before "120000".
        return [.. Directory.GetDirectories(cacheRoot)
            .Select(Path.GetFileName)
            .Where(name => Regex.IsMatch(name!, @"^\d{6}$"))
            .OrderByDescending(name => name)];
    }
}
