using System.Collections.Generic;
using ForumGuangChang.Models;

namespace ForumGuangChang.Services;

/// <summary>
/// Favourite threads and replies, kept in favorites.json.
/// </summary>
public class FavoriteManager : JsonListStore<FavoriteItem>
{
    private static FavoriteManager? _instance;

    public static FavoriteManager Instance => _instance ??= new FavoriteManager();

    public FavoriteManager() : base("favorites.json") { }

    /// <summary>
    /// Returns true when the thread was added and false when it was removed.
    /// </summary>
    public bool ToggleThread(string pluginId, string tid, string title, string author) =>
        Toggle(new FavoriteItem { Type = "thread", TargetId = tid, Tid = tid, PluginId = pluginId, Title = title, Author = author });

    /// <summary>
    /// Returns true when the reply was added and false when it was removed.
    /// </summary>
    public bool TogglePost(string pluginId, string tid, string pid, string title, string author, string excerpt, int floor) =>
        Toggle(new FavoriteItem
        {
            Type = "post", TargetId = pid, Tid = tid, PluginId = pluginId, Title = title, Author = author,
            Excerpt = excerpt, Floor = floor
        });

    private bool Toggle(FavoriteItem item)
    {
        if (IsFavorited(item.PluginId, item.Type, item.TargetId))
        {
            Remove(item);
            return false;
        }
        Items.Insert(0, item);
        Save();
        return true;
    }

    public bool IsFavorited(string pluginId, string type, string targetId) =>
        Items.Exists(f => f.PluginId == pluginId && f.Type == type && f.TargetId == targetId);

    public List<FavoriteItem> GetFavorites() => new(Items);

    public void Remove(FavoriteItem item)
    {
        Items.RemoveAll(f => f.PluginId == item.PluginId && f.Type == item.Type && f.TargetId == item.TargetId);
        Save();
    }

    public void Clear()
    {
        Items.Clear();
        Save();
    }
}
