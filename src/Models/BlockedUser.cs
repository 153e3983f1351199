namespace ForumGuangChang.Models;

/// <summary>
/// A blocked user. Blocking holds per community, so PluginId is part of the key with Uid.
/// </summary>
public class BlockedUser
{
    public string Uid { get; set; } = "";

    public string Name { get; set; } = "";

    public string PluginId { get; set; } = "";
}
