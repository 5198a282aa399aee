/*
 * Manages a per-user local cache for a downloaded command-line tool. The executable lives in a
 * "current" subfolder and a version.json manifest sits beside that folder in the cache root.
 * ExtractZip wipes and refills "current", then strips download markers from the files. The helpers
 * share no state beyond these files, so a present manifest does not by itself show that the
 * executable is in place.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public static class EfCliManager
{
    /// <summary>
    /// Source tag passed to every NatLog.Trace call in this class.
    /// </summary>
    private const string Log = "EfCliManager";
    private const string ExeName = "VITR-NA.EntityFramework.IxnoVel.Cli.exe";
    private const string CurrentDir = "current";
    private const string ManifestFileName = "version.json";

    public static string GetCacheRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vertex", "DorleVik", "EfCli");
    }

    /// <summary>
    /// This path exists only after ExtractZip has populated the folder, because that method deletes
    /// and recreates it.
    /// </summary>
    public static string GetExePath(string cacheRoot)
        => Path.Combine(cacheRoot, CurrentDir, ExeName);

    public static bool IsReady(string cacheRoot)
        => File.Exists(GetExePath(cacheRoot));

    /// <summary>
    /// The manifest is kept in the cache root rather than in "current", so extraction does not
    /// remove it. Returns null when the file is missing, unreadable or not valid JSON. Property
    /// names bind case-insensitively.
    /// </summary>
    public static EfCliManifest? GetCachedVersion(string cacheRoot)
    {
        var manifestPath = Path.Combine(cacheRoot, ManifestFileName);
        if (!File.Exists(manifestPath)) return null;
        try
        {
            var json = File.ReadAllText(manifestPath);
            return JsonSerializer.Deserialize<EfCliManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// Creates the cache root if needed and overwrites any existing manifest with indented JSON.
    /// </summary>
    public static void SaveCachedVersion(string cacheRoot, EfCliManifest manifest)
    {
        Directory.CreateDirectory(cacheRoot);
        var path = Path.Combine(cacheRoot, ManifestFileName);
        var json = JsonSerializer.Serialize(manifest,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
        NatLog.Trace(Log, $"Saved version manifest: {manifest.Version}");
    }

    public static string ExtractZip(string zipPath, string cacheRoot)
    {
        var currentDir = Path.Combine(cacheRoot, CurrentDir);

        // Clean out old version
        if (Directory.Exists(currentDir))
            Directory.Delete(currentDir, recursive: true);

        // Starting from an empty folder keeps files dropped from a newer package from lingering.
        // It also avoids the IOException that ExtractToDirectory raises when a target file already
        // exists.
        Directory.CreateDirectory(currentDir);
        ZipFile.ExtractToDirectory(zipPath, currentDir);
        NatLog.Trace(Log, $"Extracted {zipPath} to {currentDir}");

        // Unblock all files (remove Zone.Identifier/Mark of the Web)
        UnblockFiles(currentDir);

        return currentDir;
    }

    /// <summary>
    /// Walks the whole tree and deletes the Zone.Identifier alternate data stream that marks
    /// downloaded files. Any failure is ignored per file, and the count is of delete calls that did
    /// not throw.
    /// </summary>
    private static void UnblockFiles(string directory)
    {
        var unblocked = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                // Zone.Identifier is an NTFS alternate data stream — delete it via path
                var adsPath = file + ":Zone.Identifier";
                File.Delete(adsPath);
                unblocked++;
            }
            catch
            {
                // No Zone.Identifier or can't delete — that's fine
            }
        }
        NatLog.Trace(Log, $"Unblocked {unblocked} files in {directory}");
    }

    /// <summary>
    /// Hashes the entire file, then hex-encodes it in lowercase. The comparison ignores case, so an
    /// uppercase expected hash matches too. A missing file throws from File.OpenRead.
    /// </summary>
    public static bool VerifySha256(string filePath, string expectedHash)
    {
        using var stream = File.OpenRead(filePath);
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        return string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
