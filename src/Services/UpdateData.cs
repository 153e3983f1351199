using System.Collections.Generic;

namespace ForumGuangChang.Services;

/// <summary>
/// update-windows.json on the program's own server, read by 检查更新.
/// </summary>
public class WindowsUpdateData
{
    public string Version { get; set; } = "";

    public string ReleaseDate { get; set; } = "";

    public string UpdateMessage { get; set; } = "";

    public string DownloadUrl { get; set; } = "";
}

/// <summary>
/// version-history.json on the program's own server, read by 查看历史版本.
/// </summary>
public class VersionHistoryData
{
    public List<VersionHistoryEntry> Versions { get; set; } = new();
}

public class VersionHistoryEntry
{
    public string Version { get; set; } = "";

    public string Title { get; set; } = "";

    public string ReleaseDate { get; set; } = "";

    /// <summary>
    /// Only entries whose platform contains "windows" are listed.
    /// </summary>
    public string? Platform { get; set; }

    public List<string>? Changes { get; set; }
}
