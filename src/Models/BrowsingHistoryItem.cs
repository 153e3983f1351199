using System;

namespace ForumGuangChang.Models;

/// <summary>
/// One viewed thread. PluginId records which forum it came from.
/// </summary>
public class BrowsingHistoryItem
{
    public string Tid { get; set; } = "";

    public string Title { get; set; } = "";

    public string Author { get; set; } = "";

    public string PluginId { get; set; } = "";

    public DateTime ViewTime { get; set; } = DateTime.Now;
}
