namespace DorleVik.Engine.Models;

/// <summary>The version.json manifest kept beside the cached tool and deployed with it.</summary>
public class EfCliManifest
{
    public string Version { get; set; } = string.Empty;
}
