using System.Collections.Generic;
using ForumGuangChang.Models;

namespace ForumGuangChang.Services;

/// <summary>
/// Blocked users per community, kept in blocklist.json.
/// </summary>
public class BlockManager : JsonListStore<BlockedUser>
{
    private static BlockManager? _instance;

    public static BlockManager Instance => _instance ??= new BlockManager();

    public BlockManager() : base("blocklist.json") { }

    public void BlockUser(string uid, string name, string pluginId)
    {
        if (IsBlocked(uid, pluginId)) return;
        Items.Insert(0, new BlockedUser { Uid = uid, Name = name, PluginId = pluginId });
        Save();
    }

    public bool IsBlocked(string uid, string pluginId) =>
        Items.Exists(u => u.Uid == uid && u.PluginId == pluginId);

    public void UnblockUser(string uid, string pluginId)
    {
        Items.RemoveAll(u => u.Uid == uid && u.PluginId == pluginId);
        Save();
    }

    public List<BlockedUser> GetBlockedUsers() => new(Items);

    public void ClearAll()
    {
        Items.Clear();
        Save();
    }
}
