namespace DorleVik.Engine.Models;

/// <summary>Represents the programfiles_manifest.json structure.</summary>
public class ProgramFilesManifest
{
    /// <summary>
    /// Starts empty, so a manifest without a versions property still loads as an empty list.
    /// </summary>
    public List<ProgramFilesVersionInfo> Versions { get; set; } = new();
}

public class ProgramFilesVersionInfo
{
}
