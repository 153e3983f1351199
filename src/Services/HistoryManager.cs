using System;
using System.Collections.Generic;
using ForumGuangChang.Models;

namespace ForumGuangChang.Services;

/// <summary>
/// Viewed threads, newest first, kept in history.json.
/// </summary>
public class HistoryManager : JsonListStore<BrowsingHistoryItem>
{
    private static HistoryManager? _instance;

    public static HistoryManager Instance => _instance ??= new HistoryManager();

    public HistoryManager() : base("history.json") { }

    /// <summary>
    /// A thread viewed again moves to the top instead of being listed twice.
    /// </summary>
    public void AddHistory(string tid, string title, string author, string pluginId)
    {
        Items.RemoveAll(h => h.Tid == tid && h.PluginId == pluginId);
        Items.Insert(0, new BrowsingHistoryItem { Tid = tid, Title = title, Author = author, PluginId = pluginId, ViewTime = DateTime.Now });
        Save();
    }

    public List<BrowsingHistoryItem> GetHistory() => new(Items);

    public void ClearHistory()
    {
        Items.Clear();
        Save();
    }
}
