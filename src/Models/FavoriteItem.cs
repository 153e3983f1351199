/*
 * Holds one saved favorite: the target's ids, the plugin it came from, display text, a floor
 * number, and the local time the object was created.
 */
using System;

namespace ForumGuangChang.Models;

public class FavoriteItem
{
    public string Type { get; set; } = "thread";

    public string TargetId { get; set; } = "";

    public string Tid { get; set; } = "";

    public string PluginId { get; set; } = "";

    public string Title { get; set; } = "";

    public string Author { get; set; } = "";

    public string Excerpt { get; set; } = "";

    public DateTime SavedAt { get; set; } = DateTime.Now;

    public int Floor { get; set; }
}
