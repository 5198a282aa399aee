/*
 * Reports whether a newer tool release exists by reading two version sources. One is git tags on
 * GitHub, queried through the matching-refs API with a bearer token. The other is a version.json
 * in blob storage, fetched with a SAS query string. Both fetchers catch every exception, trace it
 * and return null, so callers see any failure as null. CompareVersions then decides whether the
 * second string is strictly newer.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public static class EfCliVersionChecker
{
    private const string GitHubApiBase = "https://api.github.com";
    private const string RepoPath = "/repos/lanvolin/vitr-na-ng-ef/git/matching-refs/tags/";
    /// <summary>
    /// Appended to the API URL, this prefix makes GitHub return only refs starting with it. The
    /// same prefix is sliced off each tag to leave the version.
    /// </summary>
    private const string TagPrefix = "VITR-NA.EntityFramework.IxnoVel.Cli@";

    /// <summary>
    /// Fetches the latest tag from the vitr-na-ng-ef repo via GitHub API.
    /// Returns the version string (e.g. "2.1.1.37") or null on failure.
    /// </summary>
    public static async Task<string?> GetLatestGitHubVersionAsync(HttpClient http, string pat)
    {
        try
        {
            var url = GitHubApiBase + RepoPath + TagPrefix;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Authorization", "Bearer " + pat);
            request.Headers.Add("User-Agent", "DorleVik");
            request.Headers.Add("Accept", "application/vnd.github+json");

            var response = await http.SendAsync(request);
            // A non-success status, such as 401 for a bad token, throws here and ends in the
            // catch, which returns null.
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
                return null;

            // Find the highest version among matching tags
            Version? highest = null;
            foreach (var item in root.EnumerateArray())
            {
                var refStr = item.GetProperty("ref").GetString(); // e.g. "refs/tags/VITR-NA.EntityFramework.IxnoVel.Cli@2.1.1.37"
                if (refStr == null) continue;

                var tag = refStr.Replace("refs/tags/", "");
                // The prefix is re-checked so the slice below always starts right after it.
                if (!tag.StartsWith(TagPrefix)) continue;

                var versionStr = tag[TagPrefix.Length..];
                if (Version.TryParse(versionStr, out var v))
                {
                    if (highest == null || v > highest)
                        highest = v;
                }
            }

            return highest?.ToString();
        }
        catch (Exception ex)
        {
            NatLog.Trace("EfCliVersionCheck", $"GitHub check failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads the deployed version.json from the production blob storage.
    /// Returns the version string or null on failure.
    /// </summary>
    public static async Task<string?> GetDeployedBlobVersionAsync(HttpClient http, string blobBaseUrl, string sasToken)
    {
        try
        {
            // The URL already holds the '?', so sasToken is expected as the bare query text.
            var url = $"{blobBaseUrl}/version.json?{sasToken}";
            var json = await http.GetStringAsync(url);
            var manifest = JsonSerializer.Deserialize<EfCliManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Null when the JSON is the literal null or the manifest has no version.
            return manifest?.Version;
        }
        catch (Exception ex)
        {
            NatLog.Trace("EfCliVersionCheck", $"Blob check failed: {ex.Message}");
            return null;
        }
    }

    public static bool CompareVersions(string deployed, string latest)
    {
        if (Version.TryParse(deployed, out var d) && Version.TryParse(latest, out var l))
            return l > d;
        return false;
    }
}
